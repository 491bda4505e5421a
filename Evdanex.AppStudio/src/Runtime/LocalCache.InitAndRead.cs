/*
 * Manages the local data cache: deleting items, starting the cache up, turning database rows into
 * in-memory `DataItem` instances, computing references from property values, and running delayed
 * imports. The shared state is `_dataItemCache` (in-memory items keyed by id),
 * `DelayedImportCache` (ids whose server data is still waiting to be imported),
 * `DatabaseSynchronizer`, and `_externalReferencesLock`, which guards reads and deletes of stored
 * external references. When rows are read, `GetData_MainLoopAsync` drives the reader and calls a
 * per-row step. `GetData_ReadFromDataReaderAsync` either reuses a cached instance or builds a new
 * one through `GetData_CreateDataItemAsync`, `GetData_FillItemAsync` and
 * `GetData_SetPropertyValueAsync`, then may run a delayed import. `InitAsync` runs only once until
 * `Clear` or `ClearInit` resets its flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    public partial class LocalCache : IDataCache, IDataFactory
    {
        /// <summary>
        /// Izbriše iz baze
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        private async Task DeleteFromDatabaseAsync(int id)
        {
            // Iz baze
            var dbdi = await DatabaseSynchronizer.GetDataItemInfoAsync(id, false, "DeleteFromDatabaseAsync").ConfigureAwait(false);
            // Stays null when there is no change-info dictionary or it has no entry for this id.
            DatabaseSynchronizer.ChangeInfo ci = null;
            var cic = await DatabaseSynchronizer.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
            if (cic != null)
            {
                // The change-info dictionary is shared, so it is read only while holding
                // `_cicLock`. The finally releases the lock even if the lookup throws.
                await DatabaseSynchronizer._cicLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    cic.TryGetValue(id, out ci);
                }
                finally
                {
                    DatabaseSynchronizer._cicLock.Release();
                }
            }
            // Recalculate Call.FunctionArgument.SynchronizationState
            var functionArgumentItemId = 0;
            // `dbdi` is dereferenced without a check. If the metadata object is unknown, `?.`
            // yields null and the comparison is false, so only items of the Call system object get
            // an argument recalculation.
            if (Metadata.GetObject(dbdi.ObjectId)?.MobileObject.SystemName == MobileSystemObjectName.Call)
            {
                // The function argument id recorded in pending change info is preferred. Without
                // change info, the item is loaded and asked for it directly.
                if (ci != null)
                {
                    if (ci.FunctionArgumentItemId != 0)
                        functionArgumentItemId = ci.FunctionArgumentItemId;
                }
                else
                {
                    // This must happen before the delete below, because once the row is gone the
                    // item can no longer be read to find its argument.
                    var mc = new MobileCall(await GetDataItemAsync(id).ConfigureAwait(false));
                    functionArgumentItemId = await mc.GetItemIdAsync().ConfigureAwait(false);
                }
            }
            // The importer is disposed right after the single delete.
            using (var dbImporter = new DatabaseImporter(DatabaseSynchronizer))
            {
                await dbImporter.DeleteAsync(id).ConfigureAwait(false);
            }
            // The in-memory instance is evicted and flagged only after the database row is gone.
            await SignalDeletedFromDatabaseAsync(id).ConfigureAwait(false);
            // Runs after the delete so that the argument item's synchronization state is computed
            // without the removed call.
            if (functionArgumentItemId != 0)
            {
                // Only the in-memory cache is consulted. An argument item that is not currently
                // held is not loaded just to recalculate it.
                var di = await _dataItemCache.GetDataItemAsync(functionArgumentItemId).ConfigureAwait(false);
                if (di != null)
                {
                    await Calculate_SynchronizationStateAsync(di).ConfigureAwait(false);
                }
            }
        }



        /// <summary>
        /// Javi da je obrisan iz baze (samo u cache-u)
        /// </summary>
        /// <param name="id"></param>
        private async Task SignalDeletedFromDatabaseAsync(int id)
        {
            // The instance is fetched before it is removed, so objects still referenced elsewhere
            // can be flagged after eviction.
            var di = await _dataItemCache.GetDataItemAsync(id).ConfigureAwait(false);
            _dataItemCache.RemoveDataItem(id, true);
            if (di != null)
            {
                // Anyone still holding the instance sees it as deleted, non-persistent,
                // synchronized and permanently deleted, instead of a live item.
                di.IsDeleted = true;
                di.IsPersistent = false;
                di.IsSynchronized = true;
                di.SynchronizationState = SynchronizationState.DeletedPermanently;
            }
        }



        /// <summary>
        /// Ovi zovu worker
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private async Task Synchronize_ReadNewKeyAsync(DataItemSynchronizationResult item)
        {
            // Only results that carry new key bytes change anything. The item is loaded with
            // `allowImport` false so no delayed import runs, its key properties are overwritten
            // from the bytes, and it is saved back.
            if (item.NewKey != null)
            {
                var di = await GetDataItemAsync(item.ItemId, false,false).ConfigureAwait(false);
                // bez blokiranja
                await di.SetPropertiesFromByteArrayAsync(item.NewKey).ConfigureAwait(false);
                await SaveToDatabaseAsync(di, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Header layout is Id, ObjectId and Version as 7-bit encoded ints, then Name, then
        /// IsFilled as a bool. Whatever reads this header must use the same order.
        /// </summary>
        private void Synchronize_WriteDataItemHeader(BinarySerializer.StructBinaryWriter bw, DataItemInfo dbItem)
        {
            bw.Write7BitEncodedInt32(dbItem.Id);
            bw.Write7BitEncodedInt32(dbItem.ObjectId);
            bw.Write7BitEncodedInt32(dbItem.Version);
            bw.Write(dbItem.Name);
            ((BinaryWriter)bw).Write(dbItem.IsFilled);
        }

        /// <summary>
        /// Očisti sve osim ClientConfiguration-a
        /// </summary>
        public void Clear()
        {
            // A fresh `DelayedImportCache` drops all pending imports. The synchronizer cache and
            // the in-memory items are cleared too.
            DelayedImportCache = new DelayedImportCache();
            this.DatabaseSynchronizer.ClearCache();
            this._dataItemCache.Clear();
            // Resetting the init flag makes the next `InitAsync` run its full startup again.
            ClearInit();
        }

        /// <summary>
        /// Nakon clear-a ili drugih nepredvidljivih razloga zove da inicijalizira sve
        ///
        /// </summary>
        public void ClearInit()
        {
            _wasInit = false;
        }
        public async Task InitAsync()
        {
            // The flag is set before the first await, so a second call made during startup returns
            // at once. It stays set even if startup fails, so only `ClearInit` or `Clear` allows a
            // rerun.
            if (_wasInit)
                return;
            _wasInit = true;

            TimeCounter.MarkProfiler("LocalCache.InitAsync");

            var initializeDatabase = false;
            if (DatabaseSynchronizer.DatabaseExists)
            {
                // An existing database is discarded only if it is temporary and the mode calls for
                // a fresh import. That means either bulk import settings exist and online is
                // allowed, or the app is offline with online disallowed.
                var toDelete = false;
                var allowOnline = _service.AllowOnline;
                if ((this.MobileHost.Application.InitialBulkImportSettings != null && allowOnline)
                ||  (!_service.IsOnline && !allowOnline))
                {
                    if (await DatabaseSynchronizer.GetIsTemporaryDatabaseAsync().ConfigureAwait(false))
                    {
                        toDelete = true;
                    }
                }
                if (toDelete)
                {
                    await DeleteDatabaseAsync().ConfigureAwait(false);
                    initializeDatabase = true;
                }
                else
                {
                    // A kept database gets its synchronization conflicts recalculated.
                    _service.ConflictResolver.SynchronizeCalculateConflicts();
                }
            }
            else
                initializeDatabase = true;
            // A new or recreated database is filled by synchronizing. With bulk settings and
            // online allowed, those settings are passed. When offline with online disallowed, null
            // is passed. Example: AllowOnline true and no bulk settings means no sync here, and
            // startup continues with the workflow.
            if (initializeDatabase)
            {
                var wasSync = false;
                if (this.MobileHost.Application.InitialBulkImportSettings != null && _service.AllowOnline)
                {
                    await _service.SynchronizeAsync(this.MobileHost.Application.InitialBulkImportSettings).ConfigureAwait(false);
                    wasSync = true;
                }
                else if (!_service.IsOnline && !_service.AllowOnline)
                {
                    await _service.SynchronizeAsync(null).ConfigureAwait(false);
                    wasSync = true;
                }
                // After an initial sync the method returns early, so the init workflow and
                // reference resolution do not run on this call.
                if (wasSync)
                    return;
            }
            // The exception is kept so it can be awaited and shown outside the catch block.
            Exception exInit = null;
            try
            {
                // Login worflow
                if (this.MobileHost.CurrentUser != null) // kod iOS-a zove Init i prije login-a!
                {
                    // The init workflow runs only with a signed-in user. Settings are aligned only
                    // after the workflow completes without throwing.
                    await this.MobileHost.ExecuteApplicationWorkflowAsync("System.Data.Init").ConfigureAwait(false);
                    ApplicationSetInitialized();
                }
            }
            catch (Exception initEx)
            {
                exInit = initEx;
            }

            if (exInit != null)
            {
                // On failure the error is shown and navigation goes back. Resolving external
                // references is skipped.
                await this.MobileHost.Task.ShowExceptionAsync(exInit).ConfigureAwait(false);
                this.MobileHost.Task.NavigateBack();
            }
            else
            {
                // Profiler markers bracket the resolve step so its duration can be measured
                // separately.
                TimeCounter.MarkProfiler("LocalCache.ResolveAllExternalReferences");
                // Resolve ostaje na kraju!
                await ResolveAllExternalReferencesAsync().ConfigureAwait(false);
                TimeCounter.MarkProfiler("LocalCache.InitAsync end");
            }
        }

        /// <summary>
        /// Setiranje da je sve inicijalizirano
        /// </summary>
        private void ApplicationSetInitialized()
        {
            // Stored settings are aligned with the service: AllowOnline is copied from it,
            // IsOnline is forced false when online is disallowed, and AllowOffline is forced true.
            // Example: stored AllowOnline true and IsOnline true with service AllowOnline false
            // makes both false and saves them.
            var applicationSettings = _service.GetApplicationSettings();
            var isModified = false;
            var allowOnline = _service.AllowOnline;
            if (applicationSettings.AllowOnline != allowOnline)
            {
                applicationSettings.AllowOnline = allowOnline;
                isModified = true;
            }
            if (applicationSettings.IsOnline && !allowOnline)
            {
                applicationSettings.IsOnline = false;
                isModified = true;
            }

            if(!applicationSettings.AllowOffline)
            {
                applicationSettings.AllowOffline = true;
                isModified = true;
            }

            // Settings are written only when something changed.
            if (isModified)
                SettingsContext.Current.InsertOrReplace(applicationSettings);
            // The service's online state is set from the settings every time, changed or not.
            _service.SetIsOnline(applicationSettings.IsOnline, "AppSetInit");
        }

        public bool DatabaseExists
        {
            get
            {
                // Only a true result is cached. While it is false the synchronizer is asked on
                // each read, so a database created later is noticed.
                if (!_databaseExists)
                    _databaseExists = DatabaseSynchronizer.DatabaseExists;
                return _databaseExists;
            }
        }


        public async Task DisposeAsync()
        {
            // `_isDisposed` is set before the first await, so a repeated or overlapping call does
            // nothing. The synchronizer is disposed first, then the optional services, each
            // skipped when null.
            if (!_isDisposed)
            {
                Log.Info("Disposing");
                _isDisposed = true;

                await DatabaseSynchronizer.DisposeAsync().ConfigureAwait(false);


                this.SynchronizationService?.Dispose();
                _delayedTaskForRefreshChangesCount?.Dispose();
                _dtaNotSynchronizedNotification?.Dispose();
            }
        }

        /// <summary>
        /// `indexToName` is shared across the rows of one query and is filled on the first row that
        /// misses the cache. Returns null when the row's item cannot be created or a delayed import
        /// has made it non-persistent.
        /// </summary>
        private async Task<DataItem> GetData_ReadFromDataReaderAsync(bool allowImport, MobileQuery mq,
            SqlBuilder queryBuilder,
            Dictionary<int, string> indexToName,
            DbDataReader dr, int itemId)
        {
            MobileObject mo = null;
            DataItem di;
            // Concurrent sync! (kad prvo updatea a tek onda exists-a - baza može biti u WAL stanju zaključana; ali cache je dao taj Id!
            {
                // The `true` argument goes with the `ReleaseLock` in the finally below. On a miss,
                // the id is released there whether creation succeeds, throws, or ends in NotFound.
                di = await _dataItemCache.GetDataItemAsync(itemId, true).ConfigureAwait(false);
                if (di == null)
                {
                    try
                    {
                        // `mo` is set only on this path. For cached items it is taken from the
                        // instance further down.
                        mo = queryBuilder.GetMobileObject(dr);

                        // set mapping
                        GetData_CreateDataItem_SetPropertyMap(indexToName, mq, queryBuilder, dr);

                        try
                        {
                            di = await GetData_CreateDataItemAsync(queryBuilder, indexToName, dr, itemId, mo).ConfigureAwait(false);
                        }
                        catch (MobileException mex) when (mex.IsAssertion(AssertionErrorType.NotFound))
                        {
                            // A NotFound assertion during creation makes this row read as absent
                            // instead of failing the whole query.
                            di = null; // #569 Pokazuje sve, ali logging crash reports(iCanUpdate)
                        }
                    }
                    finally
                    {
                        _dataItemCache.ReleaseLock(itemId);
                    }
                }
            }
            if (di != null)
            {
                // The import runs only if imports are allowed and the id is pending. `allowImport`
                // then means "an import actually ran".
                if (allowImport)
                    allowImport = await DelayedImportForDataItemAsync(itemId, false, false).ConfigureAwait(false);

                // refresh state only when first read
                if (allowImport)
                {
                    // The import deleted the record (deleted on the server): it is no row.
                    if (!di.IsPersistent)
                        return null;
                    // When the instance came from the cache, `mo` is still null and is taken from
                    // the item itself.
                    if (mo == null)
                        mo = di.MobileObject;
                    await GetDataItem_LoadStateFromDatabaseAsync(itemId, mo, di).ConfigureAwait(false);
                }
                // Checked after the import, which may have removed the id from the pending set.
                di.IsDelayedImport = DelayedImportCache.Contains(di.Id);
            }

            return di;
        }

        private async Task<DataItem> GetData_CreateDataItemAsync(SqlBuilder queryBuilder, 
            Dictionary<int, string> indexToName,
            DbDataReader dr, int itemId, MobileObject mo)
        {
            // The order matters. The id is registered before filling, calculations are suspended
            // while properties are set, stored state is loaded, and only then are calculations
            // resumed, so derived values never see a half-filled item.
            var di = await mo.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
            di.Id = itemId;

            // prije nego se ucita - radi di.LoadFromDatabase() where di.IsDelayedImport = true!
            this._dataItemCache.RegisterItemId(di);
            // Distribucija propertyja sa delayed 
            di.SuspendCalculations();

            // The item is attached to this cache before any property is filled.
            di.RegisterCache(this);

            await GetData_FillItemAsync(di, queryBuilder, indexToName, dr).ConfigureAwait(false);

            // External state property
            await GetDataItem_LoadStateFromDatabaseAsync(itemId, mo, di).ConfigureAwait(false);

            // Resumed last, so calculations run once over the complete item.
            await di.ResumeCalculationsAsync().ConfigureAwait(false);

            return di;
        }

        /// <summary>
        /// Reads value of field from dr
        /// </summary>
        /// <param name="di"></param>
        /// <param name="queryBuilder"></param>
        /// <param name="indexToName">db index to ivar name</param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private async Task GetData_FillItemAsync(DataItem di, SqlBuilder  queryBuilder, 
            Dictionary<int,string> indexToName,
            DbDataReader dr)
        {
            // Columns run from `FirstDataField` to the last one. Only indices present in
            // `indexToName` are set, so unmapped columns such as the row id are skipped.
            var listActions = new List<Func<Task>>();
            for (var i = queryBuilder.FirstDataField;
                i < dr.FieldCount;
                i++)
            {
                {
                    string ivarName;
                    if (indexToName.TryGetValue(i, out ivarName))
                    {
                        var dip = di.GetProperty(ivarName);
                        var resultToken = await GetData_SetPropertyValueAsync(dip,dr, i, false).ConfigureAwait(false);
                        if (resultToken?.DelayedActionAsync != null)
                            listActions.Add(resultToken.DelayedActionAsync);
                    }
                }
            }
            // Actions deferred by property setters run in column order on one detached task after
            // all columns are set. The caller does not wait for them.
            if (listActions.Count>0)
            {
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    foreach (var da in listActions)
                        await da().ConfigureAwait(false);
                });
            }
        }

        private void GetData_CreateDataItem_SetPropertyMap(Dictionary<int, string> indexToName, MobileQuery dq, SqlBuilder queryBuilder, DbDataReader dr)
        {
            // The map is built once per dictionary. Later rows reuse it.
            if (indexToName.Count > 0)
                return;

            var obj = Metadata.GetObject(dq.ObjectName);
            // An unknown object leaves the map empty, so `GetData_FillItemAsync` then sets no
            // properties.
            if (obj == null)
                return;

            for (var i = queryBuilder.FirstDataField;
                i < dr.FieldCount;
                i++)
            {
                var name = dr.GetName(i);
                if (name == queryBuilder.RowIdFieldName)
                    continue;
                // The first character of the column name is dropped and the rest is parsed as the
                // property id. A remainder that is not an integer throws `FormatException`.
                var id = int.Parse(name.Substring(1));
                var prop = obj.GetProperty(id);
                if (prop != null)
                {
                    var name2 = prop.MobileObjectProperty.Name;
                    // Maps the reader column index to the property name that
                    // `GetData_FillItemAsync` looks up on the item.
                    indexToName[i] = name2;
                }
            }
        }


        /// <summary>
        /// `FillListAsync` decides how many rows to read from `offset`. It gets `dr.Read` wrapped
        /// in a completed task and the per-row `step`. A returned token means more rows remain and
        /// is passed back as a string. Otherwise the result is null. The reader is disposed when
        /// the method leaves.
        /// </summary>
        private async Task<string> GetData_MainLoopAsync(GetDataRequest request, 
            IList<DataItem> list, 
            DbCommand comm, int offset, TimeCounter tc,
            Func<DbDataReader, Task<DataItem>> step)
        {
            tc.Mark("BeforeExecuteReader");
            using (var dr = comm.ExecuteReader())
            {
                tc.Mark("ExecuteReader");

                var nextToken = await request.FillListAsync(list, offset, 
                    ()=> Task.FromResult(dr.Read()),
                    ()=> step(dr)).ConfigureAwait(false);
                if (nextToken != null)
                    return nextToken.Value.ToString();
            }
            return null;
        }

        private async Task<DataItemProperty.ChangeToken> GetData_SetPropertyValueAsync(DataItemProperty dip, DbDataReader dr, 
            int i, bool isUpdate)
        {
            object obj = null;
            // A DB null leaves `obj` null and skips conversion, so the property receives null.
            if (!dr.IsDBNull(i))
            {
                switch (dip.Metadata.GetStorageObjectType())
                {
                    case StorageObjectType.LongInteger:
                        obj = dr.GetInt64(i);
                        break;
                    case StorageObjectType.Integer:
                        obj = dr.GetInt32(i);
                        break;
                    case StorageObjectType.Double:
                        obj = dr.GetDouble(i);
                        break;
                    case StorageObjectType.Decimal:
                        obj = dr.GetDecimal(i);
                        break;
                    // Booleans are stored as integers, and any non-zero value reads as true.
                    case StorageObjectType.Boolean:
                        obj = (dr.GetInt32(i) != 0);
                        break;
                    // The GUID is built from the raw bytes of the column.
                    case StorageObjectType.Guid:
                        // Može i String!? 
                        obj = new Guid(dr.GetBLOB(i));
                        break;
                    case StorageObjectType.Text:
                        obj = dr.GetNullableString(i);
                        break;
                    case StorageObjectType.Binary:
                        obj = dr.GetBLOB(i);
                        break;
                }
                // convert
                obj = dip.Metadata.ConvertFromStorageValue(obj);
            }
            // The returned token may carry a delayed action, which `GetData_FillItemAsync`
            // collects and runs afterwards.
            return await dip.SetCachedInternalValueAsync(obj, isUpdate).ConfigureAwait(false);
        }

        /// <summary>
        /// Racuna veze prema referenciranim objektima, a na osnovu vrijednosti
        /// </summary>
        /// <param name="dip"></param>
        public async Task CalculateReferencesFromValueAsync(DataItemProperty dip)
        {
            // Works only when the property is a reference or the item has stored external
            // references. Otherwise the property's references are left untouched.
            var exRefs = await DatabaseSynchronizer.GetExternalReferencesAsync(dip.DataItem.Id).ConfigureAwait(false);
            if (dip.Metadata.IsReference || exRefs != null)
            {
                using (Log.EnterMethod("CalculateReferencesFromValue"))
                {

                    // Read external references
                    var refIdsToPropIds = new Dictionary<int, int>();

                    // kljuc je ref.Id, vrijednost su ključ values iz exRefs.ReferenceKeyProperty 
                    //    npr. MobileCall -> partner/aktivnosti (Call.Touchpoints)
                    //    Po shemi nema gdje ostaviti, a propagate osim Call nepodržana; ključ je samo contact_id
                    //    zato upisujem tu
                    var mapaKeys = new Dictionary<int, string[]>();

                    if (exRefs != null)
                    {
                        // Seeds the map with the stored external references of this property only:
                        // referenced item id mapped to referenced property id.
                        foreach (var br in exRefs.Where(br => br.PropertyId == dip.Metadata.PropertyId))
                        {
                            refIdsToPropIds[br.ReferencedItemId] = br.ReferencedPropertyId;
                        }
                    }

                    var onlineKeys = new List<DataItemKey>();
                    var keys = await dip.ConvertValueToReferenceDataItemKeysAsync().ConfigureAwait(false);
                    if (keys != null)
                    {
                        // Each key from the value resolves to a local item id. Matching existing
                        // references by complete key is tried first, then a lookup in the local
                        // database. Keys that stay unresolved are kept as online keys.
                        foreach (var key in keys)
                        {
                            // Mora biti moguće zbog OfflineOnline konverzije
                            if (this.MobileHost.Application.GetObject(key.ObjectName, false) == null)
                                continue;
                            var ckey = await dip.GetCompleteKeyAsync(key).ConfigureAwait(false);
                            var refId = 0;
                            if (dip.HasCalculatedReferences)
                            {
                                var refs = await dip.GetSafeReferencesAsync(true).ConfigureAwait(false);
                                foreach (var r in refs)
                                {
                                    if (ckey.Equals(await r.GetCompleteKeyAsync().ConfigureAwait(false)))
                                    {
                                        refId = r.ItemId;
                                        break;
                                    }
                                }
                            }
                            if (refId == 0)
                            {
                                var o = await GetDataItemAsync(ckey, false).ConfigureAwait(false);
                                if (o != null)
                                    refId = o.Id;
                            }

                            // A resolved id gets property id 0 unless a stored external reference
                            // already supplied one.
                            if (refId != 0)
                            {
                                mapaKeys[refId] = key.Values;
                                if (!refIdsToPropIds.ContainsKey(refId))
                                    refIdsToPropIds[refId] = 0;
                            }
                            else
                            {
                                onlineKeys.Add(key);
                            }
                        }
                    }

                    // The rebuild is skipped when the existing references match exactly in count,
                    // resolved ids and online keys. Example: existing ids {5, 7} and resolved {5,
                    // 7} with no online keys gives 2 == 2 and an intersection of 2, so nothing
                    // changes. Resolved {5, 9} gives an intersection of 1, so the references are
                    // rebuilt.
                    bool odbuduj = true;
                    if (dip.HasCalculatedReferences)
                    {
                        var refs = await dip.GetSafeReferencesAsync(true).ConfigureAwait(false);
                        if (refs.Count == refIdsToPropIds.Count+ onlineKeys.Count)
                        {
                            if (refs.Select(r => r.ItemId).Intersect(refIdsToPropIds.Keys).Count() == refIdsToPropIds.Count 
                                && refs.Count(r=> onlineKeys.Contains(r.Key)  ) == onlineKeys.Count )
                                odbuduj = false;
                        }
                    }

                    if (odbuduj)
                    {
                        // Dinamičke, a da nema wayback reference = delete
                        dip.ClearReferences(false);
                        foreach (var refId in refIdsToPropIds.Keys)
                        {
                            DataItemReference ddr;
                            {
                                // Each resolved id needs its stored info for the object name and
                                // display name.
                                var di = await DatabaseSynchronizer.GetDataItemInfoAsync(refId, false, "CalculateReferencesFromValueAsync").ConfigureAwait(false);
                                string[] values;
                                // `values` stays null for ids that come only from stored external
                                // references.
                                mapaKeys.TryGetValue(refId, out values);
                                var objName = Metadata.GetObject(di.ObjectId).Name;
                                ddr = new DataItemReference
                                {
                                    Key = new DataItemKey { ObjectName = objName, Values = values },
                                    Name = di.Name,
                                    ItemId = refId,
                                    PropertyId = refIdsToPropIds[refId]
                                };
                                // For reference properties, the key's property names are copied
                                // from the reference metadata of the matching object.
                                if (dip.Metadata.IsReference)
                                {
                                    var ro = dip.Metadata.ReferenceInfo.ReferencedObjects.FirstOrDefault(o => o.ObjectName == objName);
                                    if (ro != null)
                                        ddr.Key.PropertyNames = ro.PropertyNames;
                                }
                            }
                            await dip.AddReferenceAsync(ddr, false, true).ConfigureAwait(false);
                        }

                        // Unresolved keys become references that carry only the key.
                        foreach (var key in onlineKeys)
                        {
                            var ddi = new DataItemReference { Key = key };
                            await dip.AddReferenceAsync(ddi, false, true).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        public Task<DataItem> GetDataItemAsync(int itemId)
        {
            // The default overload allows delayed imports.
            return GetDataItemAsync(itemId, true);
        }

        /// <summary>
        /// Vraća snowflake/qube objekt s id-em
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="allowImport"></param>
        /// <param name="itemNotChanged"></param>
        /// <returns></returns>
        public async Task<DataItem> GetDataItemAsync(int itemId, bool allowImport, bool itemNotChanged = false)
        {
            using (new TimeCounter("LocalCache.GetDataItem"))
            {
                var di = await _service.TryGetRegisteredExtraItemAsync(itemId).ConfigureAwait(false);
                if (di != null)
                    return di;

                di = await this._dataItemCache.GetDataItemAsync(itemId).ConfigureAwait(false);
                if (di != null)
                {
                    return await GetDataItemAsync(itemId, di.ObjectName, allowImport,false,itemNotChanged).ConfigureAwait(false);
                }
                var dii = await DatabaseSynchronizer.GetDataItemInfoAsync(itemId, false, "GetDataItemAsync").ConfigureAwait(false);
                var mo = Metadata.GetObject(dii.ObjectId)?.MobileObject; // Obrisan objekt
                if (mo == null)
                    throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Object not found: " + dii.ObjectId);

                return await GetDataItemAsync(itemId, mo, allowImport, false, false).ConfigureAwait(false);
            }
        }

        public async Task RefreshDataItemAsync(int itemId)
        {
            // Only items already held in memory are refreshed, with imports off and a refresh from
            // the local cache requested.
            var di = await this._dataItemCache.GetDataItemAsync(itemId).ConfigureAwait(false);
            if (di != null)
            {
                await GetDataItemAsync(itemId, di.ObjectName, false, true).ConfigureAwait(false);
            }
        }

        private Task<DataItem> GetDataItemAsync(int itemId, string objectName, bool allowImport, bool refreshFromLocalCache = false, bool itemNotChanged = false)
        {
            Task<DataItem> taskReturn;

            // The task is returned without awaiting, so this counter times only the object lookup
            // and the start of the call.
            using (var tc = new TimeCounter("LocalCache.GetDataItem(ObjectName)"))
            {
                var mo = this.MobileHost.Application.GetObject(objectName, false);
                tc.Mark("t1");
                // An unknown object name throws a general error rather than a NotFound assertion.
                if (mo == null)
                    throw MobileException.CreateError("Object not found: " + objectName);
                tc.Mark("t2");
                taskReturn = GetDataItemAsync(itemId, mo, allowImport,refreshFromLocalCache, itemNotChanged);
            }
            return taskReturn;
        }

        private async Task<bool> DelayedImportForDataItemAsync(int itemId, bool useReadLock, bool itemNotChanged = false)
        {
            // `using` on null is allowed, so the read lock is taken only when `useReadLock` is
            // true. Returns true only when an import ran.
            using (useReadLock ? await DatabaseSynchronizer.CreateReadLockAsync("DelayedImportForDataItem").ConfigureAwait(false) : null)
            {
                if (!DelayedImportCache.Contains(itemId))
                    return false;
                // The version the instance in memory holds is not imported again: its import
                // recalculates its references, and resolving them reads it from the server again.
                var held = await _dataItemCache.GetDataItemAsync(itemId).ConfigureAwait(false);
                // The import is skipped when the held instance is persistent and filled, and every
                // pending entry is not deleted and has its version. Example: held version 4 with
                // pending entries [4] drops the entry, while entries [4, 5] import. An empty list
                // also drops it, and a null list imports.
                if (held != null && held.IsPersistent && held.IsFilled && DelayedImportCache.GetSafeDelayedImportItems(itemId)?.All(w => !w.IsDeleted && w.ItemVersion == held.Version) == true)
                {
                    DelayedImportCache.Remove(itemId);
                    return false;
                }

                using (var tc = new TimeCounter("DelayedImport",LogLevel.Info,false,Log, 
                    $"id: {itemId}, useReadLock: {useReadLock}, itemNotChanged: {itemNotChanged}",6000))  
                {
                    DatabaseImporter.ImportResult res;
                    using (var diImporter = new DatabaseImporter(DatabaseSynchronizer))
                    {
                        // The importer is disposed before the follow-up work on its result.
                        res = await diImporter.ImportAsync(DelayedImportCache, itemId, Metadata, this, itemNotChanged).ConfigureAwait(false);
                    }

                    tc.Mark($"Imported: Updated: {res.Updated.Count}, Deleted: {res.Deleted.Count}");

                    //#569
                    foreach (var o in res.Updated)
                    {
                        var di = await _dataItemCache.GetDataItemAsync(o).ConfigureAwait(false);
                        if (di != null)
                        {
                            foreach (var prop in di.Properties)
                            {
                                if (prop.HasCalculatedReferences)
                                    await prop.CalculateReferencesFromValueAsync(true).ConfigureAwait(false);
                            }
                        }
                    }
                    tc.Mark("Recalculated");

                    // Reference resolution and deletion signals happen only once the id has left
                    // the pending set. While it is still pending, deleted items are not evicted
                    // here, yet true is still returned.
                    if (!DelayedImportCache.Contains(itemId))
                    {
                        // Da popuni spozive!!!
                        await ResolveExternalReferencesAsync(itemId).ConfigureAwait(false);
                        tc.Mark("ResolveExternalReferences");

                        foreach (var o in res.Deleted)
                        {
                            await SignalDeletedFromDatabaseAsync(o).ConfigureAwait(false);
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Resolves only if item already in cache
        /// </summary>
        /// <returns></returns>
        internal async Task ResolveAllExternalReferencesAsync()
        {
            // The lock is held only while reading the ids and is released before the loop, because
            // each `ResolveExternalReferencesAsync` call takes the same lock itself.
            await _externalReferencesLock.WaitAsync().ConfigureAwait(false); 
            List<int> itemIds;
            try
            {
                itemIds = await DatabaseSynchronizer.GetExternalReferencedItemIdsAsync().ConfigureAwait(false);
            }
            finally
            {
                _externalReferencesLock.Release();
            }

            foreach (var id in itemIds)
            {
                // Samo one iz glavne grupe uvijek cache-a; ostali mogu zbog delay import-a biti izvadili iz cache-a
                if ((await GetDataItemAsync(id).ConfigureAwait(false))?.IsSynchronized == true)
                    await ResolveExternalReferencesAsync(id).ConfigureAwait(false);
            }
        }

        internal async Task ResolveExternalReferencesAsync(int referencedItemId)
        {
            // References pointing to this item are read under the lock. Propagation below runs
            // without it.
            await _externalReferencesLock.WaitAsync().ConfigureAwait(false);
            List<ExternalReference> references;
            try
            {
                references = await DatabaseSynchronizer.GetExternalReferencesToAsync(referencedItemId).ConfigureAwait(false);
            }
            finally
            {
                _externalReferencesLock.Release();
            }
            if (references != null && references.Count>0)
            {
                var diParent = await GetDataItemAsync(referencedItemId).ConfigureAwait(false);
                // References are grouped by the child item that holds them, so each child is
                // loaded once.
                var dictRefs = new Dictionary<int, List<ExternalReference>>();
                foreach (var er in references)
                {
                    dictRefs.GetValueOrCreateNew(er.ItemId).Add(er);
                }

                foreach (var childId in dictRefs.Keys)
                {
                    var childItem = await GetDataItemAsync(childId).ConfigureAwait(false);
                    if (childItem != null) // null može biti delayed-import
                    {
                        var refList = dictRefs[childId];
                        await PropagateValuesAsync(diParent, childItem, refList, false).ConfigureAwait(false);
                    }
                }
                // Every fetched reference is deleted in one transaction, including those whose
                // child could not be loaded. If the delete throws, `Commit` is skipped and the
                // transaction is disposed.
                await _externalReferencesLock.WaitAsync().ConfigureAwait(false); 
                try
                {
                    using (var transaction = await DatabaseSynchronizer.BeginTransactionAsync("Resolve", true).ConfigureAwait(false)
                    )
                    {
                        await DatabaseSynchronizer.DeleteExternalReferencesAsync(references).ConfigureAwait(false);
                        transaction.Commit();
                    }
                }
                finally
                {
                    _externalReferencesLock.Release();                    
                }
            }
        }
    }
}
