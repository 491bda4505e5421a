/*
 * Represents an application user: identity fields, role memberships per group, localization and
 * mode flags. Each CheckPermissionAsync overload finds the first matching permission across the
 * user's roles through GetPermission, which resolves role names against the application's role
 * definitions. It then lets that permission compute whether it is enabled, and returns false when
 * nothing matches. Clone gives a copy whose localization and role list are separate from the
 * original's. SetFromSystemUserAsync fills identity fields from a data item describing the user.
 */
using Evdanex.AppStudio.Runtime;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [DebuggerDisplay("{Name}: {FullName}")]
    public class MobileUser
    {
        public const string TemplateUserName = "System.UserTemplate";

        private static readonly Logger Log = LogManager.GetLogger("MobileUser");
        /// <summary>
        /// Both are created on first read, so Roles and Localization never return null, even after
        /// a null assignment.
        /// </summary>
        private List<MobileUserRoleInGroup> _roles;
        private MobileUserLocalization _localization;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string ExternalName { get; set; }

        [DataMember]
        public List<MobileUserRoleInGroup> Roles { get => LazyInitializer.EnsureInitialized(ref _roles, () => new List<MobileUserRoleInGroup>()); set => _roles = value; }

        [DataMember]
        public MobileUserLocalization Localization { get => _localization ?? (_localization = new MobileUserLocalization()); set { _localization = value; } }

        [DataMember]
        public bool AllowOfflineMode { get; set; } = false;

        [DataMember]
        [DefaultValue(false)]
        public bool IsMultiLogon { get; set; } = false;

        [DataMember]
        [DefaultValue(false)]
        public bool IsDemo { get; set; } = false;

        /// <summary>
        /// IsTemplate and MultiTenantId carry no DataMember attribute, so data contract
        /// serialization leaves them out.
        /// </summary>
        public bool IsTemplate { get; set; } = false;

        #region Multitenant support

        public string MultiTenantId { get; set; }

        #endregion

        /// <summary>
        /// Limits the role search to groupName when one is given, and evaluates the permission with
        /// only the host as context.
        /// </summary>
        public async Task<bool> CheckPermissionAsync(MobileHost mh, string groupName, string objectName, MobilePermissionName mobilePermissionName, string specialName = null)
        {
            MobilePermission permission = GetPermission(mh, mobilePermissionName, specialName, groupName, objectName);
            if (permission == null)
            {
                return false;
            }

            try
            {
                return await permission.CalculateIsEnabledAsync(mh, null, null, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"CheckPermissionAsync(object={objectName}, group={groupName}, permission={mobilePermissionName}, specialName={specialName}): {ex.Message}");
                // Logs the call's arguments, then rethrows with a bare throw so the caller still
                // sees the original exception and stack trace.
                throw;
            }
        }

        private MobilePermission GetPermission(MobileHost mh, MobilePermissionName mobilePermissionName, string specialName, string groupName, string mobileObjectName)
        {
            // Walks the user's roles in list order, only those in groupName when it is given. Each
            // role definition is looked up by name, and unknown roles yield null and are skipped.
            // From each role it takes the first permission matching the permission name, special
            // name and object, then returns the first hit, so earlier roles take precedence.
            return Roles.Where(r => groupName == null || r.GroupName == groupName)
                   .Select(r => mh.Application.GetRole(r.RoleName))
                   .Select(role => role?.Permissions.FirstOrDefault(p => p.IsMatch(mobilePermissionName, specialName, mobileObjectName)))
                   .Where(permission => permission != null).FirstOrDefault();
        }

        /// <summary>
        /// Searches roles in every group. A null mobileObject leaves the object name null for
        /// matching, and diParent and np are passed on to the evaluation.
        /// </summary>
        public async Task<bool> CheckPermissionAsync(MobileHost mh, MobileObject mobileObject, MobilePermissionName mobilePermissionName, string specialName = null, DataItem diParent = null, NavigationPath np = null)
        {
            string objectName = mobileObject?.Name;
            MobilePermission permission = GetPermission(mh, mobilePermissionName, specialName, null, objectName);
            if (permission == null)
            {
                return false;
            }

            try
            {
                return await permission.CalculateIsEnabledAsync(mh, null, diParent, np).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"CheckPermissionAsync(object={objectName}, permission={mobilePermissionName}, specialName={specialName}): {ex.Message}");
                throw;
            }
        }

        public async Task<bool> CheckPermissionAsync(DataItem di, MobilePermissionName mobilePermissionName, string specialName = null, DataItem diParent = null, NavigationPath np = null)
        {
            // The host comes from di, or from diParent when di is null. The evaluation receives di
            // itself rather than the host.
            MobileHost mh = di?.MobileHost ?? diParent?.MobileHost;
            string objectName = di?.MobileObject?.Name;
            MobilePermission permission = GetPermission(mh, mobilePermissionName, specialName, null, objectName);
            if (permission == null)
            {
                return false;
            }

            try
            {
                return await permission.CalculateIsEnabledAsync(null, di, diParent, np).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"CheckPermissionAsync(object={objectName}, permission={mobilePermissionName}, specialName={specialName}): {ex.Message}");
                throw;
            }
        }

        public MobileUser Clone()
        {
            // MemberwiseClone copies fields shallowly, so Localization and Roles are replaced with
            // fresh copies. Each role entry is itself a shallow copy that still shares its Role
            // object.
            var copy = this.MemberwiseClone() as MobileUser;
            copy.Localization = this.Localization.Clone();
            copy.Roles = this.Roles.Select(r => r.Clone()).ToList();
            return copy;
        }

        public async Task SetFromSystemUserAsync(DataItem diUser, MobileApplication app)
        {
            string fullname = await diUser.GetStringAsync("FullName").ConfigureAwait(false);
            // FullName is always overwritten, even with null, while Name keeps its current value
            // when the item has none.
            FullName = fullname;
            string username = await diUser.GetStringAsync("Name").ConfigureAwait(false);
            if (username != null)
            {
                Name = username;
            }

            // ExternalName and MultiTenantId are read only when the item defines such a property;
            // otherwise the current values stay.
            if (diUser.GetProperty("ExternalName", false) != null)
            {
                fullname = await diUser.GetStringAsync("ExternalName").ConfigureAwait(false);
                ExternalName = fullname;
            }

            if (diUser.GetProperty("MultiTenantId", false) != null)
            {
                fullname = await diUser.GetStringAsync("MultiTenantId").ConfigureAwait(false);
                MultiTenantId = fullname;
            }
        }

        public bool HasRole(string roleName, string groupName = null)
        {
            // A null groupName matches the role in any group.
            return Roles.Any(i => i.RoleName == roleName && (groupName == null || groupName == i.GroupName));
        }
    }
}
