/*
 * Configures how one object is split by tenant group within a named context given by Id.
 * GetGroupIdAsync finds a data item's group value. When IsReference is set, it follows a reference
 * to another object's configuration for the same context. GetCriteria builds the filter that
 * limits an object to the current user's groups. It does so either through joins to referenced
 * objects, each filtered recursively, or through conditions on the group property taken from the
 * user's roles and RoleView. Missing configuration raises InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MultiTenantObjectConfiguration
    {
        public const string DefaultId = "Default";

        /// <summary>
        /// Maps a role name to a list view whose query criteria are applied for members of that
        /// role instead of the plain group condition.
        /// </summary>
        [DataMember]
        public Dictionary<string /*Role*/, string /*ListView*/> RoleView { get; set; } = new Dictionary<string, string>();

        public MultiTenantObjectConfiguration()
        {
            // A new configuration belongs to the "Default" context until Id is set.
            Id = DefaultId;
        }

        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Name of the property holding the group value. When IsReference is true, it names the
        /// reference property that leads to the object holding that value.
        /// </summary>
        [DataMember]
        public string GroupId { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsReference { get; set; }

        public async Task<object> GetGroupIdAsync(Runtime.DataItem di)
        {
            if (GroupId == null)
            {
                throw new InvalidOperationException("TenantId not configured in object '" + di.ObjectName + "' (context '" + Id + "')");
            }

            object groupId = null;
            Runtime.DataItemProperty groupIdProperty = di[GroupId, false];
            if (IsReference)
            {
                // Only the first referenced item is used, and its object's configuration for the
                // same context resolves the value recursively. If nothing is referenced, the value
                // stays null and the check below throws.
                Runtime.DataItem diRef = (await groupIdProperty.GetReferencedDataItemsAsync().ConfigureAwait(false)).FirstOrDefault();
                if (diRef != null)
                {
                    MobileObject mo = diRef.MobileObject;
                    MultiTenantObjectConfiguration mtConfig = mo.GetMultiTenantConfiguration(Id);
                    if (mtConfig == null)
                    {
                        throw new InvalidOperationException("MultiTenantConfiguration not found in '" + mo.Name + "' (context '" + Id + "')");
                    }
                    groupId = await mtConfig.GetGroupIdAsync(diRef).ConfigureAwait(false);
                }
            }
            else
            {
                groupId = await groupIdProperty.GetValueAsync().ConfigureAwait(false);
            }

            if (groupId == null)
            {
                throw new InvalidOperationException("GroupId not set (context '" + Id + "')");
            }
            return groupId;
        }

        public Filter GetCriteria(Runtime.MobileHost mh, MobileObject obj)
        {
            if (GroupId == null)
            {
                throw new InvalidOperationException("TenantId not configured in object '" + obj.Name + "' (context '" + Id + "')");
            }

            if (IsReference)
            {
                // The group property must be a reference with at least one target object, or the
                // configuration is rejected.
                MobileObjectProperty.ReferenceMetadata refMetadata = obj.GetProperty(GroupId)?.ReferenceInfo;
                if (refMetadata == null || refMetadata.ReferencedObjects.Count == 0)
                {
                    throw new InvalidOperationException("MultiTenant.GetCriteria: '" + GroupId + "' is not a reference in object '" + obj.Name + "' (context '" + Id + "')");
                }

                List<MobileJoin> joins = new List<MobileJoin>();
                foreach (var refObject in refMetadata.ReferencedObjects)
                {
                    MobileObject refObj = mh.Application.GetObject(refObject.ObjectName);
                    MultiTenantObjectConfiguration mtConfig = refObj?.GetMultiTenantConfiguration(Id);
                    if (mtConfig == null)
                    {
                        throw new InvalidOperationException("MultiTenantConfiguration not found in '" + refObject.ObjectName + "' (context '" + Id + "')");
                    }

                    // A target may give at most one property name, and more than one is rejected.
                    // With none, the join holds only the copied property joins.
                    string[] propertyNames = refObject.GetPropertyNames(mh.Application);
                    if (propertyNames.Length > 1)
                    {
                        throw new InvalidOperationException("MultiTenantConfiguration invalid dictionary in '" + refObject.ObjectName + "' (context '" + Id + "')");
                    }

                    // Each target's own tenant criteria are built recursively, and a target whose
                    // criteria come back null adds no join.
                    Filter criteria = mtConfig.GetCriteria(mh, refObj);
                    if (criteria != null)
                    {
                        // The inner join pairs GroupId with the target's property. It carries the
                        // target's criteria combined by And with the reference's lookup criteria.
                        MobileJoin join = new MobileJoin
                        {
                            Type = MobileJoinType.Inner,
                            LeftObjectName = obj.Name,
                            RightObjectName = refObject.ObjectName,
                            Criteria = Filter.Combine(FilterType.And, criteria, refObject.LookupCriteria)
                        };

                        foreach (string prop in propertyNames)
                        {
                            join.PropertyJoins.Add(new PropertyJoin { LeftPropertyName = GroupId, RightPropertyName = prop });
                        }
                        foreach (var pj in refObject.PropertyJoins)
                        {
                            join.PropertyJoins.Add(pj.Clone());
                        }

                        joins.Add(join);
                    }
                }

                if (joins.Count > 0)
                {
                    // The joins are returned together in a filter of type Or; with no joins the
                    // method goes on to return null.
                    return new Filter { Type = FilterType.Or, Joins = joins };
                }
            }
            else
            {
                List<string> accessAuthorized = new List<string>();
                List<Filter> criterias = new List<Filter>();
                // Only roles with both a group and a role name count. A role listed in RoleView
                // yields GroupId equal to the group, And that view's criteria. Otherwise a
                // multi-tenant-enabled role adds its group once to a shared In list. Example:
                // Admin in A mapped to view V, plus multi-tenant Clerk in B and in C, gives
                // (GroupId = A And V) Or GroupId In [B, C].
                foreach (var r in mh.CurrentUser.Roles)
                {
                    string groupName = r.GroupName;
                    string roleName = r.RoleName;
                    if (groupName != null && roleName != null)
                    {
                        if (RoleView.TryGetValue(roleName, out string viewName))
                        {
                            // A RoleView entry naming a list view the object lacks raises
                            // IndexOutOfRangeException rather than InvalidOperationException.
                            MobileObjectListView lv = obj.GetListView(viewName) ?? throw new IndexOutOfRangeException($"MultiTenant.GetCriteria: ListView '{viewName}' not found in object '{obj.Name}' (context '{Id}')");
                            Filter fc = lv.Query.Criteria.GetParsedFilter();
                            criterias.Add(Filter.Combine(FilterType.And, new FilterCondition(GroupId, groupName).ToFilter(), fc));
                        }
                        else
                        {
                            MobileUserRole role = mh.Application.GetRole(roleName);
                            if (role != null && role.IsMultiTenantEnabled)
                            {
                                if (!accessAuthorized.Contains(groupName))
                                {
                                    accessAuthorized.Add(groupName);
                                }
                            }
                        }
                    }
                }
                if (accessAuthorized.Count > 0)
                {
                    criterias.Add(new FilterCondition(GroupId, FilterConditionOperator.In, accessAuthorized.ToArray()).ToFilter());
                }
                if (criterias.Count > 0)
                {
                    return Filter.Combine(FilterType.Or, criterias.ToArray());
                }
            }

            // Reached when no join or condition applies, for example for a user without qualifying
            // roles.
            return null;
        }
    }
}
