/*
 * Keeps a reference-counted set of DataItemFile entries keyed by Id and runs a background loop
 * that passes each entry that still has subscribers to MobileFile.PoolChangesAsync.
 * SubscribeToChange adds or reuses an entry, raises its count and signals the loop. Disposing the
 * returned handle lowers the count, and the loop drops entries whose count has reached zero on its
 * next pass. Between passes the loop pauses for up to five seconds, and Check cuts that pause
 * short. Dispose only sets a flag, which the loop tests at the top of each iteration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Threading;


namespace Evdanex.AppStudio.Runtime
{
    public class FilePoolManager : IDisposable
    {
        /// <summary>
        /// There is one entry per file Id. Count is the number of live subscription handles, and
        /// the scan loop removes the entry once Count is zero or below.
        /// </summary>
        private class FilePool
        {
            public DataItemFile DataItemFile;
            public int Count;
        }

        /// <summary>
        /// A new instance is created before every five-second pause in the scan loop, and Check
        /// cancels whichever instance is current. Before the first pause it is null, so Check then
        /// does nothing.
        /// </summary>
        private CancellationTokenSource _ctsWait;

        public void Check()
        {
            _ctsWait?.Cancel();
        }


        /// <summary>
        /// SubscribeToChange and the loop itself both set this, and the loop waits on it before
        /// each pass.
        /// </summary>
        private readonly AsyncAutoResetEvent _allowScan = new AsyncAutoResetEvent(false);
        private readonly Dictionary<int, FilePool> _fileChangePool = new Dictionary<int, FilePool>();

        private bool _isDisposed;

        public FilePoolManager(MobileFile mf)
        {
            SmartDispatcher.RunDetachedTask(async () =>
            {
                try
                {
                    // The flag is only checked here, after the previous pass's wait and delay have
                    // finished.
                    while (!_isDisposed)
                    {
                        await _allowScan.WaitAsync().ConfigureAwait(false);

                        var chagedItems = new List<DataItemFile>();
                        // Entries are collected under the dictionary lock, but the
                        // PoolChangesAsync calls run after the lock is released, so
                        // SubscribeToChange is not held up while files are pooled.
                        lock (_fileChangePool)
                        {
                            var ids = new List<int>();
                            foreach (var id in _fileChangePool.Keys)
                            {
                                var item = _fileChangePool[id];
                                if (item.Count > 0)
                                {
                                    chagedItems.Add(item.DataItemFile);
                                }
                                else
                                {
                                    ids.Add(id);
                                }
                            }

                            // Removal runs as a second loop because changing the dictionary while
                            // enumerating its Keys would throw.
                            foreach (var id in ids)
                            {
                                _fileChangePool.Remove(id);
                            }
                        }

                        // While any entry is active, the event is set again before the pass, so
                        // the next iteration does not block and the loop keeps polling every five
                        // seconds. With no active entries, the loop waits until the next
                        // subscription.
                        if (chagedItems.Count > 0)
                        {
                            // if we don't allow parallel Scans -> we allow 2 scans now
                            _allowScan.Set();

                            foreach (var dif in chagedItems)
                            {
                                try
                                {
                                    // A failure for one file is swallowed, so the remaining files
                                    // in this pass are still pooled.
                                    await mf.PoolChangesAsync(dif, false).ConfigureAwait(false);
                                }
                                catch
                                {
                                }
                            }
                        }


                        _ctsWait = new CancellationTokenSource();
                        try
                        {
                            // A cancellation from Check throws here, and the empty catch absorbs
                            // it, ending the pause early.
                            await Task.Delay(TimeSpan.FromSeconds(5.0), _ctsWait.Token).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            });
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }


        /// <summary>
        /// Returns a handle whose Dispose undoes this one subscription. Subscriptions with the same
        /// Id share one entry: two calls give Count 2, and the entry survives until both handles
        /// are disposed. The entry keeps the most recently passed dif.
        /// </summary>
        public IDisposable SubscribeToChange(DataItemFile dif)
        {
            lock (_fileChangePool)
            {
                if (!_fileChangePool.TryGetValue(dif.Id, out var item))
                {
                    item = new FilePool();
                    _fileChangePool[dif.Id] = item;
                }
                lock (item)
                {
                    item.DataItemFile = dif;
                    item.Count++;
                    _allowScan.Set();
                }

                return new FilePoolItem { FilePool = item };
            }
        }

        private class FilePoolItem : IDisposable
        {
            public FilePool FilePool { get; set; }

            /// <summary>
            /// Clearing FilePool makes a second Dispose do nothing, so each handle decrements the
            /// count once.
            /// </summary>
            public void Dispose()
            {
                var item = FilePool;

                if (item == null)
                {
                    return;
                }

                lock (item)
                {
                    item.Count--;
                }

                FilePool = null;
            }
        }
    }
}
