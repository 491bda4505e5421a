using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Runs Activities again and again while Condition is true, checking it before each pass, and
    /// returns the result of the last pass (null when the condition is false at once).
    /// </summary>
    [ActivityCategory(ActivityCategory.ControlFlow)]
    public class While : Activity
    {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding(nameof(Condition), 0, int.MaxValue, true, false, false, false),
                new ActivityBinding(PropertyNameActivities, 0, int.MaxValue, false, true, false, false)
            });
        }

        /// <summary>
        /// The condition as stored, an expression text such as "i &lt; 10".
        /// </summary>
        public string Condition => GetSimpleProperty(nameof(Condition))?.SerializedValue;

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            object result = null;
            while (await ExecuteConditionAsync(context, nameof(Condition)).ConfigureAwait(false))
            {
                result = await ExecuteAsync(PropertyNameActivities, context).ConfigureAwait(false);
            }
            return result;
        }
    }
}
