/*
 * Turns the current frame size and the platform into a tailoring string such as
 * "Size:Medium;Orientation:Horizontal;Platform:Windows". Whenever that string changes, it is
 * published through WhenFramePropertiesChanged. OnSizeChanged classes the longer side against
 * per-platform thresholds set in the constructor, adds orientation and platform, and assigns
 * FrameProperties, whose setter suppresses repeats. The IsFrameProperty checks read the string
 * back through MobileApplication.IsTailoringRuleMatch.
 */
using System;
using System.Reactive.Subjects;
using System.Text;

namespace Evdanex.AppStudio.Runtime
{
    public class Tailor
    {
        private readonly AppStudio.Model.MobilePlatform _platform;

        /// <summary>
        /// Names and values are combined as "name:value" pairs in FrameProperties.
        /// </summary>
        internal const string FramePropertySize = "Size";
        internal const string FramePropertySizeSmall = "Small";
        internal const string FramePropertySizeMedium = "Medium";
        internal const string FramePropertySizeLarge = "Large";

        internal const string FramePropertyOrientation = "Orientation";
        internal const string FramePropertyOrientationVertical = "Vertical";
        internal const string FramePropertyOrientationHorizontal = "Horizontal";

        internal const string FramePropertyPlatform = "Platform";
        internal const string FramePropertyPlatformWindows = "Windows";
        internal const string FramePropertyPlatformAndroid = "Android";
        internal const string FramePropertyPlatformiOS = "iOS";
        internal const string FramePropertyPlatformmacOS = "macOS";
        internal const string FramePropertyPlatformWebPage = "WebPage";

        /// <summary>
        /// Stays null until the first OnSizeChanged, so the checks below see null before then.
        /// </summary>
        private string _frameProperties = null;
        private readonly Subject<string> _whenFramePropertiesChanged = new Subject<string>();

        /// <summary>
        /// The separator goes only between pairs: the first call gives "Size:Small" and the second
        /// adds ";Orientation:Vertical".
        /// </summary>
        private static void FramePropertyAppend(StringBuilder sb, string name, string value)
        {
            if (sb.Length>0)
                sb.Append(';');

            sb.Append(name).Append(':').Append(value);
        }

        /// <summary>
        /// A longest side at or below this is Small, at or above FrameLargeMinSize it is Large, and
        /// anything between is Medium.
        /// </summary>
        public double FrameSmallMaxSize { get; }
        public double FrameLargeMinSize { get; }

        /// <summary>
        /// Takes the platform from MobileHost.Configuration at the moment of construction.
        /// </summary>
        public Tailor() : this(MobileHost.Configuration.Platform)
        {
        }

        public Tailor(AppStudio.Model.MobilePlatform platform)
        {
            _platform = platform;
            switch(platform)
            {
                case AppStudio.Model.MobilePlatform.iOS:
                    FrameSmallMaxSize = 812d;
                    FrameLargeMinSize = 2560d;
                    break;

                case AppStudio.Model.MobilePlatform.Windows:
                    FrameSmallMaxSize = 800d;
                    FrameLargeMinSize = 1008d;
                    break;

                case AppStudio.Model.MobilePlatform.Android:
                    FrameSmallMaxSize = 800d;
                    FrameLargeMinSize = 1280d;
                    break;

                // macOS, WebPage and any other platform use the same thresholds as Windows.
                default:
                    FrameSmallMaxSize = 800d;
                    FrameLargeMinSize = 1008d;
                    break;
            }
        }

        public IObservable<string> WhenFramePropertiesChanged => this._whenFramePropertiesChanged;

        public string FrameProperties
        {
            get => this._frameProperties;
            private set
            {
                // Equal strings raise nothing, so subscribers see only real changes; a resize that
                // keeps the size class and orientation is silent.
                if (this._frameProperties == value)
                    return;
                
                this._frameProperties = value;
                this._whenFramePropertiesChanged.OnNext(value);
            }
        }

        public bool IsFramePropertySizeSmall => AppStudio.Model.MobileApplication.IsTailoringRuleMatch(this.FrameProperties, FramePropertySize + ":" + FramePropertySizeSmall);

        /// <summary>
        /// True only on Android or iOS, and only when Size is Small or Medium.
        /// </summary>
        public bool IsFramePropertyHandheld => ((this._platform == AppStudio.Model.MobilePlatform.Android) || (this._platform == AppStudio.Model.MobilePlatform.iOS)) && (AppStudio.Model.MobileApplication.IsTailoringRuleMatch(this.FrameProperties, FramePropertySize + ":" + FramePropertySizeSmall) || AppStudio.Model.MobileApplication.IsTailoringRuleMatch(this.FrameProperties, FramePropertySize + ":" + FramePropertySizeMedium));

        public void OnSizeChanged(double width, double height)
        {
            var sb = new StringBuilder();

            // Example on Android: 720 by 1280 gives 1280, which reaches FrameLargeMinSize 1280, so
            // the size is Large; width below height makes it Vertical.
            var size = Math.Max(width, height);
            if (size <= this.FrameSmallMaxSize)
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeSmall);
            else if (size >= this.FrameLargeMinSize)
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeLarge);
            else
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeMedium);

            // A square frame counts as Horizontal.
            FramePropertyAppend(sb, FramePropertyOrientation, (width >= height) ? FramePropertyOrientationHorizontal : FramePropertyOrientationVertical);

            FillPlatform(sb);

            FrameProperties = sb.ToString();
        }

        private void FillPlatform(StringBuilder sb)
        {
            switch(this._platform)
            {
                case AppStudio.Model.MobilePlatform.Android:
                    FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformAndroid);
                    break;

                case AppStudio.Model.MobilePlatform.iOS:
                    FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformiOS);
                    break;

                case AppStudio.Model.MobilePlatform.macOS:
                    FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformmacOS);
                    break;

                case AppStudio.Model.MobilePlatform.WebPage:
                    FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformWebPage);
                    break;

                // Windows and any platform not listed above report as Windows.
                default:
                    FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformWindows);
                    break;
            }
        }
    }
}
