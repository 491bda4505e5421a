/*
 * Serializable settings for one chart axis: the view and property that supply its values, the
 * minimum, maximum and interval parameters, and the style of its value line.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ChartAxisConfiguration
    {
        private ChartStyleConfiguration _valueLineStyle;
        private MobileParameter _minimumValue;
        private MobileParameter _maximumValue;
        private MobileParameter _intervalValue;

        [DataMember]
        public MobileParameter MinimumValue
        {
            // The object-valued getters create a default instance on first read, so callers never
            // see null here; assigning null only resets the field, and the next read builds a
            // fresh instance.
            get => _minimumValue ?? (_minimumValue = new MobileParameter());
            set => _minimumValue = value;
        }

        [DataMember]
        public MobileParameter MaximumValue
        {
            get => _maximumValue ?? (_maximumValue = new MobileParameter());
            set => _maximumValue = value;
        }

        [DataMember]
        public MobileParameter IntervalValue
        {
            get => _intervalValue ?? (_intervalValue = new MobileParameter());
            set => _intervalValue = value;
        }

        [DataMember]
        public string HeaderViewName { get; set; }

        [DataMember]
        public string ViewName { get; set; }

        [DataMember]
        public string Property { get; set; }

        [DataMember]
        public ChartStyleConfiguration ValueLineStyle
        {
            get => _valueLineStyle ?? (_valueLineStyle = new ChartStyleConfiguration());
            set => _valueLineStyle = value;
        }
    }
}
