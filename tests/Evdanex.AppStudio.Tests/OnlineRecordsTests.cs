/*
 * Drives the client against a controller server hosted in this process, checking each change by
 * reading the server's records directly. InitializeAsync, which xUnit runs before every test,
 * starts a fresh server on a free port from the default definition folder and logs on as demo;
 * DisposeAsync stops both. Tests read customers through the data context (ReadOnlineAsync), change
 * them with EditAsync, ribbon action items, headless phone pages or workflows, and then poll the
 * server through Held until the change shows. Several tests log on a second client through another
 * address of the same server to play a second device, and some dispose _service and log on again
 * to play a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Records read online from the controller stand-in (in this process): opened, changed and
    /// deleted from a record's ribbon and from workflows, each change reaching the stand-in.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class OnlineRecordsTests : IAsyncLifetime
    {
        /// <summary>
        /// Registers temporary storage before any test touches MobileHost.Configuration.
        /// </summary>
        static OnlineRecordsTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// Set up per test instance by InitializeAsync; tests that simulate a restart replace
        /// _service, so DisposeAsync stops the monitor of whichever service is current.
        /// </summary>
        private WebApplication _server;
        private ControllerStore _store;
        private ApplicationService _service;

        public async Task InitializeAsync()
        {
            // The storage root must exist before the server and the log-on write into it.
            Directory.CreateDirectory(MobileHost.Configuration.StorageRootDirectory);
            // Port 0 lets the system choose a free port; tests read the real address back from
            // _server.Urls.
            _server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            // The server's own ControllerStore, taken from its services, lets tests read and
            // change records without going through the client.
            _store = (ControllerStore)_server.Services.GetService(typeof(ControllerStore));
            await _server.StartAsync();
            // The trailing slash makes the URI a base address that relative paths are resolved
            // under.
            _service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First() + "/"), ShippedDefinition.ApplicationId);
        }

        public async Task DisposeAsync()
        {
            // Stops the client's connection monitor before the server goes away, so the monitor no
            // longer reaches for it.
            _service.Connection.StopConnectionMonitor();
            await _server.StopAsync();
            await _server.DisposeAsync();
        }

        /// <summary>A customer as a list reads it online (through its data context).</summary>
        private async Task<DataItem> ReadOnlineAsync(string name, ApplicationService service = null)
        {
            // Runs a customer query through the data context and scans its items by index,
            // returning the first whose Name matches, or null. The using statement disposes the
            // result collection once the search ends. Passing a service reads as that client, for
            // example the second device.
            using var gdc = await (service ?? _service).MobileHost.Data.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } });
            for (var i = 0; i < gdc.Count; i++)
                if (await gdc.GetItemAsync(i) is DataItem di && await di.GetStringAsync("Name") == name)
                    return di;
            return null;
        }

        /// <summary>
        /// Searches every field value, not just Name: Held("Graz") finds the Alpine Foods record by
        /// its City, and Held("A-1") finds an order by its Number. SingleOrDefault throws when two
        /// records hold the value, so every searched value must be unique across all records.
        /// </summary>
        private ServerRecord Held(string value)
        {
            // The stand-in changes its records under its lock, while a test waits on them.
            _store.Lock.Wait();
            // The scan runs under the store's lock, so it never sees a record that the server is
            // halfway through changing.
            try { return _store.Records.Values.SingleOrDefault(r => r.Values.Values.Contains(value)); }
            finally { _store.Lock.Release(); }
        }

        /// <summary>
        /// Polls every 50 ms for up to 600 rounds (about 30 s), then asserts the condition one last
        /// time so that a timeout fails the test.
        /// </summary>
        private static async Task WaitForAsync(Func<bool> done)
        {
            for (var i = 0; i < 600 && !done(); i++)
                await Task.Delay(50);
            Assert.True(done());
        }

        /// <summary>
        /// A single-field save: ending the edit commits the change, which goes out to the server on
        /// its own while online and stays local while offline.
        /// </summary>
        private static async Task EditAsync(DataItem di, string name, string value)
        {
            await di.BeginEditAsync();
            await di.SetValueAsync(name, value);
            await di.EndEditAsync();
        }

        [Fact]
        public async Task AChangeBasedOnAnOldVersionIsAConflictThatUploadSettlesAndChangesOfOtherFieldsMerge()
        {
            // A second device: demo through another address of the stand-in, with its own local database.
            var other = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First().Replace("127.0.0.1", "localhost") + "/"), ShippedDefinition.ApplicationId);
            try
            {
                var mine = await ReadOnlineAsync("Baltic Tools");
                var theirs = await ReadOnlineAsync("Baltic Tools", other);
                await EditAsync(theirs, "City", "Vilnius");
                // The other device's edit must be on the server first, so that mine is based on
                // the now old version.
                await WaitForAsync(() => Held("Vilnius") != null);

                // The same field changed here on the old version: the stand-in refuses it, and the
                // record shows the conflict with the server's copy; Upload keeps the change here.
                await EditAsync(mine, "City", "Tallinn");
                // RefreshRequired is the state in which the record shows the conflict.
                await WaitForAsync(() => mine.SynchronizationState == SynchronizationState.RefreshRequired);
                var resolver = _service.ConflictResolver;
                var server = await resolver.GetConflictedServerDataItemAsync(mine, true);
                Assert.Equal("Vilnius", await server.GetStringAsync("City"));
                // Both sides changed City, so the automatic merge has to fail.
                Assert.False(await resolver.TryAutomaticMergeAsync(mine, server));
                // ResolvePush is the Upload choice: the local Tallinn overwrites Vilnius on the
                // server.
                resolver.ResolvePush(mine);
                await WaitForAsync(() => Held("Tallinn") != null);

                // Another field changed there on its now old version merges with the server's.
                await EditAsync(theirs, "Name", "Baltic Tools Ltd");
                // The server record must carry both the other device's new name and the Tallinn
                // kept by Upload.
                await WaitForAsync(() => Held("Baltic Tools Ltd")?.Values.Values.Contains("Tallinn") == true);
            }
            finally
            {
                // Only the second client is stopped here; DisposeAsync handles _service.
                other.Connection.StopConnectionMonitor();
            }
        }

        [Fact]
        public async Task AnEditOfARecordDeletedOnAnotherDeviceIsAConflictThatDownloadSettlesTheNextEditGoesOutAndAfterTheirDeleteAnUploadUndoesAndADeleteIsDone()
        {
            var other = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First().Replace("127.0.0.1", "localhost") + "/"), ShippedDefinition.ApplicationId);
            try
            {
                var mine = await ReadOnlineAsync("Baltic Tools");
                // On the phone its tapped row shows it in the list's panel.
                var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
                // A list row is found as an empty-text button whose parent's texts include the
                // customer name.
                var row = await ClientViewsTests.Phone.NavigateAsync<ListPage, Xamarin.Forms.Button>(qs.SetValue("Name", "Customer"),
                    p => ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains("Baltic Tools")));
                // IButtonController.SendClicked fires the row the way a touch does.
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)row).SendClicked());
                // The panel shows the record once it becomes the host's current item, and the same
                // instance that ReadOnlineAsync returned is expected.
                await WaitForAsync(() => _service.MobileHost.CurrentDataItem == mine);
                // Offline, so the edit below stays local and meets the delete only once back
                // online.
                _service.SetIsOnline(false, "Manual");
                await EditAsync(mine, "City", "Faro");
                await (await ReadOnlineAsync("Baltic Tools", other)).DeleteAsync();
                // A deleted record stays in the store flagged IsDeleted, so Held still finds it.
                await WaitForAsync(() => Held("Baltic Tools").IsDeleted);

                // Back online, the list brings the delete (the row leaves, the panel stays on the record):
                // the edit shows a conflict, whose tap reads the server's copy under the item's lock; it is
                // the delete, and Download removes the record: the panel closes to the list.
                _service.SetIsOnline(true, "Manual");
                // A list read online is what brings the delete down to this device.
                await ReadOnlineAsync("Alpine Foods");
                // Also waits for a stable log-on, so that the resolver calls below run against a
                // settled connection.
                await WaitForAsync(() => mine.SynchronizationState == SynchronizationState.RefreshRequired && _service.IsOnlineAndStableLogOnState);
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(2));
                var resolver = _service.ConflictResolver;
                // Reading the server copy must finish while the item's lock from WhenReadAsync is
                // held. If the read waited on that lock, the 30-second delay would win and
                // Assert.Same would fail.
                using (await resolver.WhenReadAsync(mine))
                {
                    var read = resolver.GetConflictedServerDataItemAsync(mine, true);
                    Assert.Same(read, await Task.WhenAny(read, Task.Delay(30000)));
                    Assert.True((await read).IsDeleted);
                }
                // ResolvePull is the Download choice: the server's delete wins.
                resolver.ResolvePull(mine);
                // The conflict message is cleared and CurrentDataItem becomes null, which is the
                // panel closing back to the list.
                await WaitForAsync(() => mine.IsDeleted && mine.SynchronizationMessage == null && _service.MobileHost.CurrentDataItem == null);
                Assert.Null(await _service.MobileHost.Data.GetDataItemAsync(mine.Id));

                // The device's next edit reaches the stand-in.
                var alpine = await ReadOnlineAsync("Alpine Foods");
                // Checks that synchronisation is not left stuck after the settled conflict.
                await EditAsync(alpine, "City", "Innsbruck");
                await WaitForAsync(() => Held("Innsbruck") != null);

                // Deleted there too, an edit here is a conflict whose Upload the stand-in refuses; undone,
                // the record keeps its values, and its delete is done on the stand-in: no change is
                // left and the record leaves the device.
                await (await ReadOnlineAsync("Alpine Foods", other)).DeleteAsync();
                await WaitForAsync(() => Held("Innsbruck").IsDeleted);
                // Editing a record the server already deleted is a conflict again, this time
                // settled by Upload, which the server refuses.
                await EditAsync(alpine, "City", "Graz");
                await WaitForAsync(() => alpine.SynchronizationState == SynchronizationState.RefreshRequired);
                resolver.ResolvePush(alpine);
                // Error marks the refused upload.
                await WaitForAsync(() => alpine.SynchronizationState == SynchronizationState.Error);
                // Undo drops the local Graz and restores the last synchronised value, Innsbruck.
                await alpine.UndoAsync();
                Assert.Equal("Innsbruck", await alpine.GetStringAsync("City"));
                await alpine.DeleteAsync();
                // DeletedPermanently means the delete went through on the server, with no change
                // left over.
                await WaitForAsync(() => alpine.SynchronizationState == SynchronizationState.DeletedPermanently);
                Assert.Null(await _service.MobileHost.Data.GetDataItemAsync(alpine.Id));
            }
            finally
            {
                other.Connection.StopConnectionMonitor();
            }
        }

        [Fact]
        public async Task ARecordDeletedOnAnotherDeviceLeavesRecentItemsOnceItsDeleteIsDownloaded()
        {
            var other = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First().Replace("127.0.0.1", "localhost") + "/"), ShippedDefinition.ApplicationId);
            try
            {
                var mine = await ReadOnlineAsync("Baltic Tools");
                // Puts the record into the recent items, so that the synchronisation below has
                // something to remove.
                _service.AddRecentItem(mine);
                await (await ReadOnlineAsync("Baltic Tools", other)).DeleteAsync();
                await WaitForAsync(() => Held("Baltic Tools").IsDeleted);
                // An explicit synchronisation is what downloads the other device's delete here.
                await _service.MobileHost.Data.SynchronizeAsync();
                // Asks for up to 25 recent items; none may be left once the delete has been
                // downloaded.
                Assert.Empty(await _service.GetRecentItemsAsync(25));
            }
            finally
            {
                other.Connection.StopConnectionMonitor();
            }
        }

        [Fact]
        public async Task ChangesMadeOfflineOutliveARestartAndGoOutOnceSwitchedOnline()
        {
            // Read while online, so the record is in the local database before the service goes
            // offline.
            var di = await ReadOnlineAsync("Baltic Tools");
            _service.SetIsOnline(false, "Manual");
            await EditAsync(di, "City", "Tallinn");
            // Disposing the service stands for closing the app; the local change must survive it.
            await _service.DisposeAsync();

            // The next start opens the home page offline, with its buttons.
            var controller = _server.Urls.First() + "/";
            // Restarts the headless phone, and the deep link then opens the home page of the same
            // controller, application and user.
            await ClientViewsTests.Phone.StartAsync();
            PageState.NavigateToUri($"evdanex-app-studio://home/?controller={controller}&appId={ShippedDefinition.ApplicationId}&username={ShippedDefinition.UserName}");
            await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                && ClientViewsTests.Descendants(p).OfType<MobileButton>().Any(b => b.Text == "Customer") ? p : null);
            var qs = QueryString.Create().SetApplicationService(new Uri(controller), ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            // Takes the service that the restarted page state uses; the test then works on it as
            // _service.
            _service = await ApplicationService.FromPageStateAsync(qs, null, true, false, "test");
            // The offline choice made before the restart must still hold.
            Assert.False(_service.IsOnline);

            // The local changes list the record.
            await ClientViewsTests.Phone.NavigateAsync<ListPage, ListPage>(qs.SetValue("Name", "System.LocalChange"),
                p => ClientViewsTests.Descendants(p).OfType<DynamicView>().Any(v => (v.BindingContext as DataItem)?.Id == di.Id) ? p : null);

            // Switched online, it logs on again and sends the change.
            _service.SetIsOnline(true, "Manual");
            // Going online must log on again and send the change that was kept across the restart.
            await WaitForAsync(() => Held("Tallinn") != null);
        }

        [Fact]
        public async Task OfflineTheSideMenusSynchronizeSendsTheChangesOverAShortConnectionAndStaysOffline()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            // Answer = true accepts every question, including the short connection prompt.
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;
            // Lets the tasks show messages, so the prompts reach the recording user experience.
            MobileTask.AllowShowMessage.Set();
            var mh = _service.MobileHost;
            mh.SetIsOnline(false, "Manual");
            await EditAsync(di, "City", "Tallinn");

            // As the side menu's [Synchronize: 1] does: Connect, then the synchronisation.
            Assert.True(await mh.Task.ConfirmShortConnectionAsync());
            await mh.Data.SynchronizeAsync();
            // The change reached the server while the application had only connected for the short
            // connection.
            Assert.NotNull(Held("Tallinn"));
            Assert.Equal(new[] { "Short connection?" }, ux.Prompts.Select(p => p.Message));

            // The connection idle, the application is offline again.
            for (var until = DateTime.UtcNow.AddSeconds(120); _service.IsOnline && DateTime.UtcNow < until;)
                await Task.Delay(100);
            Assert.False(_service.IsOnline);
        }

        [Fact]
        public async Task GoingOnlineFromTheSideMenuAsksNothingOnceTheConnectionsOwnSynchronisationSentTheChanges()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            // Answer = false would decline any question, so the empty Prompts list below shows
            // that none was asked at all.
            var ux = new RecordingUserExperience { Answer = false };
            _service.UserExperience = ux;
            MobileTask.AllowShowMessage.Set();
            var mh = _service.MobileHost;
            mh.SetIsOnline(false, "Manual");
            await EditAsync(di, "City", "Tallinn");

            // As the side menu's Go online does: online, then the question about the changes left.
            mh.SetIsOnline(true, "Manual");
            // Called right after going online, while the connection's own synchronisation sends
            // the change; it must finish within 30 s without a prompt.
            var confirm = mh.Task.ConfirmSynchronizeAsync();
            Assert.Same(confirm, await Task.WhenAny(confirm, Task.Delay(30000)));
            Assert.Empty(ux.Prompts.Select(p => p.Message));
            Assert.NotNull(Held("Tallinn"));
        }

        [Fact]
        public async Task AfterTheCacheIsClearedTheRecordsComeOnceIntoTheNewDatabaseAlsoAfterARestart()
        {
            // The record is created on this device and saved as Repro Ltd, then waited for until
            // the server holds it and it is synchronised.
            var created = await _service.Application.GetObject("Customer").CreateDataItemAsync(false, _service.MobileHost);
            await EditAsync(created, "Name", "Repro Ltd");
            await WaitForAsync(() => Held("Repro Ltd") != null && created.IsSynchronized);
            // Clearing the cache starts a new local database; the record must still be readable
            // online afterwards.
            await _service.ClearCacheAsync();
            Assert.NotNull(await ReadOnlineAsync("Repro Ltd"));

            // The next start logs on with the new database and reads them again; offline, the local list holds each once.
            _service.Connection.StopConnectionMonitor();
            await _service.DisposeAsync();
            _service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First() + "/"), ShippedDefinition.ApplicationId);
            Assert.NotNull(await ReadOnlineAsync("Repro Ltd"));
            _service.SetIsOnline(false, "test");
            var names = new List<string>();
            // Offline, GetAllDataAsync reads only the local database, so duplicates of re-read
            // records would show here.
            foreach (var di in await _service.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Customer" }))
                names.Add(await di.GetStringAsync("Name"));
            // xUnit's Assert.Single with a value requires exactly one "Repro Ltd" among the names,
            // whatever other names there are.
            Assert.Single(names, "Repro Ltd");
        }

        [Fact]
        public async Task ASecondRecordWithAKeyAnotherRecordHoldsIsRefusedAndTheNextStartReadsTheList()
        {
            // A new customer named as one the stand-in holds, and an order with a held number: the
            // stand-in refuses each (the record shows the error), and holds the key once.
            foreach (var (objectName, key, value) in new[] { ("Customer", "Name", "Alpine Foods"), ("Order", "Number", "A-1") })
            {
                var di = await _service.Application.GetObject(objectName).CreateDataItemAsync(false, _service.MobileHost);
                await EditAsync(di, key, value);
                await WaitForAsync(() => di.SynchronizationState == SynchronizationState.Error);
                // The message is built from the object and the duplicated value, for example
                // "Customer Alpine Foods already exists".
                Assert.Equal($"{objectName} {value} already exists", di.SynchronizationMessage);
                // The change keeps the refusal as the stand-in sent it (a Key conflict), which the error prompt reads.
                var change = await _service.LocalCache.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id);
                // The change's SynchronizationData deserialises to the refusal, which
                // DeserializeAsync throws; ThrowsAsync catches it so that IsConflict("Key") can be
                // checked.
                Assert.True((await Assert.ThrowsAsync<MobileException>(() => Security.DataCryptor.DeserializeAsync<MobileException>(change.SynchronizationData))).IsConflict("Key"));
                // The server still holds exactly one record of that object with the value: the
                // refused copy added none.
                Assert.Single(_store.Records.Values, r => r.ObjectId == _store.Metadata.GetObject(objectName).Id && r.Values.Values.Contains(value));
            }

            // The next start logs on with the same local database and reads the list.
            _service.Connection.StopConnectionMonitor();
            await _service.DisposeAsync();
            // Logs on again with the same local database while the refused changes are still
            // pending, and the list must still read.
            _service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(_server.Urls.First() + "/"), ShippedDefinition.ApplicationId);
            Assert.NotNull(await ReadOnlineAsync("Baltic Tools"));
        }

        [Fact]
        public async Task ARecordRefusedForItsKeyKeepsItsValuesAndItsChangeUntilRenamedToAFreeName()
        {
            var di = await _service.Application.GetObject("Customer").CreateDataItemAsync(false, _service.MobileHost);
            await di.BeginEditAsync();
            await di.SetValueAsync("City", "Kiruna");
            // City is set before the duplicate Name, so the refused record carries a value of its
            // own (Kiruna) that tells it apart from the server's Baltic Tools.
            await di.SetValueAsync("Name", "Baltic Tools");
            await di.EndEditAsync();
            await WaitForAsync(() => di.SynchronizationState == SynchronizationState.Error);

            // Refreshed from the server (as lists and the side menu's Refresh do), it is not taken
            // for the Baltic Tools the stand-in holds; the side menu's Synchronize keeps its change.
            await di.RefreshFromServerAsync(true, true);
            Assert.Equal("Kiruna", await di.GetStringAsync("City"));
            await _service.MobileHost.Data.SynchronizeAsync();
            // The refused change must still be pending after a full synchronisation.
            Assert.NotNull(await _service.LocalCache.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id));

            // Renamed to a free name, it reaches the stand-in with its own values.
            await EditAsync(di, "Name", "Lapland Foods");
            // The renamed record must arrive as its own record, carrying Kiruna, not merged into
            // another one.
            await WaitForAsync(() => Held("Lapland Foods")?.Values.Values.Contains("Kiruna") == true);
        }

        [Fact]
        public async Task AnUndoneRefusedRenameGivesTheRecordItsOwnNameBackHereAndOnTheStandIn()
        {
            var alpine = await ReadOnlineAsync("Alpine Foods");
            // Renaming Alpine Foods to a name the server already holds is refused.
            await EditAsync(alpine, "Name", "Baltic Tools");
            await WaitForAsync(() => alpine.SynchronizationState == SynchronizationState.Error);

            // Undone, the record is named from its restored values, and so it goes out.
            await alpine.UndoAsync();
            await WaitForAsync(() => alpine.IsSynchronized);
            // The local name is derived again from the restored values.
            Assert.Equal("Alpine Foods", alpine.Name);
            // Held("Graz") finds the server's Alpine Foods by its City; its name must be back as
            // well.
            Assert.Equal("Alpine Foods", Held("Graz").Name);
        }

        [Fact]
        public async Task ARenameRefusedOnTheRecordsPageOverTheListShowingItPromptsOnce()
        {
            var alpine = await ReadOnlineAsync("Alpine Foods");
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            bool HasDelete(Page p) => ClientViewsTests.Descendants(p).OfType<MobileButton>().Any(b => b.IsVisible && b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForDelete);
            // Clone keeps qs free of the Name value, so the record page below gets only the Id.
            var list = await ClientViewsTests.Phone.NavigateAsync<ListPage, ListPage>(qs.Clone().SetValue("Name", "Customer"), p => p);
            var row = await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(list).OfType<Xamarin.Forms.Button>()
                .FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains("Alpine Foods")));
            await HeadlessPlatform.InvokeAsync(() => ((IButtonController)row).SendClicked());
            // The panel is open once the list page shows a visible Delete button.
            await ClientViewsTests.Phone.WaitForAsync(() => HasDelete(list) ? list : null);
            await ClientViewsTests.Phone.NavigateAsync<DataItemPage, DataItemPage>(qs.SetValue("Id", alpine.Id.ToString()), p => HasDelete(p) ? p : null);
            var ux = new RecordingUserExperience();
            _service.UserExperience = ux;
            // Swapped in only after both pages are shown, so it records only the prompts caused by
            // the rename.
            MobileTask.AllowShowMessage.Set();

            // Refused, the record's page prompts once; the panel of the list below shows the same record.
            await EditAsync(alpine, "Name", "Baltic Tools");
            await WaitForAsync(() => ux.Prompts.Count > 0);
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(2));
            // Both the record's page and the list's panel show the record, yet the
            // blocked-synchronisation message must appear exactly once.
            Assert.Equal(new[] { _service.Translator["!Synchronization.Blocked.Error"] }, ux.Prompts.Select(p => p.Message));
        }

        [Fact]
        public async Task ARowReadOnlineIsImportedAndOpensByItsId()
        {
            var di = await ReadOnlineAsync("Alpine Foods");
            // Reading a row online imports it into the local database.
            Assert.True(di.IsPersistent);
            // Looking it up by Id returns the same instance that the list produced.
            Assert.Same(di, await _service.MobileHost.Data.GetDataItemAsync(di.Id));
        }

        [Fact]
        public async Task TheRibbonEditsAndDeletesARecordReadOnlineForTheUsersRole()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;
            MobileTask.AllowShowMessage.Set();
            // IsPermissionRequired makes each action item check the user's role before it runs.
            ActionItem Button(string menuName) => ActionItem.Create(di, new ViewItemButton { MenuName = menuName }, new ActionItem.Settings { IsPermissionRequired = true });

            // The role grants Update: Edit opens the record for editing; saved, it reaches the stand-in.
            Button(MobileMenuItem.DefaultNameForUpdate).Command.Execute(null);
            await WaitForAsync(() => di.IsEditing);
            await di.SetValueAsync("City", "Tallinn");
            await di.EndEditAsync();
            await WaitForAsync(() => Held("Tallinn") != null);

            // Delete (the role grants it) asks first; confirmed, the stand-in deletes the record.
            var delete = Button(MobileMenuItem.DefaultNameForDelete);
            delete.Command.Execute(null);
            // Stops either when the delete has reached the server or when a second prompt appears,
            // so an extra prompt fails the assertion below instead of timing out.
            await WaitForAsync(() => Held("Tallinn").IsDeleted || ux.Prompts.Count > 1);
            Assert.Equal(new[] { "Delete?" }, ux.Prompts.Select(p => p.Message));
            // Keeps the delete action item reachable until here, while its command may still be
            // running in the background.
            GC.KeepAlive(delete);
        }

        [Fact]
        public async Task TheRibbonsMoreListsAndRunsOnlyTheMenuItemsTheUsersRoleMayRun()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            // Each menu item runs a default action; Call's action is Delete, but without a Special
            // permission of its own it is not offered.
            di.MobileObject.MenuItems.Add(new MobileMenuItem { Name = "Export", tidDisplayName = "Export customers", Action = MobileMenuItem.DefaultNameForUpdate });
            di.MobileObject.MenuItems.Add(new MobileMenuItem { Name = "Call", tidDisplayName = "Call supplier", Action = MobileMenuItem.DefaultNameForDelete });
            // Grants the role the Special permission named Export on Customer.
            _service.Application.GetRole(ShippedDefinition.UserRoleName).Permissions.Add(new MobilePermission { ObjectName = "Customer", Name = MobilePermissionName.Special, SpecialName = "Export" });
            var ux = new RecordingUserExperience();
            _service.UserExperience = ux;

            // The more menu offers Export (granted) but not Call; Export runs.
            ActionItem.Create(di, new ViewItemButton { MenuName = MobileMenuItem.DefaultNameForMore }, new ActionItem.Settings { IsPermissionRequired = true }).Command.Execute(null);
            await WaitForAsync(() => ux.Menus.Count == 1);
            // Only menu items with a Special permission granted are listed, so Call is left out.
            Assert.Equal(new[] { "Export" }, ux.Menus[0].Select(i => i.MenuName));
            // Running Export performs its Update action, which opens the record for editing.
            ux.Menus[0][0].Command.Execute(null);
            await WaitForAsync(() => di.IsEditing);
        }

        [Fact]
        public async Task ARecordsPageGoesBackOnceTheStandInHoldsTheDeleteOfItsRibbon()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            var list = await ClientViewsTests.Phone.NavigateAsync<ListPage, ListPage>(qs.Clone().SetValue("Name", "Customer"), p => p);
            MobileButton Delete(Page p) => ClientViewsTests.Descendants(p).OfType<MobileButton>().FirstOrDefault(b => b.IsVisible && b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForDelete);
            var row = await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(list).OfType<Xamarin.Forms.Button>()
                .FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains("Alpine Foods")));
            // It answers the deletes; the Orders navigation below goes to the program's own.
            var shown = _service.UserExperience;
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;
            // The changes of the record reach the page in batches, as after the platform's start.
            PropertyChangedDispatcher.IsEnabled = true;
            try
            {
                // On the phone a tapped row shows its record in the list's panel; once the stand-in
                // holds the delete of its ribbon, the panel closes to the list, though a row follows it.
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)row).SendClicked());
                // The Delete button that appears in the list's panel belongs to the tapped Alpine
                // Foods record.
                var panelDelete = await ClientViewsTests.Phone.WaitForAsync(() => Delete(list));
                await HeadlessPlatform.InvokeAsync(() => panelDelete.Command.Execute(null));
                // Held("Graz") is Alpine Foods; a null CurrentDataItem means the panel has closed
                // back to the list.
                await ClientViewsTests.Phone.WaitForAsync(() => Held("Graz").IsDeleted && _service.MobileHost.CurrentDataItem == null ? list : null);

                // Its Orders, opened and left again: a list page left is released with its list.
                _service.UserExperience = shown;
                var orders = await ClientViewsTests.Phone.NavigateAsync<DataItemPage, Xamarin.Forms.Button>(qs.SetValue("Id", di.Id.ToString()),
                    p => Delete(p) == null ? null : ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).SequenceEqual(new[] { "Orders" })));
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)orders).SendClicked());
                // The Orders list of Baltic Tools is a new ListPage, distinct from the customer
                // list.
                var left = await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is ListPage p && p != list && ClientViewsTests.Texts(p).Contains("Baltic Tools") ? p : null);
                await HeadlessPlatform.InvokeAsync(() => left.SendBackButtonPressed());
                var delete = await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p ? Delete(p) : null);
                // Switched back just before Delete, so its confirmation is answered with yes.
                _service.UserExperience = ux;
                await HeadlessPlatform.InvokeAsync(() => delete.Command.Execute(null));

                // Confirmed, the stand-in deletes the record and the page goes back to the list, once.
                await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() == list ? list : null);
                Assert.True(Held("Baltic Tools").IsDeleted);
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(1));
                // After a second of idle the list is still shown, so the page went back exactly
                // once and not past the list.
                Assert.Same(list, await HeadlessPlatform.InvokeAsync(HeadlessPlatform.FindShownPage));

                // Offline and online again, the Orders left of the deleted record are not read again.
                _service.SetIsOnline(false, "Manual");
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(1));
                _service.SetIsOnline(true, "Manual");
                await WaitForAsync(() => _service.IsOnlineAndStableLogOnState);
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(2));
                // Exactly one prompt per delete and no error message from the Orders list of the
                // deleted record.
                Assert.Equal(new[] { "Delete?", "Delete?" }, ux.Prompts.Select(p => p.Message));
            }
            finally
            {
                PropertyChangedDispatcher.IsEnabled = false;
            }
        }

        [Fact]
        public async Task ADeletedRecordsOrdersOpenOnGoingOnlineShowNoErrorAndGoBackToTheListWithoutIt()
        {
            var di = await ReadOnlineAsync("Baltic Tools");
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            var list = await ClientViewsTests.Phone.NavigateAsync<ListPage, ListPage>(qs.Clone().SetValue("Name", "Customer"), p => p);
            // The record's page is ready once its Delete button is visible.
            var page = await ClientViewsTests.Phone.NavigateAsync<DataItemPage, DataItemPage>(qs.SetValue("Id", di.Id.ToString()),
                p => ClientViewsTests.Descendants(p).OfType<MobileButton>().Any(b => b.IsVisible && b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForDelete) ? p : null);
            var shown = _service.UserExperience;
            var ux = new RecordingUserExperience { Answer = true };
            // Answers the Delete confirmation; the program's own user experience is restored for
            // the Orders navigation.
            _service.UserExperience = ux;

            // Offline, the record is deleted from its page, and its Orders are opened.
            _service.SetIsOnline(false, "Manual");
            var delete = ClientViewsTests.Descendants(page).OfType<MobileButton>().First(b => b.IsVisible && b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForDelete);
            await HeadlessPlatform.InvokeAsync(() => delete.Command.Execute(null));
            await WaitForAsync(() => di.IsDeleted);
            _service.UserExperience = shown;
            var orders = ClientViewsTests.Descendants(page).OfType<Xamarin.Forms.Button>().First(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).SequenceEqual(new[] { "Orders" }));
            await HeadlessPlatform.InvokeAsync(() => ((IButtonController)orders).SendClicked());
            // The Orders list of the deleted record opens showing its visible "Empty" label.
            var open = await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is ListPage p && p != list
                && ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Label>().Any(l => l.IsVisible && l.Text == "Empty") ? p : null);

            // Online, the stand-in takes the delete: the open Orders show no error, and back leads to the list without it.
            _service.UserExperience = ux;
            // Going online sends the pending delete while the Orders list is still open.
            _service.SetIsOnline(true, "Manual");
            await WaitForAsync(() => Held("Baltic Tools").IsDeleted);
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(2));
            // A single prompt (the Delete confirmation) means the open Orders list raised no
            // error.
            Assert.Equal(new[] { "Delete?" }, ux.Prompts.Select(p => p.Message));
            await HeadlessPlatform.InvokeAsync(() => open.SendBackButtonPressed());
            // Back must land on the customer list, which by then no longer shows Baltic Tools.
            await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() == list && !ClientViewsTests.Texts(list).Contains("Baltic Tools") ? list : null);
        }

        [Fact]
        public async Task OnThePhoneATappedRowShowsTheRibbonWhoseEditOpensTheRecordForEditing()
        {
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            // A row is a composed button: its texts over a button of its own, which a touch fires.
            var row = await ClientViewsTests.Phone.NavigateAsync<ListPage, Xamarin.Forms.Button>(qs.SetValue("Name", "Customer"),
                p => ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains("Alpine Foods")));
            await HeadlessPlatform.InvokeAsync(() => ((IButtonController)row).SendClicked());

            // The single panel shows the record with its ribbon; Edit opens its page with the edit view.
            var edit = await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(HeadlessPlatform.FindShownPage()).OfType<MobileButton>()
                .FirstOrDefault(b => b.IsVisible && b.ActionItem?.MenuName == MobileMenuItem.DefaultNameForUpdate));
            await HeadlessPlatform.InvokeAsync(() => edit.Command.Execute(null));
            // The edit view is recognised by an Entry holding Alpine Foods' city, Graz.
            await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                && ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Entry>().Any(e => e.Text == "Graz") ? p : null);
        }

        [Fact]
        public async Task TheSelectionsDeleteDeletesTheSelectedRecordsOnTheStandInAfterOneConfirmation()
        {
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            var list = await ClientViewsTests.Phone.NavigateAsync<ListPage, ObjectList>(qs.SetValue("Name", "Customer"),
                p => ClientViewsTests.Texts(p).Contains("Baltic Tools") ? ClientViewsTests.Descendants(p).OfType<ObjectList>().FirstOrDefault() : null);
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;

            // Selection on (as the side menu's toggle), both rows tapped, then the selection's Delete.
            await HeadlessPlatform.InvokeAsync(() => ((ObjectListViewModel)list.BindingContext).IsMultiSelect = true);
            foreach (var name in new[] { "Alpine Foods", "Baltic Tools" })
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)ClientViewsTests.Descendants(list).OfType<Xamarin.Forms.Button>()
                    .First(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains(name))).SendClicked());
            // The selection button's text gives the count of selected items; both taps must
            // register.
            var selected = await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(list).OfType<MobileButton>().FirstOrDefault(b => b.IsVisible && b.Text == "Selected items: 2, 2"));
            // Both rows show as selected (their background follows ItemViewModel.IsSelected).
            await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(list).OfType<IBackgroundView>().Count(v => v.BackgroundColorFromSelection != Color.Default) == 2 ? list : null);
            // The selection button opens a menu through the user experience, and its Delete item
            // is then run.
            await HeadlessPlatform.InvokeAsync(() => selected.Command.Execute(null));
            await WaitForAsync(() => ux.Menus.Count == 1);
            await HeadlessPlatform.InvokeAsync(() => ux.Menus[0].Single(i => i.MenuName == MobileMenuItem.DefaultNameForDelete).Command.Execute(null));
            // Graz and Riga are the cities of Alpine Foods and Baltic Tools, so both server
            // records must be deleted.
            await WaitForAsync(() => Held("Graz").IsDeleted && Held("Riga").IsDeleted);
            // One confirmation covers both records.
            Assert.Equal(new[] { "Delete?" }, ux.Prompts.Select(p => p.Message));
            // The deleted records leave the selection.
            await ClientViewsTests.Phone.WaitForAsync(() => ClientViewsTests.Descendants(list).OfType<MobileButton>().FirstOrDefault(b => b.IsVisible && b.Text.StartsWith("Selected items: 0,")));
        }

        [Fact]
        public async Task AnEditedOrdersCustomerLookupOpensItsPageWithBothListViewsAndThePickedCustomerReachesTheStandIn()
        {
            // The shipped data holds exactly one order; Single fails otherwise.
            var order = (await _service.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Order" })).Single();
            // The lookup can only be changed while the order is being edited.
            await order.BeginEditAsync();
            var qs = QueryString.Create().SetApplicationService(_service.ControllerAddress, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            await qs.SetDataItemAsync(order);
            // The lookup is the ActionBox with a command that shows the order's current customer.
            var lookup = await ClientViewsTests.Phone.NavigateAsync<DataItemPage, ActionBox>(qs,
                p => ClientViewsTests.Descendants(p).OfType<ActionBox>().FirstOrDefault(b => b.Command != null && ClientViewsTests.Texts(b).Contains("Alpine Foods")));
            await HeadlessPlatform.InvokeAsync(() => lookup.Command.Execute(null));

            // Customer has two list views, so the lookup opens its page, which offers both; a tapped row is picked.
            var row = await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                && ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Picker>().Any(v => v.Items.SequenceEqual(new[] { "All", "By city" }))
                ? ClientViewsTests.Descendants(p).OfType<Xamarin.Forms.Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && ClientViewsTests.Texts(b.Parent).Contains("Baltic Tools")) : null);
            await HeadlessPlatform.InvokeAsync(() => ((IButtonController)row).SendClicked());

            // Back on the order's page, Save writes the picked customer to the stand-in.
            var save = await ClientViewsTests.Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && ClientViewsTests.Texts(p).Contains("Baltic Tools")
                ? ClientViewsTests.Descendants(p).OfType<MobileButton>().FirstOrDefault(b => ClientViewsTests.Texts(b).Contains("Save")) : null);
            await HeadlessPlatform.InvokeAsync(() => save.Command.Execute(null));
            await WaitForAsync(() => Held("A-1").Values.Values.Contains("Baltic Tools"));
        }

        /// <summary>A lookup that picks a value and commits, as the user would.</summary>
        public class PickingLookup : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Any call other than ShowLookup is ignored.
                if (method.Name != nameof(IUserExperience.ShowLookup))
                    return null;
                // args[0] is taken as the looked-up property, and args[3] as the workflow to run
                // when the pick is committed.
                var dip = (DataItemProperty)args[0];
                // Runs in the background, so ShowLookup returns before the value is set, as a real
                // lookup would.
                _ = Task.Run(async () => {
                    await dip.SetValueAsync("Bled");
                    await dip.DataItem.ExecuteWorkflowAsync((string)args[3]);
                });
                return null;
            }
        }

        [Fact]
        public async Task WorkflowSetterShowLookupAndEraserActOnARecordReadOnline()
        {
            var di = await ReadOnlineAsync("Alpine Foods");
            var mh = _service.MobileHost;
            var scope = new Dictionary<string, object> { ["di"] = di };

            // The Setter's "$City" key sets the City property of the record in scope as "di".
            await mh.ExecuteWorkflowAsync(@"{""Type"":""Setter"",""Name"":""di"",""$City"":""Linz""}", scope);
            await WaitForAsync(() => Held("Linz") != null);

            // Creates a proxy of IUserExperience backed by PickingLookup.
            _service.UserExperience = DispatchProxy.Create<IUserExperience, PickingLookup>();
            // With the picking proxy in place, ShowLookup sets City to "Bled" and commits through
            // the lookup's workflow.
            await mh.ExecuteWorkflowAsync(@"{""Type"":""ShowLookup"",""Name"":""di"",""PropertyName"":""City"",""Editing"":true}", scope);
            await WaitForAsync(() => Held("Bled") != null);

            // The Eraser deletes the record, and the delete must reach the server.
            await mh.ExecuteWorkflowAsync(@"{""Type"":""Eraser"",""Name"":""di""}", scope);
            await WaitForAsync(() => Held("Bled").IsDeleted);
        }

        /// <summary>A record of the object created by a workflow's Creator with the Setter values.</summary>
        private Task<object> CreateAsync(string objectName, string values) => _service.MobileHost.ExecuteWorkflowAsync(
            @"{""Type"":""Creator"",""Name"":""n"",""ObjectName"":""" + objectName + @""",""Activities"":[{""Type"":""Setter"",""Name"":""n""," + values + "}]}");

        [Fact]
        public async Task ARecordJustCreatedThenAtOnceSetErasedOrLinkedByAWorkflowReachesTheStandIn()
        {
            // Answers any confirmation; the final assertion still requires that none was asked.
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;
            MobileTask.AllowShowMessage.Set();
            // "b" is an existing customer that the orders created below are linked to.
            var scope = new Dictionary<string, object> { ["b"] = await ReadOnlineAsync("Baltic Tools") };
            // A race with the creation's upload: a few rounds.
            for (var i = 0; i < 3; i++)
            {
                // The Setter below runs straight after creation, while the creation's upload may
                // still be under way.
                scope["c"] = await CreateAsync("Customer", $@"""$Name"":""Nord {i}"",""$City"":""Oslo""");
                await _service.MobileHost.ExecuteWorkflowAsync($@"{{""Type"":""Setter"",""Name"":""c"",""$City"":""Bydgoszcz {i}""}}", scope);
                scope["e"] = await CreateAsync("Customer", $@"""$Name"":""Erased {i}""");
                await _service.MobileHost.ExecuteWorkflowAsync(@"{""Type"":""Eraser"",""Name"":""e""}", scope);
                scope["o"] = await CreateAsync("Order", $@"""$Number"":""R-{i}""");
                await _service.MobileHost.ExecuteWorkflowAsync(@"{""Type"":""Relation"",""Name"":""Orders"",""Parent"":""b"",""Link"":""o""}", scope);
                // Waits for the second City value and for the order's link to Baltic Tools on the
                // server.
                await WaitForAsync(() => Held($"Bydgoszcz {i}") != null && Held($"R-{i}")?.Values.Values.Contains("Baltic Tools") == true);
                // Passes when the erased record never reached the server (null) or reached it and
                // was deleted.
                await WaitForAsync(() => Held($"Erased {i}")?.IsDeleted != false);
            }
            // None of the races may surface a prompt.
            Assert.Empty(ux.Prompts);
        }

        [Fact]
        public async Task ARecordErasedByAWorkflowWhileAListReadsItStaysErasedOnTheDevice()
        {
            var c = (DataItem)await CreateAsync("Customer", @"""$Name"":""Erase Co""");
            // Created and synchronised first, so that a list read online returns a server copy of
            // it.
            await WaitForAsync(() => Held("Erase Co") != null && c.IsSynchronized);
            // A list reads it online (its import waits while the list holds it); a workflow erases it and the
            // delete is committed; the list's older copy, read then, does not bring it back, neither offline.
            using (var gdc = await _service.MobileHost.Data.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }))
            {
                await _service.MobileHost.ExecuteWorkflowAsync(@"{""Type"":""Eraser"",""Name"":""c""}", new Dictionary<string, object> { ["c"] = c });
                // Deleted on the server and no longer persistent on the device.
                await WaitForAsync(() => Held("Erase Co").IsDeleted && !c.IsPersistent);
                Assert.Null(await _service.MobileHost.Data.GetDataItemAsync(c.Id));
            }
            // Offline, the names come from the local database only, so a reimported copy would
            // show there.
            _service.SetIsOnline(false, "test");
            var names = new List<string>();
            foreach (var di in await _service.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Customer" }))
                names.Add(await di.GetStringAsync("Name"));
            Assert.DoesNotContain("Erase Co", names);
        }

        [Fact]
        public async Task AnOrderLinkedAndAtOnceUnlinkedByAWorkflowHasNoCustomerOnTheStandIn()
        {
            // A race with the uploads of the creation and of the link: a few rounds.
            for (var i = 0; i < 3; i++)
            {
                // The customer and the order are each created by their own workflow.
                var scope = new Dictionary<string, object> { ["p"] = await CreateAsync("Customer", $@"""$Name"":""Rel Co {i}"""), ["o"] = await CreateAsync("Order", $@"""$Number"":""RL-{i}""") };
                // A workflow given as an array runs a Link and then an Unlink of the same pair
                // straight away.
                await _service.MobileHost.ExecuteWorkflowAsync(@"[{""Type"":""Relation"",""Name"":""Orders"",""Parent"":""p"",""Link"":""o""},{""Type"":""Relation"",""Name"":""Orders"",""Parent"":""p"",""Unlink"":""o""}]", scope);
                // Waits until the order is synchronised and the server has it.
                await WaitForAsync(() => ((DataItem)scope["o"]).IsSynchronized && Held($"RL-{i}") != null);
                // The server's order must not keep the customer's name from the undone link.
                Assert.DoesNotContain($"Rel Co {i}", Held($"RL-{i}").Values.Values);
            }
        }

        [Fact]
        public async Task AnOrderCreatedAndEditedOfflineReachesTheStandInWithItsLastValuesOnGoingOnline()
        {
            var mh = _service.MobileHost;
            // Begins an edit, sets each name and value pair in order, and commits.
            async Task<DataItem> SaveAsync(DataItem di, params (string Name, object Value)[] values)
            {
                await di.BeginEditAsync();
                foreach (var (name, value) in values)
                    await di.SetValueAsync(name, value);
                await di.EndEditAsync();
                return di;
            }
            mh.SetIsOnline(false, "test");
            // The order of a customer also created offline is sent first as created, then its edit.
            var customer = await SaveAsync(await _service.Application.GetObject("Customer").CreateDataItemAsync(false, mh), ("Name", "Gamma"));
            // The order refers to a customer that is itself only local so far.
            var order = await SaveAsync(await _service.Application.GetObject("Order").CreateDataItemAsync(false, mh), ("Number", "D-200"), ("Customer", customer), ("Amount", 75m));
            // A second save of the same order, so the server must end up with the last amount, 80,
            // not 75.
            await SaveAsync(order, ("Amount", 80m));
            mh.SetIsOnline(true, "test");
            // Finds the order by its number; Contains compares decimals by value, so 80m matches
            // 80.00m.
            await WaitForAsync(() => Held("D-200")?.Values.Values.Contains(80.00m) == true);
        }

        [Fact]
        public async Task ARecordAddedOnThisDeviceShowsAnotherDevicesChangeAfterRefresh()
        {
            var ux = new RecordingUserExperience { Answer = true };
            _service.UserExperience = ux;
            var mh = _service.MobileHost;
            // [System.Add] opens the new record's page, which saves it.
            var order = await _service.Application.GetObject("Order").CreateDataItemAsync(false, mh);
            // Begins the edit of the new record as [System.Add] does before opening its page.
            await order.BeginEditAsync(false);
            mh.Task.NavigateToDataItem(order);
            // The recording user experience registers the navigation to the new record's page.
            await WaitForAsync(() => ux.Navigations.Count > 0);
            await order.SetValueAsync("Number", "C-100");
            await order.SetValueAsync("Amount", 250.50m);
            await order.EndEditAsync();
            // Version 1 is the server's first version of the record, the one the creation made.
            await WaitForAsync(() => Held("C-100")?.Version == 1);
            await WaitForAsync(() => order.IsSynchronized);

            // Changes the amount directly in the server's store, as another device would.
            await _store.UpdateRecordAsync(Held("C-100").Id, new Dictionary<string, string> { ["Amount"] = "300" });
            // The refresh must load the server's value into the record that was added here.
            await order.RefreshFromServerAsync(true, true);
            // Reads back through the data context; 300m equals the stored amount.
            Assert.Equal(300m, await (await mh.Data.GetDataItemAsync(order.Id)).GetValueAsync("Amount"));
        }

        [Fact]
        public async Task ARecordThatRefersToItselfIsReadAndImportedOncePerChange()
        {
            // The ZUS ZLA configuration of OrdersDefinitionTests, served: a customer whose Self (a
            // reference to a customer) is its own name.
            var folder = Path.Combine(MobileHost.Configuration.StorageRootDirectory, "self-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            MobileApplication app;
            using (var s = File.OpenRead(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName)))
                app = await MobileApplication.LoadAsync(s);
            // A new Id keeps this application apart from the one the default server serves.
            app.Id = Guid.NewGuid();
            // Self is a text property that borrows its ReferenceInfo from Order's Customer, which
            // makes it a reference to a customer.
            app.GetObject("Customer").Properties.Add(new MobileObjectProperty { Name = "Self", Type = MobileObjectType.Text, ReferenceInfo = app.GetObject("Order").GetProperty("Customer").ReferenceInfo });
            using (var s = File.Create(Path.Combine(folder, ControllerStore.ApplicationFileName)))
                await app.SaveAsync(s);
            File.Copy(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.UsersFileName), Path.Combine(folder, ControllerStore.UsersFileName));
            // The one customer's Self names itself.
            File.WriteAllText(Path.Combine(folder, ControllerStore.RecordsFileName), @"{""Customer"":[{""Name"":""Lima Labs"",""Self"":""Lima Labs""}]}");
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, folder);
            await server.StartAsync();
            SmartLogger.Initialize();
            // Records the log's length before the test, so that only lines written afterwards are
            // counted.
            var log = Path.Combine(SmartLogger.StorageLogsDirectory, "messages.log");
            var start = File.Exists(log) ? new FileInfo(log).Length : 0;
            ApplicationService service = null;
            try
            {
                service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(server.Urls.First() + "/"), app.Id);
                var lima = await ReadOnlineAsync("Lima Labs", service);

                // Read from a list, it is imported once; its reference to itself does not read it again and again.
                await Task.Delay(3000);
                NLog.LogManager.Flush();
                // FileShare.ReadWrite allows reading while the logger still has the file open.
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                reader.BaseStream.Position = start;
                // Counts the DelayedImport lines for this record's Id.
                var imports = reader.ReadToEnd().Split('\n').Count(l => l.Contains($"-> DelayedImport id: {lima.Id},"));
                // One or two imports are accepted; more would mean that the self reference keeps
                // reading the record again.
                Assert.InRange(imports, 1, 2);
            }
            finally
            {
                NLog.LogManager.Configuration = null; // closes the files
                // Stops the second service's monitor before its server goes away.
                service?.Connection.StopConnectionMonitor();
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }
    }
}
