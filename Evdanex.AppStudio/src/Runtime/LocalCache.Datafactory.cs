/*
 * Builds data items from the on-device SQLite store for the local cache and handles edit begin and
 * cancel requests for them. Reads go through the private GetDataItemAsync: it may first run a
 * delayed import, then takes the item from the in-memory item cache or creates it, fills
 * persistent properties from the object's table with LoadPersistentValuesAsync, and copies row
 * state and registers the item with GetDataItem_LoadStateFromDatabaseAsync. Property setters can
 * hand back delayed actions and reference recalculations, which are queued as detached tasks
 * instead of being awaited. AssertItemNotChangedAsync and GetClientDatabaseState both work from
 * the per-item change records kept by DatabaseSynchronizer: the first flags and resolves
 * conflicts, and the second reports versions and hashes. Edit begin and cancel keep the service's
 * shared EditingItems set up to date under a semaphore.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using D = Evdanex.AppStudio.Data;
using M = Evdanex.AppStudio.Model.Communication;

namespace Evdanex.AppStudio.Runtime
{
    public partial class LocalCache : IDataCache, IDataFactory
    {
        #region Delayed Import

        /// <summary>
        /// Each external reference either names a parent property (ReferencedPropertyId != 0),
        /// whose value is copied into the child property, or has id 0, which means the child's
        /// reference to this parent must carry the parent's current key. An edit on the child is
        /// opened lazily, on the first real write, unless duringEditing says the caller already
        /// holds one. A pass in which every key already matches therefore neither begins nor ends
        /// an edit.
        /// </summary>
        private async Task PropagateValuesAsync(DataItem diParent, DataItem diChild, System.Collections.Generic.List<ExternalReference> referencesFromChildToParent, bool duringEditing = false)
        {
            // Records whether this call opened the child's edit, so that only an edit opened here
            // is ended or cancelled here.
            bool isEditing = false;

            try
            {
                Log.Info("PropagateValues: " + diParent.ObjectName + " -> " + diChild.ObjectName);

                // One context marks every write in this pass as coming from the local cache. The
                // same instance goes to SetValueAsync and to CalculateValueFromReferencesAsync.
                var ctx = new DataItemProperty.ChangeContext { IsFromLocalCache = true };

                foreach (var e in referencesFromChildToParent)
                {
                    var pnChild = Metadata.GetPropertyName(e.PropertyId);

                    var propChild = diChild.GetProperty(pnChild);

                    // PROPAGATE VALUE

                    if (e.ReferencedPropertyId != 0)
                    {
                        var pnParent = Metadata.GetPropertyName(e.ReferencedPropertyId);

                        // The edit is opened once, before the first write. Later references see
                        // isEditing already set.
                        if (!duringEditing && !isEditing)
                        {
                            await diChild.BeginEditAsync(false).ConfigureAwait(false);
                            isEditing = true;
                        }

                        var value = await diParent.GetValueAsync(pnParent).ConfigureAwait(false);

                        Log.Info($"PropagateValue: {diParent.ObjectName}.{pnParent} -> {diChild.ObjectName}.{pnChild} = {value}");

                        await propChild.SetValueAsync(value, ctx).ConfigureAwait(false);
                    }

                    // PROPAGATE KEY

                    else // propagate parent KEY   (e.referencedPropertyId == 0)
                    {
                        // Key propagation only makes sense for reference properties. Other child
                        // properties are skipped.
                        if (!propChild.Metadata.IsReference)
                        {
                            Log.Info("PropagateValues: SKIP 1");
                            continue;
                        }

                        System.Collections.Generic.List<DataItemReference> refsChild = await propChild.GetSafeReferencesAsync(false).ConfigureAwait(false);
                        if (refsChild == null)
                        {
                            Log.Info("PropagateValues: SKIP 2");
                            continue;
                        }

                        int parentId = diParent.Id;
                        // Only the reference entry that points at this parent's Id is rewritten. A
                        // child whose references all point at other items is left alone.
                        DataItemReference refFound = refsChild.FirstOrDefault(r => r.ItemId == parentId);
                        if (refFound == null)
                        {
                            Log.Info("PropagateValues: SKIP 3");
                            continue;
                        }

                        // The reference metadata entry for the parent's object type decides which
                        // parent properties make up the key.
                        var refParent = propChild.Metadata.ReferenceInfo.ReferencedObjects.FirstOrDefault(i => i.ObjectName == diParent.ObjectName);
                        if (refParent == null)
                        {
                            Log.Info("PropagateValues: SKIP 4");
                            continue;
                        }

                        string[] kv;

                        // With PropertyNames listed, the key is built from the serialized values
                        // of those properties in listed order. Names the parent lacks are dropped,
                        // so the array can be shorter than the list. Without a list, the parent's
                        // own key values are used.
                        if (refParent.PropertyNames != null)
                        {
                            var lst = new System.Collections.Generic.List<string>();
                            foreach (var n in refParent.PropertyNames)
                            {
                                var p = diParent.GetProperty(n);
                                if (p != null)
                                    lst.Add(await p.GetSerializedValueAsync().ConfigureAwait(false));
                            }
                            kv = lst.ToArray();
                        }
                        else
                        {
                            kv = await diParent.GetKeyValuesAsync().ConfigureAwait(false);
                        }

                        // An unchanged key needs no edit and no recalculation. For example, a
                        // stored key ["A"] with a parent key ["A"] is skipped, while ["B"] is
                        // written over it.
                        if (refFound.Key.Values.ArraysEqual(kv))
                        {
                            Log.Info($"PropagateValues: SKIP 5 - ref={refFound.Key}");
                            continue;
                        }

                        if (!duringEditing && !isEditing)
                        {
                            await diChild.BeginEditAsync(false).ConfigureAwait(false);
                            isEditing = true;
                        }

                        // The key values of the found reference are replaced in place.
                        // CalculateValueFromReferencesAsync then derives the property's value from
                        // the updated references.
                        refFound.Key.Values = kv;

                        Log.Info($"PropagateValues: {diChild.ObjectName}.{pnChild} ref. {refFound.Key}");

                        await propChild.CalculateValueFromReferencesAsync(ctx).ConfigureAwait(false);
                    }
                }

                // The edit is committed after all references are processed. Resetting the flag
                // keeps the finally block from cancelling it.
                if (!duringEditing && isEditing)
                {
                    await diChild.EndEditAsync().ConfigureAwait(false);
                    isEditing = false;
                }
            }
            finally
            {
                // The flag is still set here only when an exception left the loop after this call
                // had opened an edit. That edit is cancelled, which discards the partial writes,
                // and the exception still propagates.
                if (!duringEditing && isEditing)
                {
                    await diChild.CancelEditAsync().ConfigureAwait(false);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when the item has no change record, meaning the client holds no local
        /// change. During synchronization it returns the change's ToBeDeleted flag. Otherwise it
        /// marks the change RefreshRequired, tries to resolve it against the conflicting server
        /// copy when the client has a version, and returns false. All of this runs under the
        /// resolver's read lock for this item id.
        /// </summary>
        async Task<bool> IDataCache.AssertItemNotChangedAsync(int itemId)
        {
            ConflictResolver resolver = _service.ConflictResolver;
            using (var resolverLock = await resolver.WhenReadAsync(itemId).ConfigureAwait(false))
            {
                // CHECK CHANGE-IN-CLIENT

                DataItemChange cc = await DatabaseSynchronizer.GetDataItemChangeAsync(itemId).ConfigureAwait(false);

                if (cc == null)
                    return true;

                // No state is written while the item is part of a running synchronization.
                if (cc.DuringSynchronization)
                    return cc.ToBeDeleted;

                // The conflict state is stored and pushed to the in-memory item only on the first
                // detection. Later calls find RefreshRequired already set and skip this block.
                if (cc.SynchronizationState != SynchronizationState.RefreshRequired)
                {
                    cc.SynchronizationState = SynchronizationState.RefreshRequired;
                    cc.SynchronizationMessage = MobileHost.Translator["!SynchronizationConflict.Changed"];
                    cc.SynchronizationData = null;

                    using (var t = await DatabaseSynchronizer.BeginTransactionAsync("Assert1").ConfigureAwait(false))
                    {
                        await DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(cc).ConfigureAwait(false);
                        t.Commit();
                    }

                    (await _dataItemCache.GetDataItemAsync(itemId, false).ConfigureAwait(false))?.SetSynchronizationState(cc.SynchronizationState, cc.SynchronizationMessage, true);
                }

                // A change without a positive client version has no server copy to resolve
                // against.
                if (cc.ClientVersion <= 0)
                    return false;

                // RESOLVE CHANGE-IN-SERVER

                var di = await GetDataItemAsync(itemId, false, false).ConfigureAwait(false);
                // The item is read without a delayed import. If it cannot be found, the method
                // stops with false.
                if (di == null)
                    return false;

                var scd = await resolver.GetConflictedServerDataItemAsync(di, false).ConfigureAwait(false);

                // With change Version 0 and a server copy whose key bytes differ from the local
                // key, the local key properties are overwritten from the server key and saved.
                // Version is then set to 1 and stored, so this branch runs once per change record.
                // Later calls go to automatic merge instead.
                if (cc.Version == 0)
                {
                    if (scd != null)
                    {
                        byte[] sk = await scd.GetKeyAsByteArrayAsync().ConfigureAwait(false);
                        byte[] dk = await di.GetKeyAsByteArrayAsync().ConfigureAwait(false);
                        if (!sk.ArraysEqual(dk))
                        {
                            await di.SetPropertiesFromByteArrayAsync(sk).ConfigureAwait(false);
                            await SaveToDatabaseAsync(di, false).ConfigureAwait(false);
                        }
                    }
                    cc.Version = 1;
                    using (var t = await DatabaseSynchronizer.BeginTransactionAsync("Assert2").ConfigureAwait(false))
                    {
                        await DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(cc).ConfigureAwait(false);
                        t.Commit();
                    }
                    await DatabaseSynchronizer.RefreshSynchronizationStateAsync(di).ConfigureAwait(false);
                }
                else
                {
                    await resolver.TryAutomaticMergeAsync(di, scd).ConfigureAwait(false);
                }
            }
            // Every path that gets past the no-change and in-synchronization checks reports false.
            return false;
        }

        /// <summary>
        /// A true result from the delayed import forces a state reload even for an item that is
        /// already cached. A cache miss is treated as leaving the id locked in the item cache
        /// (wasLock), and the finally block releases that lock whether loading succeeds or throws.
        /// </summary>
        private async Task<DataItem> GetDataItemAsync(int itemId, MobileObject mo, bool allowImport, bool refreshFromLocalCache = false, bool itemNotChanged = false)
        {
            using (var tc = new TimeCounter("LocalCache.GetDataItem(MobileObject)"))
            {
                bool wasImport = allowImport && await DelayedImportForDataItemAsync(itemId, true, itemNotChanged).ConfigureAwait(false);

                DataItem di = await _dataItemCache.GetDataItemAsync(itemId, true).ConfigureAwait(false);

                bool wasLock = (di == null);
                try
                {
                    bool loadFromDatabase = false;
                    bool isUpdate = false;

                    // On a miss, a new item is created from the object's metadata and given the
                    // requested id. A new item always has to be loaded.
                    if (di == null)
                    {
                        di = await mo.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
                        di.Id = itemId;
                        loadFromDatabase = true;
                    }
                    else
                    {
                        // A cached item is reloaded when asked to, or when it is not filled and is
                        // either at version 0 or not persistent. A record created here and not
                        // uploaded yet is not: its row was written from it, and a reload would undo
                        // an edit begun meanwhile (e.g. a workflow's Setter right after its Creator).
                        if (refreshFromLocalCache || ((!di.IsFilled) && !di.IsCreated && ((di.Version == 0) || (!di.IsPersistent))))
                        {
                            loadFromDatabase = true;
                            isUpdate = true;
                        }
                    }

                    // Call objects skip the table read. Their values come from the system call row
                    // in GetDataItem_LoadStateFromDatabaseAsync.
                    if (loadFromDatabase &&
                        mo.SystemName != MobileSystemObjectName.Call)
                    {
                        await LoadPersistentValuesAsync(di, isUpdate).ConfigureAwait(false);
                    }

                    // State is reloaded after an import as well, because the import may have
                    // changed the row's name, fill state or version.
                    if (loadFromDatabase || wasImport)
                    {
                        await GetDataItem_LoadStateFromDatabaseAsync(itemId, mo, di).ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (wasLock)
                        _dataItemCache.ReleaseLock(itemId);
                }

                return di;
            }
        }

        /// <summary>
        /// Copies name, fill state and version from the item row and registers the item with this
        /// cache. For Call objects it also fills the item from its system call row and writes that
        /// row back. IsPersistent is set only after everything succeeds, so a failure here leaves
        /// the item non-persistent. dbItem is used without a null check, so the row must exist; a
        /// missing row (deleted by an import) throws before the item is registered.
        /// </summary>
        private async Task GetDataItem_LoadStateFromDatabaseAsync(int itemId, MobileObject mo, DataItem di)
        {
            DataItemInfo dbItem = await DatabaseSynchronizer.GetDataItemInfoAsync(itemId, false, "GetDataItem_LoadStateFromDatabaseAsync").ConfigureAwait(false);

            _dataItemCache.RegisterItemId(di);

            di.Name = dbItem.Name;
            di.IsFilled = dbItem.IsFilled;
            di.Version = dbItem.Version;

            di.RegisterCache(this);

            if (mo.SystemName == MobileSystemObjectName.Call)
            {
                // A Call item without a system call row is an error; the method throws before the
                // item is marked persistent.
                Data.SystemCall dbCall = await DatabaseSynchronizer.GetSystemCallAsync(itemId).ConfigureAwait(false);
                if (dbCall == null)
                    throw MobileException.CreateError("System call not found.");

                await FillDataItemAsync(di, dbCall).ConfigureAwait(false);

                // After FillDataItemAsync has used the system call row, the row is written back in
                // its own committed transaction.
                using (var t = await DatabaseSynchronizer.BeginTransactionAsync("LoadState", true).ConfigureAwait(false))
                {
                    await DatabaseSynchronizer.UpdateSystemCallAsync(dbCall).ConfigureAwait(false);
                    t.Commit();
                }
            }

            // The synchronization state is refreshed before IsPersistent is set and the final
            // cache registration happens.
            await DatabaseSynchronizer.RefreshSynchronizationStateAsync(di).ConfigureAwait(false);

            di.IsPersistent = true;
            await _dataItemCache.RegisterAsync(di).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads only the in-memory cache, with no database access or import.
        /// </summary>
        Task<DataItem> IDataCache.GetDataItemFromMemoryCacheAsync(int itemId)
        {
            return _dataItemCache.GetDataItemAsync(itemId, false);
        }

        /// <summary>
        /// The key is turned into a query, so key lookups follow the same path as query lookups.
        /// </summary>
        public Task<DataItem> GetDataItemAsync(DataItemKey key, bool allowImport = true)
        {
            return GetDataItemAsync(_service.Application.BuildQuery(key), allowImport);
        }

        /// <summary>
        /// The request asks for one item at most. FirstOrDefault yields null when nothing matches.
        /// </summary>
        public async Task<DataItem> GetDataItemAsync(MobileQuery query, bool allowImport = true)
        {
            var request = new GetDataRequest()
            {
                PageMaxCount = 1,
                Count = 1,
                Query = query
            };

            return (await GetDataAsync(request, null, allowImport).ConfigureAwait(false)).Items.FirstOrDefault();
        }

        #region LoadPersistentValues

        /// <summary>
        /// Reads the single row with the item's Id from the object's table under a database read
        /// lock, matching columns to persistent properties by lower-cased SQL name. Columns with no
        /// matching property are ignored, and if no row exists nothing is set. Delayed actions
        /// returned by the setters run one after another in one detached task. Properties with
        /// calculated references are recalculated in another detached task, started from finally so
        /// that properties set before a failure are still recalculated.
        /// </summary>
        private async Task LoadPersistentValuesAsync(DataItem di, bool isUpdate)
        {
            System.Collections.Generic.List<DataItemProperty> propRefs = null;
            using (NLogExtensions.EnterMethod(Log, "LoadPersistentValues(DataItem)"))
            {
                using (await DatabaseSynchronizer.CreateReadLockAsync("LoadPersistentValues").ConfigureAwait(false))
                {
                    var listDip = di.Properties.Where(p => p.Metadata.IsPersistent).ToList();
                    propRefs = new System.Collections.Generic.List<DataItemProperty>();

                    // An item without persistent properties issues no query.
                    if (listDip.Count > 0)
                    {
                        try
                        {
                            // fill mapSqlName2Property
                            var mapSqlName2Property = new System.Collections.Generic.Dictionary<string, DataItemProperty>();
                            MetadataBinding mb = new MetadataBinding(Metadata, MobileHost);
                            foreach (DataItemProperty dip in listDip)
                            {
                                var sqlName = mb.GetSqlPropertyName(di.ObjectName, dip.Metadata.Name, false);
                                // Column names are compared case-insensitively. If two properties
                                // map to the same lower-case name, the later one wins.
                                mapSqlName2Property[sqlName.ToLower()] = dip;
                            }

                            var listActions = new System.Collections.Generic.List<Func<Task>>();

                            D.SQLiteConnection conn = await DatabaseSynchronizer.GetConnectionAsync().ConfigureAwait(false);
                            using (var command = conn.CreateCommand())
                            {
                                var sqlFrom = mb.GetSqlObjectName(di.ObjectName);

                                command.CommandText = $"SELECT * FROM {sqlFrom} WHERE Id={di.Id}";
                                Log.Trace("ExecuteReader: {0}", command.CommandText);

                                using (var dr = command.ExecuteReader())
                                {
                                    if (dr.Read())
                                    {
                                        for (int i = 0; i < dr.FieldCount; i++)
                                        {
                                            var sqlColumnName = dr.GetName(i);

                                            // find property
                                            DataItemProperty dip;
                                            if (mapSqlName2Property.TryGetValue(sqlColumnName.ToLower(), out dip))
                                            {
                                                // isUpdate is true when a cached item is being
                                                // reloaded and false for a new item.
                                                var tok = await GetData_SetPropertyValueAsync(dip, dr, i, isUpdate).ConfigureAwait(false);

                                                // store delayed action
                                                if (tok == null)
                                                    continue;

                                                if (tok.DelayedActionAsync != null)
                                                    listActions.Add(tok.DelayedActionAsync);

                                                // Only properties whose value was actually set are
                                                // queued for reference recalculation.
                                                if (dip.HasCalculatedReferences)
                                                    propRefs.Add(dip);
                                            }
                                        }
                                    }
                                }
                            }

                            // execute delayed actions
                            if (listActions.Count > 0)
                            {
                                // The method returns without waiting for these actions. They run
                                // in the order their columns were read.
                                SmartDispatcher.RunDetachedTask(async () =>
                                {
                                    foreach (var x in listActions)
                                        await x().ConfigureAwait(false);
                                });
                            }
                        }
                        finally
                        {
                            // Runs even when reading failed partway, covering whatever properties
                            // were set before the failure.
                            if (propRefs.Count > 0)
                            {
                                SmartDispatcher.RunDetachedTask(async () =>
                                {
                                    foreach (var x in propRefs)
                                        await CalculateReferencesFromValueAsync(x).ConfigureAwait(false);
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Batch variant for many ids of one object. One IN query reads all the rows, and a fresh
        /// item is built for each row without consulting the item cache; each item then gets its
        /// state loaded and is registered. Delayed actions from all rows are gathered and run in
        /// one detached task at the end.
        /// </summary>
        internal async Task LoadPersistentValuesAsync(MobileObject mo, System.Collections.Generic.List<int> ids)
        {
            using (NLogExtensions.EnterMethod(Log, "LoadPersistentValues(MobileObject, int[])"))
            {
                using (await DatabaseSynchronizer.CreateReadLockAsync("LoadPersistentValues(MobileObject)").ConfigureAwait(false))
                {
                    // fill mapSqlName2Property
                    var mapSqlName2Property = new System.Collections.Generic.Dictionary<string, string>();
                    MetadataBinding mb = new MetadataBinding(Metadata, MobileHost);
                    foreach (var mop in mo.Properties.Where(p => p.IsPersistent))
                    {
                        var sqlName = mb.GetSqlPropertyName(mo.Name, mop.Name, false);
                        // Maps lower-invariant SQL column names to property names, not to property
                        // instances, because the items do not exist yet.
                        mapSqlName2Property[sqlName.ToLowerInvariant()] = mop.Name;
                    }

                    var listActions = new System.Collections.Generic.List<Func<Task>>();

                    D.SQLiteConnection conn = await DatabaseSynchronizer.GetConnectionAsync().ConfigureAwait(false);
                    using (var command = conn.CreateCommand())
                    {
                        var sqlFrom = mb.GetSqlObjectName(mo.Name);

                        command.CommandText = $"SELECT * FROM " + sqlFrom + " WHERE Id in (" + String.Join(",", ids) + ")";
                        Log.Trace("ExecuteReader: {0}", command.CommandText);

                        using (var dr = command.ExecuteReader())
                        {
                            // Column positions are resolved once from the reader's schema, so each
                            // row only needs index lookups. The column named "id" supplies the
                            // item id.
                            int idIndex = -1;
                            var mapIndexToProperty = new System.Collections.Generic.Dictionary<int, string>();

                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                string sqlColumnName = dr.GetName(i).ToLowerInvariant();

                                string propertyName;
                                if (mapSqlName2Property.TryGetValue(sqlColumnName, out propertyName))
                                {
                                    mapIndexToProperty[i] = propertyName;
                                } 
                                else if (sqlColumnName == "id")
                                {
                                    idIndex = i;
                                }
                            }

                            // load records
                            while (dr.Read())
                            {
                                int id = dr.GetInt32(idIndex);

                                DataItem di = await mo.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
                                di.Id = id;

                                for (int i = 0; i< dr.FieldCount; i++)
                                {
                                    string propertyName;
                                    if (mapIndexToProperty.TryGetValue(i, out propertyName))
                                    {
                                        // A property absent from the created item is skipped.
                                        var dip = di.GetProperty(propertyName, false);
                                        if (dip == null)
                                            continue;

                                        // store delayed action
                                        var tok = await GetData_SetPropertyValueAsync(dip, dr, i, false).ConfigureAwait(false);
                                        if (tok?.DelayedActionAsync != null)
                                            listActions.Add(tok.DelayedActionAsync);
                                    }
                                }

                                // Each row's item is registered as soon as its values are set,
                                // before the next row is read.
                                await GetDataItem_LoadStateFromDatabaseAsync(id, mo, di).ConfigureAwait(false);
                            }
                        }
                    }
                
                    // execute delayed actions
                    if (listActions.Count > 0)
                    {
                        SmartDispatcher.RunDetachedTask(async () =>
                        {
                            foreach (var x in listActions)
                                await x().ConfigureAwait(false);
                        });
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// With exchangeState and a non-zero database id, builds the full per-object list of item
        /// states (id, key, version, data hash). Otherwise it returns only the committed versions.
        /// Progress runs from 10 to 80 across the items, then 80 while validating and 90 before
        /// sending.
        /// </summary>
        public async Task<M.ClientDatabaseState> GetClientDatabaseState(bool exchangeState)
        {
            using (await DatabaseSynchronizer.CreateReadLockAsync("GetClientDatabaseState").ConfigureAwait(false))
            {
                var cds = new M.ClientDatabaseState() { DatabaseId = await DatabaseSynchronizer.GetDatabaseIdAsync().ConfigureAwait(false) };
                if (exchangeState && (cds.DatabaseId != 0))
                {
                    this.MobileHost.Progress.Report(10);

                    var items = (await DatabaseSynchronizer.GetDataItemIdsAsync().ConfigureAwait(false));
                    cds.SynchronizationDatabase = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<M.ClientDatabaseItemState>>();
                    var totalCount = items.Count;
                    var countCounter = 0;

                    // ----- materialize all DataItems

                    foreach (int itemId in items)
                    {
                        countCounter++;
                        // Progress is 10 + 70·n/total in integer math. With 200 items, item 100
                        // gives 10 + 7000/200 = 45 and the last item gives 80. The loop only runs
                        // when items is non-empty, so total is never zero here.
                        MobileHost.Progress.Report(new M.MobileTaskProgress { Progress = (byte)(10 + (70 * countCounter) / totalCount), Status = MobileHost.Translator["!Progress.RestoringSyncDatabase{counter,count}", countCounter, totalCount] });

                        bool imported = false;

                        DataItem di = await _dataItemCache.GetDataItemAsync(itemId, false).ConfigureAwait(false);
                        // An item not already in memory is loaded and flagged, so that it can be
                        // dropped from memory again after use. A NotFound assertion is logged and
                        // the item is skipped.
                        if (di == null)
                        {
                            imported = true;
                            try
                            {
                                di = await GetDataItemAsync(itemId).ConfigureAwait(false);
                            }
                            catch (MobileException e) when (e.IsAssertion(AssertionErrorType.NotFound))
                            {
                                Log.Warn(e, "GetClientDatabaseState");
                            }
                        }
                        
                        if (di != null)
                        {
                            int vers = di.Version;
                            // Only items with a positive version are reported, grouped by the
                            // object id of their mobile object.
                            if (vers > 0)
                            {
                                int objId = di.MobileObject.ObjectId;

                                System.Collections.Generic.List<M.ClientDatabaseItemState> lista;
                                if (!cds.SynchronizationDatabase.TryGetValue(objId, out lista))
                                    cds.SynchronizationDatabase[objId] = lista = new System.Collections.Generic.List<M.ClientDatabaseItemState>();

                                var dic = await DatabaseSynchronizer.GetDataItemChangeAsync(itemId).ConfigureAwait(false);
                                // When the change record keeps Original bytes, the key and hash
                                // come from a fresh item filled with those bytes, so local edits
                                // do not show in them. The version still comes from the current
                                // item (vers was read first).
                                if (dic?.Original != null)
                                {
                                    di = await Metadata.GetObject(di.ObjectName).MobileObject.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
                                    await di.SetPropertiesFromByteArrayAsync(dic.Original).ConfigureAwait(false);
                                }

                                lista.Add(new M.ClientDatabaseItemState
                                {
                                    Id = itemId,
                                    Key = await di.GetKeyAsByteArrayAsync().ConfigureAwait(false),
                                    Version = vers,
                                    DataHash = await di.GetDataHashAsync().ConfigureAwait(false)
                                });
                            }

                            // Only items this loop loaded are removed, so items that were already
                            // cached stay in memory.
                            if (imported)
                                _dataItemCache.RemoveDataItem(itemId, false);
                        }
                    }

                    this.MobileHost.Progress.Report(new M.MobileTaskProgress { Progress = (byte)(80), Status = MobileHost.Translator["!Progress.Validating"] });

                    // Any validation failure is logged and replaced by a user error saying the
                    // local database is corrupted.
                    try
                    {
                        cds.Validate(MobileHost.Application);

                        this.MobileHost.Progress.Report(new M.MobileTaskProgress { Progress = (byte)(90), Status = MobileHost.Translator["!Progress.Sending"] });
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "State error");
                        throw MobileException.CreateUserError(MobileHost.Translator["!Error.LocalDatabaseCorrupted"]+" (SyncRepair)", true);
                    }
                }
                else
                {
                    cds.CommittedVersions = await DatabaseSynchronizer.GetCommittedVersionsAsync().ConfigureAwait(false);
                }

                return cds;
            }
        }

        /// <summary>
        /// The database is deleted first and the in-memory state is cleared afterwards.
        /// </summary>
        public async Task DeleteDatabaseAsync()
        {
            await DatabaseSynchronizer.DatabaseDeleteAsync().ConfigureAwait(false);
            Clear();
        }

        #region READ

        /// <summary>
        /// Non-system objects and the Call and Filter system objects can be edited. Any other
        /// system object makes BeginEdit return without doing anything.
        /// </summary>
        private bool AllowModifications(DataItem item)
        {
            var mo = MobileHost.Application.GetObject(item.ObjectName);

            if (mo.IsSystem)
            {
                switch (mo.SystemName)
                {
                    case MobileSystemObjectName.Call:
                        return true;

                    case MobileSystemObjectName.Filter:
                        return true;

                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A non-persistent item must still have Id 0. It receives a new system id under the
        /// database read lock and is registered in the item cache before editing starts. The item
        /// is then added to the shared EditingItems set, and only after that is the
        /// System.BeginEdit action invoked.
        /// </summary>
        async Task IDataFactory.BeginEditAsync(DataItem item)
        {
            using (NLogExtensions.EnterMethod(Log, "IDataFactory.BeginEdit"))
            {
                if (item == null) throw new System.NullReferenceException("item");

                if (!AllowModifications(item))
                    return;

                if (!item.IsPersistent)
                {
                    if (item.Id != 0) throw MobileException.CreateError($"Wrong item IsPersistent (Id={item.Id}, ObjectName={item.ObjectName})");

                    using (await DatabaseSynchronizer.CreateReadLockAsync("BeginEdit").ConfigureAwait(false))
                    {
                        item.Id = await DatabaseSynchronizer.GetNewSystemIdForNewDataItemAsync().ConfigureAwait(false);
                    }
                    await _dataItemCache.RegisterAsync(item).ConfigureAwait(false);
                }

                // The semaphore guards the shared EditingItems set. The release sits in finally,
                // so a failing Add still frees it.
                await _service.IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(false);
                try
                {
                    _service.EditingItems.Add(item);
                }
                finally
                {
                    _service.IsEditingAndExtraItemsAllowed.Release();
                }

                await item.InvokeActionAsync("System.BeginEdit", null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Requires the item to be editing. The item is taken out of the editing set, and then the
        /// System.CancelEdit action runs. This path does not consult AllowModifications.
        /// </summary>
        async Task IDataFactory.CancelEditAsync(DataItem item)
        {
            using (NLogExtensions.EnterMethod(Log, "IDataFactory.CancelEdit"))
            {
                if (item == null)
                {
                    throw new System.NullReferenceException("item");
                }
                if (!item.IsEditing)
                {
                    throw new System.InvalidOperationException("item is not in editing state");
                }

                await _service.IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(false);
                try
                {
                    _service.EditingItems.Remove(item);
                }
                finally
                {
                    _service.IsEditingAndExtraItemsAllowed.Release(); 
                }

                await item.InvokeActionAsync("System.CancelEdit", null).ConfigureAwait(false);

                // If the item is still not persistent after the cancel action, it leaves the item
                // cache. It is disposed only if it was never persistent. Resetting Id to 0 lets a
                // later BeginEdit hand out a new id, because BeginEdit throws for a non-persistent
                // item whose Id is non-zero.
                if (!item.IsPersistent)
                {
                    _dataItemCache.RemoveDataItem(item.Id, item.WasPersistentBeforeEditing);

                    if (!item.WasPersistentBeforeEditing)
                        item.Dispose();

                    item.Id = 0;
                }
            }
        }

        #endregion
    }
}
