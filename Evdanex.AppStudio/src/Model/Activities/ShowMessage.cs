/*
 * Shows a text message through the host's task service and waits for it before the step completes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowMessage : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Message", 0, Int32.MaxValue, true, false, false, false),
            });
        }
        public string Message => GetSimpleProperty(nameof(Message))?.SerializedValue;
        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // A null Message result gives a null message, and any other value is turned into text
            // with ToString.
            var msg = (await ExecuteAsync("Message", context).ConfigureAwait(false))?.ToString();
            // The message is returned as the step's result once the message has been dismissed.
            await context.MobileHost.Task.ShowMessageAsync(msg).ConfigureAwait(false);
            return msg;
        }
    }
}
