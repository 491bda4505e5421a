using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A colour source of a style or an image path. A solid brush is one colour; a theme selector
    /// brush holds one brush for the light theme and one for the dark theme.
    /// </summary>
    [DataContract]
    public abstract class MobileBrush
    {
        public abstract MobileBrush Clone();

        /// <summary>
        /// The solid colour this brush gives now, for the host's current colour mode.
        /// </summary>
        public abstract MobileSolidColorBrush ToMobileSolidColorBrush(MobileHost mh);
    }
}
