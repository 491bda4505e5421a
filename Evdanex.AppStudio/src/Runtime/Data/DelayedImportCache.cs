/*
 * Holds deferred import records per item id, together with a reference count for each id. Append
 * stores a record under its ItemId and counts a reference to each id it lists as a relative.
 * AddReferenceToDelayedImport and ReleaseDelayedImport let callers hold ids; when a count drops to
 * zero, the entry is removed and its records release their relatives in turn, so removal can
 * cascade. Every method locks the same dictionary, and nested calls rely on that lock being
 * reentrant.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using System.Collections.Generic;
using System.Linq;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class DelayedImportCache
    {
        private class CacheItem
        {
            /// <summary>
            /// Starts at zero; once ReleaseDelayedImport brings it to zero or below, the entry is
            /// removed.
            /// </summary>
            public int RefCount { get; set; }
            public List<DelayedImportItem> List { get; } = new List<DelayedImportItem>();
        }

        /// <summary>
        /// Zero means no database has been adopted yet; merging another cache sets it.
        /// </summary>
        public long DatabaseId { get; internal set; }

        private readonly Dictionary<int, CacheItem> _cache = new Dictionary<int, CacheItem>();

        public DelayedImportCache()
        {
            this.DatabaseId = 0;
        }

        /// <summary>
        /// Returns the live list, not a copy, so code in this class reads it inside the lock.
        /// </summary>
        private List<DelayedImportItem> this[int id]
        {
            get
            {
                lock (_cache)
                {
                    _cache.TryGetValue(id, out CacheItem item);
                    return item?.List;
                }
            }
        }

        internal void Append(DelayedImportItem wi)
        {
            lock (this._cache)
            {
                int id = wi.ItemId;
                // Every relative id the item lists is counted once, and Remove later
                // releases once per relative id, so the two stay balanced.
                this.GetInitializedCacheItem(id).List.Add(wi);

                for (int i = 0; i < wi.RelativeItemIds.Count; i++)
                {
                    this.AddReferenceToDelayedImport(wi.RelativeItemIds[i]);
                }
            }
        }

        /// <summary>
        /// Also true for an entry created only by AddReferenceToDelayedImport, whose list is empty.
        /// </summary>
        public bool Contains(int id)
        {
            return this[id] != null;
        }

        /// <summary>
        /// Vrne dodatne podatke za uvoz. Klici te metode so lahko "safe".
        /// </summary>
        /// <param name="id">Identifikator zapisa</param>
        /// <returns>Array zapisov (DelayedImportItem) za uvoz.</returns>
        public DelayedImportItem[] GetSafeDelayedImportItems(int id)
        {
            lock (this._cache)
            {
                var data = this[id];
                if (data != null)
                {
                    // Returns a copy, so the caller can iterate it after the lock is released; the
                    // result is null when the id has no entry.
                    return data.ToArray();
                }
            }
            return null;
        }

        private CacheItem GetInitializedCacheItem(int id)
        {
            lock (this._cache)
            {
                this._cache.TryGetValue(id, out CacheItem item);
                if (item == null)
                {
                    // Entries are created on demand, so an id can be referenced before any of its
                    // records arrive.
                    this._cache[id] = item = new CacheItem();
                }
                return item;
            }
        }

        public void Append(DelayedImportCache dic)
        {
            if (dic == null) return;
            lock (this._cache)
            {
                // A cache with a nonzero DatabaseId refuses records from a different database; a
                // zero id simply adopts the incoming one.
                if (this.DatabaseId != 0 && this.DatabaseId != dic.DatabaseId)
                {
                    throw MobileException.CreateError("DatabaseId changed");
                }
                this.DatabaseId = dic.DatabaseId;

                lock (dic._cache)
                {
                    foreach (var item in dic._cache.Values)
                    {
                        foreach (var x in item.List)
                        {
                            // Records are appended one by one, so reference counts for relatives
                            // are rebuilt here; the other cache's own counts are not copied.
                            this.Append(x);
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            lock (this._cache)
            {
                // Drops every entry without releasing relatives, so all counts are discarded along
                // with them.
                this._cache.Clear();
            }
        }

        public IEnumerable<DataItemVersion> GetKnownVersions()
        {
            lock (this._cache)
            {
                List<DataItemVersion> result = new List<DataItemVersion>();
                foreach (var x in this._cache.Values)
                {
                    foreach (var y in x.List)
                    {
                        result.Add(new DataItemVersion()
                        {
                            ItemId = y.ItemId,
                            ItemVersion = y.ItemVersion
                        });
                    }
                }
                // The list is built inside the lock and returned as a separate snapshot.
                return result;
            }
        }

        internal void Remove(int id)
        {
            lock (this._cache)
            {
                this._cache.TryGetValue(id, out CacheItem item);
                if (item == null) return;
                // Removes the entry regardless of its count. Example: record 5 lists relatives 7
                // and 8, each counted once; Remove(5) releases both, and if their counts reach
                // zero they are removed too and their own relatives are released in turn.
                this._cache.Remove(id);

                foreach (var x in item.List)
                {
                    foreach (var relId in x.RelativeItemIds)
                    {
                        this.ReleaseDelayedImport(relId);
                    }
                }
            }
        }

        public void AddReferenceToDelayedImport(int id)
        {
            lock (this._cache)
            {
                CacheItem item = this.GetInitializedCacheItem(id);
                item.RefCount++;
            }
        }

        public void ReleaseDelayedImport(int id)
        {
            lock (this._cache)
            {
                this._cache.TryGetValue(id, out CacheItem item);
                // Releasing an id that has no entry does nothing.
                if (item == null) return;
                item.RefCount--;
                if (item.RefCount <= 0) this.Remove(id);
            }
        }
    }

    public class DelayedImportItem
    {
        public int ItemId { get; set; }
        public int ItemVersion { get; set; }
        public List<int> RelativeItemIds { get; set; }
        public byte[] Data { get; set; }
        public bool IsDeleted
        {
            get
            {
                // An empty data array marks the record as a deletion.
                return Data.Length == 0;
            }
        }
    }
}
