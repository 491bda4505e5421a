/*
 * Keeps the local SQLite store: its system tables and one table per model object, with item rows,
 * pending changes, committed versions, external references, system calls and named info values.
 * Every write goes through AcquireAsync, which takes one semaphore and records the holder in an
 * AsyncLocal, so nested writes in the same flow pass without waiting. Transactions stack per flow,
 * and an inner one joins the active outer one. Readers take no semaphore and only wait on a gate
 * that a schema lock closes. Pending changes are cached in memory in _changes (a null entry
 * meaning "none") and in _cic; a rolled-back transaction and a database delete clear both caches.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using Newtonsoft.Json;
using NLog;

namespace Evdanex.AppStudio.Runtime.Data
{
    /// <summary>
    /// Owns the application's local SQLite database (data.sqlite3): the system tables (DataItems,
    /// Changes, SystemCalls, ExternalReferences, CommittedVersions, …) and one Object{id} table per
    /// model object with a p{id} column per persistent property, as Metadata numbers them. The
    /// object tables are created, and extended by the columns of new properties, whenever the
    /// database is opened. All access runs through one connection. Readers share it; writes and
    /// transactions take one lock, which a flow that already holds it takes again without waiting.
    /// </summary>
    public class DatabaseSynchronizer
    {
        /// <summary>
        /// Stored as the DatabaseVersion info value, and only when CreateSchema sees a file that
        /// was just created.
        /// </summary>
        private const int CurrentDatabaseVersion = 1;

        /// <summary>
        /// Items created on this device get ids from here on, so they never meet the ids the
        /// server gives out.
        /// </summary>
        public const int FirstNewSystemId = 1 << 30;

        private static readonly Logger Log = LogManager.GetLogger(nameof(DatabaseSynchronizer));

        private readonly MobileApplication _application;
        private readonly ApplicationService _service;
        /// <summary>
        /// The single write lock: its count of one lets only one flow at a time hold it; LockToken
        /// acquires it and releases it.
        /// </summary>
        private readonly SemaphoreSafe _lock = new SemaphoreSafe(1, 1);
        /// <summary>
        /// The LockToken of the current async flow. Because it is AsyncLocal, flows started from
        /// this one see the same token and skip re-acquiring, which lets nested writes inside a
        /// transaction run without waiting on themselves.
        /// </summary>
        private readonly AsyncLocal<LockToken> _lockHolder = new AsyncLocal<LockToken>();
        /// <summary>
        /// The innermost transaction of the flow. BeginTransactionAsync joins it while it is
        /// active; Transaction.Dispose puts back the one it replaced.
        /// </summary>
        private readonly AsyncLocal<Transaction> _currentTransaction = new AsyncLocal<Transaction>();
        /// <summary>
        /// Serialises creating, opening and closing _connection, so the schema is built only once
        /// even when flows race to open the connection.
        /// </summary>
        private readonly object _openSync = new object();
        /// <summary>
        /// Readers await this task. It starts completed, so reads pass freely until SchemaLockAsync
        /// swaps in a pending gate.
        /// </summary>
        private TaskCompletionSource<bool> _schemaGate = CompletedGate();

        /// <summary>
        /// Guards the dictionary returned by GetDbCacheChangeInfoAsync.
        /// </summary>
        internal readonly SemaphoreSafe _cicLock = new SemaphoreSafe(1, 1);

        /// <summary>
        /// The one shared connection. It is null until OpenAsync first runs, and null again after
        /// CloseConnection.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Summary of all pending changes, built lazily. Null means it is not loaded; the next
        /// GetDbCacheChangeInfoAsync reads it again from the file.
        /// </summary>
        private Dictionary<int, ChangeInfo> _cic;
        /// <summary>
        /// Per-item cache of Changes rows. A stored null records that the item has no change, so
        /// the next ReadChange answers without a query.
        /// </summary>
        private readonly Dictionary<int, DataItemChange> _changes = new Dictionary<int, DataItemChange>();
        /// <summary>
        /// 0 means not yet loaded from the file; any other value is the last id handed out by
        /// GetNewSystemIdForNewDataItemAsync.
        /// </summary>
        private int _lastNewSystemId;

        public DatabaseSynchronizer(string path, MobileApplication application, ApplicationService service)
        {
            // Only the path is checked. _service is read with null-conditional access when looking
            // for delayed imports, so a null service just means no such lookup.
            DatabasePath = path ?? throw new ArgumentNullException(nameof(path));
            _application = application;
            _service = service;
        }

        public string DatabasePath { get; }

        /// <summary>
        /// Tests the file, not the connection. OpenAsync uses this to decide whether an open
        /// without create may go ahead.
        /// </summary>
        public bool DatabaseExists => File.Exists(DatabasePath);

        /// <summary>
        /// Read from the application on every access; the object tables and DeleteItemRows follow
        /// whatever model is current at that moment.
        /// </summary>
        private Metadata Metadata => _application.Metadata;

        #region Nested types

        /// <summary>
        /// A pending local change as the synchronisation planner sees it.
        /// </summary>
        public class ChangeInfo
        {
            public ChangedItemInfo DataItemInfo { get; internal set; }

            /// <summary>
            /// For a change of a Call item, the item the call works on; 0 otherwise.
            /// </summary>
            public int FunctionArgumentItemId { get; internal set; }
        }

        /// <summary>
        /// A row of Changes left-joined to DataItems, as built by ReadChangeInfos.
        /// </summary>
        public class ChangedItemInfo
        {
            public int Id { get; internal set; }
            public int ObjectId { get; internal set; }
            /// <summary>
            /// The server version the change is based on; 0 for an item the server has not seen.
            /// </summary>
            public int Version { get; internal set; }
            /// <summary>
            /// -1 marks a local deletion (see IsDeleted). RefreshSynchronizationStateAsync treats
            /// any value above 0 as a created or updated item.
            /// </summary>
            public int ClientVersion { get; internal set; }
            public SynchronizationState SynchronizationState { get; internal set; }
            public bool IsCreated => Version == 0;
            /// <summary>
            /// Matches the test that RefreshSynchronizationStateAsync uses to set
            /// DataItem.IsDeleted.
            /// </summary>
            public bool IsDeleted => ClientVersion == -1;
        }

        /// <summary>
        /// A database transaction holding the database lock until disposed. Begun while the flow
        /// already runs one, it joins that one: its Commit leaves the work to the outer one.
        /// </summary>
        public sealed class Transaction : IDisposable
        {
            private readonly DatabaseSynchronizer _ds;
            /// <summary>
            /// The transaction that was current when this one was made; Dispose restores it as the
            /// flow's current one.
            /// </summary>
            private readonly Transaction _previous;
            /// <summary>
            /// Null for a joined transaction, and also when the flow already held the lock at
            /// begin; in both cases this transaction releases nothing.
            /// </summary>
            private LockToken _lockToken;
            /// <summary>
            /// Set only by BeginAsync. A joined transaction never gets one, so its Commit and
            /// Dispose do nothing and the outer transaction decides the outcome.
            /// </summary>
            private SQLiteTransaction _transaction;
            private bool _committed;

            /// <summary>
            /// Starts nothing: only an outer transaction is begun, through BeginAsync.
            /// </summary>
            internal Transaction(DatabaseSynchronizer ds, Transaction previous)
            {
                _ds = ds;
                _previous = previous;
            }

            internal async Task<Transaction> BeginAsync(string name, bool isImport, Task<LockToken> lockTask)
            {
                // A null token means this flow already holds the lock, for example under a schema
                // lock. The transaction then runs under that lock without owning it.
                _lockToken = await lockTask.ConfigureAwait(false);
                try {
                    if (isImport)
                        Log.Debug("BeginTransaction (import): {0}", name);
                    else
                        Log.Trace("BeginTransaction: {0}", name);
                    // Opening with create makes the file and its schema, so the first write
                    // transaction is what brings a missing database into being.
                    var conn = await _ds.OpenAsync(true).ConfigureAwait(false);
                    _transaction = conn.BeginTransaction();
                    return this;
                } catch {
                    // If opening or BeginTransaction throws, the lock is released here, since no
                    // Transaction reaches the caller to be disposed.
                    _lockToken?.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// False before BeginAsync has set the SQLite transaction and after Commit. A begin
            /// made later in the same flow therefore no longer joins this one.
            /// </summary>
            internal bool IsActive => _transaction != null && !_committed;

            /// <summary>
            /// Can be called more than once. For a joined transaction it does nothing, leaving the
            /// work to the outer transaction's Commit.
            /// </summary>
            public void Commit()
            {
                if (_transaction == null || _committed)
                    return;
                _transaction.Commit();
                // Set only after Commit returns, so a commit that throws still counts as rolled
                // back in Dispose.
                _committed = true;
            }

            public void Dispose()
            {
                if (_transaction != null) {
                    // Disposing without Commit is taken as a rollback.
                    var rolledBack = !_committed;
                    _transaction.Dispose();
                    _transaction = null;
                    // Cached changes may hold what was just rolled back.
                    if (rolledBack)
                        _ds.ClearCache();
                    // The outer transaction is restored only while this one is still recorded as
                    // the flow's current one.
                    if (_ds._currentTransaction.Value == this)
                        _ds._currentTransaction.Value = _previous;
                }
                // The lock is released after the SQLite transaction has ended, so no other flow
                // can start writing between the two.
                _lockToken?.Dispose();
            }
        }

        /// <summary>
        /// One acquisition of the write lock. However often it is disposed, it releases the
        /// semaphore at most once, and only if the acquisition completed.
        /// </summary>
        internal sealed class LockToken : IDisposable
        {
            private readonly DatabaseSynchronizer _ds;
            /// <summary>
            /// A 0/1 flag, swapped atomically in Dispose so that two disposals cannot both release.
            /// </summary>
            private int _released;

            public LockToken(DatabaseSynchronizer ds)
            {
                _ds = ds;
            }

            /// <summary>
            /// Becomes true only after the semaphore is obtained, and false again on release.
            /// AcquireAsync checks it, so a token that is still waiting or already released does
            /// not count as held.
            /// </summary>
            public bool IsHeld { get; private set; }

            /// <summary>
            /// With tryLock set, a busy lock fails at once with a "Database is busy" error naming
            /// the operation instead of waiting.
            /// </summary>
            public async Task<LockToken> AcquireAsync(bool tryLock, string name)
            {
                if (tryLock) {
                    if (!_ds._lock.AcquireWithoutWait())
                        throw MobileException.CreateError("Database is busy: " + name);
                } else {
                    await _ds._lock.WaitAsync().ConfigureAwait(false);
                }
                IsHeld = true;
                return this;
            }

            public void Dispose()
            {
                if (IsHeld && Interlocked.Exchange(ref _released, 1) == 0) {
                    IsHeld = false;
                    _ds._lock.Release();
                }
            }
        }

        /// <summary>
        /// Shared do-nothing handle for callers that have nothing to release.
        /// </summary>
        private sealed class NoLock : IDisposable
        {
            public static readonly NoLock Instance = new NoLock();
            public void Dispose() { }
        }

        #endregion

        #region Locks and transactions

        /// <summary>
        /// Not async on purpose: the holder must be recorded in the caller's flow, which an async
        /// method's own changes would not reach. Returns null when the flow holds the lock already.
        /// </summary>
        private Task<LockToken> AcquireAsync(string name, bool tryLock = false)
        {
            var held = _lockHolder.Value;
            // Callers write "using (await AcquireAsync(...))". A using on a null result is allowed
            // and disposes nothing, so only the outer holder releases the lock.
            if (held != null && held.IsHeld)
                return Task.FromResult<LockToken>(null);
            var token = new LockToken(this);
            // Recorded before the wait ends. IsHeld stays false until the semaphore is obtained.
            _lockHolder.Value = token;
            return token.AcquireAsync(tryLock, name);
        }

        /// <summary>
        /// Readers share the connection with each other and with a running transaction (whose
        /// work they see); they only wait while the schema is being created or the database
        /// deleted.
        /// </summary>
        public async Task<IDisposable> CreateReadLockAsync(string name)
        {
            var held = _lockHolder.Value;
            // A flow that holds the write lock skips the gate: the schema lock that closed the
            // gate may be its own, and waiting on it would never end.
            if (held == null || !held.IsHeld)
                await _schemaGate.Task.ConfigureAwait(false);
            return NoLock.Instance;
        }

        /// <summary>
        /// Excludes transactions, and new readers, until disposed.
        /// </summary>
        public Task<IDisposable> CreateSchemaLockAsync() => SchemaLockAsync(AcquireAsync("Schema"));

        private async Task<IDisposable> SchemaLockAsync(Task<LockToken> lockTask)
        {
            var token = await lockTask.ConfigureAwait(false);
            // The flow already holds the lock, so no gate is closed and nothing is handed back to
            // release.
            if (token == null)
                return NoLock.Instance;
            // RunContinuationsAsynchronously keeps readers that resume on TrySetResult from
            // running inline inside SchemaLock.Dispose before the lock token is released.
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Swapped in only once the write lock is held. Readers arriving from now on wait;
            // readers that already passed the old gate are not stopped.
            _schemaGate = gate;
            return new SchemaLock(token, gate);
        }

        private sealed class SchemaLock : IDisposable
        {
            private readonly LockToken _token;
            private readonly TaskCompletionSource<bool> _gate;

            public SchemaLock(LockToken token, TaskCompletionSource<bool> gate)
            {
                _token = token;
                _gate = gate;
            }

            public void Dispose()
            {
                // The gate opens first, then the write lock is released.
                _gate.TrySetResult(true);
                _token.Dispose();
            }
        }

        /// <summary>
        /// Begins a transaction under the database lock. isImport marks a transaction that writes
        /// server data rather than local edits (logged apart); useTryLock fails at once instead of
        /// waiting when another flow holds the lock.
        /// </summary>
        public Task<Transaction> BeginTransactionAsync(string name, bool isImport = false, bool useTryLock = false)
        {
            // Only an active transaction is joined. A committed one, or one whose BeginAsync has
            // not finished, leads to a new outer transaction.
            var current = _currentTransaction.Value;
            if (current != null && current.IsActive)
                return Task.FromResult(new Transaction(this, current));

            // Called synchronously here so that the lock holder is recorded in the caller's flow,
            // where later writes of that flow will look for it.
            var lockTask = AcquireAsync(name, useTryLock);
            // Recorded in the caller's flow now; it becomes active once begun.
            var t = new Transaction(this, current);
            // Set before BeginAsync completes, so writes of this flow that start after the await
            // see this transaction as their own.
            _currentTransaction.Value = t;
            return t.BeginAsync(name, isImport, lockTask);
        }

        #endregion

        #region Connection and schema

        /// <summary>
        /// The connection, opened when the database file exists (and its schema brought to the
        /// model); not opened otherwise.
        /// </summary>
        public async Task<SQLiteConnection> GetConnectionAsync()
        {
            // The connection is returned even when it could not be opened because no file exists;
            // callers must test IsOpened.
            return await OpenAsync(false).ConfigureAwait(false);
        }

        /// <summary>
        /// The initial gate, already completed, so readers pass until a schema lock closes it.
        /// </summary>
        private static TaskCompletionSource<bool> CompletedGate()
        {
            var gate = new TaskCompletionSource<bool>();
            gate.SetResult(true);
            return gate;
        }

        /// <summary>
        /// Opens the connection on first use, creating the file only when asked to; the schema is
        /// brought to the model on every first open.
        /// </summary>
        private Task<SQLiteConnection> OpenAsync(bool create)
        {
            lock (_openSync) {
                // The connection object is created once, with the path alone; opening it is a
                // separate step below.
                if (_connection == null)
                    _connection = new SQLiteConnection(DatabasePath);
                // Without create and without a file, the connection stays closed and every reader
                // sees IsOpened as false.
                if (!_connection.IsOpened && (create || DatabaseExists)) {
                    // Read before Open, so a file that Open creates is still seen as new and gets
                    // its info values.
                    bool isNew = !DatabaseExists;
                    _connection.Open();
                    // Runs inside the open lock, so no second flow can use the connection before
                    // its tables exist.
                    CreateSchema(isNew);
                }
                return Task.FromResult(_connection);
            }
        }

        /// <summary>
        /// Takes the write lock so that no transaction runs while the file and schema are created.
        /// </summary>
        public async Task DatabaseCreateAsync()
        {
            using (await AcquireAsync("DatabaseCreate").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
            }
        }

        public async Task DatabaseDeleteAsync()
        {
            // The schema lock holds off both writers and new readers while the connection is
            // closed and the files are removed.
            using (await CreateSchemaLockAsync().ConfigureAwait(false)) {
                CloseConnection();
                ClearCache();
                // Reset so that the next new id is worked out again from FirstNewSystemId and the
                // new file.
                _lastNewSystemId = 0;
                // Removes the main file and the SQLite journal and WAL side files, so none of them
                // is left beside a database created later.
                foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" }) {
                    if (File.Exists(DatabasePath + suffix))
                        File.Delete(DatabasePath + suffix);
                }
            }
        }

        public async Task DisposeAsync()
        {
            // Waits for the current writer to finish before closing the connection.
            using (await AcquireAsync("Dispose").ConfigureAwait(false)) {
                CloseConnection();
            }
        }

        private void CloseConnection()
        {
            lock (_openSync) {
                // Connections are not pooled, so the file is free once this one is closed.
                _connection?.Dispose();
                _connection = null;
            }
        }

        private void CreateSchema(bool isNew)
        {
            // Everything runs in one SQLite transaction. The statements use IF NOT EXISTS, so
            // running them on every open only adds what is missing.
            using (var tr = _connection.BeginTransaction()) {
                Execute("CREATE TABLE IF NOT EXISTS [DatabaseInfo] ([Name] TEXT PRIMARY KEY, [Value])");
                Execute("CREATE TABLE IF NOT EXISTS [DataItems] ([Id] INTEGER PRIMARY KEY, [ObjectId] INTEGER NOT NULL, [Name] TEXT, [Version] INTEGER NOT NULL DEFAULT 0, [IsFilled] INTEGER NOT NULL DEFAULT 0)");
                Execute("CREATE TABLE IF NOT EXISTS [Changes] ([ItemId] INTEGER PRIMARY KEY, [Version] INTEGER NOT NULL, [ClientVersion] INTEGER NOT NULL, [Original] BLOB, [SynchronizationState] INTEGER NOT NULL DEFAULT 0, [SynchronizationMessage] TEXT, [SynchronizationData] BLOB, [Tokens] TEXT)");
                Execute("CREATE TABLE IF NOT EXISTS [SystemCalls] ([Id] INTEGER PRIMARY KEY, [ItemId] INTEGER, [Ordinal] INTEGER, [IsInitial] INTEGER, [Name] TEXT, [Parameters] BLOB, [Result] TEXT)");
                Execute("CREATE TABLE IF NOT EXISTS [ExternalReferences] ([ItemId] INTEGER NOT NULL, [PropertyId] INTEGER NOT NULL, [ReferencedItemId] INTEGER NOT NULL, [ReferencedPropertyId] INTEGER NOT NULL)");
                Execute("CREATE TABLE IF NOT EXISTS [CommittedVersions] ([ItemId] INTEGER PRIMARY KEY, [ItemVersion] INTEGER NOT NULL)");
                Execute("CREATE TABLE IF NOT EXISTS [InvalidateTimestamps] ([PropertyId] INTEGER NOT NULL, [ItemId] INTEGER NOT NULL, [Timestamp] INTEGER NOT NULL, PRIMARY KEY ([PropertyId], [ItemId]))");
                Execute("CREATE TABLE IF NOT EXISTS [FileReferences] ([Id] INTEGER, [ItemId] INTEGER, [BindingName] TEXT)");
                Execute("CREATE TABLE IF NOT EXISTS [FileCopies] ([Id] INTEGER, [Path] TEXT)");

                // Written only when the file is new, so DatabaseId stays the same for as long as
                // the file exists.
                if (isNew) {
                    SetInfo("DatabaseVersion", CurrentDatabaseVersion);
                    SetInfo("DatabaseId", NewDatabaseId());
                    SetInfo("IsTemporary", 0);
                }

                CreateObjectTables();
                tr.Commit();
            }
        }

        /// <summary>
        /// One table per model object, with a column for each persistent property; a property
        /// added to the model since the last open gets its column now. Columns of removed
        /// properties stay and are not read.
        /// </summary>
        private void CreateObjectTables()
        {
            foreach (var obj in Metadata.Objects) {
                var table = "Object" + obj.Id;
                var columns = GetColumns(table);
                // Only persistent properties that have a storage type get a column. Sorting by id
                // puts a new table's columns in id order.
                var wanted = obj.Properties
                    .Where(p => p.MobileObjectProperty.IsPersistent && p.MobileObjectProperty.GetStorageObjectType() != StorageObjectType.None)
                    .OrderBy(p => p.Id)
                    .ToList();
                if (columns.Count == 0) {
                    var sql = "CREATE TABLE [" + table + "] ([Id] INTEGER PRIMARY KEY"
                        + string.Concat(wanted.Select(p => ", [p" + p.Id + "] " + GetSqlType(p.MobileObjectProperty)))
                        + ")";
                    Execute(sql);
                } else {
                    // Example: object 12 has persistent property 3 (Text) and property 7 (Boolean)
                    // and becomes "CREATE TABLE [Object12] ([Id] INTEGER PRIMARY KEY, [p3] TEXT,
                    // [p7] INTEGER)". A Double property 9 added later gets "ALTER TABLE [Object12]
                    // ADD COLUMN [p9] REAL".
                    foreach (var p in wanted.Where(p => !columns.Contains("p" + p.Id)))
                        Execute("ALTER TABLE [" + table + "] ADD COLUMN [p" + p.Id + "] " + GetSqlType(p.MobileObjectProperty));
                }
            }
        }

        private HashSet<string> GetColumns(string table)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [name] FROM pragma_table_info(?)")) {
                cmd.Parameters[0].Value = table;
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read())
                        columns.Add(dr.GetString(0));
                }
            }
            return columns;
        }

        /// <summary>
        /// Integer, long integer and boolean values share INTEGER. Every storage type not listed is
        /// stored as BLOB.
        /// </summary>
        private static string GetSqlType(MobileObjectProperty mop)
        {
            switch (mop.GetStorageObjectType()) {
                case StorageObjectType.LongInteger:
                case StorageObjectType.Integer:
                case StorageObjectType.Boolean:
                    return "INTEGER";
                case StorageObjectType.Double:
                    return "REAL";
                case StorageObjectType.Decimal:
                    return "NUMERIC";
                case StorageObjectType.Text:
                    return "TEXT";
                default:
                    return "BLOB";
            }
        }

        private static long NewDatabaseId()
        {
            // Positive and never 0, which stands for "no database".
            var bytes = Guid.NewGuid().ToByteArray();
            // Clearing the sign bit makes the value non-negative, and setting bit 0 makes it odd,
            // so the result is always positive and never 0.
            return (BitConverter.ToInt64(bytes, 0) & long.MaxValue) | 1;
        }

        public async Task CreateSystemIndexesAsync()
        {
            // Creates the file if it is missing. IF NOT EXISTS makes repeated calls harmless.
            using (await AcquireAsync("CreateSystemIndexes").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                Execute("CREATE INDEX IF NOT EXISTS [IX_DataItems_ObjectId] ON [DataItems] ([ObjectId])");
                Execute("CREATE INDEX IF NOT EXISTS [IX_SystemCalls_ItemId] ON [SystemCalls] ([ItemId])");
                Execute("CREATE INDEX IF NOT EXISTS [IX_ExternalReferences_ItemId] ON [ExternalReferences] ([ItemId])");
                Execute("CREATE INDEX IF NOT EXISTS [IX_ExternalReferences_ReferencedItemId] ON [ExternalReferences] ([ReferencedItemId])");
                Execute("CREATE INDEX IF NOT EXISTS [IX_FileReferences_ItemId] ON [FileReferences] ([ItemId])");
            }
        }

        /// <summary>
        /// Indexes the reference columns of the object tables, which joins and parent filters read.
        /// </summary>
        public async Task CreateIndexesAsync()
        {
            using (await AcquireAsync("CreateIndexes").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                foreach (var obj in Metadata.Objects) {
                    // Only persistent reference properties get an index, named by object and
                    // property, e.g. [IX_Object12_p5] on [Object12] ([p5]).
                    foreach (var p in obj.Properties.Where(p => p.MobileObjectProperty.IsPersistent && p.MobileObjectProperty.IsReference))
                        Execute($"CREATE INDEX IF NOT EXISTS [IX_Object{obj.Id}_p{p.Id}] ON [Object{obj.Id}] ([p{p.Id}])");
                }
            }
        }

        #endregion

        #region Database info

        public async Task<long> GetDatabaseIdAsync()
        {
            // Returns 0 when no file exists; a missing info row also gives 0, through ?? 0L.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return 0;
            return Convert.ToInt64(GetInfo("DatabaseId") ?? 0L);
        }

        public async Task<bool> GetIsTemporaryDatabaseAsync()
        {
            // No file, a missing row or a stored 0 all mean not temporary.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return false;
            return Convert.ToInt64(GetInfo("IsTemporary") ?? 0L) != 0;
        }

        /// <summary>
        /// A new id for an item created on this device, above every id given out before (also
        /// of items deleted since).
        /// </summary>
        public async Task<int> GetNewSystemIdForNewDataItemAsync()
        {
            // Runs under the write lock so that two flows can never receive the same id.
            using (await AcquireAsync("GetNewSystemId").ConfigureAwait(false)) {
                var conn = await OpenAsync(false).ConfigureAwait(false);
                // Loaded only on the first call after start-up or a delete; after that the
                // in-memory counter alone is incremented.
                if (_lastNewSystemId == 0) {
                    _lastNewSystemId = FirstNewSystemId - 1;
                    if (conn.IsOpened) {
                        // The stored value keeps ids of items deleted since from being given out
                        // again. The larger of it and the table's maximum wins.
                        _lastNewSystemId = Math.Max(_lastNewSystemId, Convert.ToInt32(GetInfo("LastNewSystemId") ?? 0L));
                        using (var cmd = conn.CreateCommandWithParameters("SELECT MAX([Id]) FROM [DataItems] WHERE [Id]>=?")) {
                            cmd.Parameters[0].Value = FirstNewSystemId;
                            var max = cmd.ExecuteScalar();
                            if (max != null && max != DBNull.Value)
                                _lastNewSystemId = Math.Max(_lastNewSystemId, Convert.ToInt32(max));
                        }
                    }
                }
                ++_lastNewSystemId;
                // Without an opened file the id is kept only in memory, since SetInfo needs the
                // connection.
                if (conn.IsOpened)
                    SetInfo("LastNewSystemId", _lastNewSystemId);
                return _lastNewSystemId;
            }
        }

        private object GetInfo(string name)
        {
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [Value] FROM [DatabaseInfo] WHERE [Name]=?")) {
                cmd.Parameters[0].Value = name;
                var v = cmd.ExecuteScalar();
                // A stored NULL is turned into null, so callers can apply their defaults with ??.
                return v == DBNull.Value ? null : v;
            }
        }

        private void SetInfo(string name, object value)
        {
            // REPLACE INTO inserts the name or overwrites its value, as Name is the primary key.
            using (var cmd = _connection.CreateCommandWithParameters("REPLACE INTO [DatabaseInfo] ([Name],[Value]) VALUES (?,?)")) {
                cmd.Parameters[0].Value = name;
                cmd.Parameters[1].Value = value;
                cmd.ExecuteNonQuery();
            }
        }

        public async Task<long> GetInvalidateTimestampAsync(int propertyId, int itemId)
        {
            // Returns 0 when there is no file or when no row exists for the pair.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return 0;
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [Timestamp] FROM [InvalidateTimestamps] WHERE [PropertyId]=? AND [ItemId]=?")) {
                cmd.Parameters[0].Value = propertyId;
                cmd.Parameters[1].Value = itemId;
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt64(v);
            }
        }

        public async Task SetInvalidateTimestampAsync(long timestamp, int propertyId, int itemId)
        {
            using (await AcquireAsync("SetInvalidateTimestamp").ConfigureAwait(false)) {
                // Does nothing without a file. The REPLACE below is keyed by the (PropertyId,
                // ItemId) primary key.
                if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                    return;
                using (var cmd = _connection.CreateCommandWithParameters("REPLACE INTO [InvalidateTimestamps] ([PropertyId],[ItemId],[Timestamp]) VALUES (?,?,?)")) {
                    cmd.Parameters[0].Value = propertyId;
                    cmd.Parameters[1].Value = itemId;
                    cmd.Parameters[2].Value = timestamp;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Data items

        /// <summary>
        /// The item's row, or null when missing and allowNull is set; otherwise a missing item
        /// throws NotFound.
        /// </summary>
        public async Task<DataItemInfo> GetDataItemInfoAsync(int itemId, bool allowNull, string context)
        {
            DataItemInfo info = null;
            // The database row is tried first; the header of a waiting delayed-import record comes
            // second.
            if ((await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                info = ReadDataItemInfo(itemId);
            if (info == null)
                info = await ReadDelayedDataItemInfoAsync(itemId).ConfigureAwait(false);
            // An import (another read of the item) may have committed it and dropped it from the
            // delayed import between the two looks.
            if (info == null && (await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                info = ReadDataItemInfo(itemId);
            // A missing item throws only when allowNull is false.
            if (info == null && !allowNull)
                throw MobileException.CreateDataItemNotFound(itemId, context);
            return info;
        }

        /// <summary>
        /// An item the server sent but the database does not hold yet (delayed import) is known
        /// by the header of its waiting record.
        /// </summary>
        private async Task<DataItemInfo> ReadDelayedDataItemInfoAsync(int itemId)
        {
            // The newest waiting record that is not a deletion is used. The null-conditional chain
            // yields null when there is no service, cache or record.
            var wi = _service?.LocalCache?.DelayedImportCache?.GetSafeDelayedImportItems(itemId)?.LastOrDefault(w => !w.IsDeleted);
            if (wi == null)
                return null;
            using (var ms = new MemoryStream(wi.Data, false))
            using (var zin = await BinarySerializer.GetDeflateDecompressStreamAsync(ms).ConfigureAwait(false))
            using (var br = new BinarySerializer.StructBinaryReader(zin)) {
                // The object initializer evaluates these reads from top to bottom, so their order
                // here is the order of the fields in the record's header: id, object id and
                // version as 7-bit encoded ints, then the name and the filled flag.
                return new DataItemInfo {
                    Id = br.Read7BitEncodedInt32(),
                    ObjectId = br.Read7BitEncodedInt32(),
                    Version = br.Read7BitEncodedInt32(),
                    Name = br.ReadString(),
                    IsFilled = br.ReadBoolean(),
                };
            }
        }

        private DataItemInfo ReadDataItemInfo(int itemId)
        {
            // Needs an opened connection; every caller opens or checks the connection first.
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [Id],[ObjectId],[Name],[Version],[IsFilled] FROM [DataItems] WHERE [Id]=?")) {
                cmd.Parameters[0].Value = itemId;
                using (var dr = cmd.ExecuteReader()) {
                    if (!dr.Read())
                        return null;
                    return new DataItemInfo {
                        Id = dr.GetInt32(0),
                        ObjectId = dr.GetInt32(1),
                        Name = dr.GetNullableString(2),
                        Version = dr.GetInt32(3),
                        IsFilled = dr.GetInt32(4) != 0,
                    };
                }
            }
        }

        public async Task<List<int>> GetDataItemIdsAsync()
        {
            var ids = new List<int>();
            // Returns an empty list, not null, when there is no file.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return ids;
            using (var cmd = _connection.CreateCommand("SELECT [Id] FROM [DataItems] ORDER BY [Id]"))
            using (var dr = cmd.ExecuteReader()) {
                while (dr.Read())
                    ids.Add(dr.GetInt32(0));
            }
            return ids;
        }

        /// <summary>
        /// Writes the item's row, inside the caller's transaction. Returns true when the item is
        /// new (its object row is to be inserted), false when it exists (to be updated), and null
        /// when the record is not to be applied: a server record of an item with a pending local
        /// change, or older than the stored one (or than the committed version of one deleted
        /// here), or a deletion (done here).
        /// </summary>
        public async Task<bool?> ImportDataItemTransactionalAsync(DataItemInfo dataItemInfo, bool serverSource, bool isDelete = false)
        {
            using (await AcquireAsync("ImportDataItem").ConfigureAwait(false)) {
                // Opens with create: importing an item makes the database if it is missing.
                await OpenAsync(true).ConfigureAwait(false);
                var id = dataItemInfo.Id;
                // A server record gives way to a pending local change. Records with serverSource
                // false are applied even when a change is pending.
                if (serverSource && ReadChange(id) != null) {
                    Log.Debug("Import of item {0} skipped: pending local change", id);
                    return null;
                }
                var existing = ReadDataItemInfo(id);
                // A delete removes the item's rows if there are any and returns null like a
                // skipped record. It does not touch the Changes row.
                if (isDelete) {
                    if (existing != null)
                        DeleteItemRows(existing);
                    return null;
                }
                if (existing == null) {
                    // A record deleted here is not brought back by a server record read before its
                    // delete was committed.
                    using (var cmd = _connection.CreateCommandWithParameters("SELECT [ItemVersion] FROM [CommittedVersions] WHERE [ItemId]=?")) {
                        cmd.Parameters[0].Value = id;
                        // Convert.ToInt32 of a missing row's null scalar gives 0, so without a
                        // committed version nothing is skipped. Example: committed version 8 with
                        // server record 7 is skipped; record 8 is inserted.
                        if (serverSource && Convert.ToInt32(cmd.ExecuteScalar()) > dataItemInfo.Version) {
                            Log.Debug("Import of item {0} skipped: committed version > {1}", id, dataItemInfo.Version);
                            return null;
                        }
                    }
                    using (var cmd = _connection.CreateCommandWithParameters("INSERT INTO [DataItems] ([Id],[ObjectId],[Name],[Version],[IsFilled]) VALUES (?,?,?,?,?)")) {
                        cmd.Parameters[0].Value = id;
                        cmd.Parameters[1].Value = dataItemInfo.ObjectId;
                        cmd.Parameters[2].Value = dataItemInfo.Name;
                        cmd.Parameters[3].Value = dataItemInfo.Version;
                        cmd.Parameters[4].Value = dataItemInfo.IsFilled;
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                // A record with the same version as the stored one is applied; only a strictly
                // older one is skipped.
                if (serverSource && existing.Version > dataItemInfo.Version) {
                    Log.Debug("Import of item {0} skipped: stored version {1} > {2}", id, existing.Version, dataItemInfo.Version);
                    return null;
                }
                // A record of the same version only adds to what is stored.
                var isFilled = dataItemInfo.IsFilled || (existing.IsFilled && existing.Version == dataItemInfo.Version);
                using (var cmd = _connection.CreateCommandWithParameters("UPDATE [DataItems] SET [ObjectId]=?,[Name]=?,[Version]=?,[IsFilled]=? WHERE [Id]=?")) {
                    cmd.Parameters[0].Value = dataItemInfo.ObjectId;
                    cmd.Parameters[1].Value = dataItemInfo.Name;
                    cmd.Parameters[2].Value = dataItemInfo.Version;
                    cmd.Parameters[3].Value = isFilled;
                    cmd.Parameters[4].Value = id;
                    cmd.ExecuteNonQuery();
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the item with its object row, system call, references and pending change.
        /// </summary>
        public async Task DeleteDataItemTransactionalAsync(int itemId)
        {
            // Does nothing when no file exists. Unlike an import delete, this also removes the
            // pending change and clears it from both caches.
            using (await AcquireAsync("DeleteDataItem").ConfigureAwait(false)) {
                if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                    return;
                var existing = ReadDataItemInfo(itemId);
                if (existing != null)
                    DeleteItemRows(existing);
                ExecuteWithId("DELETE FROM [Changes] WHERE [ItemId]=?", itemId);
                ForgetChange(itemId);
            }
        }

        private void DeleteItemRows(DataItemInfo item)
        {
            // An object missing from the current model, or a Call object, has no object-table row
            // deleted. The SystemCalls row with the item's id and the reference rows are removed
            // for every item.
            var obj = Metadata.GetObject(item.ObjectId);
            if (obj != null && obj.MobileObject.SystemName != MobileSystemObjectName.Call)
                ExecuteWithId($"DELETE FROM [Object{obj.Id}] WHERE [Id]=?", item.Id);
            ExecuteWithId("DELETE FROM [SystemCalls] WHERE [Id]=?", item.Id);
            ExecuteWithId("DELETE FROM [ExternalReferences] WHERE [ItemId]=?", item.Id);
            ExecuteWithId("DELETE FROM [FileReferences] WHERE [ItemId]=?", item.Id);
            ExecuteWithId("DELETE FROM [DataItems] WHERE [Id]=?", item.Id);
        }

        public async Task UpgradeDataItemInfoVersionAsync(int itemId, int version)
        {
            using (await AcquireAsync("UpgradeDataItemInfoVersion").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                // Changes only the Version column; when the item has no row nothing happens.
                using (var cmd = _connection.CreateCommandWithParameters("UPDATE [DataItems] SET [Version]=? WHERE [Id]=?")) {
                    cmd.Parameters[0].Value = version;
                    cmd.Parameters[1].Value = itemId;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Changes

        /// <summary>
        /// The pending change of the item, or null. The same instance is returned until the change
        /// is deleted, so flags set on it in memory are seen by every caller.
        /// </summary>
        public async Task<DataItemChange> GetDataItemChangeAsync(int itemId)
        {
            // Returns null when there is no file.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return null;
            return ReadChange(itemId);
        }

        private DataItemChange ReadChange(int itemId)
        {
            lock (_changes) {
                // A cached null counts as a hit and answers "no change" without a query.
                if (_changes.TryGetValue(itemId, out var cached))
                    return cached;
            }
            DataItemChange change = null;
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [ItemId],[Version],[ClientVersion],[Original],[SynchronizationState],[SynchronizationMessage],[SynchronizationData],[Tokens] FROM [Changes] WHERE [ItemId]=?")) {
                cmd.Parameters[0].Value = itemId;
                using (var dr = cmd.ExecuteReader()) {
                    if (dr.Read()) {
                        var tokens = dr.GetNullableString(7);
                        change = new DataItemChange {
                            ItemId = dr.GetInt32(0),
                            Version = dr.GetInt32(1),
                            ClientVersion = dr.GetInt32(2),
                            Original = dr.GetBLOB(3),
                            SynchronizationState = (SynchronizationState)dr.GetInt32(4),
                            SynchronizationMessage = dr.GetNullableString(5),
                            SynchronizationData = dr.GetBLOB(6),
                            Tokens = tokens == null ? null : JsonConvert.DeserializeObject<string[]>(tokens),
                        };
                    }
                }
            }
            lock (_changes) {
                // The result is cached even when it is null, so repeated checks for an item
                // without a change stay in memory.
                _changes[itemId] = change;
            }
            return change;
        }

        public async Task InsertOrUpdateDataItemChangeAsync(DataItemChange change)
        {
            using (await AcquireAsync("InsertOrUpdateDataItemChange").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                // REPLACE keyed by ItemId writes the whole row, inserting or overwriting it.
                using (var cmd = _connection.CreateCommandWithParameters("REPLACE INTO [Changes] ([ItemId],[Version],[ClientVersion],[Original],[SynchronizationState],[SynchronizationMessage],[SynchronizationData],[Tokens]) VALUES (?,?,?,?,?,?,?,?)")) {
                    cmd.Parameters[0].Value = change.ItemId;
                    cmd.Parameters[1].Value = change.Version;
                    cmd.Parameters[2].Value = change.ClientVersion;
                    cmd.Parameters[3].Value = change.Original;
                    cmd.Parameters[4].Value = (int)change.SynchronizationState;
                    cmd.Parameters[5].Value = change.SynchronizationMessage;
                    cmd.Parameters[6].Value = change.SynchronizationData;
                    cmd.Parameters[7].Value = change.Tokens == null ? null : JsonConvert.SerializeObject(change.Tokens);
                    cmd.ExecuteNonQuery();
                }
                lock (_changes) {
                    // The cache keeps the passed instance, so later reads return this same object.
                    _changes[change.ItemId] = change;
                }
                // Updates the _cic entry only when that summary is loaded; otherwise the next load
                // reads the new row anyway.
                await RefreshChangeInfoAsync(change.ItemId).ConfigureAwait(false);
            }
        }

        public async Task DeleteDataItemChangeAsync(int itemId)
        {
            using (await AcquireAsync("DeleteDataItemChange").ConfigureAwait(false)) {
                if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                    return;
                ExecuteWithId("DELETE FROM [Changes] WHERE [ItemId]=?", itemId);
                // Row and cache go together, so a later read does not find the deleted change in
                // memory.
                ForgetChange(itemId);
            }
        }

        private void ForgetChange(int itemId)
        {
            lock (_changes) {
                // A null entry is stored rather than the key removed, so the next read knows there
                // is no change without a query.
                _changes[itemId] = null;
            }
            // The field is copied into a local, so a ClearCache that sets it to null at the same
            // time does not leave a null dictionary in use here.
            var cic = _cic;
            if (cic != null) {
                _cicLock.Wait();
                try {
                    cic.Remove(itemId);
                } finally {
                    _cicLock.Release();
                }
            }
        }

        /// <summary>
        /// Every pending change by item id; read under _cicLock. Empty while there is no database.
        /// </summary>
        public async Task<Dictionary<int, ChangeInfo>> GetDbCacheChangeInfoAsync()
        {
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return new Dictionary<int, ChangeInfo>();
            var cic = _cic;
            if (cic == null) {
                cic = new Dictionary<int, ChangeInfo>();
                // Built from every Changes row once. After that it is kept current by
                // RefreshChangeInfoAsync and ForgetChange until ClearCache drops it.
                foreach (var ci in ReadChangeInfos(null))
                    cic[ci.DataItemInfo.Id] = ci;
                _cic = cic;
            }
            // The live shared dictionary is returned, so callers copy or read it under _cicLock.
            return cic;
        }

        private async Task RefreshChangeInfoAsync(int itemId)
        {
            var cic = _cic;
            if (cic == null)
                return;
            // The row is read before taking _cicLock. Only the change to the dictionary happens
            // under the lock.
            var ci = ReadChangeInfos(itemId).FirstOrDefault();
            await _cicLock.WaitAsync().ConfigureAwait(false);
            try {
                if (ci == null)
                    cic.Remove(itemId);
                else
                    cic[itemId] = ci;
            } finally {
                _cicLock.Release();
            }
        }

        private List<ChangeInfo> ReadChangeInfos(int? itemId)
        {
            var list = new List<ChangeInfo>();
            // LEFT JOINs keep a change whose item row is missing, with ObjectId 0. A SystemCalls
            // row with the item's id supplies the item the call works on: changes row 1073741830
            // with a SystemCalls row of that id and ItemId 42 gives FunctionArgumentItemId 42.
            var sql = "SELECT [Changes].[ItemId],[DataItems].[ObjectId],[Changes].[Version],[Changes].[ClientVersion],[Changes].[SynchronizationState],[SystemCalls].[ItemId]"
                + " FROM [Changes] LEFT JOIN [DataItems] ON [DataItems].[Id]=[Changes].[ItemId] LEFT JOIN [SystemCalls] ON [SystemCalls].[Id]=[Changes].[ItemId]"
                + (itemId != null ? " WHERE [Changes].[ItemId]=?" : "");
            using (var cmd = _connection.CreateCommandWithParameters(sql)) {
                // The parameter exists only in the filtered form of the query.
                if (itemId != null)
                    cmd.Parameters[0].Value = itemId.Value;
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read()) {
                        list.Add(new ChangeInfo {
                            DataItemInfo = new ChangedItemInfo {
                                Id = dr.GetInt32(0),
                                ObjectId = dr.IsDBNull(1) ? 0 : dr.GetInt32(1),
                                Version = dr.GetInt32(2),
                                ClientVersion = dr.GetInt32(3),
                                SynchronizationState = (SynchronizationState)dr.GetInt32(4),
                            },
                            FunctionArgumentItemId = dr.IsDBNull(5) ? 0 : dr.GetInt32(5),
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Shows the item's pending change (or its absence) on the item: created here and not yet
        /// on the server, updated, or deleted, and the state of its synchronisation.
        /// </summary>
        public async Task RefreshSynchronizationStateAsync(DataItem di)
        {
            var change = await GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
            // Example: no change shows as synchronized. ClientVersion -1 sets IsDeleted;
            // ClientVersion 3 with Version 0 sets IsCreated; ClientVersion 3 with Version 7 sets
            // IsUpdated.
            di.IsDeleted = change?.ClientVersion == -1;
            di.IsCreated = change != null && change.ClientVersion > 0 && change.Version == 0;
            di.IsUpdated = change != null && change.ClientVersion > 0 && change.Version > 0;
            // Any change row, even one with ClientVersion 0 that sets none of the three flags
            // above, makes the item unsynchronized.
            di.IsSynchronized = change == null;
            if (change == null)
                di.SetSynchronizationState(SynchronizationState.Synchronized, null, true);
            else
                di.SetSynchronizationState(change.SynchronizationState, change.SynchronizationMessage, true);
        }

        /// <summary>
        /// Drops what is cached from the database; the next reads go to the file.
        /// </summary>
        public void ClearCache()
        {
            // Only the change caches are dropped; _lastNewSystemId and the connection stay.
            lock (_changes) {
                _changes.Clear();
            }
            _cic = null;
        }

        #endregion

        #region Committed versions

        public async Task CommitDataItemVersionAsync(DataItemVersion version)
        {
            using (await AcquireAsync("CommitDataItemVersion").ConfigureAwait(false)) {
                // One row per item: a new commit replaces the older version.
                // ImportDataItemTransactionalAsync checks this row before it re-inserts a missing
                // item.
                await OpenAsync(true).ConfigureAwait(false);
                using (var cmd = _connection.CreateCommandWithParameters("REPLACE INTO [CommittedVersions] ([ItemId],[ItemVersion]) VALUES (?,?)")) {
                    cmd.Parameters[0].Value = version.ItemId;
                    cmd.Parameters[1].Value = version.ItemVersion;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public async Task<DataItemVersion[]> GetCommittedVersionsAsync()
        {
            var list = new List<DataItemVersion>();
            // Returns an empty array when no file exists.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return list.ToArray();
            using (var cmd = _connection.CreateCommand("SELECT [ItemId],[ItemVersion] FROM [CommittedVersions] ORDER BY [ItemId]"))
            using (var dr = cmd.ExecuteReader()) {
                while (dr.Read())
                    list.Add(new DataItemVersion { ItemId = dr.GetInt32(0), ItemVersion = dr.GetInt32(1) });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Forgets the committed versions the server has taken over; a version committed again
        /// since (another one) stays.
        /// </summary>
        public async Task ClearCommittedVersionsAsync(DataItemVersion[] committedVersions)
        {
            using (await AcquireAsync("ClearCommittedVersions").ConfigureAwait(false)) {
                // Does nothing for a null list or without a file, though the write lock is still
                // taken first.
                if (committedVersions == null || !(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                    return;
                foreach (var v in committedVersions) {
                    // Both id and version must match. Example: (5, v8) was handed to the server
                    // while item 5 was committed again as v9; clearing (5, v8) deletes nothing and
                    // v9 stays.
                    using (var cmd = _connection.CreateCommandWithParameters("DELETE FROM [CommittedVersions] WHERE [ItemId]=? AND [ItemVersion]=?")) {
                        cmd.Parameters[0].Value = v.ItemId;
                        cmd.Parameters[1].Value = v.ItemVersion;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion

        #region External references

        /// <summary>
        /// The references held by the item, or null when it holds none.
        /// </summary>
        public async Task<List<ExternalReference>> GetExternalReferencesAsync(int itemId)
        {
            // Null rather than an empty list, both without a file and when there are no rows.
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return null;
            var list = ReadExternalReferences("[ItemId]=?", itemId);
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// The references pointing at the item, or null when none does.
        /// </summary>
        public async Task<List<ExternalReference>> GetExternalReferencesToAsync(int referencedItemId)
        {
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return null;
            var list = ReadExternalReferences("[ReferencedItemId]=?", referencedItemId);
            return list.Count > 0 ? list : null;
        }

        public async Task<List<int>> GetExternalReferencedItemIdsAsync()
        {
            var ids = new List<int>();
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return ids;
            // Each referenced item appears once, in ascending order.
            using (var cmd = _connection.CreateCommand("SELECT DISTINCT [ReferencedItemId] FROM [ExternalReferences] ORDER BY [ReferencedItemId]"))
            using (var dr = cmd.ExecuteReader()) {
                while (dr.Read())
                    ids.Add(dr.GetInt32(0));
            }
            return ids;
        }

        private List<ExternalReference> ReadExternalReferences(string where, int id)
        {
            var list = new List<ExternalReference>();
            // Callers pass a fixed condition with a single ?, and it is bound to id below.
            using (var cmd = _connection.CreateCommandWithParameters("SELECT [ItemId],[PropertyId],[ReferencedItemId],[ReferencedPropertyId] FROM [ExternalReferences] WHERE " + where)) {
                cmd.Parameters[0].Value = id;
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read()) {
                        list.Add(new ExternalReference {
                            ItemId = dr.GetInt32(0),
                            PropertyId = dr.GetInt32(1),
                            ReferencedItemId = dr.GetInt32(2),
                            ReferencedPropertyId = dr.GetInt32(3),
                        });
                    }
                }
            }
            return list;
        }

        public async Task AddExternalReferenceAsync(ExternalReference reference)
        {
            using (await AcquireAsync("AddExternalReference").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                // The table has no key, so the same four values inserted twice leave two rows.
                // DeleteExternalReferencesAsync removes every row matching all four.
                using (var cmd = _connection.CreateCommandWithParameters("INSERT INTO [ExternalReferences] ([ItemId],[PropertyId],[ReferencedItemId],[ReferencedPropertyId]) VALUES (?,?,?,?)")) {
                    cmd.Parameters[0].Value = reference.ItemId;
                    cmd.Parameters[1].Value = reference.PropertyId;
                    cmd.Parameters[2].Value = reference.ReferencedItemId;
                    cmd.Parameters[3].Value = reference.ReferencedPropertyId;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public async Task DeleteExternalReferencesAsync(IEnumerable<ExternalReference> references)
        {
            using (await AcquireAsync("DeleteExternalReferences").ConfigureAwait(false)) {
                // Does nothing for a null list or without a file.
                if (references == null || !(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                    return;
                foreach (var r in references) {
                    using (var cmd = _connection.CreateCommandWithParameters("DELETE FROM [ExternalReferences] WHERE [ItemId]=? AND [PropertyId]=? AND [ReferencedItemId]=? AND [ReferencedPropertyId]=?")) {
                        cmd.Parameters[0].Value = r.ItemId;
                        cmd.Parameters[1].Value = r.PropertyId;
                        cmd.Parameters[2].Value = r.ReferencedItemId;
                        cmd.Parameters[3].Value = r.ReferencedPropertyId;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion

        #region System calls

        public async Task<SystemCall> GetSystemCallAsync(int id)
        {
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return null;
            // Looks up one call by its own id, with no filter on IsInitial.
            return ReadSystemCalls("[Id]=?", id, null).FirstOrDefault();
        }

        /// <summary>
        /// The calls on the item in their order; initial null takes initial and later ones alike.
        /// </summary>
        public async Task<IList<SystemCall>> GetSystemCallsAsync(int itemId, bool? initial)
        {
            if (!(await OpenAsync(false).ConfigureAwait(false)).IsOpened)
                return new List<SystemCall>();
            return ReadSystemCalls("[ItemId]=?", itemId, initial);
        }

        private List<SystemCall> ReadSystemCalls(string where, int id, bool? initial)
        {
            var list = new List<SystemCall>();
            var sql = "SELECT [Id],[ItemId],[Ordinal],[IsInitial],[Name],[Parameters],[Result] FROM [SystemCalls] WHERE " + where
                + (initial != null ? " AND [IsInitial]=?" : "") + " ORDER BY [Ordinal],[Id]";
            using (var cmd = _connection.CreateCommandWithParameters(sql)) {
                cmd.Parameters[0].Value = id;
                if (initial != null)
                    cmd.Parameters[1].Value = initial.Value;
                using (var dr = cmd.ExecuteReader()) {
                    while (dr.Read()) {
                        // NULL ItemId and Ordinal are read as 0, and a NULL IsInitial as false.
                        list.Add(new SystemCall {
                            Id = dr.GetInt32(0),
                            ItemId = dr.IsDBNull(1) ? 0 : dr.GetInt32(1),
                            Ordinal = dr.IsDBNull(2) ? 0 : dr.GetInt32(2),
                            IsInitial = !dr.IsDBNull(3) && dr.GetInt32(3) != 0,
                            Name = dr.GetNullableString(4),
                            Parameters = dr.GetBLOB(5),
                            Result = dr.GetNullableString(6),
                        });
                    }
                }
            }
            return list;
        }

        public async Task InsertSystemCallAsync(SystemCall call)
        {
            using (await AcquireAsync("InsertSystemCall").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                // The column order puts Id last, so the INSERT and the UPDATE, whose WHERE takes
                // Id, share the parameter order of WriteSystemCall.
                WriteSystemCall("INSERT INTO [SystemCalls] ([ItemId],[Ordinal],[IsInitial],[Name],[Parameters],[Result],[Id]) VALUES (?,?,?,?,?,?,?)", call);
            }
        }

        public async Task UpdateSystemCallAsync(SystemCall call)
        {
            using (await AcquireAsync("UpdateSystemCall").ConfigureAwait(false)) {
                await OpenAsync(true).ConfigureAwait(false);
                WriteSystemCall("UPDATE [SystemCalls] SET [ItemId]=?,[Ordinal]=?,[IsInitial]=?,[Name]=?,[Parameters]=?,[Result]=? WHERE [Id]=?", call);
            }
        }

        private void WriteSystemCall(string sql, SystemCall call)
        {
            using (var cmd = _connection.CreateCommandWithParameters(sql)) {
                // Parameters are bound by position, and Id always comes seventh to fit both
                // statements.
                cmd.Parameters[0].Value = call.ItemId;
                cmd.Parameters[1].Value = call.Ordinal;
                cmd.Parameters[2].Value = call.IsInitial;
                cmd.Parameters[3].Value = call.Name;
                cmd.Parameters[4].Value = call.Parameters;
                cmd.Parameters[5].Value = call.Result;
                cmd.Parameters[6].Value = call.Id;
                cmd.ExecuteNonQuery();
            }
        }

        #endregion

        private void Execute(string sql)
        {
            // Used only for fixed statements without parameters.
            _connection.ExecuteNonQuery(sql);
        }

        private void ExecuteWithId(string sql, int id)
        {
            // Binds the statement's single ? to the id.
            using (var cmd = _connection.CreateCommandWithParameters(sql)) {
                cmd.Parameters[0].Value = id;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
