/*
 * Reads a synchronization payload from a stream and writes its records into the local database
 * through a DatabaseSynchronizer. PrepareImportAsync parses the header and deserializes the first
 * block of data items into a GetDataResult. It then either collects compressed per-item records
 * into a DelayedImportCache, or, when the delayed count is -1, streams records straight into the
 * database inside one transaction. ImportAsync later applies the cached records for one item and
 * for the items it transitively depends on, and removes the applied ids from the cache. SaveAsync
 * serializes a local DataItem and replays it through the same record reader, so local saves and
 * imports share one path for building INSERT, UPDATE or system-call writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Security;
using NLog;
using System.Data.Common;
using System.Text;

namespace Evdanex.AppStudio.Runtime.Data
{
    /// <summary>
    /// Every database write goes through the synchronizer passed to the constructor. DeleteAsync
    /// and ImportAsync always open their own transaction, PrepareImportAsync opens one only on the
    /// -1 path, and SaveAsync joins a caller's transaction when it is given one.
    /// </summary>
    public class DatabaseImporter : IDisposable
    {
        /// <summary>
        /// Pairs the items deserialized from the first payload block with the cache of per-item
        /// records whose import is deferred to ImportAsync.
        /// </summary>
        public class PrepareImportResult
        {
            public GetDataResult GetDataResult { get; set; }
            public DelayedImportCache DelayedImportCache { get; set; }
        }

        public DatabaseImporter(DatabaseSynchronizer databaseSynchronizer)
        {
            // A null synchronizer throws before Init runs, so once construction succeeds
            // DataItemIds and DataItemIdsToImport are non-null lists and the synchronizer is set.
            if (databaseSynchronizer == null) throw new ArgumentNullException("databaseSynchronizer");
            Init();
            _databaseSynchronizer = databaseSynchronizer;
        }

        private static readonly Logger Log = LogManager.GetLogger(typeof(DatabaseImporter).Name);

        private readonly DatabaseSynchronizer _databaseSynchronizer;

        /// <summary>
        /// Fields are read in this order: result type, data source id (Int64), total count and byte
        /// length (7-bit ints), that many bytes of a deflated item block, then the delayed section.
        /// The returned cache carries the data source id as DatabaseId. The stream must be
        /// positioned at the header.
        /// </summary>
        public async Task<PrepareImportResult> PrepareImportAsync(Stream s, Metadata md)
        {
            using (var tc = new TimeCounter("PrepareImport", LogLevel.Debug, false, Log, null, 0))
            {
                var getDataResult = new GetDataResult();
                using (var zds = new BinarySerializer.StructBinaryReader(s))
                {
                    getDataResult.Type = (GetDataResultType)zds.Read7BitEncodedInt32();
                    var dataSourceId = zds.ReadInt64();
                    getDataResult.TotalCount = zds.Read7BitEncodedInt32();
                    // count is the byte length of the compressed item block, not a number of
                    // items; the item count is stored inside the block.
                    var count = zds.Read7BitEncodedInt32();

                    // With a zero or negative count nothing is read here, and EndOfData and
                    // ContinuationToken keep their defaults; the next field read is the delayed
                    // count.
                    if (count > 0)
                    {
                        // odczyt danych z połączenia, bez deserializacji
                        byte[] rbuf;
                        using (var mrec = new MemoryStream())
                        {
                            // The buffer is capped at 81920 bytes. Example: count 200000 gives an
                            // 81920-byte chunk, and if each read is full the loop requests 81920,
                            // 81920 and then 36160 bytes.
                            var chunk = new byte[Math.Min(count, 81920)];
                            var remaining = count;
                            while (remaining > 0)
                            {
                                // ReadAsync may return fewer bytes than requested, so each pass
                                // asks for at most the remaining amount. A zero return before
                                // count bytes have arrived means the stream ended early and raises
                                // EndOfStreamException.
                                var nbytesRead = await s.ReadAsync(chunk, 0, Math.Min(chunk.Length, remaining)).ConfigureAwait(false);
                                if (nbytesRead <= 0)
                                    throw new EndOfStreamException();
                                mrec.Write(chunk, 0, nbytesRead);
                                remaining -= nbytesRead;
                            }
                            rbuf = mrec.ToArray();
                        }


                        // deserializacja obiektów
                        using (var msrec = new MemoryStream(rbuf, false))
                        {
                            using (
                                var zin =
                                    await BinarySerializer.GetDeflateDecompressStreamAsync(msrec).ConfigureAwait(false))
                                using (var brzin = new BinarySerializer.StructBinaryReader(zin))
                                {
                                    // n is the number of items inside the decompressed block; each
                                    // DataItem.ReadFromAsync call consumes exactly one item, laid
                                    // out according to md.
                                    var n = brzin.Read7BitEncodedInt32();
                                    for (var i = 0; i < n; i++)
                                    {
                                        var di = await DataItem.ReadFromAsync(brzin, md).ConfigureAwait(false);
                                        getDataResult.Items.Add(di);
                                    }

                                    // The trailer after the items depends on the type: types
                                    // ordered at or after NewVersion carry an end-of-data flag,
                                    // older ones a nullable continuation token, so only one of
                                    // these two fields is set.
                                    if (getDataResult.Type >= GetDataResultType.NewVersion)
                                        getDataResult.EndOfData = brzin.ReadBoolean();
                                    else
                                        getDataResult.ContinuationToken = brzin.ReadNullableString();
                                }
                        }

                        rbuf = null;
                    }

                    // załadowanie danych opóźnionych
                    var res = new DelayedImportCache {DatabaseId = dataSourceId};
                    // zds reads from the same stream s that the raw block was read from directly,
                    // so the delayed count must follow immediately after the count bytes.
                    var delayedCount = zds.Read7BitEncodedInt32();
                    // Each delayed entry holds an item id, a version, a dependency count, that
                    // many dependency ids, then a byte array holding a deflated record in the
                    // layout the reader overload of ReadFromTransactionalAsync expects. A negative
                    // delayed count runs this loop zero times, leaving the cache empty.
                    for (var d = 0; d < delayedCount; d++)
                    {
                        var itemId = zds.Read7BitEncodedInt32();
                        var itemVersion = zds.Read7BitEncodedInt32();
                        var depCount = zds.Read7BitEncodedInt32();
                        var relativeItemIds = new List<int>();
                        for (var x = 0; x < depCount; x++)
                        {
                            relativeItemIds.Add(zds.Read7BitEncodedInt32());
                        }
                        var data = zds.ReadByteArray();
                        res.Append(new DelayedImportItem
                        {
                            ItemId = itemId,
                            ItemVersion = itemVersion,
                            RelativeItemIds = relativeItemIds,
                            Data = data
                        });
                    }

                    // Negative counts act as markers, not sizes. -1 loads records directly into
                    // the database. -2 first reads one object through DataCryptor and then, like
                    // every value below -2, ends with a FormatException.
                    if (delayedCount != 0)
                    {
                        if (delayedCount == -2)
                            await DataCryptor.ReadObjectAsync(null, s, null).ConfigureAwait(false);

                        if (delayedCount <= -2)
                            throw new FormatException();

                        if (delayedCount == -1)
                        {
                            // All records on the -1 path share one transaction that is committed
                            // only after the end marker; if a record throws, Commit is never
                            // reached.
                            using (
                                var t = await _databaseSynchronizer.BeginTransactionAsync("PrepareImport2", true).ConfigureAwait(false))
                            {
                                using (
                                    var zin =
                                        await BinarySerializer.GetDeflateDecompressStreamAsync(s).ConfigureAwait(false))
                                using (var brzin = new BinarySerializer.StructBinaryReader(zin))
                                {
                                    // Each call writes one record with serverSource true and
                                    // returns false once it reads a record id of 0, which ends the
                                    // loop.
                                    while (await ReadFromTransactionalAsync(brzin, md, serverSource: true).ConfigureAwait(false))
                                    {
                                    }
                                }

                                t.Commit();
                            }

                            tc.Mark("ReadFromTransactional");
                            // System indexes and then the other indexes are built only on the -1
                            // path, after the transaction has been committed and disposed.
                            await _databaseSynchronizer.CreateSystemIndexesAsync().ConfigureAwait(false);
                            tc.Mark("CreateSystemIndexes");
                            await _databaseSynchronizer.CreateIndexesAsync().ConfigureAwait(false);
                            tc.Mark("CreateIndexes");
                        }
                    }

                    // On the -1 path the returned cache is empty, because the loop above did not
                    // run.
                    return new PrepareImportResult {GetDataResult = getDataResult, DelayedImportCache = res};
                }
            }
        }

        /// <summary>
        /// Outcome of applying one delayed record; ImportResult.Add uses it to decide which list an
        /// id belongs to.
        /// </summary>
        internal enum ReadFromResult
        {
            Updated,
            Deleted,
        }

        /// <summary>
        /// Applies one cached entry and is called only from ImportAsync, inside that method's
        /// transaction. A deleted entry becomes a DataItemInfo with ObjectId 0, an empty name and
        /// IsFilled false, carrying only id and version, and goes to the three-argument
        /// ImportDataItemTransactionalAsync. Otherwise Data is inflated and one record is read from
        /// it.
        /// </summary>
        private async Task<ReadFromResult> ReadFromTransactionalAsync(DelayedImportItem wi, Metadata md, IDataCache dc = null, bool serverSource = true)
        {
            if (wi.IsDeleted)
            {
                var di = new DataItemInfo
                {
                    Id = wi.ItemId,
                    ObjectId = 0,
                    Name = "",
                    IsFilled = false,
                    Version = wi.ItemVersion,
                };
                await _databaseSynchronizer.ImportDataItemTransactionalAsync(di, true, true).ConfigureAwait(false);
                return ReadFromResult.Deleted;
            }


            using (var ms = new MemoryStream(wi.Data, false))
            {
                using (var zin = await BinarySerializer.GetDeflateDecompressStreamAsync(ms).ConfigureAwait(false))
                using (var brzin = new BinarySerializer.StructBinaryReader(zin))
                {
                    // The Boolean result is ignored. If the blob holds only the end marker (id 0),
                    // nothing is written, yet the entry is still reported as Updated.
                    await ReadFromTransactionalAsync(brzin, md, dc, serverSource).ConfigureAwait(false);
                }
            }
            return ReadFromResult.Updated;
        }



        /// <summary>
        /// There is nothing to release; the synchronizer passed to the constructor stays owned by
        /// the caller.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Removes one item in its own transaction, which is committed only if
        /// DeleteDataItemTransactionalAsync completes without throwing.
        /// </summary>
        public async Task DeleteAsync(int itemId)
        {
            using (Log.EnterMethod("Delete(ItemId)"))
            {
                Log.LogData("ItemId", itemId);
                using (var t = await _databaseSynchronizer.BeginTransactionAsync("Delete(ItemId)", true).ConfigureAwait(false))
                {
                    await _databaseSynchronizer.DeleteDataItemTransactionalAsync(itemId).ConfigureAwait(false);

                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Applies the cached records for itemId and for every item reachable through
        /// RelativeItemIds. Dependencies go first, in the order ResolveDependencies lists them,
        /// then the item itself, all in one transaction. With dc null every cached record is
        /// applied. With dc given, only records for which dc.AssertItemNotChangedAsync returns true
        /// are applied; the others are skipped and stay in the cache.
        /// </summary>
        internal async Task<ImportResult> ImportAsync(DelayedImportCache cache, int itemId, Metadata md, IDataCache dc, bool itemNotChanged = false)
        {
            using (Log.EnterMethod("Import: {0}", itemId))
            {
                var res = new ImportResult();
                var zależnościDoImportu = new List<int>();
                // Fills the list depth-first with every dependency id reachable from itemId, each
                // listed once.
                ResolveDependencies(cache, itemId, zależnościDoImportu);


                List<int> notChanged = null;


                // determine NotChanged list
                if (dc != null)
                {
                    // These checks run before the transaction opens. itemNotChanged set to true
                    // skips the check for the main item only; dependencies are always checked when
                    // dc is given.
                    notChanged = new List<int>();

                    foreach (var idd in zależnościDoImportu)
                    {
                        var wczytac = cache.GetSafeDelayedImportItems(idd);
                        if (wczytac != null)
                        {
                            foreach (var wi in wczytac)
                            {
                                if (await dc.AssertItemNotChangedAsync(wi.ItemId).ConfigureAwait(false))
                                    notChanged.Add(wi.ItemId);
                            }
                        }
                    }

                    if (itemNotChanged || await dc.AssertItemNotChangedAsync(itemId).ConfigureAwait(false))
                        notChanged.Add(itemId);
                }



                // import
                using (var t = await _databaseSynchronizer.BeginTransactionAsync($"Import({itemId})", false).ConfigureAwait(false))
                {
                    foreach (var idd in zależnościDoImportu)
                    {
                        var wczytac = cache.GetSafeDelayedImportItems(idd);
                        if (wczytac != null)
                        {
                            foreach (var wi in wczytac)
                            {
                                // notChanged is null only when no dc was given, in which case
                                // every record is applied.
                                if (notChanged == null || notChanged.Contains(wi.ItemId))
                                    res.Add(wi.ItemId, await ReadFromTransactionalAsync(wi, md, dc).ConfigureAwait(false));
                            }
                        }
                    }

                    // The main item is applied last, after all its dependencies, and its outcomes
                    // are recorded under itemId.
                    if (notChanged == null || notChanged.Contains(itemId))
                    {
                        var wczytac1 = cache.GetSafeDelayedImportItems(itemId);
                        if (wczytac1 != null)
                        {
                            foreach (var wi in wczytac1)
                                res.Add(itemId, await ReadFromTransactionalAsync(wi, md, dc).ConfigureAwait(false));
                        }
                    }

                    t.Commit();
                }


                // aktualizacja cache
                foreach (var i in res.Updated)
                    cache.Remove(i);
                foreach (var i in res.Deleted)
                    cache.Remove(i);

                return res;
            }
        }

        /// <summary>
        /// Serializes item with WriteToAsync and reads the bytes back through the record reader
        /// with serverSource false, so the same INSERT, UPDATE or system-call logic applies. dc
        /// must be non-null because its Metadata is read first. dc is not passed on to the reader,
        /// so Call objects are always rebuilt fresh and RefreshDataItemAsync is never called.
        /// </summary>
        public async Task SaveAsync(DataItem item, IDataCache dc, bool resetChanges = false, DatabaseSynchronizer.Transaction t = null)
        {
            using (Log.EnterMethod("Save"))
            {
                var md = dc.Metadata;
                using (var mem = new MemoryStream())
                {
                    using (var bw = new BinarySerializer.StructBinaryWriter(mem))
                        await item.WriteToAsync(bw, md).ConfigureAwait(false);
                    // Rewinds so that the reader starts at the first byte written.
                    mem.Seek(0, SeekOrigin.Begin);

                    // A transaction supplied by the caller is neither committed nor disposed here.
                    // Only a transaction begun here is committed on success, and it is disposed in
                    // finally even when an exception skips Commit.
                    var privateTransaction = t == null;
                    if (privateTransaction)
                        t = await _databaseSynchronizer.BeginTransactionAsync("Save", false).ConfigureAwait(false);

                    try
                    {
                        using (var brmem = new BinarySerializer.StructBinaryReader(mem))
                            await ReadFromTransactionalAsync(brmem, md, serverSource: false).ConfigureAwait(false);

                        // The change record is deleted in the same transaction, after the write,
                        // so with a private transaction both are committed together.
                        if (resetChanges)
                            await _databaseSynchronizer.DeleteDataItemChangeAsync(item.Id).ConfigureAwait(false);

                        if (privateTransaction)
                            t.Commit();
                    }
                    finally
                    {
                        if (privateTransaction)
                            t.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Both lists are created empty by Init during construction and can be replaced only by
        /// this class or derived classes.
        /// </summary>
        public List<Int32> DataItemIds { protected set; get; }

        public List<Int32> DataItemIdsToImport { protected set; get; }

        /// <summary>
        /// Creates the database under the schema lock, then, after that lock is released, requests
        /// a connection under a read lock; the connection is not kept here.
        /// </summary>
        public async Task CreateDatabaseModelAsync(Metadata md)
        {
            using (Log.EnterMethod("CreateDatabaseModelAsync"))
            {
                using (await _databaseSynchronizer.CreateSchemaLockAsync().ConfigureAwait(false))
                    await _databaseSynchronizer.DatabaseCreateAsync().ConfigureAwait(false);
                using (await _databaseSynchronizer.CreateReadLockAsync("CreateDatabaseModel").ConfigureAwait(false))
                    await _databaseSynchronizer.GetConnectionAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads and applies one record: id, object id, version, name, filled flag, then
        /// property-id/value pairs ended by a 0 id, then ids of properties to clear ended by a 0
        /// id. Returns false without reading further when the id is 0, and true otherwise. Value
        /// widths come from each property's storage type, so md must match the writer's metadata or
        /// later reads fall out of step.
        /// </summary>
        private async Task<bool> ReadFromTransactionalAsync(BinarySerializer.StructBinaryReader br, Metadata md, IDataCache dc = null, bool serverSource = true)
        {
            if (br == null) throw new ArgumentNullException("br");
            if (md == null) throw new ArgumentNullException("md");

            using (Log.EnterMethod("ReadFrom"))
            {
                // Id
                var id = br.Read7BitEncodedInt32();
                if (id == 0)
                    return false;
                Log.LogData("id", id);


                var objectId = br.Read7BitEncodedInt32();
                // An object id unknown to md throws NullReferenceException, with the id in the
                // message, before anything is written.
                var metadataObject = md.GetObject(objectId) ??
                                     throw new NullReferenceException($"ObjectId {objectId} not found");

                var version = br.Read7BitEncodedInt32();
                var name = br.ReadString();
                var isFilled = br.ReadBoolean();
                var dataItemInfo = new DataItemInfo
                {
                    Id = id,
                    ObjectId = metadataObject.Id,
                    Name = name,
                    IsFilled = isFilled,
                    Version = version
                };


                // Null means the synchronizer chose not to apply this record; the property lists
                // are still read and discarded, so the stream stays aligned for the next record.
                var isNew = await _databaseSynchronizer.ImportDataItemTransactionalAsync(dataItemInfo, serverSource).ConfigureAwait(false);
                // When not null, isNew chooses INSERT (true) or UPDATE (false) for ordinary
                // objects; Call objects ignore it.
                Log.LogData("isNew", isNew);
                if (isNew == null)
                {
                    int skipId;
                    while ((skipId = br.Read7BitEncodedInt32()) != 0)
                    {
                        var skipProperty = metadataObject.GetProperty(skipId) ??
                                           throw new NullReferenceException(
                                               $"ObjectId {objectId}, propertyId {skipId} not found (0)");
                        var skipMop = skipProperty.MobileObjectProperty ??
                                      throw new NullReferenceException("metadataProperty.MobileObjectProperty (0)");
                        // Each case consumes the same bytes as the matching read in the apply
                        // branches below, so that the next property id is read from the right
                        // position.
                        switch (skipMop.GetStorageObjectType())
                        {
                            case StorageObjectType.LongInteger:
                                br.ReadInt64();
                                break;

                            case StorageObjectType.Integer:
                                br.ReadInt32();
                                break;

                            case StorageObjectType.Double:
                                br.ReadDouble();
                                break;

                            case StorageObjectType.Decimal:
                                br.ReadDecimal();
                                break;

                            case StorageObjectType.Boolean:
                                br.ReadBoolean();
                                break;

                            case StorageObjectType.Guid:
                                br.ReadGuid();
                                break;

                            case StorageObjectType.Text:
                                br.ReadString();
                                break;

                            case StorageObjectType.Binary:
                                br.ReadByteArray();
                                break;
                        }
                    }

                    // The clear list holds only ids, so it is skipped without any metadata
                    // lookups.
                    while (br.Read7BitEncodedInt32() != 0)
                    {
                    }

                    return true;
                }

                int mid;
                var mobileObject = metadataObject.MobileObject ??
                                   throw new NullReferenceException("metadataObject.MobileObject");
                // Call objects are not written to an Object table; their values are gathered on a
                // DataItem and then copied into a SystemCall row.
                if (mobileObject.SystemName == MobileSystemObjectName.Call)
                {
                    DataItem di = null;
                    // With dc given, an instance already in dc's memory cache receives the values;
                    // otherwise a new DataItem of this object type with the record id is filled.
                    if (dc != null)
                        di = await dc.GetDataItemFromMemoryCacheAsync(id).ConfigureAwait(false);

                    if (di == null)
                    {
                        di = await mobileObject.CreateDataItemAsync().ConfigureAwait(false);
                        di.Id = id;
                    }

                    var licznikProperties = 0;
                    while ((mid = br.Read7BitEncodedInt32()) != 0)
                    {
                        var metadataProperty = metadataObject.GetProperty(mid) ??
                                               throw new NullReferenceException(
                                                   $"ObjectId {objectId}, propertyId {mid} not found (1)");
                        var mop = metadataProperty.MobileObjectProperty ??
                                  throw new NullReferenceException("metadataProperty.MobileObjectProperty (1)");
                        var dip = di.GetProperty(mop.Name, false);
                        if (dip != null)
                        {
                            switch (mop.GetStorageObjectType())
                            {
                                case StorageObjectType.LongInteger:
                                    await dip.SetValueAsync(br.ReadInt64()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Integer:
                                    await dip.SetValueAsync(br.ReadInt32()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Double:
                                    await dip.SetValueAsync(br.ReadDouble()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Decimal:
                                    await dip.SetValueAsync(br.ReadDecimal()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Boolean:
                                    await dip.SetValueAsync(br.ReadBoolean()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Guid:
                                    await dip.SetValueAsync(br.ReadGuid()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Text:
                                    await dip.SetValueAsync(br.ReadString()).ConfigureAwait(false);
                                    break;

                                case StorageObjectType.Binary:
                                    await dip.SetValueAsync(br.ReadByteArray()).ConfigureAwait(false);
                                    break;
                            }
                        }

                        licznikProperties++;
                    }

                    Log.LogData("licznikProperties", licznikProperties);


                    var liczbaNulls = 0;
                    while ((mid = br.Read7BitEncodedInt32()) != 0)
                    {
                        var metadataProperty = metadataObject.GetProperty(mid) ??
                                               throw new NullReferenceException(
                                                   $"ObjectId {objectId}, propertyId {mid} not found (2)");
                        var mop = metadataProperty.MobileObjectProperty ??
                                  throw new NullReferenceException("metadataProperty.MobileObjectProperty (2)");
                        var dip = di.GetProperty(mop.Name, false);

                        if (dip != null)
                            await dip.SetValueAsync(null).ConfigureAwait(false);
                        liczbaNulls++;
                    }

                    Log.LogData("liczbaNulls", liczbaNulls);

                    var createSystemCall = false;
                    // Insert versus update is decided by whether a SystemCall with this id already
                    // exists, not by isNew.
                    var dbCall = await _databaseSynchronizer.GetSystemCallAsync(id).ConfigureAwait(false);
                    if (dbCall == null)
                    {
                        dbCall = new SystemCall {Id = id};
                        createSystemCall = true;
                    }

                    // The fields are read from the DataItem by name after both lists are applied,
                    // so they reflect the record's values layered over any existing in-memory
                    // instance.
                    dbCall.Ordinal = await di.GetIntegerAsync("Ordinal").ConfigureAwait(false);
                    dbCall.ItemId = await di.GetIntegerAsync("ItemId").ConfigureAwait(false);
                    dbCall.IsInitial = await di.GetBooleanAsync("IsInitial").ConfigureAwait(false);
                    dbCall.Name = await di.GetStringAsync("Name").ConfigureAwait(false);

                    dbCall.Parameters = await di.GetBinaryAsync("Parameters").ConfigureAwait(false);

                    dbCall.Result = await di.GetStringAsync("Result").ConfigureAwait(false);

                    if (createSystemCall)
                        await _databaseSynchronizer.InsertSystemCallAsync(dbCall).ConfigureAwait(false);
                    else
                        await _databaseSynchronizer.UpdateSystemCallAsync(dbCall).ConfigureAwait(false);
                }
                else
                {
                    var parametrySql = new List<object>();
                    var sb = new StringBuilder();
                    // Each metadata object maps to the table [Object<id>] and each property to the
                    // column [p<property id>].
                    var ce = $"[Object{metadataObject.Id}]";
                    var persFirst = true;

                    if (isNew.Value)
                    {
                        sb.Append("INSERT INTO ").Append(ce).Append(" ([Id]");
                        persFirst = false;
                        parametrySql.Add(id);
                    }
                    else
                        sb.Append("UPDATE ").Append(ce).Append(" SET ");

                    // Every value is read to keep the stream aligned, but only persistent
                    // properties add a column and a parameter. The parameters bind to positional ?
                    // markers, so parametrySql must follow column order.
                    var licznikProperties = 0;
                    while ((mid = br.Read7BitEncodedInt32()) != 0)
                    {
                        licznikProperties++;
                        var metadataProperty = metadataObject.GetProperty(mid);
                        if (metadataProperty == null)
                            throw new NullReferenceException(
                                $"ObjectId {objectId}, propertyId {mid} not found (3)");
                        var mop = metadataProperty.MobileObjectProperty ??
                                  throw new NullReferenceException("metadataProperty.MobileObjectProperty (3)");
                        object v = null;
                        switch (mop.GetStorageObjectType())
                        {
                            case StorageObjectType.LongInteger:
                                v = br.ReadInt64();
                                break;

                            case StorageObjectType.Integer:
                                v = br.ReadInt32();
                                break;

                            case StorageObjectType.Double:
                                v = br.ReadDouble();
                                break;

                            case StorageObjectType.Decimal:
                                v = br.ReadDecimal();
                                break;

                            case StorageObjectType.Boolean:
                                v = br.ReadBoolean();
                                break;

                            case StorageObjectType.Guid:
                                v = br.ReadGuid();
                                break;

                            case StorageObjectType.Text:
                                v = br.ReadString();
                                break;

                            case StorageObjectType.Binary:
                                v = br.ReadByteArray();
                                break;
                        }

                        if (mop.IsPersistent)
                        {
                            // For INSERT, persFirst was already cleared after [Id], so every
                            // column gets a leading comma; for UPDATE the first assignment has
                            // none.
                            if (persFirst)
                                persFirst = false;
                            else
                                sb.Append(", ");
                            sb.Append("[p").Append(mid).Append("]");
                            if (!isNew.Value)
                                sb.Append("=?");
                            parametrySql.Add(mop.ConvertToStorageValue(v));
                        }
                    }

                    Log.LogData("licznikProperties", licznikProperties);

                    var liczbaNulls = 0;
                    // For INSERT the cleared ids are only counted, and an omitted column takes the
                    // table's default. For UPDATE each persistent cleared property becomes an
                    // explicit =null assignment with no parameter.
                    while ((mid = br.Read7BitEncodedInt32()) != 0)
                    {
                        liczbaNulls++;
                        if (!isNew.Value)
                        {
                            var metadataProperty = metadataObject.GetProperty(mid);
                            if (metadataProperty == null)
                                throw new NullReferenceException(
                                    $"ObjectId {objectId}, propertyId {mid} not found (4)");
                            var mop = metadataProperty.MobileObjectProperty ??
                                      throw new NullReferenceException(
                                          "metadataProperty.MobileObjectProperty (4)");
                            if (mop.IsPersistent)
                                sb.Append(", [p").Append(mid).Append("]=null");
                        }
                    }

                    Log.LogData("liczbaNulls", liczbaNulls);


                    // One ? is emitted per parameter. Example: inserting object 7 with persistent
                    // property 3 and non-persistent property 4 gives INSERT INTO [Object7] ([Id],
                    // [p3]) VALUES (?,?) with parameters id and the converted value.
                    if (isNew.Value)
                    {
                        sb.Append(") VALUES (?");
                        for (var x = 1; x < parametrySql.Count; x++)
                            sb.Append(",?");
                        sb.Append(")");
                    }
                    else
                    {
                        // The id is the last parameter, matching the trailing ?. Example: property
                        // 3 set and persistent property 5 cleared gives UPDATE [Object7] SET
                        // [p3]=?, [p5]=null WHERE [Id]=? with parameters value and id.
                        sb.Append(" WHERE [Id]=?");
                        parametrySql.Add(id);
                    }


                    Log.Trace(sb.ToString());
                    // A null connection throws before the command is built.
                    var conn = await _databaseSynchronizer.GetConnectionAsync().ConfigureAwait(false) ??
                               throw new NullReferenceException("Database connection");


                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sb.ToString();
                        // Parameters are added unnamed in list order, and that order is what binds
                        // them to the positional ? markers.
                        foreach (var p in parametrySql)
                            cmd.Parameters.Add(new SQLiteParameter {Value = p});
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // The cache is asked to refresh the item only when a cache was given and the
                    // record was marked filled; & evaluates both operands, which are plain
                    // Booleans here.
                    if ((dc != null) & isFilled)
                        await dc.RefreshDataItemAsync(id).ConfigureAwait(false);
                }

                return true;
            }
        }



        /// <summary>
        /// Depth-first walk over RelativeItemIds. Example: if item 1 lists [2,3], item 2 lists
        /// [3,4], and 3 and 4 have no entries, the list becomes [2,3,4], and ImportAsync applies
        /// them in that order before item 1.
        /// </summary>
        private static void ResolveDependencies(DelayedImportCache cache, int itemId, List<Int32> doImportu)
        {
            var d = cache.GetSafeDelayedImportItems(itemId);
            if (d != null)
            {
                foreach (var wi in d)
                {
                    foreach (var idd in wi.RelativeItemIds)
                    {
                        // The Contains check makes each id appear once and stops the recursion on
                        // cycles.
                        if (!doImportu.Contains(idd))
                        {
                            doImportu.Add(idd);
                            ResolveDependencies(cache, idd, doImportu);
                        }
                    }
                }
            }
        }

        private void Init()
        {
            DataItemIds = new List<Int32>();
            DataItemIdsToImport = new List<Int32>();
        }

        /// <summary>
        /// Collects the ids applied by ImportAsync; an id sits in at most one of the two lists at a
        /// time.
        /// </summary>
        public class ImportResult
        {
            /// <summary>
            /// The latest outcome for an id wins. Example: Add(5, Updated) followed by Add(5,
            /// Deleted) leaves Deleted = [5] and Updated empty.
            /// </summary>
            internal void Add(int id, ReadFromResult readFromResult)
            {
                if (readFromResult == ReadFromResult.Deleted)
                {
                    if (!Deleted.Contains(id))
                        Deleted.Add(id);
                    Updated.Remove(id);
                }
                else
                {
                    if (!Updated.Contains(id))
                        Updated.Add(id);
                    Deleted.Remove(id);
                }
            }

            public List<int> Updated { get; }
            public List<int> Deleted { get; }

            public ImportResult()
            {
                Updated = new List<int>();
                Deleted = new List<int>();
            }
        }
    }
}
