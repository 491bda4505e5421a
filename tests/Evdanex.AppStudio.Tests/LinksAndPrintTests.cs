using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Label = Xamarin.Forms.Label;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// App links (PageState.NavigateToUri, as the activity hands them on) and printing (the side
    /// menu's print item) in an application installed locally, on the headless phone.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class LinksAndPrintTests
    {
        static LinksAndPrintTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>The program started on the headless phone, once for the tests that show pages.</summary>
        private static Task StartAsync() => ClientViewsTests.Phone.StartAsync();

        private static IEnumerable<Element> Descendants(Element e)
        {
            var children = e is Xamarin.Forms.Layout layout ? layout.Children.Cast<Element>() : ((IElementController)e).LogicalChildren;
            foreach (var c in children)
            {
                yield return c;
                foreach (var d in Descendants(c))
                    yield return d;
            }
        }

        private static async Task<T> WaitForAsync<T>(Func<T> find) where T : class
        {
            for (var i = 0; i < 200; i++)
            {
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(50));
                var found = await HeadlessPlatform.InvokeAsync(find);
                if (found != null)
                    return found;
            }
            throw new TimeoutException("The page never showed what the test looks for.");
        }

        /// <summary>
        /// An application installed locally with one stored customer, as the log-on leaves it:
        /// its settings, its definition in its storage folder, its local database.
        /// </summary>
        private static async Task<(QueryString Query, DataItem Customer)> InstallAsync()
        {
            await StartAsync();
            var customer = new MobileObject { Name = "Customer" };
            customer.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            customer.Properties.Add(new MobileObjectProperty { Name = "Name", tidDisplayName = "=Company", Type = MobileObjectType.Text });
            // The record's page shows its summary view, a list row its list item view; printing writes its form view (a list, its rows).
            foreach (var type in new[] { MobileObjectViewType.SummaryView, MobileObjectViewType.ListItem, MobileObjectViewType.Form })
            {
                var view = new MobileObjectView { ViewType = type };
                view.CreateAndAddDefaultViewTab("=Main").ViewSections[0].ViewItems.Add(new ViewItemData("Name", 0, 0));
                customer.Views.Add(view);
            }
            // Its home page: a button to the customers' list.
            var home = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.HomePage), SystemName = MobileSystemObjectName.HomePage, IsVirtual = true };
            var homeView = new MobileObjectView { ViewType = MobileObjectViewType.SummaryView };
            homeView.CreateAndAddDefaultViewTab().ViewSections[0].ViewItems.Add(new ViewItemNavigation { ObjectName = "Customer", ViewHints = { new GridLayoutHint { Column = 0, Row = 0 } } });
            home.Views.Add(homeView);
            customer.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Customer" } });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Customers", Objects = { home, customer } };
            new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            var controller = new Uri("https://controller.test/");
            SettingsContext.Current.InsertOrReplace(new ApplicationSettings
            {
                ControllerAddress = controller, Id = app.Id, UserName = "tester", Name = app.Name,
                DescriptionHeader = app.Name, IsOnline = false, AllowOnline = false, AllowOffline = true,
            });
            var settings = SettingsContext.Current.GetApplication(controller, app.Id, "tester");
            var path = ApplicationService.GetApplicationPath(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = File.Create(path))
                await app.SaveAsync(f);
            var qs = QueryString.Create().SetApplicationService(controller, app.Id, "tester");
            var service = await ApplicationService.FromPageStateAsync(qs, null, true, false, nameof(LinksAndPrintTests));
            var di = await service.Application.GetObject("Customer").CreateDataItemAsync(service.MobileHost);
            await di.BeginEditAsync();
            await di.SetValueAsync("Code", "C1");
            await di.SetValueAsync("Name", "Acme Ltd");
            await di.EndEditAsync();
            return (qs, di);
        }

        private static string[] Texts(Element e) => Descendants(e).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        [Fact]
        public async Task ADataItemLinkOpensTheRecordOfTheApplicationItNames()
        {
            var (qs, customer) = await InstallAsync();
            // The link names the application (controller, id, user) and the record's id in its local database.
            qs.SetValue(QueryStringExtensions.ItemId, customer.Id);

            PageState.NavigateToUri("DataItem?" + qs);

            var page = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && Texts(p).Contains("Acme Ltd") ? p : null);
            Assert.Same(customer.MobileHost.ApplicationService, page.PageState.Service);
        }

        [Fact]
        public async Task AHomeLinkOpensTheHomePageOfTheApplicationItNamesNotOfThePageShown()
        {
            var (_, customer) = await InstallAsync();
            var service = customer.MobileHost.ApplicationService;

            PageState.NavigateToUri($"evdanex-app-studio://home/?controller={service.ControllerAddress}&appId={service.Application.Id}&username={service.CurrentUserName}");

            var shown = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && p.PageState is DataItemPage.DataItemPageState s && s.DialogItem != null ? s : null);
            Assert.Same(service, shown.Service);
            Assert.Equal(MobileSystemObjectName.HomePage, shown.DialogItem.MobileObject.SystemName);
        }

        [Fact]
        public async Task TheMenusPrintItemWritesTheRecordsPrintPageAndOpensItInAnotherApp()
        {
            var (qs, customer) = await InstallAsync();
            await qs.SetDataItemAsync(customer);
            await HeadlessPlatform.InvokeAsync(() => PageState.Current.Navigate<DataItemPage>(qs));
            var page = await WaitForAsync(() => HeadlessPlatform.FindShownPage() is DataItemPage p && Texts(p).Contains("Acme Ltd") ? p : null);
            // The app's activity, which the platform's user experience opens other apps from.
            await HeadlessPlatform.InvokeAsync(() => new ObriNo.Droid.MainActivity());

            var started = new List<Android.Content.Intent>();
            void onStarted(Android.Content.Intent i) => started.Add(i);
            Android.Content.Context.ActivityStarted += onStarted;
            try
            {
                // The side menu's print item.
                var printItem = await WaitForAsync(() => Descendants(page).OfType<MobileButton>().FirstOrDefault(b => Texts(b).Contains("Print")));
                await HeadlessPlatform.InvokeAsync(() => printItem.Command.Execute(null));
                await WaitForAsync(() => started.Count > 0 ? started : null);
            }
            finally
            {
                Android.Content.Context.ActivityStarted -= onStarted;
            }

            // The progress shown while the page is written went without an error.
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
            Assert.Null(HeadlessPlatform.OpenDialog);
            var print = Path.Combine(customer.MobileHost.ApplicationService.StoragePath, "print.html");
            Assert.Equal("text/html", started[0].Type);
            Assert.EndsWith("/print.html", started[0].Data.ToString());
            var html = File.ReadAllText(print);
            Assert.Contains("Acme Ltd", html);
            Assert.Contains("window.print()", html);
        }
    }
}
