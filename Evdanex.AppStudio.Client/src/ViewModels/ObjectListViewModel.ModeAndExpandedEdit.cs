using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public partial class ObjectListViewModel
    {
        public partial class ObjectItem
        {
            /// <summary>
            /// InsertOrLink when the path's relation lets an existing record be linked to the
            /// parent (many-to-many, or one-to-many with a link property on the parent's side),
            /// as the add command decides; Insert otherwise, also without a path or parent.
            /// </summary>
            public OperationMode ModeSafe
            {
                get
                {
                    var nav = NavigationPath;
                    var rl = nav?.Relation;
                    if (rl == null)
                        return OperationMode.Insert;
                    if (rl.IsManyToMany)
                        return OperationMode.InsertOrLink;
                    var parent = ObjectList?.Parent;
                    if (rl.IsOneToMany && parent != null && nav.GetRightObjectLinkPropertyName(MobileHost.Application, parent.ObjectName) != null)
                        return OperationMode.InsertOrLink;
                    return OperationMode.Insert;
                }
            }
        }

        /// <summary>
        /// Opens a record of the list on its own page for editing (the grid's edit button): the
        /// edit starts when the application allows it, and the page shows the list's editing view
        /// when the object mo has it.
        /// </summary>
        public async Task ExpandedEdit(MobileObject mo, DataItem di)
        {
            if (di == null)
                return;
            try
            {
                if (!di.IsEditing)
                {
                    if (!await MobileHost.ApplicationService.AllowEditDataItemAsync(di, false, Parent, SelectedObject?.NavigationPath).ConfigureAwait(false))
                        return;
                    await di.BeginEditAsync(false).ConfigureAwait(false);
                }
                var viewName = ViewNameForEditing != null && mo?.GetView(MobileObjectViewType.Edit, ViewNameForEditing) != null ? ViewNameForEditing : null;
                MobileHost.Task.NavigateToDataItem(di, viewName);
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }
    }
}
