using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Security;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// A user of the stand-in, as users.json keeps it: the password only as its hash.
    /// </summary>
    public class ServerUser
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>The user's unique name outside the platform (MobileUser.ExternalName).</summary>
        public string ExternalName { get; set; }
        /// <summary>The names of the application's roles the user has.</summary>
        public string[] Roles { get; set; }
    }

    /// <summary>
    /// What the server knows of one client database (user, device, DatabaseId): the versions
    /// the client has committed, the ids it chose for records it created, and how far it has
    /// received the changes of others.
    /// </summary>
    public class ClientDatabase
    {
        public long DatabaseId { get; set; }
        public Dictionary<int, int> CommittedVersions { get; } = new Dictionary<int, int>();
        public Dictionary<int, int> ClientToServerId { get; } = new Dictionary<int, int>();
        public Dictionary<int, int> ServerToClientId { get; } = new Dictionary<int, int>();
        public long ChangeCursor { get; set; }

        public int ToServerId(int clientId) => ClientToServerId.TryGetValue(clientId, out var id) ? id : clientId;
        public int ToClientId(int serverId) => ServerToClientId.TryGetValue(serverId, out var id) ? id : serverId;
    }

    /// <summary>
    /// The state of the stand-in: the application definition, the users, the records with their
    /// versions and the client databases. One lock guards the records and client databases.
    /// </summary>
    public class ControllerStore
    {
        public const string ApplicationFileName = "application.mcapp";
        public const string UsersFileName = "users.json";
        public const string RecordsFileName = "records.json";
        /// <summary>The store kept across restarts: records, versions, client databases, last id.</summary>
        public const string StoreFileName = "store.json";
        /// <summary>The folder of the definition's images, which the studio's ImportImagesFromServer offers.</summary>
        public const string ImagesFolderName = "images";

        public MobileApplication Application { get; private set; }
        public Metadata Metadata { get; private set; }
        public Dictionary<string, ServerUser> Users { get; } = new Dictionary<string, ServerUser>(StringComparer.OrdinalIgnoreCase);

        public SemaphoreSlim Lock { get; } = new SemaphoreSlim(1, 1);
        public Dictionary<int, ServerRecord> Records { get; } = new Dictionary<int, ServerRecord>();
        /// <summary>The content of records' files uploaded by clients, by the file's path.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        /// <summary>The images of the definition folder's images/, by their file name.</summary>
        public Dictionary<string, byte[]> Images { get; } = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, ClientDatabase> _databases = new Dictionary<string, ClientDatabase>();
        private int _lastId;
        private long _changeNumber;
        private string _storePath;

        /// <summary>
        /// The store file's form: each record in its DataSync form (as ToBytes writes it) with
        /// what that form lacks, and the client databases by key.
        /// </summary>
        private class StoreFile
        {
            public int LastId { get; set; }
            public long ChangeNumber { get; set; }
            public List<StoredRecord> Records { get; set; } = new List<StoredRecord>();
            public Dictionary<string, ClientDatabase> Databases { get; set; } = new Dictionary<string, ClientDatabase>();
        }

        private class StoredRecord
        {
            public byte[] Data { get; set; }
            public bool IsDeleted { get; set; }
            public long ChangeNumber { get; set; }
        }

        /// <summary>
        /// Loads the definition folder: the application file (as MobileApplication.LoadAsync
        /// reads it), the users and the records the server starts with. With a data folder the
        /// store is kept in its store file: read from it when there is one, written after each change.
        /// </summary>
        public static async Task<ControllerStore> LoadAsync(string folder, string dataFolder = null)
        {
            var store = new ControllerStore();
            using (var s = File.OpenRead(Path.Combine(folder, ApplicationFileName)))
                store.Application = await MobileApplication.LoadAsync(s).ConfigureAwait(false);
            store.Metadata = new Metadata(store.Application, null);
            foreach (var u in JsonConvert.DeserializeObject<ServerUser[]>(File.ReadAllText(Path.Combine(folder, UsersFileName))))
                store.Users[u.Name] = u;
            if (Directory.Exists(Path.Combine(folder, ImagesFolderName)))
                foreach (var file in Directory.GetFiles(Path.Combine(folder, ImagesFolderName)))
                    store.Images[Path.GetFileName(file)] = File.ReadAllBytes(file);
            var storePath = dataFolder == null ? null : Path.Combine(dataFolder, StoreFileName);
            var recordsPath = Path.Combine(folder, RecordsFileName);
            if (storePath != null && File.Exists(storePath))
                store.Read(JsonConvert.DeserializeObject<StoreFile>(File.ReadAllText(storePath)));
            else if (File.Exists(recordsPath))
            {
                var seed = JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, string>>>>(File.ReadAllText(recordsPath));
                foreach (var kv in seed)
                    foreach (var values in kv.Value)
                    {
                        // A date and time given as a span ("2.13:00:00") is that long after today's midnight.
                        foreach (var p in store.Application.GetObject(kv.Key).Properties)
                            if (p.Type == MobileObjectType.DateTime && values.TryGetValue(p.Name, out var v) && TimeSpan.TryParse(v, CultureInfo.InvariantCulture, out var fromToday))
                                values[p.Name] = p.SerializeValue(DateTime.Today + fromToday);
                        await store.AddRecordAsync(kv.Key, values).ConfigureAwait(false);
                    }
            }
            // The development translation, in a store that has given no id yet: a Translation
            // record per text of the default translations (en.json) and of the application's own.
            if (store._lastId == 0 && store.Application.GetObject("Translation", false) != null)
                foreach (var localization in new[] { MobileApplicationLocalization.Default, store.Application.Localization })
                    foreach (var md in localization.Messages)
                        foreach (var item in md.Value.Items)
                            await store.AddRecordAsync("Translation", new Dictionary<string, string> { ["Id"] = item.Key, ["Language"] = md.Key, ["Translation"] = item.Value }).ConfigureAwait(false);
            if (storePath != null)
            {
                Directory.CreateDirectory(dataFolder);
                store._storePath = storePath;
                store.Save();
            }
            return store;
        }

        private void Read(StoreFile f)
        {
            _lastId = f.LastId;
            _changeNumber = f.ChangeNumber;
            foreach (var sr in f.Records)
                using (var mem = new MemoryStream(sr.Data))
                using (var br = new BinarySerializer.StructBinaryReader(mem))
                {
                    var r = ServerRecord.ReadHeader(br);
                    r.ReadProperties(br, Metadata);
                    r.IsDeleted = sr.IsDeleted;
                    r.ChangeNumber = sr.ChangeNumber;
                    Records[r.Id] = r;
                }
            foreach (var kv in f.Databases)
                _databases[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Writes the store file (when the store has one); the caller holds the lock.
        /// </summary>
        public void Save()
        {
            if (_storePath == null)
                return;
            var f = new StoreFile { LastId = _lastId, ChangeNumber = _changeNumber, Databases = _databases };
            foreach (var r in Records.Values)
                f.Records.Add(new StoredRecord { Data = r.ToBytes(Metadata, r.Id), IsDeleted = r.IsDeleted, ChangeNumber = r.ChangeNumber });
            File.WriteAllText(_storePath + ".tmp", JsonConvert.SerializeObject(f));
            File.Move(_storePath + ".tmp", _storePath, true);
        }

        /// <summary>
        /// A record made on the server side (seed data, or a change made on the stand-in), from
        /// serialized values as the client's DataItemContract carries them.
        /// </summary>
        public async Task<ServerRecord> AddRecordAsync(string objectName, Dictionary<string, string> serializedValues)
        {
            var dic = new DataItemContract { ObjectName = objectName, SerializedValues = serializedValues };
            var di = await dic.ToDataItemAsync(Application).ConfigureAwait(false);
            // Named from its key as the client names the records it makes; a list row without a
            // row view shows the name.
            await di.GenerateNameAsync().ConfigureAwait(false);
            byte[] bytes;
            using (var mem = new MemoryStream())
            {
                using (var bw = new BinarySerializer.StructBinaryWriter(mem))
                    await di.WriteToAsync(bw, Metadata).ConfigureAwait(false);
                bytes = mem.ToArray();
            }
            await Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var mem = new MemoryStream(bytes))
                using (var br = new BinarySerializer.StructBinaryReader(mem))
                {
                    var r = ServerRecord.ReadHeader(br);
                    r.ReadProperties(br, Metadata);
                    r.Id = NewId();
                    r.Version = 1;
                    r.IsFilled = true;
                    Touch(r);
                    Records[r.Id] = r;
                    Save();
                    return r;
                }
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Sets values of a record on the server side (a change made on the stand-in); the
        /// version goes up and clients receive it as a change.
        /// </summary>
        public async Task UpdateRecordAsync(int id, Dictionary<string, string> serializedValues)
        {
            var r = Records[id];
            var mo = Metadata.GetObject(r.ObjectId).MobileObject;
            var di = await new DataItemContract { ObjectName = mo.Name, SerializedValues = serializedValues }.ToDataItemAsync(Application).ConfigureAwait(false);
            byte[] bytes;
            using (var mem = new MemoryStream())
            {
                using (var bw = new BinarySerializer.StructBinaryWriter(mem))
                    await di.WriteToAsync(bw, Metadata, true, serializedValues.Keys.ToList()).ConfigureAwait(false);
                bytes = mem.ToArray();
            }
            await Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var mem = new MemoryStream(bytes))
                using (var br = new BinarySerializer.StructBinaryReader(mem))
                {
                    ServerRecord.ReadHeader(br);
                    r.ReadProperties(br, Metadata);
                }
                r.Version++;
                Touch(r);
                Save();
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Server ids are counted from 1 below the range the client takes for the records it
        /// creates (DatabaseSynchronizer.FirstNewSystemId), so the two never collide; 0 is never
        /// given, it ends a run of records.
        /// </summary>
        public int NewId()
        {
            if (_lastId + 1 >= DatabaseSynchronizer.FirstNewSystemId)
                throw new InvalidOperationException("Record ids exhausted");
            return ++_lastId;
        }

        public void Touch(ServerRecord r) => r.ChangeNumber = ++_changeNumber;

        public long ChangeNumber => _changeNumber;

        /// <summary>
        /// The client database of a user's device; the caller holds the lock.
        /// </summary>
        public ClientDatabase GetDatabase(string userName, string deviceId, long databaseId)
        {
            var key = $"{userName?.ToLowerInvariant()}:{deviceId}:{databaseId:X}";
            if (!_databases.TryGetValue(key, out var db))
                _databases[key] = db = new ClientDatabase { DatabaseId = databaseId };
            return db;
        }

        public bool VerifyPassword(string userName, string password, out ServerUser user)
        {
            user = null;
            if (userName == null || !Users.TryGetValue(userName, out var u))
                return false;
            if (!Password.VerifyHash(password, u.PasswordHash))
                return false;
            user = u;
            return true;
        }
    }
}
