using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Which changes of an object's records are written to the history, and how much of the old
	/// data is kept with them.
	/// </summary>
	[DataContract]
	public class History
	{
		[DataMember, DefaultValue(false)]
		public bool LogCreate { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogCreateAdditionalObjects { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogUpdate { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogUpdateAdditionalObjects { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogDelete { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogDeleteAdditionalObjects { get; set; }

		[DataMember, DefaultValue(false)]
		public bool LogOldData { get; set; }

		/// <summary>
		/// The largest old-data record kept, in bytes; 0 keeps it whole.
		/// </summary>
		[DataMember]
		public int MaxOldDataSize { get; set; }

		/// <summary>
		/// The properties whose value in a new record has a creation logged; each item's Value
		/// names one property.
		/// </summary>
		[DataMember]
		public List<Api.MobileState> LogCreateTriggerProperties
		{
			get => LazyInitializer.EnsureInitialized(ref _logCreateTriggerProperties, () => new List<Api.MobileState>());
			set => _logCreateTriggerProperties = value;
		}
		List<Api.MobileState> _logCreateTriggerProperties;

		/// <summary>
		/// The properties whose change has an update logged; each item's Value names one property.
		/// </summary>
		[DataMember]
		public List<Api.MobileState> LogUpdateTriggerProperties
		{
			get => LazyInitializer.EnsureInitialized(ref _logUpdateTriggerProperties, () => new List<Api.MobileState>());
			set => _logUpdateTriggerProperties = value;
		}
		List<Api.MobileState> _logUpdateTriggerProperties;
	}
}
