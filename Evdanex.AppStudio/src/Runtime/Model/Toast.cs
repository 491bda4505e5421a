using System.Collections.Generic;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// Describes NotificationApp data that is used to construct a toast.
  /// </summary>
  public class Toast
  {
    public string ImageSource { get; set; }
    public string Launch { get; set; }
    public string Tag { get; set; }

    /// <summary>
    /// Texts at indexes might contain empty values between assigned ones.
    /// </summary>
    public void SetText(string text, int index = 0)
    {
      // Negative indexes are ignored silently.
      if(index < 0)
        return;
      _texts[index] = text;
      // Empty text is stored but does not extend TextsCount, so trailing blanks do not count.
      if(string.IsNullOrEmpty(text))
        return;
      // TextsCount is one past the highest non-empty index and never shrinks; text at 3 gives 4.
      if(TextsCount < index + 1)
        TextsCount = index + 1;
    }

    public string GetText(int index = 0)
    {
      // Unset indexes return null.
      _texts.TryGetValue(index, out var text);
      return text;
    }
    private readonly Dictionary<int, string> _texts = new Dictionary<int, string>();
    public int TextsCount { get; private set; }

    public bool IsNew { get; set; }
  }
}
