/*
 * Collects property-change notifications from any thread into one shared static queue and later
 * raises them in batches through SmartDispatcher.BeginInvoke. AddToQueue merges repeated
 * sender/property pairs and, when no flush is pending, waits 100 ms and calls Execute. Execute
 * copies and clears the queue under its lock, then invokes each handler outside the lock. If new
 * items arrived meanwhile, it waits another 100 ms and runs again. The _planExecute flag, guarded
 * by the Queue lock, stops adds that arrive during a flush from starting a second chain.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    public static class PropertyChangedDispatcher
    {
        private static readonly Logger Log = LogManager.GetLogger("PropertyChangedDispatcher");

        /// <summary>
        /// One pending notification. When the same sender and property are queued again at the
        /// tail, Pc is replaced in place.
        /// </summary>
        private class Item
        {
            public object Sender;
            public string PropertyName;
            public System.ComponentModel.PropertyChangedEventHandler Pc;

            public bool Equals(Item obj)
            {
                return (Sender == obj.Sender) && (PropertyName == obj.PropertyName);
            }
        }

        /// <summary>
        /// Shared by all callers. It is also the lock object for both the queue and _planExecute.
        /// </summary>
        private static readonly List<Item> Queue = new List<Item>();

        private static void Execute()
        {
            List<Item> localQueue;

            lock(Queue)
            {
                if (Queue.Count == 0)
                {
                    // Nothing left to send, so mark that no flush is pending and the next
                    // AddToQueue will schedule one.
                    _planExecute = true;
                    return;
                }

                // Copying and clearing inside the lock lets handlers run without holding it, and
                // new adds go into a fresh batch.
                localQueue = new List<Item>(Queue);
                Queue.Clear();
            }

            if (localQueue.Count>0)
                SmartDispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        foreach (var i in localQueue)
                        {
                            try
                            {
                                // Each handler call stands alone: InvalidOperationException is
                                // dropped without logging, other exceptions are logged as
                                // warnings, and the loop moves on to the next item.
                                i.Pc(i.Sender, new System.ComponentModel.PropertyChangedEventArgs(i.PropertyName));
                            }
                            catch (System.InvalidOperationException)
                            {
                            }
                            catch (System.Exception ex)
                            {
                                Log.Warn(ex, "Property change executor");
                            }
                        }
                    }
                    finally
                    {
                        var execute = false;

                        lock (Queue)
                        {
                            // Items added while the handlers ran did not schedule a flush, because
                            // _planExecute was false, so this chain must deliver them.
                            if (Queue.Count>0)
                            {
                                execute = true;
                            }
                            else
                            {
                                _planExecute = true;
                            }
                        }

                        if (execute)
                        {
                            await Task.Delay(100).ConfigureAwait(false);
                            Execute();
                        }
                    }
                }, false);
        }

        /// <summary>
        /// When false, AddToQueue drops new notifications, but items already queued are still
        /// delivered.
        /// </summary>
        public static bool IsEnabled { get; set; }

        /// <summary>
        /// True means no flush is scheduled or running. It is read and changed only under the Queue
        /// lock.
        /// </summary>
        private static bool _planExecute = true;

        public static async void AddToQueue(object sender, System.ComponentModel.PropertyChangedEventHandler pc, string pn)
        {
            try
            {
                if (!IsEnabled || (pc == null))
                    return;

                var inv = false;
                lock(Queue)
                {

                    var queueLen = Queue.Count;

                    if(Queue.Count>0)
                    {
                        var lastQueueItem = Queue[queueLen - 1];
                        // Same sender (by reference) and property as the newest entry: only the
                        // latest handler is kept, and the entry keeps its place and is already
                        // waiting for a flush.
                        if ((lastQueueItem.Sender == sender) && (lastQueueItem.PropertyName == pn))
                        {
                            lastQueueItem.Pc = pc;
                            return;
                        }

                        // Otherwise remove the older entry for this pair so the new one goes to
                        // the tail; for example, [A.x, B.y] plus A.x becomes [B.y, A.x].
                        for (var queueIndex=queueLen-2;queueIndex>=0;queueIndex--)
                        {
                            var queueItemAtIndex = Queue[queueIndex];
                            if ((queueItemAtIndex.Sender == sender) && (queueItemAtIndex.PropertyName == pn))
                            {
                                Queue.RemoveAt(queueIndex);
                                break;
                            }
                        }
                    }

                    var item = new Item { Sender = sender, PropertyName = pn, Pc = pc };
                    Queue.Add(item);

                    // Only the add that flips the flag from true to false starts the delayed
                    // Execute.
                    inv = _planExecute;
                    _planExecute = false;
                }


                if (!inv)
                    return;

                await Task.Delay(100).ConfigureAwait(false);

                Execute();
            }
            catch
            {
            }
        }
    }
}
