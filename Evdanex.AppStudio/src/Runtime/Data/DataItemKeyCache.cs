/*
 * Batches single-record lookups by key into combined queries. GetDataItemAsync either queries
 * directly or enqueues the key into one of three queues, chosen by the online flag (null, true or
 * false), each guarded by locking the dictionary itself. A key already pending in a queue joins
 * that request instead of adding another. Enqueue then triggers that queue's
 * DelayedTaskAggregator, whose callback Execute drains the queue, groups the keys by object name
 * and runs one OR query per chunk of up to 50 keys on a detached task. Each caller's task
 * completes with its matching record, with null when none matched, or with the query's exception.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class DataItemKeyCache
    {
        public class QueueItem
        {
            public DataItemKey Key { get; set; }
            public MobileObject Object { get; set; }
            /// <summary>
            /// Continuations run asynchronously, so a caller awaiting this task does not run inline
            /// inside Execute's matching loop while other items are still being completed.
            /// </summary>
            public TaskCompletionSource<DataItem> TaskCompletionSource { get; set; } = new TaskCompletionSource<DataItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        private readonly ApplicationService _service;
        private readonly DelayedTaskAggregator _dtaAuto;
        private readonly DelayedTaskAggregator _dtaOnline;
        private readonly DelayedTaskAggregator _dtaOffline;

        public bool IsAggregateEnabled { get; set; } = true;

        private readonly Dictionary<string, QueueItem> _queueAuto = new Dictionary<string, QueueItem>();
        private readonly Dictionary<string, QueueItem> _queueOnline = new Dictionary<string, QueueItem>();
        private readonly Dictionary<string, QueueItem> _queueOffline = new Dictionary<string, QueueItem>();

        public DataItemKeyCache(ApplicationService service)
        {
            _service = service;

            // Each aggregator calls Execute for its own mode; the offline one is set up with half
            // the delay of the other two.
            _dtaAuto = new DelayedTaskAggregator(TimeSpan.FromSeconds(.1), () => Execute(null));
            _dtaOnline = new DelayedTaskAggregator(TimeSpan.FromSeconds(.1), () => Execute(true));
            _dtaOffline = new DelayedTaskAggregator(TimeSpan.FromSeconds(.05), () => Execute(false));
        }

        private Dictionary<string, QueueItem> GetQueue(bool? online)
        {
            if (!online.HasValue) return _queueAuto;
            else return (online == true ? _queueOnline : _queueOffline);
        }

        private void Execute(bool? online)
        {
            Dictionary<string, QueueItem> queue;

            var q = GetQueue(online);
            lock (q)
            {
                // Copying and clearing under the lock hands this batch off, so keys enqueued from
                // now on start a new batch rather than being lost or run twice.
                queue = new Dictionary<string, QueueItem>(q);
                q.Clear();
            }

            Dictionary<string, List<QueueItem>> queueByObject = new Dictionary<string, List<QueueItem>>();
            foreach (var key in queue.Keys)
            {
                var item = queue[key];
                var list = queueByObject.GetValueOrCreateNew(item.Key.ObjectName);
                list.Add(item);
            }

            foreach (var key in queueByObject.Keys)
            {
                var list = queueByObject[key];

                while (list.Count > 0)
                {
                    // Splits each object's keys into chunks of at most 50; for example, 120 keys
                    // give queries of 50, 50 and 20.
                    var cnt = Math.Min(list.Count, 50);
                    var toDo = list.Take(cnt).ToList();
                    list.RemoveRange(0, cnt);

                    SmartDispatcher.RunDetachedTask(async () =>
                    {
                        try
                        {
                            // Every item in a chunk was grouped under the same object name, so the
                            // first item's object stands for the whole chunk.
                            var mo = toDo[0].Object;
                            var warunki = toDo.Select(ab => mo.GetFilterForKey(ab.Key)).ToList();

                            var query = new MobileQuery
                            {
                                ObjectName = mo.Name,
                                Criteria = new Filter { Type = FilterType.Or, Filters = warunki }
                            };
                            var pocetnaCnt = warunki.Count;
                            // The filter count is passed twice, alongside the query and the mode.
                            var result = await _service.MobileHost.Data.GetAllDataAsync(query, null, online, default, pocetnaCnt, pocetnaCnt).ConfigureAwait(false);

                            foreach (DataItem di in result)
                            {
                                for (int i = warunki.Count - 1; i >= 0; i--)
                                {
                                    if (await warunki[i].ResolveAsync(di).ConfigureAwait(false))
                                    {
                                        toDo[i].TaskCompletionSource.TrySetResult(di);
                                        warunki.RemoveAt(i);
                                        toDo.RemoveAt(i);
                                    }
                                }
                            }
                            // Keys that no returned record matched complete with null rather than
                            // staying pending.
                            foreach (var item in toDo)
                            {
                                item.TaskCompletionSource.TrySetResult(null);
                            }
                        }
                        catch (Exception ex)
                        {
                            foreach (var item in toDo)
                            {
                                item.TaskCompletionSource.TrySetException(ex);
                            }
                        }
                    });
                }
            }
        }
        private Task<DataItem> Enqueue(DataItemKey key, bool? online)
        {
            var mo = _service.Application.GetObject(key.ObjectName, false);
            if (mo == null) throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Object: " + key.ObjectName, null);
            if (key.PropertyNames == null)
            {
                // Fills in the object's key property names on the caller's key object when it has
                // none, before the key string is built.
                key.PropertyNames = mo.KeyProperties.Select(p => p.Name).ToArray();
            }
            var jkey = key.ToString(true);

            var q = GetQueue(online);
            QueueItem item;
            lock (q)
            {
                // A key already waiting in this queue reuses the pending task, so duplicate
                // requests inside one batch cost only one filter.
                if (q.TryGetValue(jkey, out item)) return item.TaskCompletionSource.Task;
                item = new QueueItem()
                {
                    Key = key,
                    Object = mo
                };
                q[jkey] = item;
            }
            // The aggregator is triggered only after the lock has been released.
            if (online == null) this._dtaAuto.Execute();
            else if (online == true) this._dtaOnline.Execute();
            else this._dtaOffline.Execute();
            return item.TaskCompletionSource.Task;
        }
        public async Task<DataItem> GetDataItemAsync(DataItemKey key, bool? online = null)
        {
            if (this.IsAggregateEnabled)
            {
                // With aggregation on, a null mode goes to the auto queue.
                return await this.Enqueue(key, online).ConfigureAwait(false);
            }

            // Without aggregation, every call builds and runs its own query.
            return await this._service.MobileHost.Data.GetDataItemAsync(_service.Application.BuildQuery(key), online).ConfigureAwait(false);
        }
    }
}
