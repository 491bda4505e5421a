/*
 * Resolves a mobile object by the name that the ObjectName binding yields, creates a new data item
 * from it and, when Name is set, stores the item there. It then evaluates DialogName and
 * IsReadOnly and runs the Init binding, all inside a Progress Begin/End pair. In read-only mode
 * the host navigates to the item and the activity returns null. Otherwise the dialog's awaited
 * bool picks whether Commit or Cancel runs, and that binding's value becomes the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowDialog : Activity {
        /// <summary>
        /// Adds seven bindings to the inherited ones; Union leaves out any entry that
        /// ActivityBinding's equality treats as already inherited.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Name", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("ObjectName", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding("DialogName", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("Init", 0, Int32.MaxValue, false, true, false, false),
                new ActivityBinding("Commit", 0, Int32.MaxValue, false, true, false, false),
                new ActivityBinding("Cancel", 0, Int32.MaxValue, false, true, false, false),
                new ActivityBinding("IsReadOnly", 0, Int32.MaxValue, false, false, false, false),
            });
        }

        public string ObjectName => GetSimpleProperty(nameof(ObjectName))?.SerializedValue;
        /// <summary>
        /// With no stored property this falls back to false; Convert.ToBoolean also accepts
        /// convertible values such as the string "true".
        /// </summary>
        public bool IsReadOnly => Convert.ToBoolean(GetSimpleProperty(nameof(IsReadOnly))?.Value ?? false);
        public ActivityBinding Init => GetActivityBinding(nameof(Init));
        public ActivityBinding Commit => GetActivityBinding(nameof(Commit));
        public ActivityBinding Cancel => GetActivityBinding(nameof(Cancel));

        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            var name = (await ExecuteAsync("ObjectName", context).ConfigureAwait(false))?.ToString();
            // A null name is passed on as is, and a null lookup result raises an error quoting the
            // name.
            var mo = context.MobileHost.Application.GetObject(name);
            if (mo == null) {
                throw MobileException.CreateError($"Object '{name}' not found");
            }
            // End runs in the finally, so the progress indicator is closed even when item creation
            // or a binding throws. The three variables are declared outside the try so they are
            // still usable after it.
            context.MobileHost.Progress.Begin();
            DataItem diDialog;
            string dialogName;
            bool isReadOnly;
            try {
                diDialog = await mo.CreateDataItemAsync(context.MobileHost).ConfigureAwait(false);
                // The item is stored before Init runs, so the variable is already assigned while
                // the Init binding executes.
                if (Name != null) {
                    SetValue(Name, diDialog);
                }
                var o = await ExecuteAsync("DialogName", context).ConfigureAwait(false);
                dialogName = o?.ToString();
                o = await ExecuteAsync("IsReadOnly", context).ConfigureAwait(false);
                // A null result becomes false, but unlike the IsReadOnly property this hard cast
                // throws InvalidCastException for a non-bool value such as a string.
                isReadOnly = (bool)(o ?? false);
                await ExecuteAsync("Init", context).ConfigureAwait(false);
            }
            finally {
                context.MobileHost.Progress.End();
            }
            // Read-only mode skips the dialog, so neither Commit nor Cancel runs.
            if (isReadOnly) {
                context.MobileHost.Task.NavigateToDataItem(diDialog);
                return null;
            }
            // True from the dialog runs Commit and false runs Cancel; the chosen binding's value
            // is returned.
            if (await context.MobileHost.Task.ShowDialogAsync(diDialog, dialogName).ConfigureAwait(false)) {
                return await ExecuteAsync("Commit", context).ConfigureAwait(false);
            } else {
                return await ExecuteAsync("Cancel", context).ConfigureAwait(false);
            }
        }
    }
}
