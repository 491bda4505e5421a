using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Describes a Change Indicator Binding in the target History Capture Mobile Object.
	/// </summary>
	[DataContract]
	public class ChangeIndicatorBinding
	{
		/// <summary>
		/// The Name of the Property in the History Table.
		/// </summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// The name of the properties in the source Mobile Object (only the HCMO Mobile Object).
		/// </summary>
		[DataMember]
		public List<string> ChangedProperties
		{
			// Created on first read so the list is never null, also after deserialization.
			get { return LazyInitializer.EnsureInitialized(ref _changedProperties, () => new List<string>()); }
			set { _changedProperties = value; }
		}
		private List<string> _changedProperties;


	}
}
