/*
 * Pairs a role with a group for one user's membership; the role is kept as a Role object that
 * holds only its name.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [DebuggerDisplay("{RoleName} in {GroupName}")]
    public class MobileUserRoleInGroup
    {
        [DataMember]
        [JsonIgnore]
        [Obsolete("Use RoleName")]
        public MobileUserRole Role { get; set; }

        /// <summary>
        /// Setting a name replaces Role with a new role holding just that name, and null clears
        /// Role. Reading returns null while Role is null.
        /// </summary>
        [DataMember]
        public string RoleName { get => Role?.Name; set => Role = value != null ? new MobileUserRole { Name = value } : null; }

        [DataMember]
        public string GroupName { get; set; }

        internal MobileUserRoleInGroup Clone()
        {
            return this.MemberwiseClone() as MobileUserRoleInGroup;
        }
    }
}
