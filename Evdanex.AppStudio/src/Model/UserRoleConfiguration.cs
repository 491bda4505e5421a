/*
 * Holds a MobileQuery, user and role strings, and RoleName and GroupName parameters that are
 * created on first read. LogOnConfiguration.ClearDataForClient replaces a set instance with a new
 * one, leaving Query and every string null.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class UserRoleConfiguration : IConfigurationWithQuery {
		
		[DataMember]
		public MobileQuery Query { get; set; }

		[DataMember]
		public string UserId { get; set; }
		
		[DataMember]
		public string UserName { get; set; }
		
		[DataMember]
		public string RoleId { get; set; }

		MobileParameter _roleName;
		[DataMember]
		public MobileParameter RoleName {
			get {
				return LazyInitializer.EnsureInitialized(ref _roleName);
			}
			set {
				_roleName = value;
			}
		}
		
		MobileParameter _groupName;
		[DataMember]
		public MobileParameter GroupName {
			get {
				return LazyInitializer.EnsureInitialized(ref _groupName);
			}
			set {
				_groupName = value;
			}
		}
		
	}
}
