using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Finds and settles conflicts between a local change not yet synchronised and a newer copy
    /// of the same item from the server. The server copy is the one waiting in the local cache's
    /// delayed import, which import leaves there while a local change is pending.
    /// </summary>
    public class ConflictResolver
    {
        private static readonly Logger Log = LogManager.GetLogger(nameof(ConflictResolver));

        private readonly ApplicationService _service;
        private readonly Dictionary<int, SemaphoreSafe> _itemLocks = new Dictionary<int, SemaphoreSafe>();

        public ConflictResolver(ApplicationService service)
        {
            _service = service;
        }

        private LocalCache LocalCache => _service.LocalCache;

        private sealed class ItemLock : IDisposable
        {
            private SemaphoreSafe _semaphore;

            public ItemLock(SemaphoreSafe semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }

        /// <summary>
        /// Lets one flow at a time look at, and settle, the conflict of the item.
        /// </summary>
        public async Task<IDisposable> WhenReadAsync(int itemId)
        {
            SemaphoreSafe semaphore;
            lock (_itemLocks) {
                if (!_itemLocks.TryGetValue(itemId, out semaphore))
                    _itemLocks[itemId] = semaphore = new SemaphoreSafe(1, 1);
            }
            await semaphore.WaitAsync().ConfigureAwait(false);
            return new ItemLock(semaphore);
        }

        public Task<IDisposable> WhenReadAsync(DataItem di)
        {
            return WhenReadAsync(di.Id);
        }

        /// <summary>
        /// Looks for conflicts in the background: every item with a local change for which a newer
        /// server copy waits is checked, which marks it RefreshRequired or merges it.
        /// </summary>
        public void SynchronizeCalculateConflicts()
        {
            var lc = _service.HasLocalCache ? LocalCache : null;
            if (lc == null)
                return;
            SmartDispatcher.RunDetachedTask(async () => {
                try {
                    var cic = await lc.DatabaseSynchronizer.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
                    List<DatabaseSynchronizer.ChangeInfo> changes;
                    await lc.DatabaseSynchronizer._cicLock.WaitAsync().ConfigureAwait(false);
                    try {
                        changes = cic.Values.ToList();
                    } finally {
                        lc.DatabaseSynchronizer._cicLock.Release();
                    }
                    // Several versions may wait under one id; the newest counts.
                    var known = lc.DelayedImportCache.GetKnownVersions().GroupBy(v => v.ItemId).ToDictionary(g => g.Key, g => g.Max(v => v.ItemVersion));
                    foreach (var ci in changes) {
                        if (known.TryGetValue(ci.DataItemInfo.Id, out var serverVersion) && serverVersion > ci.DataItemInfo.Version)
                            await ((IDataCache)lc).AssertItemNotChangedAsync(ci.DataItemInfo.Id).ConfigureAwait(false);
                    }
                } catch (Exception ex) {
                    Log.Warn(ex, "SynchronizeCalculateConflicts");
                }
            });
        }

        /// <summary>
        /// The server's copy of an item with a local change, when it is newer than the version the
        /// change is based on; null when there is no conflict. With download set, a copy the
        /// device does not hold yet is asked of the server first; it waits in the delayed import,
        /// as importing it here would wait on the item's lock the caller may hold.
        /// </summary>
        public async Task<DataItem> GetConflictedServerDataItemAsync(DataItem di, bool download)
        {
            var lc = LocalCache;
            var change = await lc.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
            if (change == null)
                return null;

            var serverItem = await ReadDelayedServerItemAsync(lc, di).ConfigureAwait(false);
            if (serverItem == null && download && _service.IsOnline) {
                var response = await _service.Connection.SynchronizeAsync(new WorkerSynchronizeRequest { RefreshIds = new[] { di.Id } }, CancellationToken.None).ConfigureAwait(false);
                if (response != null)
                    await lc.ImportRefreshedObjectsAsync(response.RefreshedObjects, false).ConfigureAwait(false);
                serverItem = await ReadDelayedServerItemAsync(lc, di).ConfigureAwait(false);
            }
            if (serverItem == null || serverItem.Version <= change.Version)
                return null;
            return serverItem;
        }

        private static async Task<DataItem> ReadDelayedServerItemAsync(LocalCache lc, DataItem local)
        {
            var wi = lc.DelayedImportCache.GetSafeDelayedImportItems(local.Id)?.OrderBy(w => w.ItemVersion).LastOrDefault();
            if (wi == null)
                return null;
            // A record deleted on the server comes without data: its copy is an empty one, marked deleted.
            if (wi.IsDeleted) {
                var deleted = await local.MobileObject.CreateDataItemAsync(false, lc.MobileHost).ConfigureAwait(false);
                deleted.Version = wi.ItemVersion;
                deleted.IsDeleted = true;
                return deleted;
            }
            using (var ms = new MemoryStream(wi.Data, false))
            using (var zin = await BinarySerializer.GetDeflateDecompressStreamAsync(ms).ConfigureAwait(false))
            using (var br = new BinarySerializer.StructBinaryReader(zin)) {
                var di = await DataItem.ReadFromAsync(br, lc.Metadata).ConfigureAwait(false);
                di.MobileHost = lc.MobileHost;
                return di;
            }
        }

        /// <summary>
        /// Merges the server copy into the local item when no persistent property was changed on
        /// both sides to different values: the server's changes are taken over, the local ones
        /// kept, and the change is rebased on the server version. Returns false when the two
        /// changes collide (or the item is new here, having no original to compare with, or the
        /// server deleted it).
        /// </summary>
        public async Task<bool> TryAutomaticMergeAsync(DataItem di, DataItem serverItem)
        {
            if (serverItem == null || serverItem.IsDeleted)
                return false;
            var lc = LocalCache;
            var ds = lc.DatabaseSynchronizer;
            var change = await ds.GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
            if (change?.Original == null || change.ClientVersion <= 0)
                return false;

            var original = await di.MobileObject.CreateDataItemAsync(false, di.MobileHost).ConfigureAwait(false);
            await original.SetPropertiesFromByteArrayAsync(change.Original).ConfigureAwait(false);

            var takeFromServer = new List<(DataItemProperty Local, object Value)>();
            foreach (var prop in di.Properties.Where(p => p.Metadata.IsPersistent)) {
                var name = prop.Metadata.Name;
                var serverProp = serverItem.GetProperty(name);
                var originalProp = original.GetProperty(name);
                if (serverProp == null || originalProp == null)
                    continue;
                var localValue = await prop.GetSerializedValueAsync(null).ConfigureAwait(false);
                var serverValue = await serverProp.GetSerializedValueAsync(null).ConfigureAwait(false);
                var originalValue = await originalProp.GetSerializedValueAsync(null).ConfigureAwait(false);
                if (serverValue == originalValue || serverValue == localValue)
                    continue;
                if (localValue != originalValue)
                    return false;
                takeFromServer.Add((prop, await serverProp.GetValueAsync().ConfigureAwait(false)));
            }

            foreach (var (prop, value) in takeFromServer)
                await prop.SetValueAsync(value).ConfigureAwait(false);

            change.Version = serverItem.Version;
            change.Original = await serverItem.GetOriginalDataAsByteArrayAsync().ConfigureAwait(false);
            change.SynchronizationState = SynchronizationState.NotSynchronized;
            change.SynchronizationMessage = _service.MobileHost.Translator["!NotSynchronized"];
            change.SynchronizationData = null;
            using (var t = await ds.BeginTransactionAsync("Merge").ConfigureAwait(false)) {
                using (var imp = new DatabaseImporter(ds))
                    await imp.SaveAsync(di, lc, false, t).ConfigureAwait(false);
                await ds.UpgradeDataItemInfoVersionAsync(di.Id, serverItem.Version).ConfigureAwait(false);
                await ds.InsertOrUpdateDataItemChangeAsync(change).ConfigureAwait(false);
                t.Commit();
            }
            di.Version = serverItem.Version;
            lc.DelayedImportCache.Remove(di.Id);
            await ds.RefreshSynchronizationStateAsync(di).ConfigureAwait(false);
            // The merged change goes out as a saved one does.
            if (_service.IsOnline)
                di.Synchronize();
            return true;
        }

        /// <summary>
        /// Records a failed synchronisation on the change (its message, and the exception as the
        /// SynchronizationData the item's error prompt reads) and shows it on the item.
        /// </summary>
        public async Task SetSynchronizationErrorAsync(DataItemChange change, MobileException ex, SynchronizationState state)
        {
            if (change == null)
                return;
            var lc = LocalCache;
            change.SynchronizationState = state;
            change.SynchronizationMessage = ex?.Message;
            change.SynchronizationData = ex != null ? await Security.DataCryptor.SerializeAsync(ex).ConfigureAwait(false) : null;
            using (var t = await lc.DatabaseSynchronizer.BeginTransactionAsync("SyncError").ConfigureAwait(false)) {
                await lc.DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(change).ConfigureAwait(false);
                t.Commit();
            }
            var di = await _service.DataItemCache.GetDataItemAsync(change.ItemId).ConfigureAwait(false);
            di?.SetSynchronizationState(change.SynchronizationState, change.SynchronizationMessage, true);
            lc.RefreshChangesCount();
        }

        /// <summary>
        /// Keeps the local change: it is rebased on the server's copy and sent again.
        /// </summary>
        public void ResolvePush(DataItem di)
        {
            SmartDispatcher.RunDetachedTask(async () => {
                try {
                    var lc = LocalCache;
                    var change = await lc.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
                    if (change == null)
                        return;
                    var serverItem = await GetConflictedServerDataItemAsync(di, false).ConfigureAwait(false);
                    if (serverItem != null) {
                        change.Version = serverItem.Version;
                        // A copy deleted on the server has no values: an undo goes back to the change's own original.
                        if (!serverItem.IsDeleted)
                            change.Original = await serverItem.GetOriginalDataAsByteArrayAsync().ConfigureAwait(false);
                        lc.DelayedImportCache.Remove(di.Id);
                    }
                    change.SynchronizationState = SynchronizationState.NotSynchronized;
                    change.SynchronizationMessage = _service.MobileHost.Translator["!NotSynchronized"];
                    using (var t = await lc.DatabaseSynchronizer.BeginTransactionAsync("ResolvePush").ConfigureAwait(false)) {
                        if (serverItem != null)
                            await lc.DatabaseSynchronizer.UpgradeDataItemInfoVersionAsync(di.Id, serverItem.Version).ConfigureAwait(false);
                        await lc.DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(change).ConfigureAwait(false);
                        t.Commit();
                    }
                    if (serverItem != null)
                        di.Version = serverItem.Version;
                    await lc.DatabaseSynchronizer.RefreshSynchronizationStateAsync(di).ConfigureAwait(false);
                    await lc.SynchronizationService.SynchronizeAsync(di.Id).ConfigureAwait(false);
                } catch (Exception ex) {
                    _service.MobileHost.Task.ShowException(ex);
                }
            });
        }

        /// <summary>
        /// Drops the local change and takes the server's copy.
        /// </summary>
        public void ResolvePull(DataItem di)
        {
            SmartDispatcher.RunDetachedTask(async () => {
                try {
                    var lc = LocalCache;
                    await lc.DatabaseSynchronizer.DeleteDataItemChangeAsync(di.Id).ConfigureAwait(false);
                    lc.RefreshChangesCount();
                    // Without a pending change the waiting server copy is imported on the next
                    // read, and the item is refreshed now; a copy deleted on the server removes it.
                    try {
                        await lc.GetDataItemAsync(di.Id, true).ConfigureAwait(false);
                    } catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound)) {
                        di.SetSynchronizationState(SynchronizationState.DeletedPermanently, null, true);
                        return;
                    }
                    await lc.RefreshDataItemAsync(di.Id).ConfigureAwait(false);
                    await lc.DatabaseSynchronizer.RefreshSynchronizationStateAsync(di).ConfigureAwait(false);
                } catch (Exception ex) {
                    _service.MobileHost.Task.ShowException(ex);
                }
            });
        }
    }
}
