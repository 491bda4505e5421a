/*
 * Describes one serializable picklist entry: its stored value, display text id, help text, image
 * name and the filters that decide its visibility and selectability, plus a further filter
 * criterion.
 */
using System.Linq.Expressions;
using Evdanex.AppStudio.Runtime;
using System.Runtime.Serialization;
using System.Diagnostics;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// The debugger shows the entry as its serialized value followed by its display text id.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("{SerializedValue} : {tidDisplayName}")]
	public class PicklistOption
	{
		/// <summary>
		/// This is the value persisted when the option is chosen, as opposed to the text shown.
		/// </summary>
		[DataMember]
		public string SerializedValue { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }


		[DataMember]
		public Filter VisibilityCriteria { get; set; }

		[DataMember]
		public Filter SelectableCriteria { get; set; }

		[DataMember]
		public string SelectableCriteriaAction { get; set; }

		[DataMember]
		public Filter FilterCriteria { get; set; }


		[DataMember]
		public string Help { get; set; }


		[DataMember]
		public string ImageName { get; set; }
	}
}
