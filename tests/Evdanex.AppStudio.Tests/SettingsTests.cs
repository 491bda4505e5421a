using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The settings pages (Applications, Language and appearance, About) and the side menu's
    /// recent items and local changes, on the headless phone, for an application installed
    /// locally (the helpers of ClientViewsTests start the phone and install it).
    /// </summary>
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public sealed class SettingsTests
    {
        /// <summary>An application with customers (a summary view, a list row view, a list).</summary>
        private static MobileApplication CreateApplication(string name)
        {
            var customer = new MobileObject { Name = "Customer" };
            customer.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            customer.Properties.Add(new MobileObjectProperty { Name = "Name", tidDisplayName = "=Company", Type = MobileObjectType.Text });
            foreach (var type in new[] { MobileObjectViewType.View, MobileObjectViewType.List })
            {
                var view = new MobileObjectView { ViewType = type };
                view.CreateAndAddDefaultViewTab("=Main").ViewSections[0].ViewItems.Add(new ViewItemData("Name", 0, 0));
                customer.Views.Add(view);
            }
            customer.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Customer" } });
            return new MobileApplication { Id = Guid.NewGuid(), Name = name, Objects = { customer } };
        }

        private static IEnumerable<MobileButton> Buttons(Element e, string text) =>
            Descendants(e).OfType<MobileButton>().Where(b => b.Text == text || Texts(b).Contains(text));

        /// <summary>Taps the button shown with the text, as the device does (its command).</summary>
        private static Task TapAsync(Element e, string text) =>
            HeadlessPlatform.InvokeAsync(() => Buttons(e, text).First(b => b.IsVisible).Command.Execute(null));

        private static Task<T> ShownAsync<T>(Func<T, bool> holds) where T : Page =>
            Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is T p && holds(p) ? p : null);

        [Fact]
        public async Task ApplicationsPageShowsTheCurrentApplicationAndListsTheInstalledOnes()
        {
            var app = CreateApplication("Apps " + Guid.NewGuid().ToString("N").Substring(0, 6));
            var (qs, _) = await InstallAsync(app);

            var page = await Phone.NavigateAsync<SettingsApplicationsPage, SettingsApplicationsPage>(qs, p => Texts(p).Contains(app.Name) ? p : null);
            await HeadlessPlatform.InvokeAsync(() =>
            {
                var texts = Texts(page);
                Assert.Contains("Current application", texts);
                Assert.Contains("https://controller.test/", texts);
                // Credentials are changed only for an application that goes online.
                Assert.Empty(Buttons(page, "Change credentials"));
            });

            await TapAsync(page, "Installed applications");
            await ShownAsync<StartPage>(p => p.FindByName<WrapLayout>("ListApplications").Children.Any(t => Texts(t).Contains(app.Name)));
        }

        [Fact]
        public async Task FontSizeAndColourModeAreKeptInTheSettingsAndApplied()
        {
            var (qs, service) = await InstallAsync(CreateApplication("Appearance"));
            var settings = SettingsContext.Current;
            var (fontSize, colorMode, userColorMode) = (settings.System.FontSize, settings.System.ColorMode, MobileHost.UserColorMode);
            try
            {
                var page = await Phone.NavigateAsync<SettingsLanguageAppearancePage, SettingsLanguageAppearancePage>(qs,
                    p => Descendants(p).OfType<ActionBox>().Any(b => Texts(b).Contains("Large")) ? p : null);

                await HeadlessPlatform.InvokeAsync(() => Descendants(page).OfType<ActionBox>().First(b => Texts(b).Contains("Large")).Command.Execute(null));
                // The page is built again (through the reload page), with the check mark at the size chosen.
                var reloaded = await ShownAsync<SettingsLanguageAppearancePage>(p => p != page && Descendants(p).OfType<ActionBox>().Any());
                await HeadlessPlatform.InvokeAsync(() =>
                {
                    var marked = Descendants(reloaded).OfType<ActionBox>().Where(b => Descendants(b).OfType<Evdanex.AppStudio.Client.Views.Image>().Single().IsVisible);
                    Assert.Equal(new[] { "Large" }, marked.SelectMany(Texts));
                });
                Assert.Equal(SystemSettings.FontSizeEnum.Large, settings.System.FontSize);
                // The views built from now on are scaled to it.
                Assert.Equal(10 * ViewBuilder.ToScale(SystemSettings.FontSizeEnum.Large), ViewBuilder.GetScaledValue(10, false), 6);

                await HeadlessPlatform.InvokeAsync(() =>
                {
                    var picker = Descendants(reloaded).OfType<Xamarin.Forms.Picker>().Single(p => p.Items.Contains("Dark"));
                    picker.SelectedIndex = picker.Items.IndexOf("Dark");
                });
                await ShownAsync<SettingsLanguageAppearancePage>(p => p != reloaded && Descendants(p).OfType<ActionBox>().Any());
                Assert.Equal(ThemeColorMode.Dark, settings.System.ColorMode);
                Assert.Equal(ThemeColorMode.Dark, MobileHost.UserColorMode);

                // Both are stored: the settings database holds them for the next start.
                using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(MobileHost.Configuration.StorageRootDirectory, "settings.sqlite3"));
                db.Open();
                using var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT [FontSize],[ColorMode] FROM [System]";
                using var r = cmd.ExecuteReader();
                Assert.True(r.Read());
                Assert.Equal((int)SystemSettings.FontSizeEnum.Large, r.GetInt32(0));
                Assert.Equal((int)ThemeColorMode.Dark, r.GetInt32(1));
            }
            finally
            {
                settings.System.FontSize = fontSize;
                settings.System.ColorMode = colorMode;
                settings.SubmitSystemChanges();
                MobileHost.UserColorMode = userColorMode;
                typeof(ViewBuilder).GetField("Scale", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, ViewBuilder.ToScale(fontSize));
            }
        }

        [Fact]
        public async Task AboutOpensTheLogsAsAZipClearsThemAndClearsTheApplicationsCache()
        {
            var (qs, service) = await InstallAsync(CreateApplication("About"));
            await StoreAsync(service, "Customer", ("Code", "C1"), ("Name", "Acme Ltd"));
            var database = Path.Combine(service.StoragePath, "data.sqlite3");
            Assert.True(File.Exists(database));
            // The log files the platform start sets up.
            if (SmartLogger.StorageLogsDirectory == null)
                SmartLogger.Initialize();
            var logs = SmartLogger.StorageLogsDirectory;
            File.WriteAllText(Path.Combine(logs, "settings-test.log"), "a line of the log");
            // The app's activity, which the platform's user experience opens other apps from.
            await HeadlessPlatform.InvokeAsync(() => new ObriNo.Droid.MainActivity());
            var page = await Phone.NavigateAsync<SettingsAboutPage, SettingsAboutPage>(qs, p => Buttons(p, "Open").Any() ? p : null);

            var started = new List<Android.Content.Intent>();
            void onStarted(Android.Content.Intent i) => started.Add(i);
            Android.Content.Context.ActivityStarted += onStarted;
            try
            {
                await TapAsync(page, "More");
                await TapAsync(page, "Open");
                await Phone.WaitForAsync(() => started.Count > 0 ? started : null);
            }
            finally
            {
                Android.Content.Context.ActivityStarted -= onStarted;
            }
            Assert.Equal("application/zip", started[0].Type);
            Assert.EndsWith("/logs.zip", started[0].Data.ToString());
            using (var zip = ZipFile.OpenRead(Path.Combine(logs, "logs.zip")))
                Assert.Contains("settings-test.log", zip.Entries.Select(e => e.Name));

            // Clearing the logs asks first.
            await TapAsync(page, "Clear");
            await TapAsync(await ShownAsync<SettingsAboutPage>(p => Buttons(p, "Delete").Any()), "Delete");
            await Phone.WaitForAsync(() => File.Exists(Path.Combine(logs, "settings-test.log")) ? null : logs);

            // Clearing the cache asks too, replaces the application's local database by an empty one and goes to the start page.
            await TapAsync(page, "Clear cache");
            await TapAsync(await ShownAsync<SettingsAboutPage>(p => Buttons(p, "Clear cache remove?").Any()), "Clear cache remove?");
            // The start page may hand on at once to an installed application (its log-on, or the
            // home page of one another test logged on), so the page after it is waited for.
            await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is { } p && !(p is SettingsAboutPage) && !(p is StartPage) ? p : null);
            Assert.Empty(await service.LocalCache.DatabaseSynchronizer.GetDataItemIdsAsync());
        }

        [Fact]
        public async Task TheMenusRecentItemsShowTheRecordsOpenedAndOpenOneAgain()
        {
            var (qs, service) = await InstallAsync(CreateApplication("Recent"));
            var first = await StoreAsync(service, "Customer", ("Code", "C1"), ("Name", "Acme Ltd"));
            var second = await StoreAsync(service, "Customer", ("Code", "C2"), ("Name", "Baltic Tools"));
            foreach (var (di, name) in new[] { (first, "Acme Ltd"), (second, "Baltic Tools") })
            {
                var q = qs.Clone();
                await q.SetDataItemAsync(di);
                await Phone.NavigateAsync<DataItemPage, DataItemPage>(q, p => Texts(p).Contains(name) ? p : null);
            }

            var page = HeadlessPlatform.FindShownPage();
            // The side menu's item (shown while the menu is open).
            await HeadlessPlatform.InvokeAsync(() => Buttons(page, "Recent items").Single().Command.Execute(null));
            // A flyout lists them, the last opened first; tapping one opens it.
            var boxes = await Phone.WaitForAsync(() =>
            {
                var b = Descendants(PageState.Current.RootFrame).OfType<ActionBox>().Where(x => x.IsBordered).ToArray();
                return b.Length == 2 && b.All(x => Texts(x).Contains("Acme Ltd") || Texts(x).Contains("Baltic Tools")) ? b : null;
            });
            await HeadlessPlatform.InvokeAsync(() =>
            {
                Assert.Contains("Baltic Tools", Texts(boxes[0]));
                Assert.Contains("Acme Ltd", Texts(boxes[1]));
                boxes[1].Command.Execute(null);
            });
            await ShownAsync<DataItemPage>(p => p != page && Texts(p).Contains("Acme Ltd"));
        }

        [Fact]
        public async Task TheMenusLocalChangesListTheRecordsNotYetSynchronized()
        {
            var app = CreateApplication("Changes");
            // The system objects every application carries: the list of local changes, and calls.
            app.Objects.Add(new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.LocalChange), SystemName = MobileSystemObjectName.LocalChange, IsVirtual = true });
            app.Objects.Add(new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Call), SystemName = MobileSystemObjectName.Call, IsVirtual = true });
            var (qs, service) = await InstallAsync(app);
            var changed = await StoreAsync(service, "Customer", ("Code", "C1"), ("Name", "Acme Ltd"));
            await qs.SetDataItemAsync(changed);
            var page = await Phone.NavigateAsync<DataItemPage, DataItemPage>(qs, p => Texts(p).Contains("Acme Ltd") ? p : null);
            // The side menu offers them while some are not synchronized.
            var show = await Phone.WaitForAsync(() => Buttons(page, "Show local changes").SingleOrDefault());
            await HeadlessPlatform.InvokeAsync(() => show.Command.Execute(null));

            // A row for the changed record, shown in its List view, not yet synchronized.
            var list = await ShownAsync<ListPage>(p => Descendants(p).OfType<DynamicView>().Any(v => (v.BindingContext as DataItem)?.Id == changed.Id && Texts(v).Contains("Acme Ltd")));
            var item = await HeadlessPlatform.InvokeAsync(() => Descendants(list).OfType<DynamicView>().Select(v => v.BindingContext).OfType<DataItem>().Single());
            Assert.Equal("Customer", item.ObjectName);
            Assert.Equal(SynchronizationState.NotSynchronized, item.SynchronizationState);
        }
    }
}
