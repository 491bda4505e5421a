using System;
using System.Reactive.Subjects;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// A check box drawn as a <see cref="MobileButton"/>: a tap moves it from unchecked to checked,
    /// and, when <see cref="IsThreeState"/> is set, from checked to indeterminate (null). The image
    /// shows the state: <see cref="CheckedImage"/>/<see cref="UncheckedImage"/> where given, else
    /// the system's check box images.
    /// </summary>
    public class CheckBox : MobileButton
    {
        private readonly Subject<bool?> _whenStateChanged = new Subject<bool?>();
        private bool? _isChecked = false;
        private MobileImage _checkedImage;
        private MobileImage _uncheckedImage;

        /// <summary>
        /// Raised with the new state after every change, as <see cref="WhenStateChanged"/>.
        /// </summary>
        public event Action<bool?> CheckedChanged;

        /// <param name="isButton">true keeps the button's size; false makes a compact check box.</param>
        public CheckBox(bool isButton = false)
        {
            if (!isButton)
            {
                ItemSize = 32;
                ImageSize = 24;
            }

            Command = DelegateCommand.Create(_ => Toggle());
            UpdateImage();
        }

        public IObservable<bool?> WhenStateChanged => _whenStateChanged;

        public bool IsThreeState { get; set; }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // An indeterminate value is only kept by a three-state box.
                if (value == null && !IsThreeState)
                    value = false;
                if (_isChecked == value)
                    return;
                _isChecked = value;
                UpdateImage();
                OnPropertyChanged(nameof(IsChecked));
                CheckedChanged?.Invoke(value);
                _whenStateChanged.OnNext(value);
            }
        }

        public MobileImage CheckedImage
        {
            get => _checkedImage;
            set { _checkedImage = value; UpdateImage(); }
        }

        public MobileImage UncheckedImage
        {
            get => _uncheckedImage;
            set { _uncheckedImage = value; UpdateImage(); }
        }

        public Label Label => TextLabel;

        /// <summary>
        /// The system image of a check box in the given state.
        /// </summary>
        public static MobileImage GetDefaultImage(bool? state)
        {
            var si = state == null ? SystemImage.IndeterminateCheckbox : state.Value ? SystemImage.CheckedCheckbox : SystemImage.UncheckedCheckbox;
            return ApplicationService.Browser.UserExperience.GetSystemImage(si);
        }

        private void Toggle()
        {
            if (_isChecked == true)
                IsChecked = IsThreeState ? (bool?)null : false;
            else
                IsChecked = _isChecked == null ? false : true;
        }

        private void UpdateImage()
        {
            var custom = _isChecked == true ? _checkedImage : _uncheckedImage;
            Image = custom ?? GetDefaultImage(_isChecked);
        }
    }
}
