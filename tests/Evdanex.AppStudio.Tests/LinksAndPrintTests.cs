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
using static Evdanex.AppStudio.Tests.ClientViewsTests;
using static Evdanex.AppStudio.Tests.ClientViewsTests.Phone;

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

        /// <summary>
        /// An application installed locally with one stored customer, as the log-on leaves it:
        /// its settings, its definition in its storage folder, its local database.
        /// </summary>
        private static async Task<(QueryString Query, DataItem Customer)> InstallAsync()
        {
            var customer = new MobileObject { Name = "Customer" };
            customer.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            customer.Properties.Add(new MobileObjectProperty { Name = "Name", tidDisplayName = "=Company", Type = MobileObjectType.Text });
            // The record's page shows its summary view, a list row its list item view; printing writes its form view (a list, its rows).
            foreach (var type in new[] { MobileObjectViewType.View, MobileObjectViewType.List, MobileObjectViewType.Form })
            {
                var view = new MobileObjectView { ViewType = type };
                view.CreateAndAddDefaultViewTab("=Main").ViewSections[0].ViewItems.Add(new ViewItemData("Name", 0, 0));
                customer.Views.Add(view);
            }
            // Its home page: a button to the customers' list.
            var home = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.HomePage), SystemName = MobileSystemObjectName.HomePage, IsVirtual = true };
            var homeView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            homeView.CreateAndAddDefaultViewTab().ViewSections[0].ViewItems.Add(new ViewItemNavigation { ObjectName = "Customer", ViewHints = { new GridLayoutHint { Column = 0, Row = 0 } } });
            home.Views.Add(homeView);
            customer.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Customer" } });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Customers", Objects = { home, customer } };
            var (qs, service) = await ClientViewsTests.InstallAsync(app);
            return (qs, await ClientViewsTests.StoreAsync(service, "Customer", ("Code", "C1"), ("Name", "Acme Ltd")));
        }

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
