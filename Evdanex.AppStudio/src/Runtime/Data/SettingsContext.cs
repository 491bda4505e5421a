/*
 * Keeps the app's local settings in one SQLite file: a single-row System table with global
 * preferences and an Applications table with one row per application and user. Opening a context
 * creates the schema or brings an older one up to the current version step by step, each step in
 * its own transaction. System settings and the application list are each loaded once into a lazily
 * built cache. Writes go to the database first and then either patch the cache or reset it so the
 * next read reloads from disk. InsertOrReplace calls are serialized by a semaphore.
 */
namespace Evdanex.AppStudio.Runtime.Data
{
    using System;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Model;
    using NLog;
    using Evdanex.AppStudio.Data;
    using Evdanex.AppStudio.Model;
    using System.Collections.Generic;
    using Evdanex.AppStudio.Threading;
    using Evdanex.AppStudio.Net;

    public class SettingsContext : IDisposable
    {
        private const int CurrentDatabaseVersion = 5;

        private const string DatabaseFileName = "settings.sqlite3";

        /// <summary>
        /// Assigned first in the static constructor because constructing Current runs
        /// CreateSystemTables, which logs through this field; in the other order it would still be
        /// null.
        /// </summary>
        private static readonly Logger Log;

        private readonly SQLiteConnection _connection;

        private bool _systemInitialized;

        private SystemSettings _system;

        static SettingsContext()
        {
            Log = LogManager.GetLogger("SettingsContext");
            // One shared instance, opened on the settings file under the configured storage root.
            Current = new SettingsContext(Path.Combine(MobileHost.Configuration.StorageRootDirectory, DatabaseFileName));
        }

        public static SettingsContext Current { get; }

        public SettingsContext(string datasource)
        {
            // Opens the connection and makes sure the schema is current; an error from
            // CreateSystemTables leaves the context unusable and propagates to the caller.
            _connection = new SQLiteConnection(datasource);
            _connection.Open();

            CreateSystemTables();
        }

