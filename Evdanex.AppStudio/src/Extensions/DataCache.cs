/*
 * Keeps values by key with optional time-based expiry, holding each value first through a strong
 * reference and later only through a weak one, so an idle value can be reclaimed by the garbage
 * collector before its entry is removed. Every public operation locks the one dictionary, and each
 * entry tracks its last access time. GetItem checks expiry on the spot for the entry it reads,
 * while Compact sweeps all entries. A DelayedTaskAggregator built in the constructor runs Compact
 * and is triggered again after each SetItem and after a Compact that leaves entries behind.
 * RemoveItem, Clear and expiry dispose an entry's value when the cache owns it.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Threading;

#endregion

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// TValue must be a reference type because values are held through WeakReference and null is
    /// what a miss returns.
    /// </summary>
    public sealed class DataCache<TKey, TValue> :
        IDisposable,
        IEnumerable<KeyValuePair<TKey, TValue>>
        where TValue : class
    {
        // ReSharper disable once StaticCharacteristicOrInstanceMember
        private readonly Dictionary<TKey, DataCacheItem> _cache = new Dictionary<TKey, DataCacheItem>();
        /// <summary>
        /// Returns a copy taken under the lock, so it can include entries whose values have been
        /// collected or have expired but have not been removed yet.
        /// </summary>
        public TKey[] Keys
        {
            get
            {
                lock (_cache)
                    return _cache.Keys.ToArray();
            }
        }
        public int Count { get { return this.Count(); } }

        /// <summary>
        /// _ttl is the age of last access after which an entry is removed; TimeSpan.MaxValue turns
        /// removal by age off.
        /// </summary>
        private readonly TimeSpan _ttl;
        /// <summary>
        /// _ttlStrongReference is the age of last access after which the entry drops its strong
        /// reference and keeps only a weak one; TimeSpan.MaxValue keeps the strong reference until
        /// removal.
        /// </summary>
        private readonly TimeSpan _ttlStrongReference;
        private readonly ExpirationType _expirationType;
        /// <summary>
        /// With expiry disabled no aggregator is created, GetItem skips the expiry check, Compact
        /// does nothing, and entries stay until removed or cleared.
        /// </summary>
        public DataCache() : this(TimeSpan.FromTicks(0), TimeSpan.FromTicks(0), ExpirationType.Disabled) { }
        /// <summary>
        /// One lifetime serves both limits, so the demotion limit is only reached when the removal
        /// limit is too, and the strong reference is held until the entry is removed.
        /// </summary>
        public DataCache(TimeSpan ttl, ExpirationType expirationType = ExpirationType.Sliding) : this(ttl, ttl, expirationType) { }
        public DataCache(TimeSpan ttl, TimeSpan ttlStrongReference, ExpirationType expirationType = ExpirationType.Sliding)
        {
            _ttl = ttl;
            _ttlStrongReference = ttlStrongReference;
            _expirationType = expirationType;
            // Inicjalizuj task tylko, jeżeli obsługiwana jest wygasalność danych
            if (_expirationType == ExpirationType.Disabled) return;
            // The sweep interval is the shorter of the two lifetimes but at least one minute: 30
            // seconds and 10 minutes give 30 seconds, which is raised to one minute.
            var time = new TimeSpan(Math.Min(_ttl.Ticks, _ttlStrongReference.Ticks));
            if (time.TotalMinutes < 1)
                time = TimeSpan.FromMinutes(1);
            _dtaCompact = new DelayedTaskAggregator(time, () => this.Compact());
        }
        private readonly DelayedTaskAggregator _dtaCompact;
        /// <summary>
        /// Disposes every entry, which disposes only values the cache owns, and then empties the
        /// dictionary, all under one lock.
        /// </summary>
        public void Clear()
        {
            lock (_cache)
            {
                foreach (var item in _cache.Values)
                {
                    item.Dispose();
                }
                _cache.Clear();
            }
        }
        /// <summary>
        /// Expired keys are gathered first and removed in a second pass because the dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        public void Compact()
        {
            if (_expirationType == ExpirationType.Disabled)
                return;
            var date = DateTime.UtcNow;
            // TimeSpan.MaxValue maps to the minimum DateTime, since subtracting it from the
            // current time would fall outside the DateTime range; no last access is earlier, so
            // that limit never fires.
            var dWeak = _ttl == TimeSpan.MaxValue ?
                new DateTime() :
                date - _ttl;
            var dStrong = _ttlStrongReference == TimeSpan.MaxValue ?
                new DateTime() :
                date - _ttlStrongReference;
            lock (_cache)
            {
                var toRemove = new List<TKey>();
                foreach (var kv in _cache)
                {
                    // The first argument, built from _ttl, is the removal limit and the second,
                    // from _ttlStrongReference, is the demotion limit; IsExpired also demotes old
                    // entries, so one sweep both removes and demotes.
                    if (kv.Value.IsExpired(dWeak, dStrong))
                        toRemove.Add(kv.Key);
                }
                foreach (var key in toRemove)
                    this.RemoveItem(key);
                // The next sweep is triggered only while entries remain; SetItem triggers it again
                // once something is added.
                if (_dtaCompact != null && _cache.Count > 0)
                    _dtaCompact.Execute(false);
            }
        }
        public TValue this[TKey key]
        {
            get { return this.GetItem(key, false); }
            set { this.SetItem(key, value); }
        }
        /// <summary>
        /// Returns null when the cache is disposed, the key is null or absent, or the value has
        /// been collected or has expired; in the last two cases the entry is removed. peek skips
        /// refreshing the access time, and remove takes a live entry out of the dictionary without
        /// disposing it, handing the value to the caller.
        /// </summary>
        public TValue GetItem(TKey key, bool peek = false, 
            bool remove = false)
        {
            lock(_cache)
            {
                if(IsDisposed)
                    return null;
                DataCacheItem item;
                if (key == null ||
                    !_cache.TryGetValue(key, out item))
                    return null;
                var weak = item.Data;
                if (weak != null)
                {
                    if (!peek)
                    {
                        // Under sliding expiry the access time is refreshed before the expiry
                        // check below, so a non-peek read always finds its live entry fresh; only
                        // peek reads or absolute expiry let a reached value expire here.
                        if (_expirationType == ExpirationType.Sliding)
                            item.LastAccess = DateTime.UtcNow;
                    }
                    if (_expirationType != ExpirationType.Disabled)
                    {
                        var date = DateTime.UtcNow;
                        var dWeak = _ttl < TimeSpan.MaxValue ? 
                            date - _ttl 
                            : DateTime.MinValue;
                        var dStrong = _ttlStrongReference < TimeSpan.MaxValue ? 
                            date - _ttlStrongReference 
                            : DateTime.MinValue;
                        // IsExpired may drop the entry's strong reference here, but the local
                        // already holds the value, so what this caller receives is unaffected.
                        if (item.IsExpired(dWeak, dStrong))
                            weak = null;
                    }

                    if (weak != null)
                    {
                        if (remove)
                            _cache.Remove(key);
                        return weak;
                    }
                }
                // This is reached for a collected or expired value; the item is removed here
                // and disposed, as in RemoveItem.
                this.RemoveItem(key);
                return null;
            }
        }
        /// <summary>
        /// Stores the value with both a strong and a weak reference and a fresh access time. With
        /// replace set, an existing entry is removed first and its value disposed if owned;
        /// otherwise the call returns false and keeps the old entry. takeOwnership decides whether
        /// RemoveItem, Clear or expiry later dispose the value. A null key throws from the
        /// dictionary lookup, and after Dispose the call throws ObjectDisposedException.
        /// </summary>
        public bool SetItem(TKey key, TValue data,
            bool replace = true, bool takeOwnership = true)
        {
            lock (_cache)
            {
                if(IsDisposed)
                    throw new ObjectDisposedException("DataCache");
                if(_cache.ContainsKey(key))
                {
                    if (replace)
                        this.RemoveItem(key);
                    else return false;
                }
                var cacheItem = new DataCacheItem
                {
                    WeakData = new WeakReference(data),
                    LastAccess = DateTime.UtcNow,
                    StrongData = data,
                    IsDataOwner = takeOwnership
                };
                _cache[key] = cacheItem;
                if(_dtaCompact != null)
                    _dtaCompact.Execute(false);
            }
            return true;
        }
        /// <summary>
        /// Returns false for an absent key; otherwise removes the entry and disposes it, which
        /// disposes the value only when the cache owns it.
        /// </summary>
        public bool RemoveItem(TKey key)
        {
            lock (_cache)
            {
                DataCacheItem item;
                if(!_cache.TryGetValue(key, out item))
                    return false;
                _cache.Remove(key);
                item.Dispose();
                return true;
            }
        }
        /// <summary>
        /// Changes whether RemoveItem, Clear and expiry dispose this value later; returns false if
        /// the key is absent.
        /// </summary>
        public bool ChangeItemOwnership(TKey key, 
            bool isOwner)
        {
            lock (_cache)
            {
                DataCacheItem item;
                if(!_cache.TryGetValue(key, out item))
                    return false;
                item.IsDataOwner = isOwner;
                return true;
            }
        }
        /// <summary>
        /// The selector sees only values still reachable, so entries whose values were collected
        /// stay in place; matching entries are taken out of the dictionary without being disposed.
        /// </summary>
        public void RemoveItems(Func<TValue, bool> selector)
        {
            lock (_cache)
            {
                var keys = _cache.Where(kv => 
                    { var data = kv.Value.Data;
                        return data != null && selector(data);
                    })
                    .Select(kv => kv.Key).ToList();
                foreach (var key in keys)
                    _cache.Remove(key);
            }
        }

        /// <summary>
        /// Keys are copied under the lock and each value is then read through the indexer outside
        /// it, so every read refreshes sliding access times, entries added meanwhile are not seen,
        /// and collected or expired entries are skipped and removed.
        /// </summary>
        IEnumerator<KeyValuePair<TKey, TValue>> 
            IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            List<TKey> keys;
            lock (_cache)
                keys = _cache.Keys.ToList();
            foreach (var key in keys)
            {
                var value = this[key];
                if (value == null) 
                    continue;
                yield return new KeyValuePair<TKey,TValue>(key,value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)this).GetEnumerator();
        }

        /// <summary>
        /// Holds one value as a strong reference while it is fresh and as a weak reference
        /// afterwards; all access happens under the cache's lock.
        /// </summary>
        private class DataCacheItem : IDisposable
        {
            public WeakReference WeakData { private get; set; }
            /// <summary>
            /// Prefers the strong reference; otherwise the weak target is read into a local first
            /// so it cannot be collected between that read and the IsAlive check.
            /// </summary>
            public TValue Data 
            {
                get {
                    var sd = StrongData;
                    if (sd != null)
                        return sd;
                    var wd = WeakData.Target;
                    return WeakData.IsAlive ? (wd as TValue) : null;
                }
            }
            public DateTime LastAccess { private get; set; }
            public TValue StrongData { private get; set; }
            public bool IsDataOwner { get; set; }
            /// <summary>
            /// Returns true when the last access is before the removal limit or the value has been
            /// collected. A kept entry that still holds a strong reference and was last accessed
            /// before the second limit swaps it for a weak one. Example: removal age 10 minutes,
            /// demotion age 2 minutes, last access 5 minutes ago: within 10 minutes so the entry
            /// stays, past 2 minutes so only a weak reference remains.
            /// </summary>
            internal bool IsExpired(DateTime lastAccessToRemove, 
                DateTime lastAccessToWeak)
            {
                var resultret = LastAccess < lastAccessToRemove;
                if (!resultret &&
                    StrongData == null &&
                    !WeakData.IsAlive)
                    resultret = true;
                if (!resultret &&
                    StrongData != null &&
                    LastAccess < lastAccessToWeak)
                {
                    WeakData = new WeakReference(StrongData);
                    StrongData = null;
                }
                return resultret;
            }
            /// <summary>
            /// An owned value is disposed only if it is still reachable and implements IDisposable;
            /// both references are cleared either way.
            /// </summary>
            public void Dispose()
            {
                if(IsDataOwner)
                {
                    var disp = this.Data as IDisposable;
                    if (disp != null)
                        disp.Dispose();
                }
                StrongData = null;
                WeakData = null;
            }
        }
        /// <summary>
        /// Once set, GetItem returns null and SetItem throws ObjectDisposedException.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Clear runs under the same lock that sets IsDisposed, so no SetItem can add an entry in
        /// between; a repeated call returns early, and the aggregator is disposed after the lock is
        /// released.
        /// </summary>
        public void Dispose()
        {
            lock (_cache)
            {
                if (IsDisposed) return;
                IsDisposed = true;
                this.Clear();
            }
            if (_dtaCompact != null)
                _dtaCompact.Dispose();
        }
    }
}
