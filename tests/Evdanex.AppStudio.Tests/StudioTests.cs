using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The studio's own application, served by the controller stand-in in this process: demo logs
    /// on to it and a definition file opens for design in it.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class StudioTests
    {
        static StudioTests() => TemporaryStorageConfiguration.EnsureRegistered();

        [Fact]
        public async Task DemoLogsOnToTheStudioAndADefinitionOpensForDesign()
        {
            var root = MobileHost.Configuration.StorageRootDirectory;
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            var path = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N") + ".mcapp");
            try
            {
                var service = new ApplicationService { ControllerAddress = new Uri(server.Urls.First() + "/") };
                service.Connection.Configure(Guid.Empty, "en");
                var credentials = await service.PrepareLogOnAsync(Guid.Empty, "~", "~", "en");
                await credentials.SetValueAsync("UserName", ShippedDefinition.UserName);
                await credentials.SetValueAsync("Password", ShippedDefinition.UserPassword);
                await service.LogOnAsync(credentials);
                // The translation editor of the developer tools needs the Translator role.
                Assert.True(service.CurrentUser.HasRole(StudioDefinition.TranslatorRoleName));

                File.Copy(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName), path);
                var ds = await DesignerService.CreateAsync(service, path);
                // The application's record lists its objects; an object's record its views, each
                // with the designer's panel of the view.
                var objects = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
                var customer = objects.Single(o => o.DataContext is MobileObject mo && mo.Name == "Customer");
                var views = await ds.MobileHost.Data.GetDataAsync(new Model.Worker.GetDataRequest { Query = new MobileQueryForDetails(customer, "Views") });
                Assert.Equal(((MobileObject)customer.DataContext).Views.Count, views.Count);
                var view = await views.GetItemAsync(0);
                Assert.Equal("View", view.MobileObject.GetView(MobileObjectViewType.SummaryView).GetAllViewItems().OfType<ViewItemPartialView>().First().ViewName);
            }
            finally
            {
                File.Delete(path);
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }
    }
}
