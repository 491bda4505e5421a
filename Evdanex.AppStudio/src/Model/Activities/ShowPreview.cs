/*
 * Shows a preview of the record stored in the context under the variable given by Name, with an
 * optional view name from the ViewName binding, and does not wait for the preview to close.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowPreview : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Name", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding("ViewName", 0, Int32.MaxValue, false, false, false, false),
            });
        }
        public string ViewName => GetSimpleProperty(nameof(ViewName))?.SerializedValue;
        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // The record is looked up in the context under the value of Name.
            var value = await context.GetValueAsync(Name).ConfigureAwait(false);
            // A value that is not a DataItem reaches ShowPreview as null.
            var di = value as DataItem;
            // A ViewName result that is not a string is passed on as null.
            var viewName = await ExecuteAsync("ViewName", context).ConfigureAwait(false) as string;
            // The preview is shown without waiting; awaiting Task.CompletedTask only keeps the
            // method asynchronous.
            context.MobileHost.Task.ShowPreview(di, viewName);
            await Task.CompletedTask;
            // This step yields no result.
            return null;
        }
    }
}
