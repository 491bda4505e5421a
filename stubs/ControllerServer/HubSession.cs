using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// One client connection of the application hub: its log-on state, its client database and
    /// its open data sets. Answers the requests the client's ApplicationHubClient sends; an
    /// error goes back as the client's MobileException (WebSocketRun.OnExceptionAsync).
    /// </summary>
    public class HubSession
    {
        private readonly ControllerStore _store;
        private readonly WebSocketConnection _connection;
        private readonly string _deviceId;
        private ServerUser _user;
        private ClientDatabase _database;

        private class DataSet
        {
            public GetDataRequest Request;
            public int Offset;
        }

        private readonly Dictionary<string, DataSet> _dataSets = new Dictionary<string, DataSet>();

        public HubSession(ControllerStore store, WebSocketConnection connection, string deviceId)
        {
            _store = store;
            _connection = connection;
            _deviceId = deviceId;
        }

        public async Task OnProcessRequestAsync(WebSocketRun wsr)
        {
            var request = await wsr.GetRequestObjectAsync().ConfigureAwait(false);
            switch (request)
            {
                case GetApplicationRequest gar:
                    await GetApplicationAsync(wsr, gar).ConfigureAwait(false);
                    break;
                case LogOnRequest lor:
                    await wsr.SendObjectAsync(LogOn(lor)).ConfigureAwait(false);
                    break;
                case ClientDatabaseState cds:
                    await ClientDatabaseStateAsync(cds).ConfigureAwait(false);
                    break;
                case GetDataRequest gdr:
                    await GetDataAsync(wsr, gdr, null).ConfigureAwait(false);
                    break;
                case GetContinuedDataRequest gcdr:
                    await GetDataAsync(wsr, null, gcdr).ConfigureAwait(false);
                    break;
                case CloseDataSetRequest cdsr:
                    AssertLoggedOn();
                    lock (_dataSets)
                        foreach (var token in _dataSets.Where(kv => kv.Value.Request.DataSetId == cdsr.DataSetId).Select(kv => kv.Key).ToList())
                            _dataSets.Remove(token);
                    break;
                case WorkerSynchronizeRequest wsreq:
                    await wsr.SendObjectAsync(await SynchronizeAsync(wsreq).ConfigureAwait(false)).ConfigureAwait(false);
                    break;
                case GetDataChangeRequest _:
                    await wsr.SendObjectAsync(await GetDataChangeAsync().ConfigureAwait(false)).ConfigureAwait(false);
                    break;
                case GetApplicationDefinitionRequest gadr:
                    await wsr.SendObjectAsync(StandInWorker.GetDefinition(gadr)).ConfigureAwait(false);
                    break;
                case MobileStream ms when ms.IsUpload:
                    await UploadAsync(wsr, ms).ConfigureAwait(false);
                    break;
                default:
                    throw MobileException.CreateError("Unsupported request: " + (request?.GetType().Name ?? "null"));
            }
        }

        private void AssertLoggedOn()
        {
            if (_user == null)
                throw MobileException.CreateAccessDenied();
        }

        private void AssertApplication(Guid applicationId)
        {
            if (applicationId != _store.Application.Id)
                throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Application not found: " + applicationId);
        }

        #region Application and log on

        private async Task GetApplicationAsync(WebSocketRun wsr, GetApplicationRequest gar)
        {
            AssertApplication(gar.ApplicationId);
            var app = _store.Application;
            var isNewer = gar.NewerThanVersion == null || app.Version > gar.NewerThanVersion;
            if (gar.Target == MobileApplicationTransformTarget.LogOn)
            {
                await wsr.SendObjectAsync(isNewer ? app : null).ConfigureAwait(false);
                return;
            }
            if (gar.Target != MobileApplicationTransformTarget.Execute)
                throw MobileException.CreateError("Unsupported application target: " + gar.Target);
            AssertLoggedOn();
            // The definition is pushed on a channel of the server (ApplicationInfo, then the
            // application) before the request itself is answered. It goes out for the user: its
            // Users hold that user with the roles, which the device reads when it starts offline.
            if (isNewer)
            {
                var execute = DataCryptor.CloneUsingSerialization(app);
                execute.Users = new List<MobileUser> { ToMobileUser(_user) };
                using (var ch = _connection.CreateChannel())
                    await ch.InvokeAsync<object>(execute, wsr.CancellationToken).ConfigureAwait(false);
            }
        }

        private static MobileUser ToMobileUser(ServerUser user)
        {
            var mobileUser = new MobileUser { Name = user.Name, FullName = user.FullName, ExternalName = user.ExternalName, AllowOfflineMode = true };
            foreach (var roleName in user.Roles ?? new string[0])
                mobileUser.Roles.Add(new MobileUserRoleInGroup { RoleName = roleName });
            return mobileUser;
        }

        private LogOnResponse LogOn(LogOnRequest lor)
        {
            AssertApplication(lor.ApplicationId);
            if (lor.Type != LogOnType.Default && lor.Type != LogOnType.Force)
                throw MobileException.CreateUserError("Not allowed: " + lor.Type);
            var userName = lor.Data?[_store.Application.LogOnConfiguration.DataSource.UserNameParameterName, true];
            var password = lor.Data?["Password", true];
            if (!_store.VerifyPassword(userName, password, out var user))
            {
                _user = null;
                throw MobileException.CreateAccessDenied();
            }
            _user = user;
            _database = null;
            return new LogOnResponse
            {
                User = ToMobileUser(user),
                ApplicationVersion = _store.Application.Version,
                ModifiedDate = DateTime.UtcNow,
            };
        }

        private async Task ClientDatabaseStateAsync(ClientDatabaseState cds)
        {
            AssertLoggedOn();
            await _store.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                var db = _store.GetDatabase(_user.Name, _deviceId, cds.DatabaseId);
                if (cds.CommittedVersions != null)
                    foreach (var v in cds.CommittedVersions)
                        db.CommittedVersions[v.ItemId] = v.ItemVersion;
                if (cds.SynchronizationDatabase != null)
                    foreach (var s in cds.SynchronizationDatabase.Values.SelectMany(l => l))
                        db.CommittedVersions[s.Id] = s.Version;
                _database = db;
                _store.Save();
            }
            finally
            {
                _store.Lock.Release();
            }
        }

        private ClientDatabase Database
        {
            get
            {
                AssertLoggedOn();
                return _database ?? _store.GetDatabase(_user.Name, _deviceId, 0);
            }
        }

        #endregion

        #region Data

        private async Task GetDataAsync(WebSocketRun wsr, GetDataRequest request, GetContinuedDataRequest continued)
        {
            AssertLoggedOn();
            int offset;
            bool isDataCache;
            if (continued != null)
            {
                DataSet ds;
                lock (_dataSets)
                    if (continued.Token == null || !_dataSets.TryGetValue(continued.Token, out ds))
                        throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Data set closed");
                request = ds.Request;
                offset = ds.Offset;
                isDataCache = continued.IsDataCache;
                lock (_dataSets)
                    _dataSets.Remove(continued.Token);
            }
            else
            {
                offset = request.Limit > 0 ? request.Offset : 0;
                isDataCache = request.IsDataCache;
            }
            if (request.Query?.ObjectName == null)
                throw MobileException.CreateError("Query without object");
            var mo = _store.Application.GetObject(request.Query.ObjectName);

            List<(ServerRecord Record, int Id)> records;
            List<DataItem> items = new List<DataItem>();
            await _store.Lock.WaitAsync().ConfigureAwait(false);
            var db = Database;
            try
            {
                records = _store.Records.Values.Where(r => !r.IsDeleted && r.ObjectId == mo.ObjectId)
                    .Select(r => (r, db.ToClientId(r.Id))).ToList();
                foreach (var r in records)
                    items.Add(await r.Record.ToDataItemAsync(_store.Metadata, r.Id).ConfigureAwait(false));
            }
            finally
            {
                _store.Lock.Release();
            }

            var query = request.Query;
            query.ApplyParameters(request);
            var mds = await MemoryDataSet.CreateAsync(items, query, request.Count > 0 ? request.Count : -1).ConfigureAwait(false);
            var all = mds.Read(0);
            var type = request.Type;
            var result = new GetDataResult { TotalCount = type.HasFlag(GetDataRequestType.TotalCount) || isDataCache ? all.Length : -1 };
            DataItem[] page;
            if (!type.HasFlag(GetDataRequestType.DataItems))
            {
                // Count only (GetCount, Schema): no records.
                page = new DataItem[0];
                result.TotalCount = all.Length;
            }
            else if (request.Limit > 0)
            {
                // Offset paging: the client asks again with the offset moved on until EndOfData.
                page = all.Skip(offset).Take(request.Limit).ToArray();
                result.Type = GetDataResultType.AllDataFirstPartAvailablePagedWithOffset;
                result.EndOfData = offset + page.Length >= all.Length;
            }
            else
            {
                // Token paging: a page of PageMaxCount, the rest kept as a data set of the connection.
                var pageSize = request.PageMaxCount > 0 ? request.PageMaxCount : int.MaxValue;
                page = all.Skip(offset).Take(pageSize).ToArray();
                result.Type = GetDataResultType.GetDataResultWithCount;
                if (offset + page.Length < all.Length)
                {
                    var token = Guid.NewGuid().ToString("N");
                    lock (_dataSets)
                        _dataSets[token] = new DataSet { Request = request, Offset = offset + page.Length };
                    result.ContinuationToken = token;
                }
            }

            if (isDataCache)
            {
                var byId = records.ToDictionary(r => r.Id, r => r.Record);
                var pageRecords = page.Select(di => (byId[di.Id], di.Id)).ToList();
                using (var mem = new MemoryStream())
                {
                    mem.WriteByte((byte)BinarySerializer.DataFormat.DataSync);
                    WriteDataSync(mem, db, result, pageRecords, pageRecords);
                    mem.Position = 0;
                    await wsr.SendStreamAsync(mem).ConfigureAwait(false);
                }
                return;
            }

            result.ItemContracts = new List<DataItemContract>(page.Length);
            foreach (var di in page)
                result.ItemContracts.Add(await di.ToDataItemContractAsync(true, false).ConfigureAwait(false));
            await wsr.SendObjectAsync(result).ConfigureAwait(false);
        }

        /// <summary>
        /// The DataSync stream of the client (DataSyncType.ImportDeserialize and what
        /// DatabaseImporter.PrepareImportAsync reads): the result header, the records returned to
        /// the caller in a compressed block, and the records for the local database each
        /// compressed on its own (an empty one is a deleted record).
        /// </summary>
        private void WriteDataSync(Stream s, ClientDatabase db, GetDataResult result,
            List<(ServerRecord Record, int Id)> block, List<(ServerRecord Record, int Id)> delayed)
        {
            var md = _store.Metadata;
            s.WriteByte(2); // DataSyncType.ImportDeserialize
            using (var bw = new BinarySerializer.StructBinaryWriter(s))
            {
                bw.Write7BitEncodedInt32((int)result.Type);
                bw.Write(db.DatabaseId);
                bw.Write7BitEncodedInt32(Math.Max(result.TotalCount, 0));
                if (block.Count == 0)
                    bw.Write7BitEncodedInt32(0);
                else
                {
                    using (var zmem = new MemoryStream())
                    {
                        using (var zip = BinarySerializer.GetDeflateCompressStream(zmem))
                        using (var zw = new BinarySerializer.StructBinaryWriter(zip))
                        {
                            zw.Write7BitEncodedInt32(block.Count);
                            foreach (var (r, id) in block)
                                r.WriteTo(zw, md, id);
                            if (result.Type >= GetDataResultType.NewVersion)
                                zw.Write(result.EndOfData);
                            else
                                zw.WriteNullableString(result.ContinuationToken);
                        }
                        var z = zmem.ToArray();
                        bw.Write7BitEncodedInt32(z.Length);
                        bw.Write(z);
                    }
                }
                bw.Write7BitEncodedInt32(delayed.Count);
                foreach (var (r, id) in delayed)
                {
                    bw.Write7BitEncodedInt32(id);
                    bw.Write7BitEncodedInt32(r.Version);
                    bw.Write7BitEncodedInt32(0);
                    if (r.IsDeleted)
                        bw.WriteByteArray(new byte[0]);
                    else
                        using (var zmem = new MemoryStream())
                        {
                            using (var zip = BinarySerializer.GetDeflateCompressStream(zmem))
                            using (var zw = new BinarySerializer.StructBinaryWriter(zip))
                                r.WriteTo(zw, md, id);
                            bw.WriteByteArray(zmem.ToArray());
                        }
                }
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// A record's file sent by the client (ApplicationHubClient.UploadStreamAsync): the
        /// request is answered, then the content follows on the same channel; the store keeps it
        /// by the file's path.
        /// </summary>
        private async Task UploadAsync(WebSocketRun wsr, MobileStream ms)
        {
            AssertLoggedOn();
            if (ms.IsContentAttached)
                wsr.RegisterContinuation(async content =>
                {
                    using (var mem = new MemoryStream())
                    {
                        await content.GetRequestStream().CopyToAsync(mem).ConfigureAwait(false);
                        lock (_store.Files)
                            _store.Files[ms.Path] = mem.ToArray();
                    }
                });
            await wsr.SendObjectAsync(ms).ConfigureAwait(false);
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// Applies the client's package (LocalCache.Synchronize): per entry the client version
        /// (-1 = delete) and the record; new records get a server id, kept in the id map of the
        /// client database. The reply carries per record the new version (or, for a change
        /// based on an old version, a RefreshRequired assertion), and as RefreshedObjects the
        /// asked-for and refused records and what others changed since.
        /// </summary>
        private async Task<WorkerSynchronizeResponse> SynchronizeAsync(WorkerSynchronizeRequest req)
        {
            AssertLoggedOn();
            var md = _store.Metadata;
            var results = new List<DataItemSynchronizationResult>();
            await _store.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                var db = Database;
                if (req.Data != null && req.Data.Length > 0)
                    using (var mem = new MemoryStream(req.Data))
                    using (var br = new BinarySerializer.StructBinaryReader(mem))
                        for (var cv = br.Read7BitEncodedInt32(); cv != 0; cv = br.Read7BitEncodedInt32())
                        {
                            var upload = ServerRecord.ReadHeader(br);
                            if (cv != -1)
                                upload.ReadProperties(br, md);
                            results.Add(Apply(db, cv, upload));
                        }

                var refreshed = new List<(ServerRecord Record, int Id)>();
                foreach (var id in (req.RefreshIds ?? new int[0]).Concat(results.Where(x => x.Exception?.Assertion == AssertionErrorType.RefreshRequired).Select(x => x.ItemId)))
                    if (_store.Records.TryGetValue(db.ToServerId(id), out var r))
                        refreshed.Add((r, id));
                refreshed.AddRange(ChangesSince(db).Where(c => !refreshed.Any(x => x.Id == c.Id)));
                db.ChangeCursor = _store.ChangeNumber;
                var response = new WorkerSynchronizeResponse { Items = results.ToArray() };
                if (refreshed.Count > 0)
                    response.RefreshedObjects = ToDataSyncBytes(db, refreshed);
                _store.Save();
                return response;
            }
            finally
            {
                _store.Lock.Release();
            }
        }

        private DataItemSynchronizationResult Apply(ClientDatabase db, int clientVersion, ServerRecord upload)
        {
            var result = new DataItemSynchronizationResult { ItemId = upload.Id, BaseVersion = upload.Version, ClientVersion = clientVersion };
            try
            {
                if (clientVersion != -1)
                    AssertKeyFree(db.ToServerId(upload.Id), upload);
                ServerRecord r;
                if (upload.Version == 0 && !db.ClientToServerId.ContainsKey(upload.Id))
                {
                    if (clientVersion == -1)
                        throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Record not found: " + upload.Id);
                    r = new ServerRecord { Id = _store.NewId(), ObjectId = upload.ObjectId };
                    db.ClientToServerId[upload.Id] = r.Id;
                    db.ServerToClientId[r.Id] = upload.Id;
                    _store.Records[r.Id] = r;
                }
                else if (clientVersion == -1 && _store.Records.TryGetValue(db.ToServerId(upload.Id), out r) && r.IsDeleted)
                {
                    // deleted elsewhere already: the client's delete of it is done
                    db.CommittedVersions[upload.Id] = result.Version = r.Version;
                    return result;
                }
                else if (!_store.Records.TryGetValue(db.ToServerId(upload.Id), out r) || r.IsDeleted)
                    throw MobileException.CreateAssertionError(AssertionErrorType.NotFound, "Record not found: " + upload.Id);
                else if (upload.Version != 0 && upload.Version < r.Version)
                    throw MobileException.CreateAssertionError(AssertionErrorType.RefreshRequired, "Record changed on the server: " + upload.Id);

                if (clientVersion == -1)
                    r.IsDeleted = true;
                else
                {
                    r.Name = upload.Name;
                    r.IsFilled = true;
                    foreach (var kv in upload.Values)
                        r.Values[kv.Key] = kv.Value;
                }
                r.Version++;
                _store.Touch(r);
                db.CommittedVersions[upload.Id] = r.Version;
                result.Version = r.Version;
            }
            catch (Exception ex)
            {
                result.Exception = MobileException.CreateException(ex).GetMobileExceptionContract();
            }
            return result;
        }

        /// <summary>
        /// Refuses a record (new, or changed over the server's record of that id) whose key
        /// another live record of its object holds: the platform's server keeps a key to one
        /// record, and the client counts on it (ClientDatabaseState.Validate); the caller holds the lock.
        /// </summary>
        private void AssertKeyFree(int serverId, ServerRecord upload)
        {
            var mo = _store.Metadata.GetObject(upload.ObjectId).MobileObject;
            var keys = mo.KeyProperties;
            _store.Records.TryGetValue(serverId, out var held);
            object Value(ServerRecord r, int pid) => r != null && r.Values.TryGetValue(pid, out var v) ? v : null;
            var values = keys.Select(p => upload.Values.ContainsKey(p.PropertyId) ? upload.Values[p.PropertyId] : Value(held, p.PropertyId)).ToArray();
            if (keys.Length > 0 && _store.Records.Values.Any(r => r.Id != serverId && !r.IsDeleted && r.ObjectId == upload.ObjectId
                && keys.Select((p, i) => StructuralComparisons.StructuralEqualityComparer.Equals(Value(r, p.PropertyId), values[i])).All(same => same)))
                throw MobileException.CreateConflict("Key", $"{mo.Name} {string.Join(", ", values)} already exists");
        }

        /// <summary>
        /// Records changed since the client database last received changes, that it does not
        /// already hold in that version; the caller holds the lock.
        /// </summary>
        private List<(ServerRecord Record, int Id)> ChangesSince(ClientDatabase db)
        {
            return _store.Records.Values
                .Where(r => r.ChangeNumber > db.ChangeCursor)
                .Select(r => (r, db.ToClientId(r.Id)))
                .Where(x => !db.CommittedVersions.TryGetValue(x.Item2, out var v) || v != x.r.Version)
                .Select(x => (x.r, x.Item2))
                .ToList();
        }

        private byte[] ToDataSyncBytes(ClientDatabase db, List<(ServerRecord Record, int Id)> records)
        {
            using (var mem = new MemoryStream())
            {
                WriteDataSync(mem, db, new GetDataResult { TotalCount = records.Count }, new List<(ServerRecord, int)>(), records);
                return mem.ToArray();
            }
        }

        private async Task<byte[]> GetDataChangeAsync()
        {
            AssertLoggedOn();
            await _store.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                var db = Database;
                var changes = ChangesSince(db);
                db.ChangeCursor = _store.ChangeNumber;
                foreach (var (r, id) in changes)
                    db.CommittedVersions[id] = r.Version;
                _store.Save();
                return changes.Count == 0 ? null : ToDataSyncBytes(db, changes);
            }
            finally
            {
                _store.Lock.Release();
            }
        }

        #endregion
    }
}
