using Evdanex.AppStudio.IO;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// Incapsulates parameters specific for ImageEditor.
  /// </summary>
  public class ImageEditorSettings
  {
    /// <summary>
    /// Image file that is to be modified.
    /// </summary>
    public SmartFile Image { get; set; }

    /// <summary>
    /// Determines if the image could be muttated with drag and zoom gestures.
    /// </summary>
    public bool IsInteractive { get; set; }

    /// <summary>
    /// Width in pixels, resulting image would be resized and cropped to the specified Width.
    /// </summary>
    public int? Width { get; set; }

    /// <summary>
    /// Height in pixels, resulting image would be resized and cropped to the specified Height.
    /// </summary>
    public int? Height { get; set; }

    /// <summary>
    /// Format of the resulting image file.
    /// </summary>
    public Evdanex.AppStudio.Model.MobileImageType Format { get; set; }
  }
}
