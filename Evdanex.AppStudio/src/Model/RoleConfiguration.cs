/*
 * Holds a MobileQuery with RoleId and Name strings as serialized data and has no logic of its own.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class RoleConfiguration : IConfigurationWithQuery {
		
		[DataMember]
		public MobileQuery Query { get; set; }

		[DataMember]
		public string RoleId { get; set; }
		
		[DataMember]
		public string Name { get; set; }
		
	}
}
