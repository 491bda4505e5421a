/*
 * Hands the activity's Name and context variables to the mobile host's ExecuteSystemActionAsync
 * and returns that task unchanged.
 */
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class SystemAction : Activity
    {
        protected override Task<object> OnExecuteAsync(ActivityContext context)
        {
            return context.MobileHost.Task.ExecuteSystemActionAsync(Name, context.GetAllVariables());
        }
    }
}
