/*
 * Runs the studio's wizard on the headless phone against a controller server started in this
 * process on a loopback port. xUnit makes a new instance for each test, so InitializeAsync and
 * DisposeAsync give every test its own server, whose store for Guid.Empty (the studio application)
 * the tests inspect. OpenDialogAsync logs on as demo, opens the studio's home page by URI and taps
 * "Create application". The tests then set the dialog's values, run its commands by name and poll
 * with UntilAsync until IsValid holds, and FinalizeAsync checks the record and the definition
 * uploaded to the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;
using static Evdanex.AppStudio.Tests.ClientViewsTests.Phone;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The studio's wizard (Dialog.CreateApplication of the studio application) on the phone
    /// against the controller stand-in in this process: create an application from the stand-in
    /// worker's database, and import one from a definition file.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class WizardTests : IAsyncLifetime
    {
        /// <summary>
        /// Runs once before the first instance is made, so the registration is in place when
        /// InitializeAsync reads MobileHost.Configuration.
        /// </summary>
        static WizardTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// Started in InitializeAsync and stopped in DisposeAsync, once per test.
        /// </summary>
        private WebApplication _server;
        /// <summary>
        /// The store of the studio application; FinalizeAsync reads its Records and Files.
        /// </summary>
        private ControllerStore _studio;
        /// <summary>
        /// The server's base address with a trailing slash, used both for logging on and in the
        /// home page URI.
        /// </summary>
        private Uri _controller;

        public async Task InitializeAsync()
        {
            var root = MobileHost.Configuration.StorageRootDirectory;
            // An empty or null root is not created.
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            // Port 0 lets the system choose a free port; the address actually bound is read from
            // Urls once the server has started.
            _server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            // The stores are registered as one dictionary keyed by application id; the indexer
            // throws if there is no entry for Guid.Empty.
            _studio = ((Dictionary<Guid, ControllerStore>)_server.Services.GetService(typeof(Dictionary<Guid, ControllerStore>)))[Guid.Empty];
            await _server.StartAsync();
            _controller = new Uri(_server.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            await _server.StopAsync();
            await _server.DisposeAsync();
        }

        /// <summary>The studio logged on as demo, its home page shown, and the wizard's dialog opened from it.</summary>
        private async Task<DataItem> OpenDialogAsync()
        {
            await StartAsync();
            // The service is needed only to log on, and is disposed at once.
            var service = await ControllerServerTests.LogOnAsDemoAsync(_controller, Guid.Empty);
            await service.DisposeAsync();
            // _controller already ends with "/", so the query value is the full base address.
            PageState.NavigateToUri($"evdanex-app-studio://home/?controller={_controller}&appId={Guid.Empty}&username={ShippedDefinition.UserName}");
            // Returning null keeps WaitForAsync polling until a DataItemPage shows the button.
            var button = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                ? Descendants(p).OfType<MobileButton>().FirstOrDefault(b => b.Text == "Create application") : null);
            await HeadlessPlatform.InvokeAsync(() => button.Command.Execute(null));
            // Waits until the shown page's state holds the dialog object, so the home page that is
            // still shown is not taken for it.
            var page = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && p.PageState is DataItemPage.DataItemPageState s
                && s.DataItem?.ObjectName == StudioWizardDefinition.DialogName ? s : null);
            return page.DataItem;
        }

        [Fact]
        public async Task TheStudiosHomePageOpensTheWizardsDialog()
        {
            var dialog = await OpenDialogAsync();
            // The dialog is the studio's, whose commands the wizard handles (an application with no id).
            Assert.Equal(Guid.Empty, dialog.MobileHost.Application.Id);
        }

        /// <summary>
        /// Looks the command up on the dialog by name and runs it on the UI thread.
        /// </summary>
        private static Task RunAsync(DataItem dialog, string command) => HeadlessPlatform.InvokeAsync(() => dialog.Command[command].Execute(null));

        private static async Task UntilAsync(Func<Task<bool>> done)
        {
            // The condition is checked before each 50 ms idle wait; once 60 seconds of wall-clock
            // time have passed without it holding, a TimeoutException ends the test.
            for (var until = DateTime.UtcNow.AddSeconds(60); !await done(); await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(50)))
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("The wizard never got there.");
        }

        /// <summary>
        /// Returns null when no button matches, which keeps WaitForAsync polling.
        /// </summary>
        private static MobileButton Button(Func<MobileButton, bool> which) =>
            Descendants(HeadlessPlatform.FindShownPage()).OfType<MobileButton>().FirstOrDefault(which);

        /// <summary>
        /// Finalize: the dialog's application becomes an Application record, which opens; the
        /// stand-in holds the record and, uploaded by its synchronisation, its definition file.
        /// </summary>
        private async Task<MobileApplication> FinalizeAsync(DataItem dialog, string name)
        {
            await RunAsync(dialog, "CreateApplication-Step5-CreateFinalize");
            var record = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && p.PageState is DataItemPage.DataItemPageState s
                && s.DataItem?.ObjectName == StudioWizardDefinition.ApplicationName ? s.DataItem : null);
            Assert.Equal(name, await record.GetStringAsync("Name"));
            Assert.Contains(_studio.Records.Values, r => r.Name == name);
            byte[] file = null;
            // The server fills Files from its own threads, so it is read under its lock; the test
            // waits until the upload made by synchronisation arrives.
            await UntilAsync(() => { lock (_studio.Files) file = _studio.Files.Values.FirstOrDefault(); return Task.FromResult(file != null); });
            // Parses the uploaded bytes back into an application, so the callers can check which
            // objects it has.
            return await MobileApplication.LoadAsync(new MemoryStream(file));
        }

        [Fact]
        public async Task CreateBuildsAnApplicationOfTheWorkersTablesAndFinalizeUploadsIt()
        {
            var dialog = await OpenDialogAsync();
            await dialog.SetValueAsync("WorkerAddress", "demo");
            await dialog.SetValueAsync("AdapterId", "PostgreSQL");
            // Step1 needs the worker address and the adapter set beforehand.
            await RunAsync(dialog, "CreateApplication-Step1-DataSource");
            // The adapter's log-on record with the demo credentials; its commit checks them.
            var done = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && p.PageState is DataItemPage.DataItemPageState s
                && s.DataItem?.ObjectName == StandInWorker.LogOnObjectName ? Button(b => b.Text == "Done") : null);
            // Done commits the log-on record, which checks the demo credentials.
            await HeadlessPlatform.InvokeAsync(() => done.Command.Execute(null));
            // The multi-select lookup of the objects commits with its refresh button; Step4 then
            // builds the application of the selected tables.
            var commit = await WaitForAsync(() => Button(b => b.SystemImage == SystemImage.Refresh));
            await HeadlessPlatform.InvokeAsync(() => commit.Command.Execute(null));
            // Each poll reads IsValid from the dialog again.
            await UntilAsync(() => dialog.GetBooleanAsync("IsValid"));
            await dialog.SetValueAsync("Name", "Shop");
            var app = await FinalizeAsync(dialog, "Shop");
            Assert.NotNull(app.GetObject("Customer", false));
            Assert.NotNull(app.GetObject("Order", false));
        }

        [Fact]
        public async Task RevertingAgainAfterAnEditInPlaceGivesTheSystemObjectsDraftBack()
        {
            var service = await ControllerServerTests.LogOnAsDemoAsync(_controller, Guid.Empty);
            try
            {
                // Drives the generator directly on the logged-on connection, without the phone.
                var generator = new ApplicationGenerator(service.Connection);
                await generator.Step1_DataSources_Async(null, "Shop", "demo", "PostgreSQL", null);
                var credentials = await generator.MobileApplication.GetObject(StandInWorker.LogOnObjectName).CreateDataItemAsync();
                foreach (var kv in StandInWorker.DemoCredentials)
                    await credentials.SetValueAsync(kv.Key, kv.Value);
                // Step2 has to succeed with the demo credentials before there is a result to
                // revert to.
                Assert.True(await generator.Step2_SystemObjects_Async(credentials));

                // The first revert returns to the Step2 result; after the name is edited in place,
                // the second revert must bring back "Shop".
                generator.RevertToStep2Result();
                generator.MobileApplication.Name = "Changed";
                generator.RevertToStep2Result();
                Assert.Equal("Shop", generator.MobileApplication.Name);
            }
            finally
            {
                await service.DisposeAsync();
            }
        }

        [Fact]
        public async Task ImportTakesThePickedDefinitionAndFinalizeUploadsIt()
        {
            var dialog = await OpenDialogAsync();
            // The device's file picker is replaced so that it returns the shipped definition file,
            // and it is restored in finally even if the wait times out.
            var picked = Xamarin.Essentials.StandInDevice.PickFile;
            Xamarin.Essentials.StandInDevice.PickFile = _ => Task.FromResult(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName));
            try
            {
                await RunAsync(dialog, "ImportApplication-Step1");
                await UntilAsync(() => dialog.GetBooleanAsync("IsValid"));
            }
            finally
            {
                Xamarin.Essentials.StandInDevice.PickFile = picked;
            }
            // "Orders" is the name of the application in the picked definition.
            var app = await FinalizeAsync(dialog, "Orders");
            Assert.NotNull(app.GetObject("Delivery", false));
        }
    }
}
