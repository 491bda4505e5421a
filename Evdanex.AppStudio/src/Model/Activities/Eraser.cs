/*
 * Deletes a single DataItem, taken from the Object binding or, when no Object binding exists, from
 * the context value named by Name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using NLog;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    public class Eraser : Activity
    {
        static readonly Logger Log = LogManager.GetLogger("Eraser");

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding("Name", 0, int.MaxValue, true),
                new ActivityBinding("Object"),
            });
        }

        /// <summary>
        /// Resolution order: an Object binding that yields a value is used. An Object binding that
        /// yields null throws at once, with no fallback to Name. Without that binding, a non-empty
        /// Name is looked up in the context, and a null lookup throws with the name in the message.
        /// When ActivityBindings is null, nothing happens and null is returned.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            if (ActivityBindings != null)
            {
                object o = await GetObjectSourceAsync(context, "Object").ConfigureAwait(false);
                if (o == null)
                {
                    if (ContainsActivityBinding("Object"))
                    {
                        throw MobileException.CreateError("Missing object");
                    }
                    if (!string.IsNullOrEmpty(Name))
                    {
                        o = await context.GetValueAsync(Name).ConfigureAwait(false);
                        if (o == null)
                        {
                            throw MobileException.CreateError("Missing object '" + Name + "'");
                        }
                    }
                }
                // Reached when there is no Object binding and Name is empty.
                if (o == null)
                {
                    throw MobileException.CreateError("Missing object");
                }

                // Only DataItem values are deleted. Any other type is logged as a warning with its
                // full type name, and execution still completes without an error.
                var di = o as DataItem;
                if (di != null)
                {
                    await di.DeleteAsync().ConfigureAwait(false);
                }
                else
                {
                    Log.Warn("Unknown type '" + o.GetType().FullName + "'");
                }
            }

            return null;
        }
    }
}
