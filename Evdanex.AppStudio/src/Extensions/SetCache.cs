/*
 * Records keys that expire after a time to live, built on DataCache with one shared placeholder
 * object stored as every value.
 */
using System;

namespace Evdanex.AppStudio.Extensions
{
    public sealed class SetCache<TKey> : IDisposable
    {
        /// <summary>
        /// Static, so a strong reference always remains and a present key never reads as collected.
        /// </summary>
        private static readonly object EmptyItem = new object();
        private readonly DataCache<TKey, object> _cache;
        public SetCache(TimeSpan ttl, ExpirationType expirationType = ExpirationType.Sliding)
        {
            _cache = new DataCache<TKey, object>(ttl, expirationType);
        }
        public bool IsDisposed { get { return _cache.IsDisposed; } }
        public void Dispose()
        {
            _cache.Dispose();
        }
        /// <summary>
        /// With peek false the check refreshes sliding expiry, as any read would.
        /// </summary>
        public bool Contains(TKey key, bool peek)
        {
            return _cache.GetItem(key, peek) != null;
        }
        /// <summary>
        /// Setting an existing key replaces it and restarts its lifetime.
        /// </summary>
        public void Set(TKey key)
        {
            _cache[key] = EmptyItem;
        }
    }
}
