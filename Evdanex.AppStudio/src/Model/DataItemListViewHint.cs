/*
 * Carries the display and loading settings for a list of data items as a serializable view hint.
 * These cover selection mode, paging, loading style, inline creating and editing, ribbon
 * placement, layout and chart. Every property is a data member, so the whole set travels with the
 * hint.
 */
using Evdanex.AppStudio.Runtime;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class DataItemListViewHint : ViewHint
    {
        [DataMember]
        public string Name { get; set; }
		[DataMember]
		public DataItemSelectionMode SelectionMode { get; set; }

		[DataMember]
		public bool IsAllDataLoaded { get; set; }
        
        [DataMember, DefaultValue(0)]
        public int PageSize { get; set; }

        [DataMember]
        public bool IsManualLoading { get; set; }

        [DataMember]
        public bool IsSimpleView { get; set; }

        [DataMember]
        public string[] DestinationPropertyNames { get; set; }

		[DataMember]
		public string QuickFindPropertyName { get; set; }

        [DataMember]
        public bool IsOnDemand { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsInlineCreating { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsInlineEditing { get; set; }

        [DataMember, DefaultValue(ListItemLocation.Default)]
        public ListItemLocation RibbonLocation { get; set; }

        [DataMember]
        public ListLayout Layout { get; set; }

        [DataMember]
        public ChartConfiguration Chart { get; set; }

        /// <summary>
        /// Only this property and StartLocation get initializers, and the DefaultValue attributes
        /// assign nothing. DataContractSerializer skips constructors when reading, so an incoming
        /// hint without these members leaves IsRibbonVisible false and StartLocation at the enum's
        /// zero value.
        /// </summary>
        [DataMember]
        public bool IsRibbonVisible { get; set; } = true;

        [DataMember]
        public bool IsAutoEditActivated { get; set; }

        [DataMember, DefaultValue(ListItemLocation.Near)]
        public ListItemLocation StartLocation { get; set; } = ListItemLocation.Near;
    }
}
