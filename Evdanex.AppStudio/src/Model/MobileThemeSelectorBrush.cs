using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Chooses between two brushes by the colour mode the application shows now
    /// (MobileHost.CurrentColorMode): the dark brush in dark mode, the light brush otherwise.
    /// </summary>
    [DataContract]
    public class MobileThemeSelectorBrush : MobileBrush
    {
        [DataMember]
        public MobileBrush LightThemeBrush { get; set; }

        [DataMember]
        public MobileBrush DarkThemeBrush { get; set; }

        /// <summary>
        /// Black on the light theme, white on the dark theme: the fill of icons without colours of
        /// their own.
        /// </summary>
        public static MobileThemeSelectorBrush CreateDefault()
        {
            return new MobileThemeSelectorBrush
            {
                LightThemeBrush = new MobileSolidColorBrush(0xFF000000u),
                DarkThemeBrush = new MobileSolidColorBrush(0xFFFFFFFFu)
            };
        }

        public MobileBrush GetActualBrush()
        {
            return MobileHost.CurrentColorMode == ThemeColorMode.Dark ? DarkThemeBrush : LightThemeBrush;
        }

        public override MobileBrush Clone()
        {
            return new MobileThemeSelectorBrush
            {
                LightThemeBrush = LightThemeBrush?.Clone(),
                DarkThemeBrush = DarkThemeBrush?.Clone()
            };
        }

        /// <summary>
        /// A side left empty gives transparent.
        /// </summary>
        public override MobileSolidColorBrush ToMobileSolidColorBrush(MobileHost mh)
        {
            return GetActualBrush()?.ToMobileSolidColorBrush(mh) ?? MobileSolidColorBrush.Transparent;
        }

        public override string ToString()
        {
            return GetActualBrush()?.ToString() ?? MobileSolidColorBrush.Transparent.ToString();
        }
    }
}
