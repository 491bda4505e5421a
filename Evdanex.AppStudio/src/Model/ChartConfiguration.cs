/*
 * Serializable description of a chart: its type and subtype, category and series axes, the series
 * to draw, and parameters for invalidation and series selection. Older configurations stored the
 * category and value view and property as flat strings. The CategoryAxis and Series getters
 * convert those into the newer objects on first read and cache the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ChartConfiguration
    {
        private List<ChartSeriesConfiguration> _series;
        private ChartAxisConfiguration _categoryAxis;
        private ChartAxisConfiguration _seriesAxis;
        private MobileParameter _invalidateTrigger;
        private MobileParameter _seriesSelector;

        #region Index tags

        [DataMember]
        public ChartType Type { get; set; }

        [DataMember]
        public ChartSubType SubType { get; set; } 

        /// <summary>
        /// Obsolete use CategoryAxis
        /// </summary>
        [Obsolete("Use CategoryAxis")]
        [DataMember]
        public string CategoryProperty { get; set; }

        /// <summary>
        /// Obsolete use CategoryAxis
        /// </summary>
        [Obsolete("Use CategoryAxis")]
        [DataMember]
        public string CategoryViewName { get; set; }

        [DataMember]
        public MobileParameter InvalidateTrigger
        {
            // Like the other object-valued members, this getter lazily creates a default
            // MobileParameter, so it never returns null.
            get => _invalidateTrigger ?? (_invalidateTrigger = new MobileParameter());
            set => _invalidateTrigger = value;
        }

        [DataMember]
        public MobileParameter SeriesSelector
        {
            get => _seriesSelector ?? (_seriesSelector = new MobileParameter());
            set => _seriesSelector = value;
        }

        [DataMember]
        public ChartAxisConfiguration CategoryAxis
        {
            get
            {
                // An axis is built from the obsolete CategoryProperty and CategoryViewName only
                // when none was assigned or deserialized; the result is cached, so later changes
                // to those two properties are not reflected.
                if (_categoryAxis == null)
                {
                    // Obsolete cached property
                    _categoryAxis = new ChartAxisConfiguration()
                    {
                        Property = this.CategoryProperty,
                        ViewName = this.CategoryViewName
                    };
                }
                return _categoryAxis;
            }
            set => _categoryAxis = value;
        }

        [DataMember]
        public ChartAxisConfiguration SeriesAxis
        {
            get => _seriesAxis ?? (_seriesAxis = new ChartAxisConfiguration());
            set => _seriesAxis = value;
        }

        /// <summary>
        /// Obsolete use Series
        /// </summary>
        [Obsolete("Use Series")]
        [DataMember]
        public string ValueProperty { get; set; }

        /// <summary>
        /// Obsolete use Series
        /// </summary>
        [Obsolete("Use Series")]
        [DataMember]
        public string ValueViewName { get; set; }

        [DataMember]
        public List<ChartSeriesConfiguration> Series
        {
            get
            {
                if (_series == null)
                {
                    _series = new List<ChartSeriesConfiguration>();
                    // Legacy values are migrated only if at least one is set; for example,
                    // ValueProperty "Amount" with no ValueViewName yields one series with Property
                    // "Amount" and ViewName null.
                    if (this.ValueViewName != null || this.ValueProperty != null)
                    {
                        // Obsolete cached property
                        _series.Add(new ChartSeriesConfiguration()
                        {
                            Property = this.ValueProperty,
                            ViewName = this.ValueViewName
                        });
                    }
                }
                // Every read guarantees at least one series: an empty list, whether built here or
                // assigned through the setter, gets a default ChartSeriesConfiguration added to
                // that same list instance. This also happens during serialization, because the
                // getter is read then.
                if (_series.Count == 0)
                {
                    _series.Add(new ChartSeriesConfiguration());
                }
                return _series;
            }
            set => _series = value;
        }

        #endregion
    }
}
