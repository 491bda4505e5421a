/*
 * Serializable identity of an object as four unchecked strings: internal and external id and name.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class ObjectConfiguration
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string ExternalId { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string ExternalName { get; set; }
	}
}
