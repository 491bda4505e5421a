/*
 * Counts items added from any thread and reports the average rate since construction. A lock
 * guards the running total, and the starting value counts toward Count but not toward the rate.
 */
using System;

namespace Evdanex.AppStudio.Net
{
    public class SpeedMeter
    {
        private readonly ulong _start;
        private ulong _count;
        private readonly DateTime _startTime;
        private readonly object _lock = new object();

        public SpeedMeter(ulong start = 0)
        {
            _start = start;
            _count = start;
            _startTime = DateTime.UtcNow;
        }

        public void Add(int count)
        {
            Add((ulong)count);
        }

        public void Add(ulong count)
        {
            // Adding zero returns early without taking the lock.
            if (count == 0) return;

            lock(_lock)
            {
                _count += count;
            }
        }

        public ulong Count
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        public ulong CountPerSecond
        {
            get
            {
                // Example: start 100, Count 1100 after 4 seconds gives 1000 / 4 = 250 per second.
                var c = (double)(this.Count - this._start);
                var t = (DateTime.UtcNow - _startTime).TotalSeconds;
                // Guards against zero elapsed time right after construction, and against negative
                // time if the clock moves back.
                if (t <= 0) return 0;
                try
                {
                    return (ulong)(c / t);
                }
                catch { return 0; }
            }
        }
    }
}