        /// <summary>
        /// A failed version read (for example, no System table yet) means a fresh database, which
        /// is created at the current version. Stored versions below 3 are rejected. Otherwise the
        /// loop applies one upgrade per pass, so 3 runs 3→4 and then 4→5 and stops at 5. A stored
        /// version above 5 skips the loop entirely.
        /// </summary>
        private void CreateSystemTables()
        {
            using (Log.EnterMethod()) {
                bool newTables = false;
                int databaseVersion = 0;
                try {
                    databaseVersion = Convert.ToInt32(_connection.ExecuteScalar("SELECT [DatabaseVersion] FROM [System]"));
                } catch {
                    newTables = true;
                }

                // ColorMode column definition shared by the CREATE and the 4→5 ALTER, so new and
                // upgraded databases get the same column and default.
                string systemLastAppTimeStampTableSql = string.Format("[ColorMode] INTEGER NOT NULL DEFAULT {0}", (int)ThemeColorMode.System);

                string applicationTableSql = "CREATE TABLE [Applications] ([LocalId] INTEGER, [ControllerAddress] TEXT, [Id] BLOB, [UserName] TEXT, [Name] TEXT, [PersistentParameters] TEXT, [Credentials] TEXT, [Type] TEXT, [IsOnline] INTEGER, [AllowOnline] INTEGER, [AllowOffline] INTEGER, [DescriptionHeader] TEXT, [DescriptionDetails] TEXT, [Language] TEXT, [Settings] TEXT)";

                if (newTables) {
                    using (var tr = _connection.BeginTransaction()) {

                        _connection.ExecuteNonQuery(string.Format("CREATE TABLE [System] ([DatabaseVersion] INTEGER, [DefaultApplicationId] INTEGER  NOT NULL DEFAULT 0, [FontSize] INTEGER NOT NULL DEFAULT {0}, [DefaultControllerAddress] TEXT, {1})", (int)SystemSettings.DefaultFontSize, systemLastAppTimeStampTableSql), tr);

                        _connection.ExecuteNonQuery(applicationTableSql, tr);

                        // Row 0 is the only System row; every other statement addresses it by
                        // rowid 0 or reads the first row.
                        _connection.ExecuteNonQuery(string.Format("INSERT INTO [System] ([rowid],[DatabaseVersion]) VALUES (0,{0})", CurrentDatabaseVersion), tr);

                        tr.Commit();
                    }
                    // A freshly created schema is already current, so the upgrade loop is skipped.
                    return;
                } else if (databaseVersion < 3) {
                    throw MobileException.CreateError("Application must be reinstalled");
                }

                // Each upgrade step ends with continue, so reaching the throw means there is no
                // step for the current version.
                while (databaseVersion < CurrentDatabaseVersion) {
                    if (databaseVersion == 3) {
                        // upgrade 3 -> 4
                        using (var tr = _connection.BeginTransaction()) {
                            // Appends a fixed path segment to every non-empty controller address
                            // except one specific address. That address is excluded here so the
                            // next statement can still match it exactly and swap it for its
                            // replacement; run the other way round, the replacement would also get
                            // the segment appended.
                            _connection.ExecuteNonQuery(string.Format("UPDATE [System] SET [DefaultControllerAddress]=[DefaultControllerAddress] || '{0}' "
                                    + "WHERE [DefaultControllerAddress] is not NULL AND [DefaultControllerAddress] <> '' AND [DefaultControllerAddress] <> '{1}'",
                                    "EvdanexAppStudio2015/",
                                    "https://legacy-controller.example/"),
                                tr);
                            _connection.ExecuteNonQuery(string.Format("UPDATE [System] SET [DefaultControllerAddress]='{1}' WHERE [DefaultControllerAddress] = '{0}'",
                                    "https://legacy-controller.example/",
                                    "https://controller.example/"),
                                tr);
                            // The same two-step rewrite as for System, applied to every
                            // application row.
                            _connection.ExecuteNonQuery(string.Format("UPDATE [Applications] SET [ControllerAddress]=[ControllerAddress] || '{0}' "
                                    + "WHERE [ControllerAddress] is not NULL AND [ControllerAddress] <> '' AND [ControllerAddress] <> '{1}'",
                                    "EvdanexAppStudio2015/",
                                    "https://legacy-controller.example/"),
                                tr);

                            _connection.ExecuteNonQuery(string.Format("UPDATE [Applications] SET [ControllerAddress]='{1}' WHERE [ControllerAddress] = '{0}'",
                                    "https://legacy-controller.example/",
                                    "https://controller.example/"),
                                tr);

                            CommitDatabaseVersion(tr, ref databaseVersion);
                            continue;
                        }
                    }
                    if (databaseVersion == 4) {
                        // upgrade 4 -> 5
                        using (var tr = _connection.BeginTransaction()) {
                            // Adds the ColorMode column; existing rows take its default.
                            _connection.ExecuteNonQuery("ALTER TABLE [System] ADD " + systemLastAppTimeStampTableSql, tr);
                            CommitDatabaseVersion(tr, ref databaseVersion);
                            continue;
                        }
                    }
                    throw MobileException.CreateError("DatabaseVersion: Upgrade missing");
                }
            }
        }

        /// <summary>
        /// Advances the caller's version through ref so the upgrade loop moves to the next step,
        /// stores the new version in row 0 and commits within the same transaction as the step's
        /// changes.
        /// </summary>
        private void CommitDatabaseVersion(DbTransaction tr, ref int databaseVersion)
        {
            ++databaseVersion;
            _connection.ExecuteNonQuery(string.Format("UPDATE [System] SET [DatabaseVersion]={0} WHERE [rowid]=0", databaseVersion), tr);
            tr.Commit();
        }

        public void Dispose()
        {
            // Closes the connection only; cached settings objects stay in memory.
            _connection.Close();
        }

        #region System
        private object _systemLock = new object();
        public SystemSettings System {
            get {
                // Loads row 0 once and caches it; later reads return the same object even if the
                // table changes. A NULL default application id leaves the property at its default,
                // and a NULL controller address falls back to CommunicationManager's address.
                return LazyInitializer.EnsureInitialized(ref _system, ref _systemInitialized, ref _systemLock, () => {
                    SystemSettings system = null;

                    using (DbCommand command = _connection.CreateCommand()) {
                        command.CommandText = "SELECT [DefaultApplicationId],[FontSize],[DefaultControllerAddress],[ColorMode] FROM [System]";

                        using (DbDataReader dr = command.ExecuteReader()) {
                            if (dr.Read()) {
                                system = new SystemSettings();
                                if (!dr.IsDBNull(0)) {
                                    system.DefaultApplicationId = dr.GetInt32(0);
                                }
                                system.FontSize = (SystemSettings.FontSizeEnum)dr.GetInt32(1);
                                string dca = dr.GetNullableString(2);
                                system.DefaultControllerAddress = dca != null ? new Uri(dca) : CommunicationManager.GetMicrosoftAzureAddress();
                                system.ColorMode = (ThemeColorMode)dr.GetInt32(3);
                            }
                        }

                        // With no row present, defaults are written. The field and flag are set
                        // before SubmitSystemChanges because that method reads System, and
                        // EnsureInitialized then returns the already set value instead of running
                        // this factory again.
                        if (system == null) {
                            system = new SystemSettings {
                                FontSize = SystemSettings.DefaultFontSize,
                            };
                            _system = system;
                            _systemInitialized = true;
                            SubmitSystemChanges();
                        }
                    }
                    return system;
                });
            }
        }

