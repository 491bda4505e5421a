/*
 * Defines a named role with permission and refusal lists, plus flags for everything-permitted,
 * subscription and multi-tenant behavior. Users refer to roles by name, and permission checks
 * match against the Permissions list here.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileUserRole
    {
        /// <summary>
        /// Created on first read, so Permissions and Refusals never return null.
        /// </summary>
        private List<MobilePermission> _permissions;
        private List<MobilePermission> _refusals;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string tidDescription { get; set; }

        [DataMember]
        public List<MobilePermission> Permissions { get => LazyInitializer.EnsureInitialized(ref _permissions, () => new List<MobilePermission>()); set => _permissions = value; }

        [DataMember]
        public bool IsEverythingPermitted { get; set; }

        [DataMember]
        public List<MobilePermission> Refusals { get => LazyInitializer.EnsureInitialized(ref _refusals, () => new List<MobilePermission>()); set => _refusals = value; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsSubscription { get; set; }

        #region Multi-tenant-support 

        /// <summary>
        /// When a user holds this role in a group and RoleView has no view for the role, the tenant
        /// GetCriteria adds that group to its In condition.
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool IsMultiTenantEnabled { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsFromDataSource { get; set; } = false;
        #endregion
    }
}
