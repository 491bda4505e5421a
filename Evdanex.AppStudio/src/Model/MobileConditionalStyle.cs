/*
 * A style that applies only when its conditions hold. The conditions are split into static checks
 * and dynamic checks. The static checks compare the input mode and the current user's role
 * permission. The dynamic check, IsMatchDynamicAsync, evaluates per data item whether the property
 * is required and whether the Criteria filter resolves true. IsDynamicConditional reports whether
 * any dynamic check is set. IsConditional also counts role permissions. IsInput is left out of
 * both.
 */
namespace Evdanex.AppStudio.Model
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using Extensions;
    using Runtime;

    [DataContract]
    public class MobileConditionalStyle : IRolePermissionConfiguration
    {
        MobileStyle _style;

        [DataMember]
        public MobileStyle Style { get { return LazyInitializer.EnsureInitialized(ref _style, () => new MobileStyle()); } set { _style = value; } }

        /// <summary>
        /// When IsPropertyRequired is true, than condition matches for To-be entered (required) property in EditDataItem otherwise not.
        /// </summary>
        [DataMember]
        public bool? IsPropertyRequired { get; set; }

        [DataMember]
        public bool? IsInput { get; set; }

        #region IRolePermissionConfiguration
        [DataMember]
        public Filter Criteria { get; set; }

        /// <summary>
        /// List of roles allowed to see/use. If empty (= null or List.Length=0) then everybody can see/use.
        /// </summary>
        [DataMember]
        public List<MobileUserRole> AllowedRoles { get; set; }

        /// <summary>
        /// List of roles denied to see/use. If empty (= null or List.Length=0) then nobody is denied.
        /// </summary>
        [DataMember]
        public List<MobileUserRole> DeniedRoles { get; set; }

        #endregion IRolePermissionConfiguration

        public bool IsDynamicConditional
        {
            get
            {
                // Any non-null value counts, including false, because false selects properties
                // that are not required.
                if (IsPropertyRequired != null)
                    return true;
                if (Criteria != null && !Criteria.IsEmpty)
                    return true;
                return false;
            }
        }
        public bool IsConditional
        {
            get
            {
                if (IsDynamicConditional)
                    return true;
                if (this.GetHasRolePermission())
                    return true;
                return false;
            }
        }

        public MobileConditionalStyle ShallowClone()
        {
            // MemberwiseClone copies only references, so Style, Criteria and the role lists are
            // shared with the original.
            return (MobileConditionalStyle)MemberwiseClone();
        }

        public bool IsMatchStaticInput(bool isInput)
        {
            if (IsInput != null)
                return IsInput.Value == isInput;
            return true;
        }

        public bool IsMatchStaticPermission(MobileHost mh)
        {
            // With no host there is no user to check, so the style matches.
            return mh == null || this.GetPermission(mh.CurrentUser);
        }
        public async Task<bool> IsMatchDynamicAsync(DataItem di, DataItemProperty dip)
        {
            if (IsPropertyRequired != null)
            {
                if (dip == null)
                    return false;
                // Required-state is resolved only while the item is editing; otherwise it is
                // treated as false. So IsPropertyRequired = false also matches items that are not
                // being edited.
                var isRequired = di != null && di.IsEditing ? await dip.Metadata.GetIsRequiredResolveAsync(di).ConfigureAwait(false) : false;
                if (isRequired != IsPropertyRequired.Value)
                    return false;
            }
            if (Criteria != null)
            {
                // A criteria check needs a data item; without one the style never matches.
                if (di == null)
                    return false;
                if (!await Criteria.ResolveAsync(di).ConfigureAwait(false))
                    return false;
            }
            return true;
        }
    }
}
