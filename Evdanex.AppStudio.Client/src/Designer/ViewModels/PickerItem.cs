/*
 * Wraps a typed value for a picker, giving display text that falls back to the value's string and
 * a warning-prefixed form when invalid, and exposes the value untyped through IPickerItem.
 */
namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
    public class PickerItem<T> : IPickerItem
    {
        private string _displayText;
        private const string ErrorText = "⚠";

        public T Value { get; set; }
        public bool IsEmpty { get; set; }

        public string DisplayText
        {
            get
            {
                var text = _displayText ?? Value?.ToString();
                return string.IsNullOrEmpty(text) ? " " : text;
            }
            // Null is stored as an empty string, which stops the getter from falling back to
            // Value, so it returns a single space.
            set { _displayText = value ?? ""; }
        }

        public string DisplayTextAndValidity => IsValid ? DisplayText : $"{ErrorText} {DisplayText}";

        public bool IsValid { get; set; } = true;

        object IPickerItem.Value
        {
            get { return Value; }
        }
    }

    public interface IPickerItem
    {
        object Value { get; }

    }
}
