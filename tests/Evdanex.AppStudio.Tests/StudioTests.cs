/*
 * Runs the studio end to end in one process. Each test starts the controller program on a loopback
 * port and logs the demo user on to it; most then go through InDesignerAsync, which opens a
 * temporary copy of the default definition file in a designer shown on the headless phone. The
 * tests find views by walking the shown page's descendants and their texts. They run commands on
 * the UI thread through HeadlessPlatform.InvokeAsync and poll with Phone.WaitForAsync until the
 * page or the designed model reaches the expected state. Temporary files are deleted and servers
 * stopped and disposed in finally blocks, whether the body passes or throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Compression;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.ControllerServer;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Evdanex.AppStudio.Tests.ClientViewsTests;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The studio's own application, served by the controller stand-in in this process: demo logs
    /// on to it and a definition file opens for design in it.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class StudioTests
    {
        /// <summary>
        /// Runs once, before the first test of the class, so the registration done by
        /// TemporaryStorageConfiguration.EnsureRegistered is in place for every test here.
        /// </summary>
        static StudioTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// Runs the body on the phone with a copy of Orders' definition opened for design, as the
        /// activity opens a definition file, in the studio demo logged on to.
        /// </summary>
        private static async Task InDesignerAsync(Func<DesignerService, Task> body)
        {
            // Starts the headless phone whose UI thread the navigation and the body's page lookups
            // run on.
            await Phone.StartAsync();
            // Port 0 lets the system choose a free port, so the real address is read back from
            // server.Urls after the start rather than assumed; the definitions come from the
            // default folder.
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            // The first bound URL gets a trailing slash so relative paths resolve under it rather
            // than replacing its last segment; the returned service is the demo user's session,
            // whose user experience drives the navigation below.
            var service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(server.Urls.First() + "/"), Guid.Empty);
            // A new name on each run keeps copies from different tests apart; the designer opens
            // this copy, not the file in the definition folder.
            var path = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N") + ".mcapp");
            File.Copy(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName), path);
            try
            {
                // The page shown may still be that of the previous test's designer: the body waits
                // for the new designer's home page, which would else come over the body's pages.
                var before = await HeadlessPlatform.InvokeAsync(() => PageState.Current?.Service);
                // The Path query value names the copied definition file for the designer service
                // to open.
                await HeadlessPlatform.InvokeAsync(() => service.UserExperience.Navigate(NavigationTarget.DesignerService, QueryString.Create().SetValue("Path", path)));
                // The wait yields only a DesignerService other than the one captured above, so a
                // designer left from the previous test is never handed to the body; WaitForAsync
                // keeps polling while the lambda returns null.
                await body(await Phone.WaitForAsync(() => PageState.Current?.Service is DesignerService ds && ds != before ? ds : null));
            }
            finally
            {
                // The copy is deleted before the server is stopped and disposed; this runs whether
                // the body passed or threw.
                File.Delete(path);
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        [Fact]
        public async Task DemoLogsOnToTheStudioAndADefinitionOpensForDesign()
        {
            // A null or empty root is left alone; otherwise the folder exists before the designer
            // service below is created.
            var root = MobileHost.Configuration.StorageRootDirectory;
            if (!string.IsNullOrEmpty(root))
                Directory.CreateDirectory(root);
            // Same loopback server on a system-chosen port as InDesignerAsync, but here it is
            // driven without the phone.
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            var path = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N") + ".mcapp");
            try
            {
                // Logged on inside the try, so a failed log-on still reaches the shutdown in
                // finally.
                var service = await ControllerServerTests.LogOnAsDemoAsync(new Uri(server.Urls.First() + "/"), Guid.Empty);
                // The translation editor of the developer tools needs the Translator role.
                Assert.True(service.CurrentUser.HasRole(StudioDefinition.TranslatorRoleName));

                File.Copy(Path.Combine(Program.DefaultDefinitionFolder, ControllerStore.ApplicationFileName), path);
                // The designer service is created directly, without navigation, so no page has to
                // be shown for the data queries that follow.
                var ds = await DesignerService.CreateAsync(service, path);
                // The application's record lists its objects; an object's record its views, each
                // with the designer's panel of the view.
                var objects = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
                var customer = objects.Single(o => o.DataContext is MobileObject mo && mo.Name == "Customer");
                // A details query over Customer's Views relation; its row count must equal the
                // number of views in the model's own list.
                var views = await ds.MobileHost.Data.GetDataAsync(new Model.Worker.GetDataRequest { Query = new MobileQueryForDetails(customer, "Views") });
                Assert.Equal(((MobileObject)customer.DataContext).Views.Count, views.Count);
                // The first view record's object must hold a partial view item whose ViewName is
                // View, taken from the first such item in its View-type view.
                var view = await views.GetItemAsync(0);
                Assert.Equal("View", view.MobileObject.GetView(MobileObjectViewType.View).GetAllViewItems().OfType<ViewItemPartialView>().First().ViewName);
            }
            finally
            {
                File.Delete(path);
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        [Fact]
        public async Task TheViewDesignerShowsTheFormsNavigationPathTileOfTheNavigatorsTileView()
        {
            await InDesignerAsync(async ds =>
            {
                var customer = ds.DesignedApplication.GetObject("Customer");
                // Navigating to Customer's Form view opens the view designer on it.
                await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, customer.GetView(MobileObjectViewType.Form), customer.Name);
                // The "Orders" item (style Tile:App.Wide) is built as a tile, or as a label
                // holding the exception its build threw.
                var box = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.ActionBox>().FirstOrDefault(b => Texts(b).FirstOrDefault() == "Orders: Orders"
                    && (Texts(b).Length > 1 || Descendants(b).Any(e => e is Client.Views.DynamicView { ViewType: MobileObjectViewType.Tile }))));
                // The wait above accepts either outcome, so it ends as soon as the item is built
                // either way; this assertion then fails when the box holds only the exception's
                // label and no Tile-typed DynamicView.
                Assert.Contains(await HeadlessPlatform.InvokeAsync(() => Descendants(box).ToList()), e => e is Client.Views.DynamicView { ViewType: MobileObjectViewType.Tile });
            });
        }

        [Fact]
        public async Task TheDesignersObjectListCountsItsRows()
        {
            await InDesignerAsync(async ds =>
            {
                // The home page's button whose only text is MADS:Object opens the objects' list.
                var objects = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>().FirstOrDefault(b => Texts(b).SequenceEqual(new[] { "MADS:Object" })));
                await HeadlessPlatform.InvokeAsync(() => objects.Command.Execute(null));
                // The expected row count as text, in the form the list page shows it.
                var count = ds.DesignedApplication.Objects.Count.ToString();
                // The wait ends on a list page that shows System.Call together with either the
                // count or -1. A page showing -1 instead of the count also ends it, and the
                // assertion below then fails with the page's texts.
                var list = await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is Client.Pages.ListPage p && Texts(p).Contains("System.Call") && (Texts(p).Contains("-1") || Texts(p).Contains(count)) ? p : null);
                Assert.Contains(count, await HeadlessPlatform.InvokeAsync(() => Texts(list)));
            });
        }

        [Fact]
        public async Task ANewObjectsPropertiesOpenInTheSameSession()
        {
            await InDesignerAsync(async ds =>
            {
                // Waits for a visible button that has a command and matches the predicate on the
                // shown page, then runs that command on the UI thread; hidden or command-less
                // buttons are skipped.
                async Task Tap(Func<Client.Views.MobileButton, bool> which)
                {
                    var button = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>().FirstOrDefault(b => b.IsVisible && b.Command != null && which(b)));
                    await HeadlessPlatform.InvokeAsync(() => button.Command.Execute(null));
                }
                // The objects' list adds an object: the new record's page, its Name, Done.
                await Tap(b => Texts(b).SequenceEqual(new[] { "MADS:Object" }));
                // The add button is found by its image name, System.Add.
                await Tap(b => b.Image?.Name == "System.Add");
                // The new record's page is known by its page state holding a MADS:Object item in
                // edit mode.
                var record = await Phone.WaitForAsync(() => (PageState.Current as Client.Pages.DataItemPage.DataItemPageState)?.DataItem is { ObjectName: "MADS:Object", IsEditing: true } di ? di : null);
                await record.SetValueAsync("Name", "Supplier");
                // The Done caption is looked up through the translator, so the match follows the
                // host's language.
                await Tap(b => Texts(b).SequenceEqual(new[] { ds.MobileHost.Translator["!Menu.Done"] }));
                // Its record's Properties open the list of its properties, found by its id, under
                // the record's name.
                await Tap(b => Texts(b).SequenceEqual(new[] { "Properties" }));
                // The error texts also end the wait, so a missing view or data item fails at once
                // through the asserts below with those texts.
                var texts = await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is Client.Pages.ListPage p && Texts(p) is { } t && (t.Contains("Properties") && t.Any(x => x == "Supplier" || x.StartsWith("Error: view not found")) || t.Any(x => x.StartsWith("Error: DataItem not found"))) ? t : null);
                Assert.Contains("Properties", texts);
                Assert.Contains("Supplier", texts);
                // A property added there is listed once its record goes back to the list.
                await Tap(b => b.Image?.Name == "System.Add");
                // The new property's record page comes up in edit mode for a MADS:ObjectProperty
                // item.
                var property = await Phone.WaitForAsync(() => (PageState.Current as Client.Pages.DataItemPage.DataItemPageState)?.DataItem is { ObjectName: "MADS:ObjectProperty", IsEditing: true } di ? di : null);
                await property.SetValueAsync("Name", "Phone");
                await property.SetValueAsync("Type", "Text");
                await Tap(b => Texts(b).SequenceEqual(new[] { ds.MobileHost.Translator["!Menu.Done"] }));
                // Going back waits until the property's record has left edit mode and is shown as
                // a record page.
                await Phone.WaitForAsync(() => property.IsEditing ? null : HeadlessPlatform.FindShownPage() as Client.Pages.DataItemPage);
                await HeadlessPlatform.InvokeAsync(() => PageState.Current.NavigateBack());
                // The properties' list must now show Phone.
                await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is Client.Pages.ListPage p && Texts(p).Contains("Phone") ? p : null);
                // Back on the objects' list, the new object is listed.
                await HeadlessPlatform.InvokeAsync(() => PageState.Current.NavigateBack());
                // Back from the properties' list to Supplier's record, then back again to the
                // objects' list, which must show Supplier.
                await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() as Client.Pages.DataItemPage);
                await HeadlessPlatform.InvokeAsync(() => PageState.Current.NavigateBack());
                await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is Client.Pages.ListPage p && Texts(p).Contains("Supplier") ? p : null);
            });
        }

        [Fact]
        public async Task AnObjectsPropertiesListLeavesOutItsFilterProperties()
        {
            await InDesignerAsync(async ds =>
            {
                // Customer's record is opened directly through the host's task navigation instead
                // of by tapping through the lists.
                var objects = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
                var customer = objects.Single(o => o.DataContext is MobileObject { Name: "Customer" });
                await HeadlessPlatform.InvokeAsync(() => ds.MobileHost.Task.NavigateToDataItem(customer, null));
                var properties = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>().FirstOrDefault(b => b.IsVisible && b.Command != null && Texts(b).SequenceEqual(new[] { "Properties" })));
                await HeadlessPlatform.InvokeAsync(() => properties.Command.Execute(null));
                // Customer's City stands once: its filter property City is not listed with it.
                var texts = await Phone.WaitForAsync(() => HeadlessPlatform.FindShownPage() is Client.Pages.ListPage p && Texts(p) is { } t && t.Contains("Properties") && t.Contains("City") ? t : null);
                // Assert.Single with a value fails when City appears more than once among the
                // page's texts.
                Assert.Single(texts, "City");
            });
        }

        [Fact]
        public async Task APropertysRecordShowsItsSequencePanelWhileItHasNoSequence()
        {
            await InDesignerAsync(async ds =>
            {
                var customer = ds.DesignedApplication.GetObject("Customer");
                // Opens the designer on the record of Customer's City property.
                await new CommonDesigner(ds.MobileHost).NavigateToMADSAsync(customer.Name, customer.GetProperty("City"), false, null);
                // The record's DefaultValueSequence panel shows the sequence's editors, or the
                // message of the exception its build threw.
                var sequenceType = ds.MobileHost.Translator["SequenceType"];
                // Ends on either the translated SequenceType label or any Error: text, so the
                // assertion below fails with the exception's message when the panel's build threw.
                var texts = await Phone.WaitForAsync(() => Texts(HeadlessPlatform.FindShownPage()) is { } t && (t.Contains(sequenceType) || t.Any(x => x.StartsWith("Error:"))) ? t : null);
                Assert.Contains(sequenceType, texts);
            });
        }

        [Fact]
        public async Task AMenuItemAddedToAnObjectIsGrantedInItsPermissionsPanel()
        {
            await InDesignerAsync(async ds =>
            {
                var objects = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
                var customer = objects.Single(o => o.DataContext is MobileObject { Name: "Customer" });
                // Builds a new panel of Customer's View-type view with the given name on the UI
                // thread; Unwrap flattens the nested task that InvokeAsync returns for the async
                // build.
                Task<View> Panel(string name) => HeadlessPlatform.InvokeAsync(() => new ViewDesigner(ds.MobileHost).BuildViewAsync(customer, name, MobileObjectViewType.View)).Unwrap();
                // The menu box adds the item named in its name box.
                var menu = await Panel("Menu");
                // The menu panel's first entry takes the item's name and its first button adds the
                // item.
                await HeadlessPlatform.InvokeAsync(() =>
                {
                    Descendants(menu).OfType<Entry>().First().Text = "Ship";
                    Descendants(menu).OfType<Client.Views.MobileButton>().First().Command.Execute(null);
                });
                // The permissions panel offers its permission per role; checking it grants it.
                var permissions = await Panel(nameof(MobileObject.Permissions));
                // The permissions panel is built after the item was added, so it can offer Ship;
                // SingleOrDefault throws if more than one Ship box is shown.
                var ship = await Phone.WaitForAsync(() => Descendants(permissions).OfType<Client.Views.CheckBox>().SingleOrDefault(c => c.Text == "Ship"));
                await HeadlessPlatform.InvokeAsync(() => ship.IsChecked = true);
                // Roles.Single() requires the designed application to have exactly one role;
                // checking the box must have added a Customer permission named Ship to it.
                Assert.Contains(ds.DesignedApplication.Roles.Single().Permissions, p => p.ObjectName == "Customer" && p.SpecialName == "Ship");
            });
        }

        [Fact]
        public async Task AScriptWrittenOnAMenuItemsActionPageIsTheMenuItemsAction()
        {
            await InDesignerAsync(async ds =>
            {
                var objects = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
                var customer = objects.Single(o => o.DataContext is MobileObject { Name: "Customer" });
                // The same Menu panel of Customer's View-type view, built as in the permissions
                // test.
                var menu = await HeadlessPlatform.InvokeAsync(() => new ViewDesigner(ds.MobileHost).BuildViewAsync(customer, "Menu", MobileObjectViewType.View)).Unwrap();
                await HeadlessPlatform.InvokeAsync(() =>
                {
                    Descendants(menu).OfType<Entry>().First().Text = "Export";
                    Descendants(menu).OfType<Client.Views.MobileButton>().First().Command.Execute(null);
                });
                // The item's settings hold its action button, which opens the script page.
                var row = await Phone.WaitForAsync(() => Descendants(menu).OfType<Client.Views.ActionBox>().FirstOrDefault(b => Texts(b).Contains("Export")));
                // Tapping the item's row opens its settings.
                await HeadlessPlatform.InvokeAsync(() => row.Command.Execute(null));
                var action = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Button>().FirstOrDefault(b => b.Text == "Export"));
                // The Export button is clicked through IButtonController.SendClicked, the way a
                // platform renderer reports a tap to a Xamarin.Forms Button.
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)action).SendClicked());
                // The script is pasted into the page's editor.
                var script = "{\"Type\":\"File\",\"Action\":\"Write\",\"Filename\":\"customers.txt\"}";
                // The clipboard holds the script before the paste command reads it.
                await Xamarin.Essentials.Clipboard.SetTextAsync(script);
                // The script page's root action box is the first ActionBox inside the
                // ActionDesignBox that has a context command.
                var root = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Designer.Views.ActionDesignBox>().FirstOrDefault()
                    is { } box ? Descendants(box).OfType<Client.Views.ActionBox>().FirstOrDefault(b => b.ContextCommand != null) : null);
                // Its context command brings up the buttons, among them the translated Paste item.
                await HeadlessPlatform.InvokeAsync(() => root.ContextCommand.Execute(null));
                var paste = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>().FirstOrDefault(b => b.ActionItem?.Text == ds.MobileHost.Translator["!Menu.Paste"]));
                await HeadlessPlatform.InvokeAsync(() => paste.ActionItem.Command.Execute(null));
                var obj = ds.DesignedApplication.GetObject("Customer");
                // Polls the designed model until the Export menu item's Action holds the pasted
                // script's file name.
                await Phone.WaitForAsync(() => obj.MenuItems.Single(m => m.Name == "Export").Action?.Contains("customers.txt") == true ? "saved" : null);
                // The script is stored on the menu item's Action, not in the object's Actions
                // dictionary under the same name.
                Assert.False(obj.Actions.ContainsKey("Export"));
            });
        }

        [Fact]
        public async Task TheSectionsAddBoxAddsANewPropertyToTheDesignedView()
        {
            await InDesignerAsync(async ds =>
            {
                var home = ds.DesignedApplication.GetObject(MobileSystemObjectName.HomePage);
                // Opens the view designer on the home page's View-type view.
                await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, home.GetView(MobileObjectViewType.View), home.Name);
                // The designer's toolbar stands above the section's grid; its add box asks for the
                // name of a new property (the home page has none to offer).
                var box = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Designer.Views.ViewItemDesignBox>().FirstOrDefault());
                // The first button of the first ViewItemDesignBox is the add box's add button.
                await HeadlessPlatform.InvokeAsync(() => Descendants(box).OfType<Client.Views.MobileButton>().First().Command.Execute(null));
                // The dialog is the layout whose first child is a label with the translated
                // NewProperty title and that also holds an entry.
                var dialog = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Layout<View>>()
                    .FirstOrDefault(l => l.Children.FirstOrDefault() is Label h && h.Text == ds.MobileHost.Translator["Dialog.NewProperty"] && l.Children.OfType<Entry>().Any()));
                await HeadlessPlatform.InvokeAsync(() =>
                {
                    // The name is set before the dialog's first button commits it.
                    dialog.Children.OfType<Entry>().First().Text = "Motto";
                    Descendants(dialog).OfType<Client.Views.MobileButton>().First().Command.Execute(null);
                });
                // Waits until the view holds a data item for Motto; the object must then own the
                // Motto property as well.
                await Phone.WaitForAsync(() => home.GetView(MobileObjectViewType.View).GetAllViewItems().OfType<ViewItemData>().FirstOrDefault(i => i.PropertyName == "Motto"));
                Assert.NotNull(home.GetProperty("Motto", false));
            });
        }

        [Fact]
        public async Task TheSectionsAddBoxAddsANewNavigationPathThroughItsDialog()
        {
            await InDesignerAsync(async ds =>
            {
                var customer = ds.DesignedApplication.GetObject("Customer");
                // Opens the view designer on Customer's View-type view.
                await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, customer.GetView(MobileObjectViewType.View), customer.Name);
                // The add box's pickers: a navigation path, a new one.
                var box = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Designer.Views.ViewItemDesignBox>().FirstOrDefault());
                await HeadlessPlatform.InvokeAsync(() =>
                {
                    var pickers = Descendants(box).OfType<Picker>().ToList();
                    // The first picker gets the NavigationPath item type by its wrapper; the
                    // second takes its first entry before the add button runs.
                    pickers[0].SelectedItem = pickers[0].ItemsSource.Cast<Client.Designer.ViewModels.ViewItemDesignViewModel.ItemTypeWrapper>().Single(w => w.It == Client.Designer.ViewModels.ViewItemDesignViewModel.ItemType.NavigationPath);
                    pickers[1].SelectedIndex = 0;
                    Descendants(box).OfType<Client.Views.MobileButton>().First().Command.Execute(null);
                });
                // Its dialog asks for the destination object and the name, then offers the paths found to it.
                foreach (var (message, answer) in new[] { ("DestinationObjectName", "Order"), ("Name", "CustomerOrders") })
                {
                    // Each prompt is found by its label text and answered in turn: first the
                    // destination object Order, then the path's name CustomerOrders.
                    var input = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Layout<View>>()
                        .FirstOrDefault(l => l.Children.FirstOrDefault() is Label h && h.Text == message && l.Children.OfType<Entry>().Any()));
                    await HeadlessPlatform.InvokeAsync(() =>
                    {
                        input.Children.OfType<Entry>().First().Text = answer;
                        Descendants(input).OfType<Client.Views.MobileButton>().First().Command.Execute(null);
                    });
                }
                // The found path's row is picked by its text and run with its own command
                // parameter.
                var row = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.ActionBox>().FirstOrDefault(b => b.Command != null && Texts(b).Contains("Customer&Name=Order&Customer")));
                await HeadlessPlatform.InvokeAsync(() => row.Command.Execute(row.CommandParameter));
                // Waits until the view holds the new CustomerOrders item; the path must end at the
                // Order object.
                await Phone.WaitForAsync(() => customer.GetView(MobileObjectViewType.View).GetAllViewItems().OfType<ViewItemNavigationPath>().FirstOrDefault(i => i.PathName == "CustomerOrders"));
                Assert.Equal("Order", customer.GetNavigationPath("CustomerOrders").GetFinalObjectInfo().Name);
                // The dialog's page closed with the commit: the view's page is on top.
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(1));
                // After the UI has settled, the view's design box must again be on the shown page.
                await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Designer.Views.ViewItemDesignBox>().FirstOrDefault());
            });
        }

        [Fact]
        public async Task TileAndGridStylesCreatedByTheDesignerAreViewsOfferedToTheNavigationPath()
        {
            await InDesignerAsync(async ds =>
            {
                var app = ds.DesignedApplication;
                // As an item's style box does: the tile object's record, resp. the record of the
                // path's final object, runs the create command; it opens the new view's record.
                foreach (var (obj, command, name) in new[] { (app.GetObject(MobileSystemObjectName.Navigator), "CreateTileStyle", "User.Red"), (app.GetObject("Order"), "CreateGridStyle", "Compact") })
                {
                    // A data item of the object is created in the designed host; its named command
                    // then runs with the new style's name.
                    var di = await obj.CreateDataItemAsync(false, ds.DesignedHost);
                    await HeadlessPlatform.InvokeAsync(() => di.Command[command].Execute(name));
                    // The new view's record is shown once the current page state's item wraps a
                    // MobileObjectView of that name.
                    await Phone.WaitForAsync(() => (PageState.Current as Client.Pages.DataItemPage.DataItemPageState)?.DataItem?.DataContext is MobileObjectView v && v.Name == name ? v : null);
                }
                // Customer's Orders item must now be offered both new styles, with their Tile: and
                // Grid: prefixes.
                var styles = new ViewItemNavigationPath { PathName = "Orders" }.GetAvailableStyles(app, app.GetObject("Customer"), false);
                Assert.Contains("Tile:User.Red", styles);
                Assert.Contains("Grid:Compact", styles);
            });
        }

        [Fact]
        public async Task ANavigationItemsSettingsOpenAndItsParametersViewIsCreated()
        {
            await InDesignerAsync(async ds =>
            {
                var home = ds.DesignedApplication.GetObject(MobileSystemObjectName.HomePage);
                var view = home.GetView(MobileObjectViewType.View);
                await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, view, home.Name);
                // The home page's item whose first text starts with Customer: is opened.
                var item = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.ActionBox>().FirstOrDefault(b => Texts(b).FirstOrDefault()?.StartsWith("Customer:") == true));
                await HeadlessPlatform.InvokeAsync(() => item.Command.Execute(null));
                // The item's panel shows its parameters, or the message of the exception its build threw.
                var parameters = ds.MobileHost.Translator["Property.ViewItem.ParameterViewName"];
                // Ends on the translated parameters caption or any Error: text, so a failed build
                // reports its message through the assertion.
                var texts = await Phone.WaitForAsync(() => Texts(HeadlessPlatform.FindShownPage()) is { } t && (t.Contains(parameters) || t.Any(x => x.StartsWith("Error:"))) ? t : null);
                Assert.Contains(parameters, texts);

                // The panel's add creates the item's parameters view in the settings and opens it for design.
                var name = MobileParametersSettings.GetParametersFullViewName(view.GetAllViewItems().OfType<ViewItemNavigation>().First(), null, "Filter");
                // The Settings object's data item runs CreateParametersView with the full name
                // computed for the view's first ViewItemNavigation and the Filter parameters.
                var settings = await ds.DesignedApplication.GetObject(MobileSystemObjectName.Settings).CreateDataItemAsync(false, ds.DesignedHost);
                await HeadlessPlatform.InvokeAsync(() => settings.Command["CreateParametersView"].Execute(name));
                // The new view is open once its name appears among the shown page's texts.
                await Phone.WaitForAsync(() => Texts(HeadlessPlatform.FindShownPage()).Contains(name) ? "opened" : null);
            });
        }

        [Fact]
        public async Task ANotificationsIntervalEditedInItsRecordIsKept()
        {
            await InDesignerAsync(async ds =>
            {
                // The configuration is added straight to the model; its record is then read back
                // through the designer's data as MADS:NotificationConfiguration.
                var nc = new NotificationConfiguration { Name = "New orders", Query = new MobileQuery { ObjectName = "Order" } };
                ds.DesignedApplication.NotificationConfigurations.Add(nc);
                var records = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:NotificationConfiguration" });
                // The last record is edited: ten minutes set on Interval must be stored as 600 in
                // the model, the interval in seconds.
                await records.Last().EditAsync(async di => await di["Interval"].SetValueAsync(TimeSpan.FromMinutes(10)));
                Assert.Equal(600, nc.Interval);
            });
        }

        [Fact]
        public async Task RefreshApplicationReadsTheDataSourceAgainThroughTheWorker()
        {
            await InDesignerAsync(async ds =>
            {
                // A column of the database that the design lost comes back with the refresh.
                var customer = ds.DesignedApplication.GetObject("Customer");
                // City is removed from the model only; the refresh must read it back from the data
                // source.
                customer.Properties.Remove(customer.GetProperty("City"));
                await HeadlessPlatform.InvokeAsync(() => ds.DataItemApplication.Command["RefreshApplication"].Execute(null));
                // The lookup of the re-read objects commits with its refresh button.
                var commit = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>().FirstOrDefault(b => b.SystemImage == SystemImage.Refresh));
                // Running the refresh button's command commits the lookup of the re-read objects.
                await HeadlessPlatform.InvokeAsync(() => commit.Command.Execute(null));
                // Polls until Customer has a City property again.
                await Phone.WaitForAsync(() => customer.GetProperty("City", false));
            });
        }

        [Fact]
        public async Task AnItemsSettingChangedInTheViewDesignerStaysOpenAndIsExportedToThePickedFile()
        {
            // A new zip path per run; the export is written there and deleted in finally.
            var export = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N") + ".zip");
            // The device's PickFile hook is saved so the finally block can restore it for later
            // tests.
            var picked = Xamarin.Essentials.StandInDevice.PickFile;
            try
            {
                await InDesignerAsync(async ds =>
                {
                var customer = ds.DesignedApplication.GetObject("Customer");
                await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, customer.GetView(MobileObjectViewType.Edit), customer.Name);
                var tr = ds.MobileHost.Translator;
                // Looks the item up again on each call, so after a redraw it yields the new box
                // and not the tapped one.
                Client.Views.ActionBox Item() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.ActionBox>().FirstOrDefault(b => Texts(b).FirstOrDefault() == "Name: Name");
                // The entry under the label with the translated tooltip caption, or null while
                // that panel is not shown.
                Entry ToolTip() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Layout<View>>()
                    .FirstOrDefault(l => l.Children.FirstOrDefault() is Label h && h.Text == tr["Property.ViewItem.tidToolTip"] && l.Children.OfType<Entry>().Any())?.Children.OfType<Entry>().First();

                // A setting changed in the item's panel redraws the designed view once; the panel
                // of the redrawn item stays open.
                var tapped = await Phone.WaitForAsync(Item);
                await HeadlessPlatform.InvokeAsync(() => tapped.Command.Execute(null));
                var toolTip = await Phone.WaitForAsync(ToolTip);
                // Setting the entry's text changes the item's setting, which leads to the redraw
                // the next wait looks for.
                await HeadlessPlatform.InvokeAsync(() => toolTip.Text = "Customer name");
                // A different ActionBox with the same first text shows that the designed view was
                // redrawn.
                var redrawn = await Phone.WaitForAsync(() => Item() is { } b && b != tapped ? b : null);
                await HeadlessPlatform.InvokeAsync(() => redrawn.Command.Execute(null));
                await Phone.WaitForAsync(() => ToolTip()?.Text == "Customer name" ? "shown" : null);
                // After three idle seconds the same box and text must still be there, so the view
                // was redrawn only once and the panel stayed open.
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(3));
                Assert.Same(redrawn, await HeadlessPlatform.InvokeAsync(Item));
                Assert.Equal("Customer name", (await HeadlessPlatform.InvokeAsync(ToolTip))?.Text);

                // ExportToFile asks the phone's picker where to write the bundle.
                Xamarin.Essentials.StandInDevice.PickFile = _ => Task.FromResult(export);
                // The home page holds the ExportToFile button.
                await HeadlessPlatform.InvokeAsync(ds.NavigateToHome);
                // The platform Button inside the MobileButton is clicked, as a tap on the device
                // would be.
                var button = await Phone.WaitForAsync(() => Descendants(HeadlessPlatform.FindShownPage()).OfType<Client.Views.MobileButton>()
                    .FirstOrDefault(b => Texts(b).SequenceEqual(new[] { "ExportToFile" })) is { } m ? Descendants(m).OfType<Button>().First() : null);
                await HeadlessPlatform.InvokeAsync(() => ((IButtonController)button).SendClicked());
                // Returns null while the zip cannot be opened or lacks the entry; GetEntry then
                // yields null and Open throws, which the catch covers. WaitForAsync therefore
                // keeps polling until the export is readable.
                byte[] Bundle()
                {
                    try
                    {
                        using var zip = ZipFile.OpenRead(export);
                        using var s = zip.GetEntry(MobileApplication.BundleDefinitionFileName).Open();
                        using var copy = new MemoryStream();
                        s.CopyTo(copy);
                        return copy.ToArray();
                    }
                    catch (Exception) { return null; } // not written yet
                }
                // The bundle's definition is loaded back, and the Name item's tooltip text id,
                // translated in the designed host's language, must give the text typed in the
                // panel.
                var exported = await MobileApplication.LoadAsync(new MemoryStream(await Phone.WaitForAsync(Bundle)));
                var item = exported.GetObject("Customer").GetView(MobileObjectViewType.Edit).GetAllViewItems().OfType<ViewItemData>().First(v => v.PropertyName == "Name");
                Assert.Equal("Customer name", exported.Localization.Translate(item.tidToolTip, ds.DesignedHost.Translator.Language));
                });
            }
            finally
            {
                // Restored, and the zip deleted, whether the test passed or failed.
                Xamarin.Essentials.StandInDevice.PickFile = picked;
                File.Delete(export);
            }
        }
    }
}
