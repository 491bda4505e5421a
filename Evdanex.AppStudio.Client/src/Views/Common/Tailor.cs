/*
 * Classifies the current frame by size, orientation and platform into a semicolon-separated string
 * of name:value pairs, such as "Size:Medium;Orientation:Vertical;Platform:Android". OnSizeChanged
 * rebuilds the string each time the frame rectangle changes. The FrameProperties setter publishes
 * it through WhenFramePropertiesChanged only when the text differs from the last value. The size
 * thresholds are set by the static constructor according to the host platform, and the Is...
 * properties test the current string with MobileApplication.IsTailoringRuleMatch.
 */
using System;
using System.Reactive.Subjects;
using System.Text;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
    public class Tailor
    {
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

        private readonly Subject<String> _whenFramePropertiesChanged = new Subject<string>();
        private string _frameProperties;

        /// <summary>
        /// The ';' separator goes before every pair except the first, so the result never starts or
        /// ends with one.
        /// </summary>
        private static void FramePropertyAppend(StringBuilder sb, string name, string value)
        {
            if (sb.Length > 0)
                sb.Append(';');

            sb.Append(name).Append(':').Append(value);
        }

        /// <summary>
        /// Runs once, before the type is first used, and the host platform picks the limits for the
        /// longer side. On Android, for example, a longer side up to 812 counts as Small and one
        /// from 2560 counts as Large.
        /// </summary>
        static Tailor()
        {
            switch (MobileHost.Configuration.Platform)
            {
                case MobilePlatform.Android:
                    FrameSmallMaxSize = 812;
                    FrameLargeMinSize = 2560;
                    break;

                case MobilePlatform.iOS:
                    FrameSmallMaxSize = 800;
                    FrameLargeMinSize = 1008;
                    break;

                case MobilePlatform.UWP:
                    FrameSmallMaxSize = 800;
                    FrameLargeMinSize = 1280;
                    break;

                default:
                    FrameSmallMaxSize = 800;
                    FrameLargeMinSize = 1008;
                    break;
            }
        }

        public IObservable<String> WhenFramePropertiesChanged { get { return _whenFramePropertiesChanged; } }

        public String FrameProperties
        {
            get { return _frameProperties; }
            private set
            {
                // Resizes that produce the same string do not notify subscribers again.
                if (_frameProperties == value)
                    return;

                _frameProperties = value;
                _whenFramePropertiesChanged.OnNext(value);
            }
        }

        public Boolean IsFramePropertySizeSmall
        {
            get { return MobileApplication.IsTailoringRuleMatch(FrameProperties, FramePropertySize + ':' + FramePropertySizeSmall); }
        }

        /// <summary>
        /// True only when the runtime is Android or iOS and the frame is Small or Medium.
        /// </summary>
        public Boolean IsFramePropertyHandheld
        {
            get
            {
                return (Device.RuntimePlatform == FramePropertyPlatformAndroid || Device.RuntimePlatform == FramePropertyPlatformiOS)
                    && (MobileApplication.IsTailoringRuleMatch(FrameProperties, FramePropertySize + ':' + FramePropertySizeSmall)
                        || MobileApplication.IsTailoringRuleMatch(FrameProperties, FramePropertySize + ':' + FramePropertySizeMedium));
            }
        }

        public void OnSizeChanged(Rectangle rect)
        {
            var sb = new StringBuilder();

            // The size class uses the longer side, so rotating the frame keeps the same class. On
            // Android, 1080 by 1920 gives a max of 1920, which is above 812 and below 2560, so the
            // frame is Medium.
            var max = Math.Max(rect.Width, rect.Height);

            if (max <= FrameSmallMaxSize)
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeSmall);
            else if (max >= FrameLargeMinSize)
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeLarge);
            else
                FramePropertyAppend(sb, FramePropertySize, FramePropertySizeMedium);

            // A square frame, with width equal to height, counts as Horizontal.
            FramePropertyAppend(sb, FramePropertyOrientation, rect.Width >= rect.Height ? FramePropertyOrientationHorizontal : FramePropertyOrientationVertical);
            // The platform pair is appended last, after size and orientation.
            FillPlatform(sb);

            FrameProperties = sb.ToString();
        }

        private void FillPlatform(StringBuilder sb)
        {
            var rp = Device.RuntimePlatform;

            if (rp != null)
            {
                switch (rp)
                {
                    case FramePropertyPlatformAndroid:
                        FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformAndroid);
                        return;
                    case FramePropertyPlatformiOS:
                        FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformiOS);
                        return;
                    case FramePropertyPlatformmacOS:
                        FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformmacOS);
                        return;
                }
            }

            // Any runtime platform other than Android, iOS or macOS, including a null one, is
            // reported as Windows.
            FramePropertyAppend(sb, FramePropertyPlatform, FramePropertyPlatformWindows);
        }

        /// <summary>
        /// Both limits are set only in the static constructor.
        /// </summary>
        internal static double FrameSmallMaxSize { get; }
        internal static double FrameLargeMinSize { get; }
    }
}
