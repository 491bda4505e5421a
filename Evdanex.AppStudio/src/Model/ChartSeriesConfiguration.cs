/*
 * Serializable settings for one chart series: the view and property that supply its values, plus
 * line and marker styles.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ChartSeriesConfiguration
    {
        private ChartStyleConfiguration _lineStyle;
        private ChartStyleConfiguration _markerStyle;

        [DataMember]
        public ChartStyleConfiguration LineStyle
        {
            // Both style getters create a default ChartStyleConfiguration on first read, so they
            // never return null.
            get => _lineStyle ?? (_lineStyle = new ChartStyleConfiguration());
            set => _lineStyle = value;
        }

        [DataMember]
        public ChartStyleConfiguration MarkerStyle
        {
            get => _markerStyle ?? (_markerStyle = new ChartStyleConfiguration());
            set => _markerStyle = value;
        }

        [DataMember]
        public string Property { get; set; }

        [DataMember]
        public string ViewName { get; set; }
    }
}
