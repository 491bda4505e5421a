using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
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
        static WizardTests() => TemporaryStorageConfiguration.EnsureRegistered();

        private WebApplication _server;
        private ControllerStore _studio;
        private Uri _controller;

        public async Task InitializeAsync()
        {
            var root = MobileHost.Configuration.StorageRootDirectory;
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            _server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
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
            var service = new ApplicationService { ControllerAddress = _controller };
            service.Connection.Configure(Guid.Empty, "en");
            var credentials = await service.PrepareLogOnAsync(Guid.Empty, "~", "~", "en");
            await credentials.SetValueAsync("UserName", ShippedDefinition.UserName);
            await credentials.SetValueAsync("Password", ShippedDefinition.UserPassword);
            await service.LogOnAsync(credentials);
            await service.DisposeAsync();
            PageState.NavigateToUri($"evdanex-app-studio://home/?controller={_controller}&appId={Guid.Empty}&username={ShippedDefinition.UserName}");
            var button = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                ? Descendants(p).OfType<MobileButton>().FirstOrDefault(b => b.Text == "Create application") : null);
            await HeadlessPlatform.InvokeAsync(() => button.Command.Execute(null));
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
    }
}