        /// <summary>
        /// Writes the whole cached System object over row 0 and stores CurrentDatabaseVersion with
        /// it. The first access to System here loads it if needed. A missing controller address is
        /// filled with the fallback before saving, so the stored value is never NULL.
        /// </summary>
        public void SubmitSystemChanges()
        {
            if (System.DefaultControllerAddress == null) {
                System.DefaultControllerAddress = CommunicationManager.GetMicrosoftAzureAddress();
            }

            using (SQLiteCommand cmd = _connection.CreateCommandWithParameters("REPLACE INTO [System]([rowid],[DatabaseVersion],[DefaultApplicationId],[FontSize],[DefaultControllerAddress],[ColorMode]) VALUES(0,?,?,?,?,?)")) {
                cmd.Parameters[0].Value = CurrentDatabaseVersion;
                cmd.Parameters[1].Value = System.DefaultApplicationId;
                cmd.Parameters[2].Value = (int)System.FontSize;
                cmd.Parameters[3].Value = System.DefaultControllerAddress.ToString();
                cmd.Parameters[4].Value = (int)System.ColorMode;

                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Applications
        /// <summary>
        /// Allows one InsertOrReplace at a time so two parallel inserts cannot both pick the same
        /// LocalId or collide with each other's duplicate removal.
        /// </summary>
        private readonly SemaphoreSafe _allowConfigBeginTransaction = new SemaphoreSafe(1, 1);

        private bool _dbCacheApplicationsInitialized;
        private Dictionary<string, ApplicationSettings> _dbCacheApplications;
        private object _dbCacheApplicationsLock = new object();
        /// <summary>
        /// Maps GetKey strings to settings for every row with a non-null UserName; rows without one
        /// are never cached. Built on first access and rebuilt after dbCacheApplications_Clear.
        /// </summary>
        private Dictionary<string, ApplicationSettings> DbCacheApplications {
            get {
                return LazyInitializer.EnsureInitialized(ref _dbCacheApplications, ref _dbCacheApplicationsInitialized, ref _dbCacheApplicationsLock, () => {
                    Dictionary<string, ApplicationSettings> apps = new Dictionary<string, ApplicationSettings>();

                    using (DbCommand command = _connection.CreateCommand()) {
                        command.CommandText = "SELECT [LocalId], [ControllerAddress], [Id], [UserName], [Name], [PersistentParameters], [Credentials], [Type], [IsOnline], [AllowOnline], [AllowOffline], [DescriptionHeader], [DescriptionDetails], [Language], [Settings] FROM [Applications]";
                        using (DbDataReader dr = command.ExecuteReader()) {
                            while (dr.Read()) {
                                ApplicationSettings app = GetApplicationSettings(dr);
                                if (app.UserName != null) {
                                    string key = GetKey(app);
                                    apps[key] = app;
                                }
                            }
                        }
                    }
                    return apps;
                });
            }
        }

        private void dbCacheApplications_Clear()
        {
            // Takes the same lock object that EnsureInitialized uses, so a reset cannot interleave
            // with a load in progress; the next read reloads from the database.
            lock (_dbCacheApplicationsLock) {
                _dbCacheApplications = null;
                _dbCacheApplicationsInitialized = false;
            }
        }

        private string GetKey(ApplicationSettings app)
        {
            return GetKey(app.ControllerAddress, app.Id, app.UserName);
        }

        /// <summary>
        /// Builds a case-insensitive key from the lowercased, escaped controller address, the GUID
        /// in its default format and the lowercased, escaped user name. For example, "Bob" and
        /// "bob" give the same key, and a null address or user becomes an empty segment.
        /// </summary>
        private string GetKey(Uri controllerAddress, Guid appId, string userName)
        {
            return string.Format("{0}/{1}/{2}",
                Uri.EscapeDataString((controllerAddress?.ToString()?.ToLower()) ?? ""),
                appId,
                Uri.EscapeDataString(userName?.ToLower() ?? ""));
        }

        public void RefreshApplications()
        {
            dbCacheApplications_Clear();
        }

        public ApplicationSettings[] Applications {
            // Returns a new array, so callers can iterate it while the cache is reset or changed.
            get { return DbCacheApplications.Values.ToArray(); }
        }

        private ApplicationSettings GetApplicationSettings(DbDataReader dr)
        {
            // Column positions follow the SELECT in DbCacheApplications. Id is rebuilt from the
            // stored GUID bytes, and the three flag columns are true for any nonzero value.
            return new ApplicationSettings {
                LocalId = dr.GetInt32(0),
                ControllerAddress = new Uri(dr.GetNullableString(1)),
                Id = new Guid(dr.GetBLOB(2)),
                UserName = dr.GetNullableString(3),
                Name = dr.GetNullableString(4),
                PersistentParameters = dr.GetNullableString(5),
                Credentials = dr.GetNullableString(6),
                Type = dr.GetNullableString(7),
                IsOnline = dr.GetInt32(8) != 0,
                AllowOnline = dr.GetInt32(9) != 0,
                AllowOffline = dr.GetInt32(10) != 0,
                DescriptionHeader = dr.GetNullableString(11),
                DescriptionDetails = dr.GetNullableString(12),
                Language = dr.GetNullableString(13),
                Settings = dr.GetNullableString(14),
            };
        }

        public ApplicationSettings GetApplication(int localId)
        {
            // A linear search over the cached values; returns null if no cached row has this
            // LocalId.
            return DbCacheApplications.Values.FirstOrDefault(item => item.LocalId == localId);
        }

        public ApplicationSettings GetApplication(Uri controllerAddress, Guid applicationId, string userName)
        {
            // Rows with no user name are not cached, so a null user could never match anything.
            if (userName == null) {
                return null;
            }
            ApplicationSettings app;
            DbCacheApplications.TryGetValue(GetKey(controllerAddress, applicationId, userName), out app);
            return app;
        }

        internal void ClearApplications()
        {
            // Clears the cached dictionary in place instead of resetting it; if it was not built
            // yet, the getter first loads the now empty table. The in-memory System is also kept
            // in line with the reset default.
            _connection.ExecuteNonQuery("DELETE FROM [Applications]; UPDATE [System] SET [DefaultApplicationId]=0");
            DbCacheApplications.Clear();

            if (_system != null) {
                _system.DefaultApplicationId = 0;
            }
        }

        /// <summary>
        /// Deletes one row, drops the cache, and resets the default application in both the
        /// database and the cached System if it pointed to this LocalId.
        /// </summary>
        internal void ClearApplication(int localId)
        {
            using (var cmd = _connection.CreateCommandWithParameters("DELETE FROM [Applications] WHERE [LocalId]=?")) {
                cmd.Parameters[0].Value = localId.ToString();
                cmd.ExecuteNonQuery();
            }
            dbCacheApplications_Clear();

            using (var cmd = _connection.CreateCommandWithParameters("UPDATE [System] SET [DefaultApplicationId]=0 WHERE [DefaultApplicationId]=?")) {
                cmd.Parameters[0].Value = localId.ToString();
                cmd.ExecuteNonQuery();
            }

            if (_system?.DefaultApplicationId == localId) {
                _system.DefaultApplicationId = 0;
            }
        }

        public void InsertOrReplace(ApplicationSettings app)
        {
            // Released in finally, so an exception, including the null-user check, cannot leave
            // the semaphore held.
            _allowConfigBeginTransaction.Wait();
            try {
                // As we poll for up-to-date configuration, this method can be called multiple times. In case of a parallel execution, some inserts can violate integrity constraints.
                using (var tr = _connection.BeginTransaction()) {
                    bool clearCache = false;
                    if (app.UserName == null) {
                        // Thrown inside the transaction before any write; disposing the
                        // uncommitted transaction rolls it back.
                        throw new NullReferenceException("app.UserName");
                    }

                    // Remove duplicate apps
                    DeleteApplicationSettingsInternal(app.ControllerAddress, app.Id, app.UserName);

                    // A LocalId of 0 means not yet assigned. The new id is the highest stored id
                    // plus one, advanced further while a file or directory already exists at that
                    // id's storage path. For example, with max 3 and a path for 4 already present,
                    // the id becomes 5. On an empty table the scalar is NULL, its string is empty,
                    // and max stays 0.
                    if (app.LocalId == 0) {
                        using (var cmd = _connection.CreateCommand("select max([LocalId]) FROM [Applications]")) {
                            // Assign localId
                            int max = 0;
                            object v = cmd.ExecuteScalar();
                            if (v != null) {
                                string s = v.ToString();
                                if (!string.IsNullOrEmpty(s))
                                    max = Int32.Parse(s);
                            }
                            app.LocalId = max + 1;
                            while (Directory.Exists(ApplicationSettings.GetStoragePath(app.LocalId)) || File.Exists(ApplicationSettings.GetStoragePath(app.LocalId))) {
                                ++app.LocalId;
                            }
                        }
                    }

                    using (var cmd = _connection.CreateCommandWithParameters("INSERT INTO [Applications] ([LocalId], [ControllerAddress], [UserName], [Name], [PersistentParameters], [Credentials], [Type], [IsOnline], [AllowOnline], [AllowOffline], [DescriptionHeader], [DescriptionDetails], [Language], [Settings], [Id]) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)")) {
                        cmd.Parameters[0].Value = app.LocalId.ToString();
                        cmd.Parameters[1].Value = app.ControllerAddress.ToString();
                        cmd.Parameters[2].Value = app.UserName;
                        cmd.Parameters[3].Value = app.Name;
                        cmd.Parameters[4].Value = app.PersistentParameters;
                        cmd.Parameters[5].Value = app.Credentials;
                        cmd.Parameters[6].Value = app.Type;
                        cmd.Parameters[7].Value = app.IsOnline;
                        cmd.Parameters[8].Value = app.AllowOnline;
                        cmd.Parameters[9].Value = app.AllowOffline;
                        cmd.Parameters[10].Value = app.DescriptionHeader;
                        cmd.Parameters[11].Value = app.DescriptionDetails;
                        cmd.Parameters[12].Value = app.Language;
                        cmd.Parameters[13].Value = app.Settings;
                        cmd.Parameters[14].Value = app.Id.ToByteArray();
                        cmd.ExecuteNonQuery();
                    }

                    // Remove new apps overriding not yet maintained
                    using (var cmd = _connection.CreateCommandWithParameters("DELETE FROM [Applications] WHERE [ControllerAddress]<>? AND [Id]<>? AND [Name] IS NULL")) {
                        cmd.Parameters[0].Value = app.ControllerAddress.ToString();
                        cmd.Parameters[1].Value = app.Id.ToByteArray();
                        if (cmd.ExecuteNonQuery() != 0) {
                            clearCache = true;
                        }
                    }

                    tr.Commit();

                    if (clearCache) {
                        dbCacheApplications_Clear();
                    }
                    else {
                        // The duplicate removal above only deletes rows with this key or with no
                        // user name, which are never cached, so overwriting this one entry keeps
                        // the cache consistent.
                        DbCacheApplications[GetKey(app)] = app;
                    }
                }
            }
            finally {
                _allowConfigBeginTransaction.Release();
            }
        }

        public void DeleteApplicationSettings(Uri controllerAddress, Guid appId, string userName)
        {
            // The internal delete leaves the cache alone so InsertOrReplace can patch it itself;
            // this public path has to reset it.
            DeleteApplicationSettingsInternal(controllerAddress, appId, userName);
            dbCacheApplications_Clear();
        }

        private void DeleteApplicationSettingsInternal(Uri controllerAddress, Guid appId, string userName)
        {
            // Also removes rows for the same controller and application that have no user name.
            using (var cmd = _connection.CreateCommandWithParameters("DELETE FROM [Applications] WHERE [ControllerAddress]=? AND [Id]=? AND ([UserName] IS NULL OR [UserName]=?)")) {
                cmd.Parameters[0].Value = controllerAddress.ToString();
                cmd.Parameters[1].Value = appId.ToByteArray();
                cmd.Parameters[2].Value = userName;
                cmd.ExecuteNonQuery();
            }
        }

        public ApplicationSettings GetDefaultApplication()
        {
            // 0 means no default; a positive id whose row is no longer cached also gives null.
            int localId = System.DefaultApplicationId;
            if (localId > 0) {
                return GetApplication(localId);
            }
            return null;
        }
        #endregion
    }
}
