/*
 * Batches actions. Execute appends an action to a shared list and signals a DelayedTaskAggregator
 * with a 100 ms delay. That aggregator then runs every queued action in one pass, on the UI thread
 * for Foreground and on a background task for Background.
 */
using System;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Threading
{
    public class SimpleActionAggregator
    {
        private SimpleActionAggregator(bool uiThread)
        {
            _dtaProcess = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), ProcessItems, uiThread);
        }

        public static SimpleActionAggregator Foreground { get; } = new SimpleActionAggregator(true);
        public static SimpleActionAggregator Background { get; } = new SimpleActionAggregator(false);

        private DelayedTaskAggregator _dtaProcess;
        private List<Action> _list = new List<Action>();
        public void Execute(Action a)
        {
            lock (_list)
                _list.Add(a);
            _dtaProcess.Execute();
        }

        /// <summary>
        /// The list is copied and cleared under the lock, so actions added during the pass go to
        /// the next batch. An exception from one action is swallowed so the rest still run.
        /// </summary>
        private void ProcessItems()
        {
            List<Action> list;
            lock (_list)
            {
                list = new List<Action>(_list);
                _list.Clear();
            }

            foreach (var action in list)
            {
                try
                {
                    action.Invoke();
                }
                catch
                {
                }
            }
        }
    }
}
