using Evdanex.AppStudio.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model 
{
    [DataContract()]
    [DebuggerDisplay("{Name}")]
    public class MobileObjectListView : IViewItemParameters, ITemplate, IRolePermissionConfiguration
    {
        [DataMember()]
        public string Name { get; set; }

        /// <summary>
        ///     Is the list view with specific name the default one.
        /// </summary>
        public bool GetIsDefault(string name)
        {
            // A null name never counts as default, even when Name is also null.
            return name != null && name == this.Name;
        }

        /// <summary>
        /// Gets or sets the name of the view.
        /// </summary>
        [DataMember()]
        public string tidDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the name of the view used for browsing the filter options.
        /// </summary>
        [DataMember()]
        public string FilterViewName { get; set; }

        /// <summary>
        /// The name of the view as used in the handler. This can be changed for testing purposes.
        /// </summary>
        [DataMember()]
        public string ViewName { get; set; }

        /// <summary>
        /// Defaults to true, so the filter shows unless the configuration turns it off.
        /// </summary>
        [DataMember()]
        [DefaultValue(true)]
        public bool IsFilterVisible { get; set; } = true;

        /// <summary>
        /// Contains the name of the object, e.g. Brand which will show the query used to create data items,
        /// as well as the view used to display the results in the list (and filter).
        /// </summary>
        [DataMember()]
        public MobileQuery Query { get; set; }

        public bool IsValidForQuickFind
        {
            get
            {
                // Quick find needs a Query; a list without one is never valid for it.
                if(this.Query != null)
                {
                    return this.Query.IsValidForQuickFind;
                }
                return false;
            }
        }

        [DataMember()]
        public MobileObjectTreeView TreeView { get; set; }

        /// <summary>
        /// Contains the name of the parameters, when configured.
        /// </summary>
        [DataMember()]
        public MobileParametersSettings Parameters { get; set; }

        [DataMember()]
        public Filter Criteria { get; set; }

        /// <summary>
        /// The roles that are allowed at runtime.
        /// </summary>
        [DataMember()]
        public List<MobileUserRole> AllowedRoles { get; set; }

        /// <summary>
        /// The roles that are denied at runtime.
        /// </summary>
        [DataMember()]
        public List<MobileUserRole> DeniedRoles { get; set; }

        #region ITemplate
        /// <summary>
        /// The key is the escaped Name, e.g. "My List" becomes "My%20List"; a null Name gives an
        /// empty key.
        /// </summary>
        public string TemplateKey => Uri.EscapeDataString(Name ?? "");
        
        /// <summary>
        /// Unescapes before comparing, so a key produced by TemplateKey matches its own Name again.
        /// </summary>
        public bool IsTemplateKeyEqual(string key) => Uri.UnescapeDataString(key) == this.Name;
        #endregion

        /// <summary>
        ///     Retrieves all IParameters that are defines within this list parameter set.
        /// </summary>
        /// <returns>List of MobileParameter objects to be consumed.</returns>
        public List<MobileParameter> GetParameters()
        {
            // Without a Query there are no parameters; a new empty list is returned rather than
            // null.
            if(this.Query != null)
            {
                return this.Query.GetParameters();
            }
            else
            {
                return new List<MobileParameter>();
            }
        }

        public void ChangeTranslationId(Func<string, string> map)
        {
            // Only the display text id is remapped; Name stays unchanged, so template keys do not
            // move.
            this.tidDisplayName = map.Invoke(this.tidDisplayName);
        }

        /// <summary>
        /// Permission is checked first, so a user without the role never reaches Criteria
        /// evaluation; with no Criteria the list is allowed for any permitted user.
        /// </summary>
        public async Task<bool> GetIsAllowedAsync(MobileUser user, Runtime.DataItem diParent)
        {
            if(!this.GetPermission(user))
            {
                return false;
            }

            if(this.Criteria == null)
            {
                return true;
            }

            // The result depends on the parent item, so the same user may be allowed under one
            // parent and refused under another.
            return await this.Criteria.ResolveAsync(diParent).ConfigureAwait(false);
        }
    }
}
