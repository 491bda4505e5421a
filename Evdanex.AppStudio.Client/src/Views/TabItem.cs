/*
 * Describes one tab: header text and image with their sizes, a factory for its content view, a
 * style, and visibility. Header and Content raise property change notifications, and GetHeaderView
 * builds a label that follows Header changes. Visibility combines the tab's own flag with a
 * style-driven flag. A one-shot readiness task lets callers wait until SetIsReady is called.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class TabItem : ViewModelBase
    {
        private string _header;
        public MobileImage Image { get; set; }
        public string Header
        {
            get { return _header; }
            set { _header = value; OnPropertyChanged("Header"); }
        }

        public ICommand ContextCommand { get; set; }

        /// <summary>
        /// SetText runs once now and again on every Header change notification; a null header shows
        /// as empty text.
        /// </summary>
        public View GetHeaderView()
        {
            var lb = new Label();
            void SetText() => lb.Text = Header ?? "";
            this.SubscribeToPropertyChanged("Header", SetText)
                .Stick(lb);
            SetText();

            // With a ContextCommand set, the label is wrapped in an ActionBox that receives the
            // command.
            if (ContextCommand != null)
                return new ActionBox { ContextCommand = ContextCommand, Content = lb };
            else
                return lb;
        }

        private Func<View> _content;

        public double ImageSpacing { get; set; } = 8;

        public double ImageWidth { get; set; } = 24;

        public double ImageHeight { get; set; } = 24;

        public Func<View> Content
        {
            get { return _content; }
            set { _content = value; OnPropertyChanged("Content"); }
        }
        public MobileStyle TabStyle { get; set; }

        /// <summary>
        /// Always rebuilds content when content tab is shown.
        /// </summary>
        public bool AlwaysRebuildContent { get; set; }

        private bool _isVisible = true;

        /// <summary>
        /// Visible determined from Style metadata.
        /// </summary>
        private bool _isVisibleFromStyle = true;

        /// <summary>
        /// True only when both flags are true. The setter changes only the tab's own flag, so
        /// setting true does not show a tab that style has hidden.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible && _isVisibleFromStyle;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Raises the IsVisible notification because the combined value may have changed.
        /// </summary>
        public bool IsVisibleFromStyle
        {
            get => _isVisibleFromStyle;
            set
            {
                if (_isVisibleFromStyle == value) return;
                _isVisibleFromStyle = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public ItemLocation ImageLocation
        {
            get; set;
        }

        public object DataContext { get; set; }

        /// <summary>
        /// Used by form representation. Control is not visible whie this is not true.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcsWhenReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The task completes once and stays completed; RunContinuationsAsynchronously keeps
        /// awaiting code from running inside the SetIsReady call.
        /// </summary>
        public Task WhenReadyAsync() => _tcsWhenReady.Task;

        /// <summary>
        /// TrySetResult makes repeated calls do nothing.
        /// </summary>
        public void SetIsReady() => _tcsWhenReady.TrySetResult(true);
    }
}
