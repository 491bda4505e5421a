/*
 * Resolves the Source binding to a DataItem and asks that item's host to show a menu for it,
 * passing the activity's Name; on success the activity returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowMenu : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Name", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("Source", 0, Int32.MaxValue, false, false, false, false),
            });
        }
        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // The as-cast turns any non-DataItem source into null, so such a source also raises
            // the error.
            var di = (await GetObjectSourceAsync(context, "Source").ConfigureAwait(false)) as DataItem;
            if (di == null) {
                throw MobileException.CreateError("DataItem 'Source' is null");
            }

            di.MobileHost.Task.ShowMenu(di, Name);
            return null;
        }
    }
}
