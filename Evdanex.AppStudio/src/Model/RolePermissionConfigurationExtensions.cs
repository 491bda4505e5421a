using System.Linq;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Role permissions of list views, notifications and conditional styles: the allowed and the
	/// denied roles, matched by role name.
	/// </summary>
	public static class RolePermissionConfigurationExtensions
	{
		/// <summary>
		/// True when the configuration restricts by role at all.
		/// </summary>
		public static bool GetHasRolePermission(this IRolePermissionConfiguration rpc)
		{
			return rpc.AllowedRoles?.Count > 0 || rpc.DeniedRoles?.Count > 0;
		}

		/// <summary>
		/// The explicit setting of a role: true when allowed, false when denied, null when the role
		/// is in neither list.
		/// </summary>
		public static bool? GetPermission(this IRolePermissionConfiguration rpc, string roleName)
		{
			if (rpc.AllowedRoles?.Any(r => r.Name == roleName) == true)
				return true;
			if (rpc.DeniedRoles?.Any(r => r.Name == roleName) == true)
				return false;
			return null;
		}

		/// <summary>
		/// Whether the user passes: a denied role of the user refuses; when allowed roles are set
		/// the user needs one of them; without any restriction everybody passes.
		/// </summary>
		public static bool GetPermission(this IRolePermissionConfiguration rpc, MobileUser user)
		{
			if (!rpc.GetHasRolePermission())
				return true;
			var userRoles = user?.Roles.Where(r => r.Role != null).Select(r => r.Role.Name).ToList() ?? new System.Collections.Generic.List<string>();
			if (rpc.DeniedRoles?.Any(r => userRoles.Contains(r.Name)) == true)
				return false;
			if (rpc.AllowedRoles?.Count > 0)
				return rpc.AllowedRoles.Any(r => userRoles.Contains(r.Name));
			return true;
		}

		/// <summary>
		/// Sets the role allowed (true), denied (false) or back to no explicit setting (null).
		/// </summary>
		public static void SetPermission(this IRolePermissionConfiguration rpc, MobileUserRole role, bool? state)
		{
			if (rpc.AllowedRoles == null)
				rpc.AllowedRoles = new System.Collections.Generic.List<MobileUserRole>();
			if (rpc.DeniedRoles == null)
				rpc.DeniedRoles = new System.Collections.Generic.List<MobileUserRole>();
			rpc.AllowedRoles.RemoveAll(r => r.Name == role.Name);
			rpc.DeniedRoles.RemoveAll(r => r.Name == role.Name);
			if (state == true)
				rpc.AllowedRoles.Add(role);
			else if (state == false)
				rpc.DeniedRoles.Add(role);
		}
	}
}
