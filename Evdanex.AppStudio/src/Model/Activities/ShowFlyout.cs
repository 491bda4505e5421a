/*
 * Shows a data item in a flyout. The Source binding is resolved first, and the ViewType and
 * ViewName bindings are evaluated only when that source is a DataItem. Their values go to the
 * host's ShowFlyout. Any other source shows nothing, and the activity returns null in both cases.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowFlyout : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Source", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("ViewType", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("ViewName", 0, Int32.MaxValue, false, false, false, false),
            });
        }
        public string ViewType {
            // With no stored value the getter reports View, the same default that execution starts
            // from.
            get { return GetSimpleProperty("ViewType")?.SerializedValue ?? MobileObjectViewType.View.ToString(); }
            set { SetSimpleProperty("ViewType", value, MobileObjectType.Text); }
        }
        public string Source => GetSimpleProperty(nameof(Source))?.SerializedValue;
        public string ViewName => GetSimpleProperty(nameof(ViewName))?.SerializedValue;
        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            var source = await GetObjectSourceAsync(context, "Source", false).ConfigureAwait(false);
            if (source is DataItem di) {
                var viewType = MobileObjectViewType.View;
                // A null or non-string result keeps View. A string must match an enum member name
                // exactly, because this Enum.Parse overload is case-sensitive; any other string
                // throws ArgumentException.
                if (await ExecuteAsync("ViewType", context).ConfigureAwait(false) is string vt) {
                    viewType = (MobileObjectViewType)Enum.Parse(typeof(MobileObjectViewType), vt);
                }
                // The as-cast turns a missing or non-string view name into null, and that null is
                // passed on to the host.
                var vn = await ExecuteAsync("ViewName", context).ConfigureAwait(false) as string;
                context.MobileHost.Task.ShowFlyout(di, viewType, vn);
            }
            return null;
        }
    }
}
