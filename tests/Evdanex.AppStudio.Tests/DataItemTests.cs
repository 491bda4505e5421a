/*
 * Builds a one-object model and drives records of it through each feature: typed values, the
 * begin/cancel/end edit cycle, the local database, binary, contract and JSON round trips,
 * synchronization waits, parent joins, filters, commands and workflow actions. The model is a
 * Person object keyed by Code, with text, integer, date, boolean and decimal properties. A test
 * gets a fresh model from CreateApplication and wraps it with CreateService, then takes records
 * from NewPersonAsync, which FillAsync usually fills with fixed values. The static constructor
 * registers a single TestConfiguration in the shared ServiceProvider, so all tests of the class
 * see one temporary storage root. The collection attribute keeps them from running in parallel
 * with other tests of the same collection.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Records of a small model: typed values, editing, the local database and commands.
    /// </summary>
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public sealed class DataItemTests
    {
        /// <summary>
        /// The storage root the platform reports; the local database of an application without
        /// installed settings lives in it.
        /// </summary>
        sealed class TestConfiguration : IConfiguration
        {
            public string DeviceId => "test-device";
            public string DeviceName => "Test device";
            /// <summary>
            /// Evaluated once per instance, and only one instance is registered, so the whole class
            /// shares one storage root whose name gets 32 hex digits from a new Guid and so differs
            /// from run to run.
            /// </summary>
            public string StorageRootDirectory { get; } = Path.Combine(Path.GetTempPath(), "evdanex-dataitem-" + Guid.NewGuid().ToString("N"));
            public string StorageDocumentsDirectory => "Documents";
            public string ResourceDirectory => "";
            public MobilePlatform Platform => MobilePlatform.WindowsDesktop;
            public double RawPixelsPerViewPixel => 1d;
            public bool IsControlKeyDown { get; set; }
            public bool IsShiftKeyDown => false;
            public QueryString Options { get; } = QueryString.Create();
            /// <summary>
            /// Ignores its input, so Options stays as QueryString.Create made it.
            /// </summary>
            public void SetOption(string name, string value) { }
        }

        /// <summary>
        /// The C# runtime runs this once, before the class is first used, so the registration is in
        /// place before any test resolves IConfiguration from the shared provider.
        /// </summary>
        static DataItemTests()
        {
            ServiceProvider.Instance.AddSingleton<IConfiguration>(new TestConfiguration());
        }

        static MobileApplication CreateApplication()
        {
            // Each call builds a new model with a new application Guid, so tests that need one
            // database share the returned instance instead of calling again.
            var person = new MobileObject { Name = "Person" };
            person.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            person.Properties.Add(new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text });
            person.Properties.Add(new MobileObjectProperty { Name = "Age", Type = MobileObjectType.Integer });
            person.Properties.Add(new MobileObjectProperty { Name = "Born", Type = MobileObjectType.DateTime });
            person.Properties.Add(new MobileObjectProperty { Name = "Active", Type = MobileObjectType.Boolean });
            person.Properties.Add(new MobileObjectProperty { Name = "Salary", Type = MobileObjectType.Decimal });
            // Ids and counters as a published definition carries them; the local database names
            // its tables and columns after them.
            person.ObjectId = 1;
            // Gives ids 1 to 6 in declaration order, so Code is 1 and Salary is 6;
            // PropertyIdCounter below is set to that highest id, 6.
            for (var i = 0; i < person.Properties.Count; i++)
                person.Properties[i].PropertyId = i + 1;
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "People" };
            app.MetadataCounter.ObjectIdCounter = 1;
            app.MetadataCounter.PropertyIdCounter = person.Properties.Count;
            app.Objects.Add(person);
            return app;
        }

        static ApplicationService CreateService(MobileApplication app, bool localDatabase)
        {
            // Without a local database no settings are written and the service gets only the
            // model.
            if (!localDatabase)
                return new ApplicationService { Application = app, HasLocalCache = false };
            // An installed application: its settings give the signed-in user and the storage
            // folder of its local database.
            var controller = new Uri("https://controller.test/");
            // The lookup uses the same controller, Id and user that the insert below sets, so a
            // later call for the same application finds the entry and leaves it as it is.
            if (SettingsContext.Current.GetApplication(controller, app.Id, "tester") == null)
            {
                SettingsContext.Current.InsertOrReplace(new ApplicationSettings
                {
                    ControllerAddress = controller,
                    Id = app.Id,
                    UserName = "tester",
                    Name = app.Name,
                    IsOnline = false,
                    AllowOnline = true,
                    AllowOffline = true,
                });
            }
            // HasLocalCache is not set here; callers run LocalCache.InitAsync themselves before
            // reading or writing the cache.
            return new ApplicationService
            {
                Application = app,
                ControllerAddress = controller,
                CurrentUser = new MobileUser { Name = "tester" },
                AllowOnline = true,
            };
        }

        static Task<DataItem> NewPersonAsync(ApplicationService service)
        {
            // The record is bound to the service's MobileHost, which is how it reaches that
            // service's local cache.
            return service.Application.GetObject("Person").CreateDataItemAsync(service.MobileHost);
        }

        /// <summary>
        /// Code is set first; the Born, Active and Salary values are the constants that the
        /// assertions of several tests compare against.
        /// </summary>
        static async Task FillAsync(DataItem di, string code, string name, int age)
        {
            await di.SetValueAsync("Code", code);
            await di.SetValueAsync("Name", name);
            await di.SetValueAsync("Age", age);
            await di.SetValueAsync("Born", new DateTime(1990, 5, 17, 8, 30, 0));
            await di.SetValueAsync("Active", true);
            await di.SetValueAsync("Salary", 1234.5m);
        }

        [Fact]
        public async Task ARecordOfTheModelHoldsTypedValues()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);

            Assert.Equal("Person", di.ObjectName);
            Assert.Same(service.Application.GetObject("Person"), di.MobileObject);
            // One entry for each of the six model properties.
            Assert.Equal(6, di.Properties.Count);

            await FillAsync(di, "P1", "Ann", 33);
            // A text is converted to the type of the property.
            await di["Age"].SetValueAsync("34");

            Assert.Equal("Ann", await di.GetStringAsync("Name"));
            Assert.Equal(34, await di.GetIntegerAsync("Age"));
            Assert.Equal(new DateTime(1990, 5, 17, 8, 30, 0), await di.GetNullableDateTimeAsync("Born"));
            Assert.True(await di.GetBooleanAsync("Active"));
            Assert.Equal(1234.5m, await di.GetDecimalAsync("Salary"));
            // Code is the only primary-key property, so the key holds one value and Values[0] is
            // that code.
            Assert.Equal("P1", (await di.GetDataItemKeyAsync()).Values[0]);

            // An unknown name throws through the indexer; GetProperty can be asked not to.
            Assert.Null(di.GetProperty("Missing", false));
            // The lambda gives Assert the indexer access itself, so the exception thrown there is
            // caught and checked.
            Assert.ThrowsAny<Exception>(() => di["Missing"]);
        }

        [Fact]
        public async Task CancelEditPutsTheValuesBackAndEndEditKeepsThem()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            await FillAsync(di, "P1", "Ann", 33);

            await di.BeginEditAsync();
            Assert.True(di.IsEditing);
            await di.SetValueAsync("Name", "Bob");
            await di.SetValueAsync("Age", 50);
            Assert.Equal("Bob", await di.GetStringAsync("Name"));
            // Both changes since BeginEditAsync are rolled back: Name returns to "Ann" and Age to
            // 33.
            await di.CancelEditAsync();

            Assert.False(di.IsEditing);
            Assert.Equal("Ann", await di.GetStringAsync("Name"));
            Assert.Equal(33, await di.GetIntegerAsync("Age"));

            // EditAsync begins an edit, runs the action and ends the edit, so afterwards the new
            // value stays and IsEditing is false.
            await di.EditAsync(async e => await e.SetValueAsync("Name", "Cid"));
            Assert.False(di.IsEditing);
            Assert.Equal("Cid", await di.GetStringAsync("Name"));

            // A failing action cancels the edit it began.
            await Assert.ThrowsAsync<InvalidOperationException>(() => di.EditAsync(async e =>
            {
                await e.SetValueAsync("Name", "Dan");
                throw new InvalidOperationException();
            }));
            // The exception still reaches the caller, but the edit has been cancelled first, so
            // the name is "Cid" again, not "Dan".
            Assert.False(di.IsEditing);
            Assert.Equal("Cid", await di.GetStringAsync("Name"));
        }

        [Fact]
        public async Task AHandledBeforeEndEditKeepsTheRecordInItsEdit()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            // The handler is attached before the edit begins; with Handled set, EndEditAsync
            // returns without finishing the edit.
            di.BeforeEndEdit += (s, e) => e.Handled = true;
            await di.BeginEditAsync();
            await di.EndEditAsync();
            Assert.True(di.IsEditing);
        }

        [Fact]
        public async Task EndEditStoresTheRecordInTheLocalDatabase()
        {
            var app = CreateApplication();
            var service = CreateService(app, true);
            // The cache is set up before the first record is created over it.
            await service.LocalCache.InitAsync();

            var di = await NewPersonAsync(service);
            // The values are set inside the edit, so EndEditAsync has them all to store.
            await di.BeginEditAsync();
            await FillAsync(di, "P7", "Eve", 41);
            await di.EndEditAsync();

            Assert.True(di.IsPersistent);
            // A stored record gets a nonzero Id.
            Assert.NotEqual(0, di.Id);

            // A second service over the same database reads the record from its local cache as a
            // new instance.
            var service2 = CreateService(app, true);
            await service2.LocalCache.InitAsync();
            // Looked up by the key of the record just stored, here the single value "P7".
            var read = await service2.LocalCache.GetDataItemAsync(await di.GetDataItemKeyAsync());
            Assert.NotNull(read);
            Assert.NotSame(di, read);
            Assert.Equal("Eve", await read.GetStringAsync("Name"));
            Assert.Equal(41, await read.GetIntegerAsync("Age"));
            Assert.Equal(new DateTime(1990, 5, 17, 8, 30, 0), await read.GetNullableDateTimeAsync("Born"));
            Assert.True(await read.GetBooleanAsync("Active"));
            Assert.Equal(1234.5m, await read.GetDecimalAsync("Salary"));

            // A cancelled edit of the stored record restores its values.
            await read.BeginEditAsync();
            await read.SetValueAsync("Name", "Zed");
            await read.CancelEditAsync();
            Assert.Equal("Eve", await read.GetStringAsync("Name"));

            await di.DeleteAsync();
            Assert.True(di.IsDeleted);
            // A third service is set up after the delete, so the lookup goes through a freshly
            // initialised cache.
            var service3 = CreateService(app, true);
            await service3.LocalCache.InitAsync();
            Assert.Null(await service3.LocalCache.GetDataItemAsync(await di.GetDataItemKeyAsync()));
        }

        [Fact]
        public async Task TheBinaryRecordCarriesTypedValuesAndNulls()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            await FillAsync(di, "P2", "Ann", 33);
            // A null is set so that the binary form has to carry a missing boolean.
            await di.SetValueAsync("Active", null);
            di.Id = 12;
            di.Version = 3;
            di.Name = "Ann";
            // The same metadata is passed to the writer and the reader, so both use one layout.
            var md = service.Application.Metadata;

            var mem = new MemoryStream();
            using (var bw = new BinarySerializer.StructBinaryWriter(mem))
                await di.WriteToAsync(bw, md);
            // Rewinds the stream so the reader starts at the first byte the writer wrote.
            mem.Position = 0;
            DataItem read;
            using (var br = new BinarySerializer.StructBinaryReader(mem))
                read = await DataItem.ReadFromAsync(br, md);

            // Id, Version and Name travel with the values and come back as one tuple.
            Assert.Equal((12, 3, "Ann"), (read.Id, read.Version, read.Name));
            Assert.Equal("Ann", await read.GetStringAsync("Name"));
            Assert.Equal(33, await read.GetIntegerAsync("Age"));
            Assert.Equal(new DateTime(1990, 5, 17, 8, 30, 0), await read.GetNullableDateTimeAsync("Born"));
            Assert.Equal(1234.5m, await read.GetDecimalAsync("Salary"));
            Assert.Null(await read.GetNullableBooleanAsync("Active"));

            // A key section sets the key and leaves the other values alone.
            var other = await NewPersonAsync(service);
            await other.SetValueAsync("Name", "Bob");
            // The byte array holds only the key, here Code "P2", so Name keeps "Bob".
            await other.SetPropertiesFromByteArrayAsync(await di.GetKeyAsByteArrayAsync());
            Assert.Equal("P2", await other.GetStringAsync("Code"));
            Assert.Equal("Bob", await other.GetStringAsync("Name"));
        }

        [Fact]
        public void AnAmountInWordsAboveMinusOneKeepsItsMinus()
        {
            // A number shown in words (the "text" format): the whole part of -0.5 is zero, so the
            // sign stands only in the fraction.
            Assert.Equal("minus zero USD 50/100", ReportFactory.GetWords(-0.5m, UnitType.Currency, "USD", "en"));
            // Worked case: -0.5 has whole part 0 and fraction 5 tenths, so currency shows "zero
            // USD 50/100", general shows "zero dot five", and in both only the leading "minus"
            // carries the sign.
            Assert.Equal("minus zero dot five", ReportFactory.GetWords(-0.5m, UnitType.General, null, "en"));
        }

        [Fact]
        public async Task TheContractAndTheJsonFormGiveTheSameValuesBack()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            await FillAsync(di, "P3", "Cid", 27);

            var contract = await di.ToDataItemContractAsync();
            // The record is rebuilt on the service's host.
            var fromContract = await contract.ToDataItemAsync(service.MobileHost);
            Assert.Equal("P3", await fromContract.GetStringAsync("Code"));
            Assert.Equal(27, await fromContract.GetIntegerAsync("Age"));
            Assert.Equal(1234.5m, await fromContract.GetDecimalAsync("Salary"));

            var json = await di.ToJsonAsync(false);
            // A fresh record of the same object takes the values read from the JSON text.
            var fromJson = await NewPersonAsync(service);
            await fromJson.SetPropertiesFromJsonAsync(json);
            Assert.Equal("Cid", await fromJson.GetStringAsync("Name"));
            Assert.Equal(new DateTime(1990, 5, 17, 8, 30, 0), await fromJson.GetNullableDateTimeAsync("Born"));
            Assert.True(await fromJson.GetBooleanAsync("Active"));
        }

        [Fact]
        public async Task WhenSynchronizedWaitsForTheServerOrTheTimeout()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            di.IsPersistent = true;
            // The record is marked persistent and not yet synchronized, so a wait on it has
            // something to wait for.
            di.SetSynchronizationState(SynchronizationState.NotSynchronized, null, true);

            // Nothing answers: the wait ends with the timeout.
            await di.WhenSynchronized(TimeSpan.FromMilliseconds(50));

            var wait = di.WhenSynchronized(TimeSpan.FromSeconds(30));
            // With no state change yet, the 30 s wait is still pending.
            Assert.False(wait.IsCompleted);
            di.SetSynchronizationState(SynchronizationState.Synchronized, null, true);
            // The 10 s delay bounds the test if the change of state did not complete the wait; the
            // wait must win the race.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.True(di.IsSynchronized);
        }

        [Fact]
        public async Task SetParentGivesTheChildTheJoinValuesOfItsParent()
        {
            var app = CreateApplication();
            var person = app.GetObject("Person");
            // Person gets a TeamCode property as the right side of the join, with Team.Code as the
            // left side.
            person.Properties.Add(new MobileObjectProperty { Name = "TeamCode", Type = MobileObjectType.Text });
            var team = new MobileObject { Name = "Team" };
            team.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            var join = new MobileJoin { LeftObjectName = "Team", RightObjectName = "Person" };
            join.PropertyJoins.Add(new PropertyJoin { LeftPropertyName = "Code", RightPropertyName = "TeamCode" });
            team.NavigationPaths.Add(new NavigationPath { Name = "Members", Relation = new Relation { Join = join } });
            app.Objects.Add(team);
            var service = CreateService(app, false);

            var red = await team.CreateDataItemAsync(service.MobileHost);
            await red.SetValueAsync("Code", "RED");
            var blue = await team.CreateDataItemAsync(service.MobileHost);
            await blue.SetValueAsync("Code", "BLUE");
            var member = await NewPersonAsync(service);

            // The join of the Members path copies the parent's Code into the child's TeamCode.
            await member.SetParentAsync(red, "Members");

            Assert.Equal("RED", await member.GetStringAsync("TeamCode"));
            Assert.True(await red.IsMatchRelation1xNAsync(member, team.GetNavigationPath("Members")));
            // BLUE differs from the child's TeamCode RED, so the relation does not match.
            Assert.False(await blue.IsMatchRelation1xNAsync(member, team.GetNavigationPath("Members")));
        }

        [Fact]
        public async Task AFilterCanBeUndoneWhileItHoldsCriteria()
        {
            var app = CreateApplication();
            var person = app.GetObject("Person");
            // The filter record takes its properties from FilterProperties, which this call fills
            // before the filter is created.
            person.MakeFilterProperties();
            var service = CreateService(app, false);
            var filter = await person.CreateFilterItemAsync(service.MobileHost);

            Assert.True(filter.IsFilterItem);
            Assert.Equal(person.FilterProperties.Count, filter.Properties.Count);

            filter.BeginFilterUpdate();
            await filter.SetValueAsync("Name", "Ann");
            // Inside BeginFilterUpdate and EndFilterUpdateAsync a change cannot yet be undone;
            // only the end of the update makes CanUndo true.
            Assert.False(filter.CanUndo);
            await filter.EndFilterUpdateAsync();
            Assert.True(filter.CanUndo);

            await filter.CleanFilterAsync();
            // Cleaning clears the criteria and the undo state together.
            Assert.False(filter.CanUndo);
            Assert.Null(await filter.GetStringAsync("Name"));
        }

        [Fact]
        public async Task ACommandOfTheRecordReachesTheDataItemActionHandler()
        {
            var service = CreateService(CreateApplication(), false);
            var di = await NewPersonAsync(service);
            // Continuations run asynchronously, so setting the result does not run the test's
            // awaiting code inside the handler.
            var tcs = new TaskCompletionSource<(DataItem, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            CommandFactory.DataItemActionDelegate handler = (d, id, p) =>
            {
                // The event is static and shared, so the handler takes only calls for this record.
                if (ReferenceEquals(d, di))
                    tcs.TrySetResult((d, id, p));
                return Task.CompletedTask;
            };
            CommandFactory.DataItemAction += handler;
            try
            {
                var command = di.Command["Approve"];
                // The indexer returns the same command instance for a given name.
                Assert.Same(command, di.Command["Approve"]);
                command.Execute("now");
                // The 10 s delay bounds the wait in case the handler is never called.
                var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                Assert.Same(tcs.Task, done);
                Assert.Equal((di, "Approve", "now"), tcs.Task.Result);
            }
            finally
            {
                // Removing the handler from the static event keeps it from outliving this test.
                CommandFactory.DataItemAction -= handler;
            }
        }

        [Fact]
        public async Task AWorkflowsInvokeOfAnApplicationActionRunsItsClientSide()
        {
            var app = CreateApplication();
            // Only the Client tab written, as the designer saves it; and two differing sides.
            app.Actions["GreetClient"] = new MobileAction(null, "'hello from client action'");
            // The first argument is the server side and the second the client side; the expected
            // "client" shows which one the invoke runs.
            app.Actions["Greet"] = new MobileAction("'server'", "'client'");
            var host = CreateService(app, false).MobileHost;

            Assert.Equal("hello from client action", await host.ExecuteWorkflowAsync(@"{""Type"":""Invoke"",""Name"":""GreetClient""}"));
            Assert.Equal("client", await host.ExecuteWorkflowAsync(@"{""Type"":""Invoke"",""Name"":""Greet""}"));
            // A name that is not among the actions fails with this exact message.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => host.ExecuteWorkflowAsync(@"{""Type"":""Invoke"",""Name"":""Missing""}"));
            Assert.Equal("Action 'Missing' not found.", error.Message);
        }
    }
}
