/*
 * Tests the local SQLite storage of the runtime: the connection wrapper's parameter binding and
 * transactions, the local cache and its database synchronizer, the import of server records from a
 * DataSync stream, and schema changes when the model gains a property. It also tests the settings
 * database, including the upgrade of an older layout. The static constructor registers a test
 * configuration whose storage root is a fresh temp folder, so installed applications and settings
 * land there. Each test instance also gets its own temp folder, which Dispose deletes. Cache tests
 * first install an application with InstallOffline and call SynchronizeAsync before touching
 * records, and they call lc.Clear() before reading back so that values come from the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public sealed class LocalDatabaseTests : IDisposable
    {
        /// <summary>
        /// Storage root of the program (application database, settings.sqlite3) for this run,
        /// unless another test made the program read its configuration first.
        /// </summary>
        private sealed class TestConfiguration : IConfiguration
        {
            public string DeviceId => "test-device";
            public string DeviceName => "test";
            /// <summary>
            /// The GUID is drawn once per configuration instance, and the static constructor builds
            /// only one, so the root stays fixed for the whole run.
            /// </summary>
            public string StorageRootDirectory { get; } = Path.Combine(Path.GetTempPath(), "evdanex-root-" + Guid.NewGuid().ToString("N"));
            public string StorageDocumentsDirectory => StorageRootDirectory;
            public string ResourceDirectory => StorageRootDirectory;
            public MobilePlatform Platform => MobilePlatform.WindowsDesktop;
            public double RawPixelsPerViewPixel => 1;
            public bool IsControlKeyDown { get; set; }
            public bool IsShiftKeyDown => false;
            /// <summary>
            /// Options is created once per configuration, so values written through SetOption stay
            /// for the life of the registered instance.
            /// </summary>
            public QueryString Options { get; } = QueryString.Create();
            public void SetOption(string name, string value) => Options.SetValue(name, value);
        }

        /// <summary>
        /// A static constructor runs once, before the first test of this class, so the
        /// configuration is added to the process-wide provider only once.
        /// </summary>
        static LocalDatabaseTests()
        {
            ServiceProvider.Instance.AddSingleton<IConfiguration>(new TestConfiguration());
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a distinct folder;
        /// InstallOffline stores under the configuration root instead.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evdanex-db-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder exists only when a test wrote into it; the recursive delete also removes
            // nested folders such as "sub".
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void WrapperBindsNamelessAndNamedParametersInsideATransaction()
        {
            // The folder does not exist yet: opening creates it and the file.
            using var conn = new SQLiteConnection(Path.Combine(_folder, "sub", "w.sqlite3"));
            conn.Open();
            Assert.True(conn.IsOpened);
            conn.ExecuteNonQuery("CREATE TABLE [T] ([Id] INTEGER, [Name] TEXT, [Data] BLOB, [Flag] INTEGER)");

            using (var tr = conn.BeginTransaction()) {
                // A '?' inside a literal or a bracketed name is no placeholder.
                using (var cmd = conn.CreateCommandWithParameters("INSERT INTO [T] ([Id],[Name],[Data],[Flag]) VALUES (?, '?' || ?, ?, ?)")) {
                    // Four placeholders are counted: the '?' inside the quoted literal is skipped,
                    // so the second column becomes '?' joined with "a", read back as "?a" below.
                    Assert.Equal(4, cmd.Parameters.Count);
                    cmd.Parameters[0].Value = 1;
                    cmd.Parameters[1].Value = "a";
                    cmd.Parameters[2].Value = new byte[] { 1, 2, 3 };
                    // A boolean bound to an INTEGER column is read back as 1 by GetInt32.
                    cmd.Parameters[3].Value = true;
                    // ExecuteNonQuery returns the number of affected rows, one for a single-row
                    // insert.
                    Assert.Equal(1, cmd.ExecuteNonQuery());
                }
                // Nameless and named parameters in one command; a null value binds as NULL.
                using (var cmd = conn.CreateCommand()) {
                    cmd.CommandText = "INSERT INTO [T] ([Id],[Name],[Data]) VALUES (@x1, ?, ?)";
                    // Nameless parameters fill the '?' marks in the order they are added, while
                    // the named one binds to @x1 wherever it sits in the list: Name gets "b", Id
                    // gets 2 and Data gets NULL.
                    cmd.Parameters.Add(new SQLiteParameter { Value = "b" });
                    cmd.Parameters.Add(new SQLiteParameter { ParameterName = "@x1", Value = 2 });
                    cmd.Parameters.Add(new SQLiteParameter { Value = null });
                    cmd.ExecuteNonQuery();
                }
                tr.Commit();
            }

            // SQLite returns COUNT(*) as a 64-bit integer, hence the long 2L.
            Assert.Equal(2L, conn.ExecuteScalar("SELECT COUNT(*) FROM [T]"));
            using (var cmd = conn.CreateCommandWithParameters("SELECT [Name],[Data],[Flag] FROM [T] WHERE [Id]=? OR [Id]=? ORDER BY [Id]")) {
                cmd.Parameters[0].Value = 1;
                cmd.Parameters[1].Value = 2;
                using var dr = cmd.ExecuteReader();
                Assert.True(dr.Read());
                Assert.Equal("?a", dr.GetNullableString(0));
                Assert.Equal(new byte[] { 1, 2, 3 }, dr.GetBLOB(1));
                Assert.Equal(1, dr.GetInt32(2));
                Assert.True(dr.Read());
                Assert.Equal("b", dr.GetNullableString(0));
                // Flag was left out of the second insert, so it is NULL and GetNullableString
                // gives null, just as the null Data gives a null BLOB.
                Assert.Null(dr.GetBLOB(1));
                Assert.Null(dr.GetNullableString(2));
                Assert.False(dr.Read());
            }

            // A transaction disposed without commit rolls back.
            using (var tr = conn.BeginTransaction()) {
                // Passing tr enlists the delete in the open transaction; the block ends without
                // Commit, so the count stays at 2.
                conn.ExecuteNonQuery("DELETE FROM [T]", tr);
            }
            Assert.Equal(2L, conn.ExecuteScalar("SELECT COUNT(*) FROM [T]"));
        }

        /// <summary>
        /// Builds a one-object model, "Shop" with Customer: a text primary key Name, an integer Age
        /// and a non-persistent Note; every call uses a new application Id.
        /// </summary>
        private static MobileApplication CreateModel()
        {
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Shop" };
            var customer = new MobileObject { Name = "Customer" };
            customer.Properties.Add(new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text, IsPrimaryKey = true });
            customer.Properties.Add(new MobileObjectProperty { Name = "Age", Type = MobileObjectType.Integer });
            customer.Properties.Add(new MobileObjectProperty { Name = "Note", Type = MobileObjectType.Text, IsPersistent = false });
            app.Objects.Add(customer);
            // Numbers objects and properties as the designer does when it saves the model.
            new Model.Database.Metadata(app, null);
            return app;
        }

        /// <summary>
        /// An offline application installed for the user, with a storage folder of its own.
        /// </summary>
        private static ApplicationService InstallOffline(MobileApplication app, string userName)
        {
            var controller = new Uri("https://controller.test/");
            // The settings entry carries the same controller, application Id and user name as the
            // service built below, which later reads it back through GetApplicationSettings.
            SettingsContext.Current.InsertOrReplace(new ApplicationSettings {
                ControllerAddress = controller,
                Id = app.Id,
                UserName = userName,
                Name = app.Name,
                IsOnline = false,
                AllowOffline = true,
            });
            return new ApplicationService { Application = app, ControllerAddress = controller, CurrentUser = new MobileUser { Name = userName } };
        }

        [Fact]
        public async Task LocalCacheWritesReadsChangesAndDeletesRecords()
        {
            var app = CreateModel();
            var service = InstallOffline(app, "ann");
            var lc = service.LocalCache;
            var ds = lc.DatabaseSynchronizer;
            // The application database is data.sqlite3 inside the storage path recorded in the
            // application's settings.
            Assert.Equal(Path.Combine(service.GetApplicationSettings().StoragePath, "data.sqlite3"), ds.DatabasePath);
            // Nothing is created on disk until the first synchronisation.
            Assert.False(ds.DatabaseExists);
            // An application without a server starts with an empty database built from its model.
            await service.SynchronizeAsync(null);
            Assert.True(ds.DatabaseExists);

            var customer = app.GetObject("Customer");
            foreach (var (name, age) in new[] { ("Ann", 30), ("Bob", 17), ("Cid", 45) }) {
                var di = await customer.CreateDataItemAsync(false, service.MobileHost);
                await di.BeginEditAsync();
                await di.SetValueAsync("Name", name);
                await di.SetValueAsync("Age", age);
                await di.EndEditAsync();
                // Records created on the device get ids at or above FirstNewSystemId.
                Assert.True(di.Id >= DatabaseSynchronizer.FirstNewSystemId);
            }

            // Read back through SqlBuilder: adults, oldest first.
            var query = new MobileQuery { ObjectName = "Customer" };
            // The bound is passed as the text "18"; it excludes Bob (17) and keeps Ann (30) and
            // Cid (45).
            query.AddCriteria(new FilterCondition("Age", FilterConditionOperator.GreaterThan, "18"));
            // The results prove that true orders by descending age: Cid 45 comes before Ann 30.
            query.Orders.Add(new ViewOrder("Age", true));
            var result = await lc.GetDataAsync(new GetDataRequest { Query = query }, null, false);
            Assert.Equal(new[] { "Cid", "Ann" }, await Task.WhenAll(result.Items.Select(i => i.GetStringAsync("Name"))));
            // With no PageMaxCount, both matches come in one page and there is no token.
            Assert.Null(result.ContinuationToken);

            // Pages of one: the token is the offset of the next page, none after the last.
            var paged = new GetDataRequest { Query = query, PageMaxCount = 1 };
            var first = await lc.GetDataAsync(paged, null, false);
            Assert.Equal("Cid", await Assert.Single(first.Items).GetStringAsync("Name"));
            Assert.Equal("1", first.ContinuationToken);
            // Passing the token "1" starts at the second match; that is the last of the two, so no
            // further token follows.
            var second = await lc.GetDataAsync(paged, first.ContinuationToken, false);
            Assert.Equal("Ann", await Assert.Single(second.Items).GetStringAsync("Name"));
            Assert.Null(second.ContinuationToken);

            // Every new record waits for synchronisation as a created item.
            var cic = await ds.GetDbCacheChangeInfoAsync();
            // The result is keyed by item id, with one entry for each of the three created
            // records.
            Assert.Equal(3, cic.Count);
            Assert.All(cic.Values, ci => Assert.True(ci.DataItemInfo.IsCreated));

            // Items[1] is Ann, because the result is sorted by descending age.
            var ann = result.Items[1];
            await ann.BeginEditAsync();
            await ann.SetValueAsync("Age", 31);
            await ann.EndEditAsync();
            var change = await ds.GetDataItemChangeAsync(ann.Id);
            // The creation counted as client version 1, and this edit raises it to 2.
            Assert.Equal(2, change.ClientVersion);

            var cid = result.Items[0];
            await cid.DeleteAsync();

            // A fresh read from the file sees the change and not the deleted record.
            lc.Clear();
            var again = await lc.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }, null, false);
            var ages = (await Task.WhenAll(again.Items.Select(i => i.GetIntegerAsync("Age")))).OrderBy(a => a).ToArray();
            // The query has no order, so the ages are sorted before comparing: Bob 17 and Ann's
            // new 31 remain.
            Assert.Equal(new[] { 17, 31 }, ages);
            // Cid was deleted before it was ever synchronised and no longer counts, leaving the
            // creations of Ann and Bob.
            Assert.Equal(2, await lc.GetChangesCountAsync());
        }

        /// <summary>
        /// A DataSync answer of the server with its records in the delayed section.
        /// </summary>
        private static async Task<byte[]> ServerRecordsAsync(Model.Database.Metadata md, params DataItem[] items)
        {
            using var ms = new MemoryStream();
            using (var bw = new BinarySerializer.StructBinaryWriter(ms)) {
                // The header is a result type, a 64-bit value, items.Length, a zero and
                // items.Length again as the delayed count; each record then follows as id,
                // version, a zero and its compressed body.
                bw.Write7BitEncodedInt32((int)GetDataResultType.GetDataResultWithCount);
                bw.Write(42L);
                bw.Write7BitEncodedInt32(items.Length);
                bw.Write7BitEncodedInt32(0);
                bw.Write7BitEncodedInt32(items.Length);
                foreach (var di in items) {
                    using var record = new MemoryStream();
                    // Each record is deflated into its own stream, and the inner using block
                    // closes the compressor before record.ToArray, so the byte array holds the
                    // complete compressed data.
                    using (var zip = BinarySerializer.GetDeflateCompressStream(record))
                    using (var rw = new BinarySerializer.StructBinaryWriter(zip))
                        await di.WriteToAsync(rw, md);
                    bw.Write7BitEncodedInt32(di.Id);
                    bw.Write7BitEncodedInt32(di.Version);
                    bw.Write7BitEncodedInt32(0);
                    bw.WriteByteArray(record.ToArray());
                }
            }
            // MemoryStream.ToArray still works after the writer has closed the stream.
            return ms.ToArray();
        }

        [Fact]
        public async Task ServerRecordsAreImportedExceptOverAPendingLocalChange()
        {
            var app = CreateModel();
            var service = InstallOffline(app, "bob");
            var lc = service.LocalCache;
            var ds = lc.DatabaseSynchronizer;
            await service.SynchronizeAsync(null);
            var customer = app.GetObject("Customer");

            // This local record stays a pending creation while the server's data arrives.
            var local = await customer.CreateDataItemAsync(false, service.MobileHost);
            await local.BeginEditAsync();
            await local.SetValueAsync("Name", "Local");
            await local.SetValueAsync("Age", 1);
            await local.EndEditAsync();

            // The server sends a record of its own and another version of the edited one.
            var fromServer = await customer.CreateDataItemAsync(false, service.MobileHost);
            fromServer.Id = 5;
            fromServer.Version = 3;
            fromServer.IsFilled = true;
            await fromServer.SetValueAsync("Name", "Server");
            await fromServer.SetValueAsync("Age", 50);
            var overLocal = await customer.CreateDataItemAsync(false, service.MobileHost);
            // Same id as the local record but server version 2: the server's copy of a record that
            // was changed here.
            overLocal.Id = local.Id;
            overLocal.Version = 2;
            overLocal.IsFilled = true;
            await overLocal.SetValueAsync("Name", "Local");
            await overLocal.SetValueAsync("Age", 99);
            var data = await ServerRecordsAsync(lc.Metadata, fromServer, overLocal);
            using (var ms = new MemoryStream(data))
                await lc.ProcessDataSyncStreamAsync(ms, true);

            var info = await ds.GetDataItemInfoAsync(5, false, "test");
            Assert.Equal(3, info.Version);
            // A record taken from the server carries its server version 3 and has no pending
            // change.
            Assert.Null(await ds.GetDataItemChangeAsync(5));
            lc.Clear();
            var items = (await lc.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }, null, false)).Items;
            var ages = await Task.WhenAll(items.Select(async i => (await i.GetStringAsync("Name"), await i.GetIntegerAsync("Age"))));
            Assert.Contains(("Server", 50), ages);
            // The local edit is kept until it is synchronised, and flagged for a refresh.
            Assert.Contains(("Local", 1), ages);
            // The conflicting server copy is not applied: the local change is marked
            // RefreshRequired and the stored version stays 0, not 2.
            Assert.Equal(SynchronizationState.RefreshRequired, (await ds.GetDataItemChangeAsync(local.Id)).SynchronizationState);
            Assert.Equal(0, (await ds.GetDataItemInfoAsync(local.Id, false, "test")).Version);

            // An edit of the server's record keeps its version and the original values, which
            // the upload compares with; deleting it then waits for synchronisation as a delete.
            var server = items.Single(i => i.Id == 5);
            await server.BeginEditAsync();
            await server.SetValueAsync("Age", 51);
            await server.EndEditAsync();
            var edit = await ds.GetDataItemChangeAsync(5);
            // The change keeps server version 3 as its base and counts this first local edit as
            // client version 1.
            Assert.Equal(3, edit.Version);
            Assert.Equal(1, edit.ClientVersion);
            Assert.NotNull(edit.Original);
            await server.DeleteAsync();
            // Deletion turns the pending edit into a delete, marked by client version -1.
            Assert.Equal(-1, (await ds.GetDataItemChangeAsync(5)).ClientVersion);
            Assert.True((await ds.GetDbCacheChangeInfoAsync())[5].DataItemInfo.IsDeleted);
            // With true as the second argument the record is still found after deletion, because
            // the delete has not been synchronised yet.
            Assert.NotNull(await ds.GetDataItemInfoAsync(5, true, "test"));
        }

        [Fact]
        public async Task AFullImportGoesOnPastARecordDeclinedOverAPendingLocalChange()
        {
            var app = CreateModel();
            var service = InstallOffline(app, "cyd");
            var lc = service.LocalCache;
            await service.SynchronizeAsync(null);
            var customer = app.GetObject("Customer");
            var local = await customer.CreateDataItemAsync(false, service.MobileHost);
            await local.BeginEditAsync();
            await local.SetValueAsync("Name", "Local");
            await local.EndEditAsync();

            // A full import (delayed count -1) whose first record is declined, being edited here.
            var overLocal = await customer.CreateDataItemAsync(false, service.MobileHost);
            overLocal.Id = local.Id;
            overLocal.Version = 2;
            overLocal.IsFilled = true;
            await overLocal.SetValueAsync("Name", "Local");
            await overLocal.SetValueAsync("Age", 99);
            var fromServer = await customer.CreateDataItemAsync(false, service.MobileHost);
            fromServer.Id = 5;
            fromServer.Version = 3;
            fromServer.IsFilled = true;
            await fromServer.SetValueAsync("Name", "Server");
            await fromServer.SetValueAsync("Age", 50);
            using var ms = new MemoryStream();
            using (var bw = new BinarySerializer.StructBinaryWriter(ms)) {
                bw.Write7BitEncodedInt32((int)GetDataResultType.GetDataResultWithCount);
                bw.Write(42L);
                bw.Write7BitEncodedInt32(0);
                bw.Write7BitEncodedInt32(0);
                // A delayed count of -1 marks a full import: the records follow as one deflate
                // stream, one record after another, instead of as separate byte arrays.
                bw.Write7BitEncodedInt32(-1);
            }
            using (var zip = BinarySerializer.GetDeflateCompressStream(ms))
            using (var rw = new BinarySerializer.StructBinaryWriter(zip)) {
                // The declined record comes first, so the test shows that the import carries on to
                // the record after it.
                await overLocal.WriteToAsync(rw, lc.Metadata);
                await fromServer.WriteToAsync(rw, lc.Metadata);
                // A zero after the last record ends the list.
                rw.Write7BitEncodedInt32(0);
            }
            // The stream is rewound so that ProcessDataSyncStreamAsync reads it from the header.
            ms.Position = 0;
            await lc.ProcessDataSyncStreamAsync(ms, true);

            lc.Clear();
            var items = (await lc.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }, null, false)).Items;
            var ages = await Task.WhenAll(items.Select(async i => (await i.GetStringAsync("Name"), await i.GetIntegerAsync("Age"))));
            Assert.Contains(("Server", 50), ages);
        }

        [Fact]
        public async Task DatabaseFollowsTheModelAndRollsBackChanges()
        {
            var path = Path.Combine(_folder, "data.sqlite3");
            var v1 = CreateModel();
            // Opens on a folder where the file does not exist yet; the null third argument is
            // passed as it stands.
            var ds = new DatabaseSynchronizer(path, v1, null);
            Assert.False(ds.DatabaseExists);
            // Before the database is created, the connection it hands out is not open.
            Assert.False((await ds.GetConnectionAsync()).IsOpened);
            await ds.DatabaseCreateAsync();
            var databaseId = await ds.GetDatabaseIdAsync();
            Assert.NotEqual(0, databaseId);
            var objectId = v1.GetObject("Customer").ObjectId;
            using (var t = await ds.BeginTransactionAsync("test")) {
                // Importing the record with version 1 returns true: it was stored.
                Assert.True(await ds.ImportDataItemTransactionalAsync(new DataItemInfo { Id = 9, ObjectId = objectId, Name = "x", Version = 1 }, true));
                t.Commit();
            }
            // A change rolled back is gone from the file and from what is cached of it.
            using (await ds.BeginTransactionAsync("test")) {
                await ds.InsertOrUpdateDataItemChangeAsync(new DataItemChange { ItemId = 9, Version = 1, ClientVersion = 1 });
                // Inside the open transaction the change is visible; the block ends without
                // Commit.
                Assert.NotNull(await ds.GetDataItemChangeAsync(9));
            }
            Assert.Null(await ds.GetDataItemChangeAsync(9));
            Assert.Empty(await ds.GetDbCacheChangeInfoAsync());
            // The first synchronizer is disposed before a second one opens the same file.
            await ds.DisposeAsync();

            // The next version of the model has one property more: the table gains its column.
            var v2 = CreateModel();
            v2.GetObject("Customer").Properties.Add(new MobileObjectProperty { Name = "City", Type = MobileObjectType.Text });
            // Metadata built against v1 keeps v1's numbering for existing objects, so objectId
            // from v1 still names the table, and City gets its own property id.
            new Model.Database.Metadata(v2, v1);
            var ds2 = new DatabaseSynchronizer(path, v2, null);
            var conn = await ds2.GetConnectionAsync();
            Assert.True(conn.IsOpened);
            var cityId = v2.GetObject("Customer").GetProperty("City").PropertyId;
            using (var cmd = conn.CreateCommandWithParameters("SELECT COUNT(*) FROM pragma_table_info(?) WHERE [name]=?")) {
                cmd.Parameters[0].Value = "Object" + objectId;
                cmd.Parameters[1].Value = "p" + cityId;
                Assert.Equal(1L, cmd.ExecuteScalar());
            }
            // Opening with the newer model keeps the same database id and the record imported
            // earlier.
            Assert.Equal(databaseId, await ds2.GetDatabaseIdAsync());
            Assert.Equal(1, (await ds2.GetDataItemInfoAsync(9, false, "test")).Version);
            // A server record older than the stored one is not applied.
            using (var t = await ds2.BeginTransactionAsync("test")) {
                // Version 0 is older than the stored version 1, so the import returns null and the
                // record is left as it was.
                Assert.Null(await ds2.ImportDataItemTransactionalAsync(new DataItemInfo { Id = 9, ObjectId = objectId, Version = 0 }, true));
                t.Commit();
            }
            await ds2.DisposeAsync();
        }

        [Fact]
        public void SettingsOnAnEmptyFolderKeepAnApplicationEntry()
        {
            var path = Path.Combine(_folder, "settings.sqlite3");
            var controller = new Uri("https://controller.test/");
            var appId = Guid.NewGuid();
            // Opening the context on a missing file creates a new settings database there.
            using (var settings = new SettingsContext(path)) {
                // No controller is stored yet: the hosted service's address stands in.
                Assert.Equal(CommunicationManager.GetMicrosoftAzureAddress(), settings.System.DefaultControllerAddress);
                Assert.Empty(settings.Applications);
                settings.InsertOrReplace(new ApplicationSettings {
                    LocalId = 7,
                    ControllerAddress = controller,
                    Id = appId,
                    UserName = "Ann",
                    Name = "Orders",
                    IsOnline = false,
                    AllowOffline = true,
                });
                // The default application is referred to by its LocalId, 7; SubmitSystemChanges
                // writes this system setting to the file.
                settings.System.DefaultApplicationId = 7;
                settings.SubmitSystemChanges();
            }

            using (var settings = new SettingsContext(path)) {
                // Keys ignore the case of the user name.
                var app = settings.GetApplication(controller, appId, "ANN");
                Assert.NotNull(app);
                Assert.Equal(7, app.LocalId);
                Assert.Equal("Orders", app.Name);
                Assert.False(app.IsOnline);
                Assert.True(app.AllowOffline);
                // Both calls return the same object, so the context hands out one instance per
                // entry.
                Assert.Same(app, settings.GetDefaultApplication());
            }
        }

        [Fact]
        public void SettingsOfVersion4AreUpgraded()
        {
            var path = Path.Combine(_folder, "settings.sqlite3");
            using (var conn = new SQLiteConnection(path)) {
                conn.Open();
                // Builds the version 4 layout by hand, with no ColorMode column in System.
                conn.ExecuteNonQuery("CREATE TABLE [System] ([DatabaseVersion] INTEGER, [DefaultApplicationId] INTEGER NOT NULL DEFAULT 0, [FontSize] INTEGER NOT NULL DEFAULT 0, [DefaultControllerAddress] TEXT)");
                conn.ExecuteNonQuery("CREATE TABLE [Applications] ([LocalId] INTEGER, [ControllerAddress] TEXT, [Id] BLOB, [UserName] TEXT, [Name] TEXT, [PersistentParameters] TEXT, [Credentials] TEXT, [Type] TEXT, [IsOnline] INTEGER, [AllowOnline] INTEGER, [AllowOffline] INTEGER, [DescriptionHeader] TEXT, [DescriptionDetails] TEXT, [Language] TEXT, [Settings] TEXT)");
                // The single System row is stored at rowid 0 with version 4 and a controller
                // address of its own.
                conn.ExecuteNonQuery("INSERT INTO [System] ([rowid],[DatabaseVersion],[DefaultControllerAddress]) VALUES (0,4,'https://stored.test/')");
            }
            using (var settings = new SettingsContext(path)) {
                Assert.Equal(new Uri("https://stored.test/"), settings.System.DefaultControllerAddress);
                // The version 4 layout has no ColorMode, so it reads as ThemeColorMode.System.
                Assert.Equal(ThemeColorMode.System, settings.System.ColorMode);
            }
            using (var conn = new SQLiteConnection(path)) {
                conn.Open();
                // Opening the context rewrote the stored version to 5.
                Assert.Equal(5L, conn.ExecuteScalar("SELECT [DatabaseVersion] FROM [System]"));
            }
        }
    }
}
