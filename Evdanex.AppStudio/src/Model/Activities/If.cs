/*
 * Branching activity: it evaluates the Condition binding as a boolean and then runs either the
 * Then binding or the Else binding, returning that branch's result.
 */
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class If : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding("Condition", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("Then", 0, int.MaxValue, false, true, false, false),
                new ActivityBinding("Else", 0, int.MaxValue, false, true, false, false)
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // Only one branch is executed per run, so the other branch's activities and side
            // effects do not happen.
            if (await ExecuteConditionAsync(context, "Condition").ConfigureAwait(false))
            {
                return await ExecuteAsync("Then", context).ConfigureAwait(false);
            }
            else
            {
                return await ExecuteAsync("Else", context).ConfigureAwait(false);
            }
        }
    }
}
