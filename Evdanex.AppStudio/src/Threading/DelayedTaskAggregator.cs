/*
 * Debounces and throttles callbacks. Each Execute call puts a weak reference to the instance, with
 * a due time, into a per-queue list in the static CacheSignalled dictionary. One background loop,
 * started by the static constructor, wakes on DoLoop or at the nearest due time and takes due
 * instances while the queue still has free slots. It runs each one's action or task on the UI
 * thread or on a background task. OnExecutedLocked returns the slot and the busy count, and wakes
 * the loop again when needed. All shared state, static and per instance, is changed only under
 * lock on CacheSignalled.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    public sealed class DelayedTaskAggregator : IDisposable
    {
        #region Fileds

        static readonly Logger Log = LogManager.GetLogger("DelayedTaskAggregator");
        private readonly Action _action;
        private readonly Func<Task> _funcTask;
        /// <summary>
        /// Set once in Register; a null queue name becomes the default queue "".
        /// </summary>
        private string _queueName;
        private bool _uiThread;
        /// <summary>
        /// Keyed by queue name, each list holds the instances signalled and not yet taken by the
        /// loop. The dictionary is also the lock object for every piece of shared state in this
        /// class.
        /// </summary>
        static readonly Dictionary<string, List<WeakReference<DelayedTaskAggregator>>> CacheSignalled = new Dictionary<string, List<WeakReference<DelayedTaskAggregator>>>();
        /// <summary>
        /// Created once in Register, so the same reference object is added and removed and list
        /// Contains and Remove match it by reference. Being weak, a pending entry does not keep an
        /// abandoned aggregator alive; the loop drops dead entries.
        /// </summary>
        private WeakReference<DelayedTaskAggregator> _cacheItem;
        static readonly AsyncAutoResetEvent DoLoop = new AsyncAutoResetEvent(false);

        /// <summary>
        /// Remaining number of instances per queue that may run at the same time. The loop lowers
        /// it when it starts one and ReleaseQueue raises it. Queue names not listed get
        /// DefaultQueueSize through GetQueueFreeSlots.
        /// </summary>
        static readonly Dictionary<string, int> QueueFreeSlots = new Dictionary<string, int>
        {
            { "", DefaultQueueSize },
            { QueuePropertyChanged, 100 },
            { QueueRefreshFromServer, 15 },
            { QueueBindableValue, 100 },
            { QueueSizeChanged, 100 }
        };

        public const string QueuePropertyChanged = "PropertyChanged";
        public const string QueueRefreshFromServer = "RefreshFromServer";
        public const string QueueBindableValue = "BindableValue";
        public const string QueueSizeChanged = "SizeChanged";
        private const int DefaultQueueSize = 1000;

        /// <summary>
        /// Pending plus running count. AddIsBusy creates a new _tcsIsReady when it goes from 0 to
        /// 1, and the Task completes when the count is back at 0.
        /// </summary>
        private int _busyCount;

        private TaskCompletionSource<int> _tcsIsReady;
        public TimeSpan Delay { get; set; }
        private static readonly TimeSpan DelaySizeChanged = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// UTC ticks at which the instance is due; 0 makes it due at once.
        /// </summary>
        private long _signalTime;
        private bool _isExecuting;
        /// <summary>
        /// Set by the loop when the instance is due again while its previous run is still going;
        /// OnExecutedLocked then wakes the loop so the pending entry runs next.
        /// </summary>
        private bool _executeAgain;
        private bool _immediateExecute;

        #endregion

        private void Register(TimeSpan delay, string queueName = null, bool uiThread = false)
        {
            Delay = delay;
            _queueName = queueName ?? "";
            _uiThread = uiThread;
            _cacheItem = new WeakReference<DelayedTaskAggregator>(this);
        }

        /// <summary>
        /// Removes a pending entry and gives back its busy count. An entry the loop already took is
        /// no longer in the list, so a running callback's count is released by OnExecutedLocked
        /// instead.
        /// </summary>
        private void Unregister()
        {
            lock (CacheSignalled)
            {
                if (_cacheItem == null)
                    return;

                List<WeakReference<DelayedTaskAggregator>> list;
                CacheSignalled.TryGetValue(_queueName, out list);
                if (list == null)
                    return;

                if (list.Remove(_cacheItem))
                {
                    _busyCount--;
                    if (_busyCount == 0)
                        _tcsIsReady.TrySetResult(0);
                }
            }
        }

        static DelayedTaskAggregator()
        {
            SmartDispatcher.RunDetachedTask(
                async () =>
                {
                    // Ticks until the nearest due entry, computed on the previous pass;
                    // long.MaxValue means nothing is timed and only a DoLoop signal can wake the
                    // loop.
                    var delay = long.MaxValue;
                    // The DoLoop wait is kept across passes. When the timeout wins WhenAny, the
                    // same pending wait is reused, so a later Set is still seen rather than
                    // consumed by an abandoned waiter.
                    Task task = null;
                    while (true)
                    {
                        // The kept wait already finished, so a signal came in; scan again without
                        // waiting.
                        if (task != null && task.IsCompleted)
                        {
                            task = null;
                        }
                        else
                        {
                            if (task == null)
                                task = DoLoop.WaitAsync();

                            if (delay >= long.MaxValue)
                            {
                                await task.ConfigureAwait(false);
                                task = null;
                            }
                            else
                            {
                                // The delay is in ticks; for example 500000 ticks is a 50 ms
                                // timeout.
                                var completed = await Task.WhenAny(task, Task.Delay(new TimeSpan(delay))).ConfigureAwait(false);
                                await completed.ConfigureAwait(false);
                                if (completed == task)
                                    task = null;
                            }
                        }

                        // Entries whose _signalTime is at or before this instant are due.
                        var now = DateTime.UtcNow.Ticks;
                        // Recomputed below as the smallest wait over all queues that still have
                        // free slots.
                        delay = long.MaxValue;
                        var toExecute = new List<DelayedTaskAggregator>();
                        lock (CacheSignalled)
                        {
                            foreach (var queueName in CacheSignalled.Keys)
                            {
                                var list = CacheSignalled[queueName];
                                if (list.Count == 0)
                                    continue;

                                var freeSlots = GetQueueFreeSlots(queueName);
                                // A full queue is skipped and adds no timer; ReleaseQueue reports
                                // the first freed slot so OnExecutedLocked wakes the loop.
                                if (freeSlots == 0)
                                    continue;

                                var minDelay = delay;
                                // Indices of entries to drop from the list: those taken to run and
                                // dead weak references.
                                var nullRefs = new List<int>();
                                // Stops taking entries once the queue's slots are used up; the
                                // remaining due entries wait for a release.
                                for (var i = 0; freeSlots > 0 && i < list.Count; i++)
                                {
                                    DelayedTaskAggregator dta;
                                    if (list[i].TryGetTarget(out dta))
                                    {
                                        var d = dta._signalTime - now;
                                        if (d <= 0)
                                        {
                                            // Still running from an earlier pass. The entry stays
                                            // in the list, and the flag makes OnExecutedLocked
                                            // wake the loop when that run ends.
                                            if (dta._isExecuting)
                                            {
                                                dta._executeAgain = true;
                                            }
                                            else
                                            {
                                                // Marked under the lock, so the same instance cannot
                                                // be started twice at once.
                                                dta._isExecuting = true;
                                                toExecute.Add(dta);
                                                nullRefs.Add(i);
                                                freeSlots--;
                                            }
                                        }
                                        else if (minDelay > d)
                                        {
                                            minDelay = d;
                                        }
                                    }
                                    else
                                    {
                                        nullRefs.Add(i);
                                    }
                                }

                                if (toExecute.Count > 0)
                                    QueueFreeSlots[queueName] = freeSlots;

                                // Removed from the back so the earlier indices stay valid; for
                                // example, for indices 1 and 4, 4 is removed first, then 1.
                                for (var i = nullRefs.Count - 1; i >= 0; i--)
                                    list.RemoveAt(nullRefs[i]);

                                // A queue with no free slots adds no timeout, because its next run
                                // depends on a release, not on time.
                                if (freeSlots > 0 && delay > minDelay)
                                    delay = minDelay;
                            }
                        }

                        // Callbacks start after the lock is released. Each one ends in
                        // OnExecutedLocked in a finally block, so the slot and busy count come
                        // back even when the callback throws.
                        foreach (var dta in toExecute)
                        {
                            // A task callback takes precedence over an action. Each constructor
                            // sets only one of them.
                            if (dta._funcTask != null)
                            {
                                if (dta._uiThread)
                                    SmartDispatcher.BeginInvoke(
                                        async () =>
                                        {
                                            try
                                            {
                                                await dta._funcTask.Invoke().ConfigureAwait(false);
                                            }
                                            finally
                                            {
                                                dta.OnExecutedLocked();
                                            }
                                        });
                                else
                                    SmartDispatcher.RunDetachedTask(
                                        async () =>
                                        {
                                            try
                                            {
                                                await dta._funcTask.Invoke().ConfigureAwait(false);
                                            }
                                            finally
                                            {
                                                dta.OnExecutedLocked();
                                            }
                                        });
                            }
                            else if (dta._action != null)
                            {
                                if (dta._uiThread)
                                    SmartDispatcher.BeginInvoke(
                                        () =>
                                        {
                                            try
                                            {
                                                dta._action.Invoke();
                                            }
                                            finally
                                            {
                                                dta.OnExecutedLocked();
                                            }
                                        });
                                else
                                    SmartDispatcher.RunDetachedTask(
                                        () =>
                                        {
                                            try
                                            {
                                                dta._action.Invoke();
                                            }
                                            finally
                                            {
                                                dta.OnExecutedLocked();
                                            }
                                        });
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Returns a completed task if the instance has never been busy. Otherwise returns the
        /// current busy period's task, which completes when every pending and running call has
        /// finished. A later Execute after completion starts a new task, so callers should take the
        /// task after signalling.
        /// </summary>
        public Task WhenIsReadyAsync()
        {
            lock (CacheSignalled)
            {
                return _tcsIsReady?.Task ?? Task.CompletedTask;
            }
        }


        private void OnExecutedLocked()
        {
            var executeAgain = false;
            lock (CacheSignalled)
            {
                _isExecuting = false;
                _busyCount--;
                executeAgain = _executeAgain;
                _executeAgain = false;
                // A result of true means the queue was full and the loop had skipped it, so the
                // loop must be woken.
                if (ReleaseQueue(_queueName))
                    executeAgain = true;

                if (_busyCount == 0)
                {
                    _tcsIsReady.TrySetResult(0);
                }
            }

            if (executeAgain)
                DoLoop.Set();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AddIsBusy()
        {
            lock (CacheSignalled)
            {
                if (_busyCount == 0)
                {
                    // RunContinuationsAsynchronously keeps awaiters of WhenIsReadyAsync from
                    // running inline inside TrySetResult while the lock is held.
                    _tcsIsReady = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                _busyCount++;
            }
        }

        /// <summary>
        /// Gives back one slot and reports whether the queue had been full; for example 0 becomes 1
        /// and returns true, while 14 becomes 15 and returns false. The caller holds the lock.
        /// </summary>
        private static bool ReleaseQueue(string qn)
        {
            var freeSlots = QueueFreeSlots[qn] + 1;
            QueueFreeSlots[qn] = freeSlots;

            return freeSlots == 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetQueueFreeSlots(string qn)
        {
            if (!QueueFreeSlots.TryGetValue(qn, out var freeSlots))
                freeSlots = DefaultQueueSize;

            return freeSlots;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static List<WeakReference<DelayedTaskAggregator>> GetQueueList(string qn)
        {
            List<WeakReference<DelayedTaskAggregator>> list;
            CacheSignalled.TryGetValue(qn, out list);
            if (list == null)
                CacheSignalled[qn] = list = new List<WeakReference<DelayedTaskAggregator>>();

            return list;
        }


        #region Ctors
        public DelayedTaskAggregator(TimeSpan delay, Action action, bool uiThread) : this(delay, action, null, uiThread)
        { }

        /// <param name="immediateExecute">True runs an Execute that finds nothing pending at once;
        /// only the calls that follow it wait for the delay.</param>
        public DelayedTaskAggregator(TimeSpan delay, Action action, string queueName = null, bool uiThread = false, bool immediateExecute = false)
        {
            _action = action;
            _immediateExecute = immediateExecute;

            Register(delay, queueName, uiThread);
        }

        public DelayedTaskAggregator(TimeSpan delay, Func<Task> funcTask, bool uiThread) : this(delay, funcTask, null, uiThread)
        { }

        public DelayedTaskAggregator(TimeSpan delay, Func<Task> funcTask, string queueName = null, bool uiThread = false)
        {
            _funcTask = funcTask;

            Register(delay, queueName, uiThread);
        }

        /// <summary>
        /// Size-changed aggregators run on the UI thread in the SizeChanged queue, which allows 100
        /// at a time.
        /// </summary>
        public static DelayedTaskAggregator CreateSizeChanged(Action action, TimeSpan delay)
        {
            return new DelayedTaskAggregator(delay, action, QueueSizeChanged, true);
        }

        public static DelayedTaskAggregator CreateSizeChanged(Action action)
        {
            return new DelayedTaskAggregator(DelaySizeChanged, action, QueueSizeChanged, true);
        }

        public static DelayedTaskAggregator CreateSizeChanged(Func<Task> funcTask)
        {
            return new DelayedTaskAggregator(DelaySizeChanged, funcTask, QueueSizeChanged, true);
        }
        #endregion

        public void Execute(bool immediately = false)
        {
            if (_isDisposed)
                return;

            var freeSlots = 0;
            lock (CacheSignalled)
            {
                // Nothing pending or running: an immediate aggregator runs this call at once.
                if (_immediateExecute && _busyCount == 0)
                    immediately = true;

                // The due time is reset on every call, even when the entry is already pending, so
                // repeated calls push the run back. With a 100 ms Delay, calls at 0 ms and 60 ms
                // give one run at about 160 ms.
                _signalTime = immediately ? 0 : (DateTime.UtcNow + Delay).Ticks;

                var list = GetQueueList(_queueName);
                // Already pending: only the new due time applies, and the busy count is not raised
                // twice.
                if (list.Contains(_cacheItem))
                    return;

                AddIsBusy();
                list.Add(_cacheItem);
                freeSlots = GetQueueFreeSlots(_queueName);
            }

            // Wakes the loop so it recomputes its timeout with the new due time. With the queue
            // full, a later release wakes it instead.
            if (freeSlots > 0)
                DoLoop.Set();
        }

        #region IDisposable

        private bool _isDisposed;

        /// <summary>
        /// Stops further Execute calls from queuing and drops a pending entry; a callback already
        /// running still finishes.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            Unregister();
        }

        #endregion
    }
}
