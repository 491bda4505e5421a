/*
 * Locks several keys as one unit. WaitAsync takes one single-count SemaphoreSafe per distinct key
 * from a cache with a sliding one-hour expiry. It returns a handle whose Dispose releases every
 * semaphore acquired. The keys are sorted first, so callers that lock overlapping sets take them
 * in the same order.
 */
using Evdanex.AppStudio.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    public class MultiLock<T> : IDisposable
    {
        private readonly DataCache<T, SemaphoreSafe> _locks = new DataCache<T, SemaphoreSafe>(TimeSpan.FromHours(1), TimeSpan.FromMinutes(1), ExpirationType.Sliding);

        public async Task<IDisposable> WaitAsync(T[] items, CancellationToken ct)
        {
            // Duplicates are removed so no key is waited for twice. Sort uses T's default
            // comparer.
            var cases = new List<T>(items.Distinct());
            cases.Sort();

            // Collects the semaphores already acquired, so the catch block can release them if a
            // later wait fails or is cancelled.
            var mojeBlokady = new Item();
            try
            {
                var locky = new List<SemaphoreSafe>();
                lock (_locks)
                {
                    foreach (var item in cases)
                    {
                        // Only the first sorted key is tried without waiting inside the lock; the
                        // others are waited for after the lock is released, so a blocked wait does
                        // not hold up other callers.
                        var first = (locky.Count == 0);
                        var e = _locks[item];
                        if (e == null)
                        {
                            // A semaphore created for the first key starts at count 0, because
                            // this caller already owns it. One created for a later key starts at 1
                            // and is waited for below.
                            _locks[item] = e = new SemaphoreSafe(first ? 0 : 1, 1);

                            if (first)
                                mojeBlokady.Add(e);
                            else
                                locky.Add(e);
                        }
                        else if (first)
                        {
                            if (e.AcquireWithoutWait())
                                mojeBlokady.Add(e);
                            else
                                locky.Add(e);
                        }
                        else
                        {
                            locky.Add(e);
                        }
                    }
                }

                if (locky.Count > 0)
                {
                    // Waited in sorted order. A cancelled wait throws, and the catch block
                    // releases what was already held.
                    foreach (var cf in locky)
                    {
                        await cf.WaitAsync(ct).ConfigureAwait(false);
                        mojeBlokady.Add(cf);
                    }
                }
            }
            catch
            {
                mojeBlokady.Dispose();
                throw;
            }

            return mojeBlokady;
        }

        public void Dispose()
        {
            _locks.Dispose();
        }

        /// <summary>
        /// Holds the acquired semaphores. Dispose releases each one once, and is what callers of
        /// WaitAsync get back.
        /// </summary>
        class Item : IDisposable
        {
            private readonly List<SemaphoreSafe> _items = new List<SemaphoreSafe>();
            public void Dispose()
            {
                foreach (var item in _items)
                {
                    item.Release();
                }
            }
            public void Add(SemaphoreSafe value)
            {
                _items.Add(value);
            }

        }
    }
}
