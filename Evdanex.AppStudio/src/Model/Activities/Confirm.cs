/*
 * Evaluates three message texts, then either skips the prompt because the auto-confirm condition
 * holds or asks the host to confirm. It then runs the confirm-side child bindings or the
 * cancel-side ones, and returns the outcome as a boxed boolean.
 */
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Provides a method to request a confirmation.
    /// </summary>
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class Confirm : Activity
    {
        #region Overrides

        /// <summary>
        /// Message is a simple value, and OnDefault and OnCancel each accept any number of child
        /// activities.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Message", 0, int.MaxValue, isSimpleValue: true),
                new ActivityBinding("AutoConfirmCondition", 0),
                new ActivityBinding("OnDefault", 0, int.MaxValue, false, true, false, false),
                new ActivityBinding("OnCancel", 0, int.MaxValue, false, true, false, false),
                new ActivityBinding("MessageDefault", 0),
                new ActivityBinding("MessageCancel", 0),
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // All three texts are evaluated before the condition, so their side effects happen
            // even when the prompt is skipped; a null result stays null through the
            // null-conditional call.
            string msg = (await ExecuteAsync("Message", context).ConfigureAwait(false))?.ToString();
            string msgDefault = (await ExecuteAsync("MessageDefault", context).ConfigureAwait(false))?.ToString();
            string msgCancel = (await ExecuteAsync("MessageCancel", context).ConfigureAwait(false))?.ToString();

            // When this is true the prompt is never shown and the confirm branch runs directly.
            bool res = await ExecuteConditionAsync(context, "AutoConfirmCondition").ConfigureAwait(false);

            if (!res)
            {
                res = await context.MobileHost.Task.ConfirmAsync(msg, msgDefault, msgCancel).ConfigureAwait(false);
            }

            if (res)
            {
                // On confirmation, OnOK runs before OnDefault.
                await ExecuteAsync("OnOK", context).ConfigureAwait(false);
                await ExecuteAsync("OnDefault", context).ConfigureAwait(false);
            }
            else
            {
                await ExecuteAsync("OnCancel", context).ConfigureAwait(false);
            }

            return res;
        }

        #endregion
    }
}
