/*
 * Stores the Activity binding object itself, not its evaluated result, as a global value under
 * this activity's Name, and returns that binding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Provides a method to store an activity binding as a global value.
    /// </summary>
    [ActivityCategory(ActivityCategory.Activity)]
    public class Definition : Activity
    {
        #region Overrides

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Activity", 0, int.MaxValue, isSimpleValue: true),
            });
        }

        protected override Task<object> OnExecuteAsync(ActivityContext context)
        {
            // The binding is fetched without being executed, so it can be run later by whoever
            // reads the global value.
            var a = GetActivityBinding("Activity", false);

            // With an empty Name nothing is stored, but the binding is still returned.
            if (!string.IsNullOrEmpty(Name))
            {
                context.SetGlobalValue(Name, a);
            }

            return Task.FromResult<object>(a);
        }

        #endregion
    }
}
