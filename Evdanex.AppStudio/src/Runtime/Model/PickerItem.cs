namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// The IPickerItem interface
  /// </summary>
  public class PickerItem<T> : IPickerItem
  {
    /// <summary>
    /// Boxes Value for callers that do not know T.
    /// </summary>
    object IPickerItem.Value => Value;

    private string _displayText;

    public T Value { get; set; }

    public bool IsEmpty { get; set; }

    public string DisplayText
    {
      get
      {
        var t = _displayText ?? Value?.ToString();
        // Never returns an empty string; a single space keeps a blank row visible.
        return string.IsNullOrEmpty(t) ? " " : t;
      }
      // Null becomes "", so a cleared text shows blank; only a never-set text falls back to Value.
      set => _displayText = value ?? "";
    }

    public bool IsValid { get; set; } = true;
    private const string ErrorText = "⚠";

    /// <summary>
    /// Invalid items are prefixed with a warning sign, for example "⚠ Foo".
    /// </summary>
    public string DisplayTextAndValidity => IsValid
        ? DisplayText
        : $"{ErrorText} {DisplayText}";
  }
}
