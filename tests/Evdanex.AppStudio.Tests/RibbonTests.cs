/*
 * Starts the controller program on a free loopback port before each test and stops it afterwards.
 * The test then drives the phone client to the home page and waits until that page hides its Edit
 * and Delete buttons. The static constructor registers the temporary storage configuration before
 * any member of the class runs, so the server and the client in this process share one storage
 * root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;
using static Evdanex.AppStudio.Tests.ClientViewsTests.Phone;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// A page's ribbon on the phone, against the controller stand-in (in this process).
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class RibbonTests : IAsyncLifetime
    {
        static RibbonTests() => TemporaryStorageConfiguration.EnsureRegistered();

        private WebApplication _server;
        private Uri _controller;

        public async Task InitializeAsync()
        {
            // The root comes from the registered configuration, so every test run gets its own
            // folder under the temporary path.
            Directory.CreateDirectory(MobileHost.Configuration.StorageRootDirectory);
            // Port 0 lets the operating system choose a free port. The address actually bound is
            // read back from the server's Urls once it has started.
            _server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await _server.StartAsync();
            _controller = new Uri(_server.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            await _server.StopAsync();
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task TheHomePageOffersNoEditOrDeleteItsUserMayNotRun()
        {
            await StartAsync();
            // The log-on service is only needed for its effect and is disposed at once. The page
            // is then reached from the URI alone, which names the controller, the application and
            // the user.
            var service = await ControllerServerTests.LogOnAsDemoAsync(_controller, ShippedDefinition.ApplicationId);
            await service.DisposeAsync();
            // The wait yields the shown data item page only when exactly two of its buttons named
            // for update or delete are invisible. Any other page, or any other count, gives null.
            PageState.NavigateToUri($"evdanex-app-studio://home/?controller={_controller}&appId={ShippedDefinition.ApplicationId}&username={ShippedDefinition.UserName}");

            // The role grants nothing on the home object: its ribbon's Edit and Delete are hidden.
            await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p
                && Descendants(p).OfType<MobileButton>().Where(b => b.ActionItem?.MenuName is MobileMenuItem.DefaultNameForUpdate or MobileMenuItem.DefaultNameForDelete)
                    .Count(b => !b.IsVisible) == 2 ? p : null);
        }
    }
}
