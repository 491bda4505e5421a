/*
 * Collects undo work for a multi-step data change and runs it in RollbackAsync. The registered
 * actions run first, then the registered records, each list in reverse order of registration. A
 * record still being edited has its edit canceled, and any other record is deleted. Each failing
 * step is logged as a warning, and the remaining steps still run.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    public class DataTransaction
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        readonly List<Func<Task>> _restoreActions = new List<Func<Task>>();
        readonly List<DataItem> _restoreItems = new List<DataItem>();
        bool _wasRollback;

        public void Add(DataItem di)
        {
            _restoreItems.Add(di);
        }

        public void Add(Func<Task> action)
        {
            _restoreActions.Add(action);
        }

        public async Task RollbackAsync()
        {
            // Runs at most once. Reverse changes the lists in place, so entries added afterwards
            // are never run.
            if (_wasRollback) return;
            _wasRollback = true;
            _restoreActions.Reverse();
            foreach (var action in _restoreActions)
                try
                {
                    await action().ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    Log.Warn(x, $"Transaction rollback action");
                }
            _restoreItems.Reverse();
            foreach (var di in _restoreItems)
                try
                {
                    if (di.IsEditing)
                        await di.CancelEditAsync().ConfigureAwait(false);
                    else
                        await di.DeleteAsync().ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    Log.Warn(x, $"Transaction rollback cancelEdit/delete");
                }
        }
    }
}
