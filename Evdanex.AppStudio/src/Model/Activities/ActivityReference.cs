/*
 * Runs an ActivityBinding that was stored earlier in the context variable named by Name, so a
 * binding held as a value can be invoked later. A missing variable, or one that is not a binding,
 * raises an error naming the reference.
 */
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Activity)]
    public class ActivityReference : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding { Name = "Name", MinCount = 0, MaxCount = int.MaxValue, IsRequired = true},
            });
        }

        /// <summary>
        /// GetValue searches entered activities innermost first and then the globals. The binding
        /// runs in the caller's own context.
        /// </summary>
        protected override Task<object> OnExecuteAsync(ActivityContext context)
        {
            if (context.GetValue(Name) is ActivityBinding b)
            {
                return ExecuteAsync(b, context);
            }
            throw MobileException.CreateError($"{nameof(ActivityReference)}: Activity '{Name}' not found.");
        }
    }
}
