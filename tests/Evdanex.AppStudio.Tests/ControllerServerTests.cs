using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The client's ApplicationService and ApplicationHubClient against the controller stand-in,
    /// run in this process on a free loopback port.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class ControllerServerTests : IAsyncLifetime
    {
        static ControllerServerTests() => TemporaryStorageConfiguration.EnsureRegistered();

        private WebApplication _server;
        private ControllerStore _store;
        private Uri _controller;

        public async Task InitializeAsync()
        {
            // The program's storage root exists on a device; the hub list is cached in it.
            var root = MobileHost.Configuration.StorageRootDirectory;
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            _server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            _store = (ControllerStore)_server.Services.GetService(typeof(ControllerStore));
            await _server.StartAsync();
            _controller = new Uri(_server.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            await _server.StopAsync();
            await _server.DisposeAsync();
        }

        /// <summary>Demo logs on to the stand-in's application of that id, as the log-on page does.</summary>
        internal static async Task<ApplicationService> LogOnAsDemoAsync(Uri controller, Guid appId)
        {
            var service = new ApplicationService { ControllerAddress = controller };
            service.Connection.Configure(appId, "en");
            var credentials = await service.PrepareLogOnAsync(appId, "~", "~", "en");
            await credentials.SetValueAsync("UserName", ShippedDefinition.UserName);
            await credentials.SetValueAsync("Password", ShippedDefinition.UserPassword);
            await service.LogOnAsync(credentials);
            return service;
        }

        private async Task<(ApplicationService Service, DataItem Credentials)> PrepareAsync()
        {
            var service = new ApplicationService { ControllerAddress = _controller };
            service.Connection.Configure(ShippedDefinition.ApplicationId, "en");
            var credentials = await service.PrepareLogOnAsync(ShippedDefinition.ApplicationId, "~", "~", "en");
            await credentials.SetValueAsync("UserName", ShippedDefinition.UserName);
            return (service, credentials);
        }

        [Fact]
        public async Task LogsOnReadsAndSynchronisesThroughTheHub()
        {
            var (service, credentials) = await PrepareAsync();
            try
            {
                // A wrong password is refused as access denied, and the connection stays unauthenticated.
                await credentials.SetValueAsync("Password", "wrong");
                var denied = await Assert.ThrowsAsync<MobileException>(() => service.LogOnAsync(credentials));
                Assert.True(denied.IsAccessDenied);

                await credentials.SetValueAsync("Password", ShippedDefinition.UserPassword);
                await service.LogOnAsync(credentials);
                Assert.Equal(ShippedDefinition.UserName, service.CurrentUser.Name);
                // The execute definition was pushed by the server.
                Assert.Equal(_store.Application.Version, service.Application.Version);
                Assert.NotNull(service.Application.GetObject("Order"));

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Online read as a GetDataResult, a page at a time with a continuation token.
                var query = new MobileQuery { ObjectName = "Customer" };
                var first = await service.Connection.GetDataAsync(new GetDataRequest { Query = query, PageMaxCount = 1, Type = GetDataRequestType.DataItems | GetDataRequestType.TotalCount }, null, false, false, cts.Token);
                Assert.Equal(2, first.TotalCount);
                Assert.Single(first.Items);
                Assert.NotNull(first.ContinuationToken);
                var second = await service.Connection.GetDataAsync(new GetDataRequest { Query = query }, first.ContinuationToken, false, false, cts.Token);
                Assert.Null(second.ContinuationToken);
                var names = new[] { await first.Items[0].GetStringAsync("Name"), await second.Items.Single().GetStringAsync("Name") };
                Assert.Equal(new[] { "Alpine Foods", "Baltic Tools" }, names.OrderBy(n => n));
                // A record read online is named from its key (a list row without a row view shows it).
                Assert.Equal(names[0], first.Items[0].Name);
                // A list shows it through its data context, with the service's host (its views translate).
                using (var gdc = await GetDataContext.CreateAsync(service, first))
                    Assert.Same(service.MobileHost, (await gdc.GetItemAsync(0)).MobileHost);

                // The data-cache read (a DataSync stream into the local database) waits for the
                // database state sent after log on.
                var cached = await service.Connection.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Order" } }, null, false, true, cts.Token);
                Assert.Equal("A-1", await cached.Items.Single().GetStringAsync("Number"));

                // A record created offline-first gets a client id, then synchronises: the server
                // holds it under an id of its own range and the local change is gone.
                var customer = service.Application.GetObject("Customer");
                var di = await customer.CreateDataItemAsync(false, service.MobileHost);
                await di.BeginEditAsync();
                await di.SetValueAsync("Name", "Coastal Ltd");
                await di.SetValueAsync("City", "Split");
                await di.EndEditAsync();
                Assert.True(di.Id >= Runtime.Data.DatabaseSynchronizer.FirstNewSystemId);
                // Saving online starts the upload already; the explicit call joins it.
                await service.LocalCache.SynchronizationService.SynchronizeAsync(di.Id);
                var ds = service.LocalCache.DatabaseSynchronizer;
                for (var i = 0; i < 200 && await ds.GetDataItemChangeAsync(di.Id) is DataItemChange pending; i++)
                {
                    Assert.True(pending.SynchronizationState != SynchronizationState.Error, pending.SynchronizationMessage);
                    await Task.Delay(50);
                }
                var held = _store.Records.Values.Single(r => r.Values.Values.Contains("Coastal Ltd"));
                Assert.True(held.Id > 0 && held.Id < Runtime.Data.DatabaseSynchronizer.FirstNewSystemId);
                Assert.Equal(1, held.Version);
                Assert.Null(await service.LocalCache.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id));
                Assert.Equal(1, (await service.LocalCache.DatabaseSynchronizer.GetDataItemInfoAsync(di.Id, false, "test")).Version);

                // Read back, the record keeps the id this client database chose for it.
                var ids = (await service.Connection.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }, null, false, false, cts.Token)).Items.Select(i => i.Id).ToList();
                Assert.Contains(di.Id, ids);
                Assert.DoesNotContain(held.Id, ids);

                // A change made on the stand-in reaches the client on a refresh of the record,
                // under the client's own id.
                await _store.UpdateRecordAsync(held.Id, new System.Collections.Generic.Dictionary<string, string> { ["City"] = "Zadar" });
                await service.LocalCache.SynchronizationService.SynchronizeAsync(di.Id, upload: false, download: true);
                Assert.Equal(2, (await service.LocalCache.DatabaseSynchronizer.GetDataItemInfoAsync(di.Id, false, "test")).Version);
                service.LocalCache.Clear();
                var local = await service.LocalCache.GetDataItemAsync(di.Id);
                Assert.Equal("Zadar", await local.GetStringAsync("City"));
                // What the client has received is no change any more; a later one is.
                Assert.Null(await service.Connection.GetDataChangeAsync(cts.Token));
                await _store.UpdateRecordAsync(held.Id, new System.Collections.Generic.Dictionary<string, string> { ["City"] = "Pula" });
                Assert.NotNull(await service.Connection.GetDataChangeAsync(cts.Token));
            }
            finally
            {
                service.Connection.StopConnectionMonitor();
            }
        }

        [Fact]
        public async Task LogOnInstallsTheApplicationThatOpensAgainFromItsSettings()
        {
            var (service, credentials) = await PrepareAsync();
            await credentials.SetValueAsync("Password", ShippedDefinition.UserPassword);
            await service.LogOnAsync(credentials);
            // Installed: the settings of (controller, application, user) with the credentials,
            // and the pushed definition in the application's own folder.
            var settings = SettingsContext.Current.GetApplication(_controller, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            Assert.NotNull(settings.Credentials);
            Assert.True(File.Exists(ApplicationService.GetApplicationPath(settings)));
            await service.DisposeAsync();

            // The next start opens it as a page does (home of the installed application): from
            // the file, logged on again with the saved credentials by its own connection.
            var qs = Net.QueryString.Create(null).SetApplicationService(_controller, ShippedDefinition.ApplicationId, ShippedDefinition.UserName);
            var reopened = await ApplicationService.FromPageStateAsync(qs, null, true, false, "test");
            try
            {
                Assert.NotSame(service, reopened);
                Assert.Equal(_store.Application.Version, reopened.Application.Version);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var cached = await reopened.Connection.GetDataAsync(new GetDataRequest { Query = new MobileQuery { ObjectName = "Customer" } }, null, false, true, cts.Token);
                Assert.Equal(2, cached.Items.Count);
                Assert.Equal(ShippedDefinition.UserName, reopened.CurrentUser.Name);
            }
            finally
            {
                reopened.Connection.StopConnectionMonitor();
            }
        }
    }
}
