/*
 * A Xamarin.Forms label preset to word wrap, the system foreground colour and the configured font
 * size, with added FontWeight, IsTextSelectionEnabled and TextStyle properties. FontWeight and
 * IsTextSelectionEnabled only raise a change notification when their value changes; this class
 * applies neither itself. TextStyle applies the named style to the label through ApplyStyle.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class Label : Xamarin.Forms.Label
    {
        MobileStyleText.FontWeightEnum _fontWeight;

        string _textStyle;

        bool _isTextSelectionEnabled;

        public Label()
        {
            _fontWeight = MobileStyleText.FontWeightEnum.Normal;

            // Text selection starts enabled.
            _isTextSelectionEnabled = true;

            LineBreakMode = LineBreakMode.WordWrap;

            TextColor = MobileView.SystemForegroundColor.GetColor();

            this.ConfigureFontSize();
        }

        /// <summary>
        /// Measures the label again, so a text that changed while it was hidden gets its size.
        /// </summary>
        public void ForceLayout() => InvalidateMeasure();

        public MobileStyleText.FontWeightEnum FontWeight
        {
            get
            {
                return this._fontWeight;
            }

            set
            {
                if (this._fontWeight == value)
                    return;

                _fontWeight = value;

                OnPropertyChanged(nameof(FontWeight));
            }
        }

        public bool IsTextSelectionEnabled
        {
            get
            {
                return this._isTextSelectionEnabled;
            }

            set
            {
                if (this._isTextSelectionEnabled == value)
                    return;

                this._isTextSelectionEnabled = value;

                OnPropertyChanged(nameof(IsTextSelectionEnabled));
            }
        }

        public string TextStyle
        {
            get
            {
                return _textStyle;
            }

            set
            {
                if (_textStyle == value)
                    return;

                // The style is applied before the name is stored, so if ApplyStyle throws, the old
                // name remains.
                this.ApplyStyle(ApplicationService.Browser, value);

                _textStyle = value;
            }
        }
    }
}
