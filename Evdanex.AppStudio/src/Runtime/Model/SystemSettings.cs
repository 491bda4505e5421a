using System;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// Contains some settings for MobileHost.
  /// </summary>
  public class SystemSettings
  {
    /// <summary>
    /// The fonts sizes.
    /// </summary>
    public enum FontSizeEnum
    {
      /// <summary>
      /// Extra small font size.
      /// </summary>
      ExtraSmall = -2,
      /// <summary>
      /// Small font size.
      /// </summary>
      Small = -1,
      /// <summary>
      /// Medium font size.
      /// </summary>
      Medium = 0,
      /// <summary>
      /// Large font size.
      /// </summary>
      Large = 1,
      /// <summary>
      /// Extra large font size.
      /// </summary>
      ExtraLarge = 2
    }
    /// <summary>
    /// Static defaults shared by all hosts, unlike the instance settings below.
    /// </summary>
    public static FontSizeEnum DefaultFontSize { get; set; } = FontSizeEnum.Medium;
    public static string DefaultLogOnAdapterId { get; set; }
    /// <summary>
    /// Whether the address of the Azure-hosted controller is shown; on by default.
    /// </summary>
    public static bool ShowMicrosoftAzureControllerAddress { get; set; } = true;

    /// <summary>
    /// Default application identifier, will be chosen if service adapter, otherwise specified
    /// through ApplicationId and VersionknownActionTypes parameters, would fail to detect one.
    /// </summary>
    public int DefaultApplicationId { get; set; }

    /// <summary>
    /// Font size of the Host.Client.
    /// </summary>
    public FontSizeEnum FontSize { get; set; }

    /// <summary>
    /// If not specified, host will try to lend a controller address from the ControllerAddress
    /// installation parameter.
    /// </summary>
    public Uri DefaultControllerAddress { get; set; }

    /// <summary>
    /// Whether the hosted application should use the device settings to decide for dark or light theme.
    /// When set to Light or Dark only this theme will be used. When set to Automatic the theme follows the device.
    /// When set to AutomaticDark the initial theme is chosen from the device settings, and then can be controlled within the app.
    /// When set to AutomaticLight the initial theme is chosen from the device settings and then can be controlled within the app.  
    /// </summary>
    public ThemeColorMode ColorMode { get; set; }
  }
}
