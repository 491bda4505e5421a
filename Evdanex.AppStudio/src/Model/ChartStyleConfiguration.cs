/*
 * Serializable style pairing a numeric size with a MobileBrush color, used for chart lines and
 * markers.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ChartStyleConfiguration
    {
        [DataMember]
        public double Size { get; set; }

        [DataMember]
        public MobileBrush Color { get; set; }
    }
}
