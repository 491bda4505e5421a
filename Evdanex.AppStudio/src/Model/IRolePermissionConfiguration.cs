
namespace Evdanex.AppStudio.Model
{
    public interface IRolePermissionConfiguration
    {
        /// <summary>
        /// Pole określajace rolę użytkownika zobowiązanego do wykonania danej akcji.
        /// </summary>
        System.Collections.Generic.List<MobileUserRole> AllowedRoles { get; set; }
        /// <summary>
        /// Allowed roles and denied roles are two separate lists, each settable.
        /// </summary>
        System.Collections.Generic.List<MobileUserRole> DeniedRoles { get; set; }
    }
}
