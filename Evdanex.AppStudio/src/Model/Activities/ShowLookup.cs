/*
 * Opens a lookup for one property of the data item held in the Name variable and waits until it
 * finishes. The Commit and Cancel bindings are each wrapped in a TryCatch that carries the id of
 * one task created here, and both are serialized to JSON for the host. View item data for the
 * property comes from walking up the dynamic views of the current "vi" view item, with the default
 * View as fallback. The item may be put into edit mode around the lookup, and global variables
 * from the finished task are copied into the context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowLookup : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Name", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding("PropertyName", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding("Commit", 0, Int32.MaxValue, false, true, false, false),
                new ActivityBinding("Cancel", 0, Int32.MaxValue, false, true, false, false),
                new ActivityBinding("Editing", 0, Int32.MaxValue, false, false, false, false),
            });
        }

        public string PropertyName => GetSimpleProperty(nameof(PropertyName))?.SerializedValue;
        public bool? Editing => (bool?)GetSimpleProperty(nameof(Editing))?.Value;
        public ActivityBinding Commit => GetActivityBinding(nameof(Commit));
        public ActivityBinding Cancel => GetActivityBinding(nameof(Cancel));

        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // Here Name is a variable name whose value must be a DataItem; anything else raises an
            // error.
            var diTmp = await context.GetValueAsync(Name).ConfigureAwait(false);
            var di = diTmp as DataItem;
            if (di == null) {
                throw MobileException.CreateError("'DataItem' 'Name' is null");
            }
            var tmp = await ExecuteAsync("PropertyName", context).ConfigureAwait(false);
            var pn = tmp?.ToString();
            var prop = di.GetProperty(pn);
            if (prop == null) {
                // The property name comes from the PropertyName binding, and a name the item does
                // not know is an error.
                throw MobileException.CreateError($"Missing property '{pn}'");
            }
            var abCommit = GetActivityBinding("Commit");
            var task = TryCatch.CreateTask();
            var tTryCatch = new TryCatch();
            // Both wrappers carry this task's id, and the activity later awaits the same task to
            // learn that the lookup is over.
            tTryCatch.SetTaskId(task.Id);
            // Without a Commit binding the wrapper is still serialized, only with nothing added to
            // its Try section.
            if (abCommit != null) {
                tTryCatch.AddItems("Try", abCommit.Activities);
            }
            var abCommitJson = await tTryCatch.ToJsonAsync(context).ConfigureAwait(false);
            var abCancel = GetActivityBinding("Cancel");
            var tryCatch = new TryCatch();
            tryCatch.SetTaskId(task.Id);
            if (abCancel != null) {
                tryCatch.AddItems("Try", abCancel.Activities);
            }
            var abCancelJson = await tryCatch.ToJsonAsync(context).ConfigureAwait(false);
            ViewItemData vid = null;
            var viewItem = await context.GetValueAsync("vi").ConfigureAwait(false) as IViewItem;
            if (viewItem != null) {
                // Each pass reads the view of the current view item. A view bound to this same
                // DataItem is asked for view item data. A view bound to another item stops the
                // search. Otherwise the walk moves on to ParentViewItem, so a missing view or a
                // missing parent ends the loop.
                while (vid == null && viewItem != null) {
                    // Check the dynamic view; it can be for the parent 'DataItem'
                    var dv = viewItem.GetView();
                    if (dv != null) {
                        if (dv.DataItem == di) {
                            // If this view has no data for the property, vid stays null and the
                            // walk goes on to the parent view.
                            vid = await GetViewItemDataAsync(di, dv.ViewType, dv.ViewName, pn).ConfigureAwait(false);
                        } else {
                            break;
                        }
                    }
                    viewItem = dv?.ParentViewItem;
                }
            }
            if (vid == null) {
                // Fallback when no dynamic view supplied data: the item's default View with no
                // view name.
                vid = await GetViewItemDataAsync(di, MobileObjectViewType.View, null, pn).ConfigureAwait(false);
            }
            // If editing is not specified, we will use the current IsEditing state
            var editing = await ExecuteAsync("Editing", context).ConfigureAwait(false);
            // Editing is turned on here only when the binding gives true and the item is not
            // already editing. Null or false leaves the edit state alone, and an edit that was
            // already open is neither begun nor ended here. A non-bool, non-null value throws at
            // the cast.
            var autoEdit = editing != null && (bool)editing && !di.IsEditing;
            try {
                if (autoEdit) {
                    await di.BeginEditAsync(false).ConfigureAwait(false);
                }
                di.MobileHost.Task.ShowLookup(prop, null, abCommitJson, abCancelJson, vid);
                // Blocks until the task completes; its result carries the GlobalVariables copied
                // below.
                var result = await task.Task.ConfigureAwait(false);
                foreach (var name in result.GlobalVariables.Keys) {
                    // If we modify global variables, we must not overwrite local variables
                    context.SetGlobalValue(name, result.GlobalVariables[name]);
                }
                // The edit begun here is ended only after the global variables have been copied.
                if (autoEdit) {
                    await di.EndEditAsync().ConfigureAwait(false);
                }
            }
            catch {
                // On any failure an edit begun here is cancelled. Errors from cancelling are
                // swallowed so that the bare throw rethrows the original exception with its stack
                // trace.
                try {
                    if (autoEdit) {
                        await di.CancelEditAsync().ConfigureAwait(false);
                    }
                }
                catch {
                }
                throw;
            }

            return null;
        }
        /// <summary>
        /// Returns null when the item has no such view or the view has no data for the property.
        /// </summary>
        private static async Task<ViewItemData> GetViewItemDataAsync(DataItem di, MobileObjectViewType viewType, string viewName, string pn) {
            MobileObjectView mov = await di.GetViewAsync(viewType, viewName).ConfigureAwait(false);
            ViewItemData vid = null;
            if (mov != null) {
                vid = await mov.GetViewItemDataAsync(pn, di).ConfigureAwait(false);
            }
            return vid;
        }
    }
}
