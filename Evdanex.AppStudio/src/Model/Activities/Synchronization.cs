using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Waits until the records in Source have reached the server (Name "Wait"), or reloads them
    /// from the server (Name "Refresh"). Source is a record, a server call (MobileCall) or a list
    /// of them.
    /// </summary>
    [ActivityCategory(ActivityCategory.Data)]
    public class Synchronization : Activity
    {
        public enum Actions
        {
            Wait,
            Refresh,
        }

        // The same limits as for the records and calls of a server-side activity.
        private static readonly TimeSpan WaitDataItemTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan WaitCallTimeout = TimeSpan.FromMinutes(30);

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding(nameof(Name), 0, int.MaxValue, true, false, false, false),
                new ActivityBinding(nameof(Source), 0, int.MaxValue, true, false, false, false),
            });
        }

        /// <summary>
        /// The variable that holds the records, as stored.
        /// </summary>
        public string Source => GetSimpleProperty(nameof(Source))?.SerializedValue;

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            if (!Enum.TryParse(Name, false, out Actions action))
                throw MobileException.CreateError("Unknown Synchronization: " + Name);

            var source = await GetObjectSourceAsync(context, nameof(Source), true, nameof(Synchronization)).ConfigureAwait(false);

            // A single record or call is handled as a list of one; other values are skipped.
            var items = source is IEnumerable list && !(source is string) ? list.Cast<object>() : new[] { source };
            foreach (var item in items)
            {
                switch (item)
                {
                    case DataItem di:
                        await SynchronizeAsync(di, action, WaitDataItemTimeout).ConfigureAwait(false);
                        break;

                    case MobileCall mc:
                        await SynchronizeAsync(mc.BaseItem, action, WaitCallTimeout).ConfigureAwait(false);
                        break;
                }
            }

            return source;
        }

        private static Task SynchronizeAsync(DataItem di, Actions action, TimeSpan waitTimeout)
        {
            switch (action)
            {
                case Actions.Wait:
                    return di.WhenSynchronized(waitTimeout);

                default:
                    return di.RefreshFromServerAsync(false, true);
            }
        }
    }
}
