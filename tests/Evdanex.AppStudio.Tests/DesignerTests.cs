/*
 * Tests the filter operators' value counts and the application designer as it runs inside the
 * studio's offline application. Each test writes a small definition to a temporary file and opens
 * it, either by navigating through the shown program or by calling DesignerService.CreateAsync
 * directly. The designer's records of objects, scripts and views come from the virtual MADS:
 * objects that the studio definition built here declares. The checks cover edits made in the shown
 * editors, the add-new setting entry, read-only files, object renames and application scripts. One
 * Android activity hosts the program for all tests. Every file and folder a test creates is
 * tracked and deleted when the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Each operator must report exactly the count given with it: none for Today and InUserRoleId,
    /// one for Equal and LastXDays, two for Between, and int.MaxValue for NotIn.
    /// </summary>
    public class DesignerTests
    {
        // The filter designer shows a value box, trims stored values and splits typed text by
        // the number of values an operator takes.
        [Theory]
        [InlineData(FilterConditionOperator.Today, 0)]
        [InlineData(FilterConditionOperator.InUserRoleId, 0)]
        [InlineData(FilterConditionOperator.Equal, 1)]
        [InlineData(FilterConditionOperator.LastXDays, 1)]
        [InlineData(FilterConditionOperator.Between, 2)]
        [InlineData(FilterConditionOperator.NotIn, int.MaxValue)]
        public void FilterOperatorTakesItsNumberOfValues(FilterConditionOperator op, int count)
            => Assert.Equal(count, op.GetAvailableValuesCount());
    }

    /// <summary>
    /// The designer over a definition file: it runs in the studio's own application (the offline
    /// workspace, whose "MADS:" objects the designer's records are made of) on a shown page.
    /// </summary>
    [Collection("ApplicationServices")]
    public sealed class DesignerServiceTests : IDisposable
    {
        /// <summary>
        /// Registered before the first test, so the studio's settings and storage folders created
        /// by OpenStudioAsync are temporary.
        /// </summary>
        static DesignerServiceTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// Holds definition files and storage folders in creation order; each test instance gets
        /// its own list.
        /// </summary>
        private readonly List<string> _paths = new List<string>();

        /// <summary>
        /// Paths already gone are skipped; folders are deleted with their contents.
        /// </summary>
        public void Dispose()
        {
            foreach (var p in _paths.Where(p => File.Exists(p) || Directory.Exists(p)))
            {
                if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
            }
        }

        /// <summary>
        /// The studio's application as far as the designer reads it: the records of the designed
        /// application, its scripts and its views with the fields their converters fill; a view's
        /// record shows the designer's panel of the view.
        /// </summary>
        private static MobileApplication CreateStudioApplication()
        {
            // Makes properties of Text type unless another type is given.
            MobileObjectProperty p(string name, MobileObjectType type = MobileObjectType.Text) => new MobileObjectProperty { Name = name, Type = type };
            // Its id is Guid.Empty, the same id OpenStudioAsync registers the settings and
            // application file under.
            var app = new MobileApplication
            {
                Id = Guid.Empty,
                Name = "Studio",
                Objects =
                {
                    new MobileObject
                    {
                        // Every MADS: object here is virtual, so its records are made by the
                        // designer rather than read from a database.
                        Name = "MADS:Application",
                        IsVirtual = true,
                        Properties =
                        {
                            p("Name"), p("Id", MobileObjectType.Guid), p("tidDescription"), p("Description"), p("BuildWarnings"),
                            p("MajorVersion", MobileObjectType.Integer), p("MinorVersion", MobileObjectType.Integer),
                            p("Copyright"), p("SupportEmail"), p("PrivacyPolicyUrl"), p("TokenSecret"), p("Language"), p("AvailableLanguages"),
                        },
                    },
                    new MobileObject
                    {
                        Name = "MADS:Object",
                        IsVirtual = true,
                        Properties =
                        {
                            p("ApplicationId", MobileObjectType.Guid), p("ObjectId", MobileObjectType.Integer), p("Name", MobileObjectType.Text), p("Type"),
                            p("tidDisplayName"), p("DisplayName"), p("tidDisplayCollectionName"), p("DisplayCollectionName"),
                            p("IsSystem", MobileObjectType.Boolean), p("IsVirtual", MobileObjectType.Boolean), p("System.Error"),
                        },
                    },
                    new MobileObject
                    {
                        Name = "MADS:Action",
                        IsVirtual = true,
                        Properties =
                        {
                            p("Name"), p("ObjectName"), p("PropertyName"), p("DisplayName"), p("ToolTip"), p("IsModified", MobileObjectType.Boolean),
                            p("IsInteractive", MobileObjectType.Boolean), p("IsFilterProperty", MobileObjectType.Boolean), p("IsMenu", MobileObjectType.Boolean), p("IsPath", MobileObjectType.Boolean),
                        },
                    },
                    new MobileObject
                    {
                        Name = "MADS:ObjectView",
                        IsVirtual = true,
                        Properties = { p("ObjectName"), p("Name"), p("SubName"), p("ViewType"), p("IsSystem", MobileObjectType.Boolean) },
                    },
                },
            };
            // A view's record shows the designer of the view.
            var designer = new MobileObjectView { ViewType = MobileObjectViewType.View };
            // The view's single default tab shows one partial view named View, marked as the
            // designer, so a view record's page opens the view designer.
            designer.CreateAndAddDefaultViewTab().ViewSections.First().ViewItems.Add(new ViewItemPartialView { ViewName = "View", IsDesigner = true });
            app.GetObject("MADS:ObjectView").Views.Add(designer);
            _ = new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            return app;
        }

        /// <summary>A small definition: customers with an edit view that shows their name.</summary>
        private static MobileApplication CreateDesignedApplication()
        {
            // A new id on each call, so two tests never design the same application.
            var app = new MobileApplication
            {
                Id = Guid.NewGuid(),
                Name = "Shop",
                Objects =
                {
                    new MobileObject
                    {
                        Name = "Customer",
                        Properties =
                        {
                            new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                            new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text },
                        },
                    },
                },
            };
            // The Name data item is added first, which is why the tests read ViewItems[0] as a
            // ViewItemData.
            var mov = new MobileObjectView { ViewType = MobileObjectViewType.Edit };
            var items = mov.CreateAndAddDefaultViewTab().ViewSections.First().ViewItems;
            items.Add(new ViewItemData { PropertyName = "Name" });
            // The test that taps this button finds it by the text Call.
            items.Add(new ViewItemButton { tidDisplayName = "=Call" });
            app.GetObject("Customer").Views.Add(mov);
            return app;
        }

        /// <summary>
        /// Opens a fresh studio application offline only, with a new user name each time, so no two
        /// tests share settings or a storage folder.
        /// </summary>
        private async Task<ApplicationService> OpenStudioAsync()
        {
            var controller = new Uri("https://localhost/");
            // The random suffix gives each call its own settings entry and storage path.
            var userName = "designer-" + Guid.NewGuid().ToString("N");
            SettingsContext.Current.InsertOrReplace(new ApplicationSettings
            {
                ControllerAddress = controller, Id = Guid.Empty, UserName = userName,
                AllowOffline = true, AllowOnline = false, IsOnline = false
            });
            var settings = SettingsContext.Current.GetApplication(controller, Guid.Empty, userName);
            // The folder must exist before the application file can be created in it; it is
            // tracked so Dispose removes it.
            Directory.CreateDirectory(settings.StoragePath);
            _paths.Add(settings.StoragePath);
            // The studio definition goes to the file FromPageStateAsync loads the application
            // from.
            using (var fs = File.Create(ApplicationService.GetApplicationPath(settings)))
                await CreateStudioApplication().SaveAsync(fs);
            var qs = QueryString.Create().SetApplicationService(controller, Guid.Empty, userName);
            return await ApplicationService.FromPageStateAsync(qs, null, true, false, "DataItemPage");
        }

        /// <summary>Shows the start page, so the designer has a current page to report its edits to.</summary>
        private static async Task ShowPageAsync()
        {
            // The platform's services the pages use, as its start-up registers them (the tests
            // keep their own storage).
            var sp = ServiceProvider.Instance;
            // Each service is registered only when none exists, so the second and later tests keep
            // the first registrations.
            if (sp.GetServices<IUserExperience>(false) == null)
                sp.AddFactory<IUserExperience>(() => new Evdanex.AppStudio.Platform.Extensions.UserExperience(), false);
            if (sp.GetServices<IPrintManager>(false) == null)
                sp.AddSingleton<IPrintManager, Evdanex.AppStudio.Client.UniversalPrintManager>();
            if (sp.GetServices<Evdanex.AppStudio.Extensions.IDispatcher>(false) == null)
            {
                // The dispatcher is registered before SmartDispatcher.Initialize runs.
                sp.AddSingleton<Evdanex.AppStudio.Extensions.IDispatcher>(new Evdanex.AppStudio.Platform.Extensions.Dispatcher());
                SmartDispatcher.Initialize();
            }
            // The activity is static, so one instance shows the program for all tests, and later
            // calls only make sure the services are registered.
            if (_activity != null)
                return;
            _activity = new StudioActivity();
            await _activity.PerformCreateAsync(null);
            // Polls for up to sixty seconds until a page state is current; the assertion then
            // fails if none appeared.
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && PageState.Current == null;)
                await Task.Delay(50);
            Assert.NotNull(PageState.Current);
            // The start page goes on to the page it opens first.
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(500));
        }

        /// <summary>
        /// Created once by ShowPageAsync and reused by later tests, which also press Back on it.
        /// </summary>
        private static StudioActivity _activity;

        /// <summary>The activity the program is shown in, without the platform's start-up (the tests keep their own storage).</summary>
        private sealed class StudioActivity : FormsAppCompatActivity
        {
            /// <summary>
            /// Forms.Init must run before LoadApplication, which builds the program's App.
            /// </summary>
            protected override void OnCreate(Android.OS.Bundle savedInstanceState)
            {
                Forms.Init(this, savedInstanceState);
                LoadApplication(new Client.App());
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first, giving the root before its children, so
        /// FirstOrDefault finds the outermost match.
        /// </summary>
        private static IEnumerable<T> All<T>(Element root) where T : Element
            => (root is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(((IElementController)root).LogicalChildren.SelectMany(All<T>));

        /// <summary>What <paramref name="find"/> finds on the page shown once it is built (the designer builds in the background).</summary>
        private static async Task<T> ShownAsync<T>(Func<Page, T> find) where T : class
        {
            // Calls find on the platform thread every 100 ms. A result that is still null when
            // sixty seconds have passed throws InvalidOperationException.
            for (var until = DateTime.UtcNow.AddSeconds(60); ;)
            {
                var found = await HeadlessPlatform.InvokeAsync(() => find(HeadlessPlatform.FindShownPage()));
                if (found != null || DateTime.UtcNow > until)
                    return found ?? throw new InvalidOperationException("not shown");
                await Task.Delay(100);
            }
        }

        /// <summary>Taps the box on the page shown that shows the text.</summary>
        private static async Task TapAsync(string text)
        {
            // The box is the first ActionBox holding a Label whose text equals the given text
            // exactly.
            var box = await ShownAsync(p => All<Client.Views.ActionBox>(p).FirstOrDefault(b => All<Xamarin.Forms.Label>(b).Any(l => l.Text == text)));
            await HeadlessPlatform.InvokeAsync(() => box.Command.Execute(null));
            // The short idle wait lets the tapped command's page changes settle before the next
            // lookup.
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
        }

        /// <summary>Writes the definition to a file of its own, removed after the test.</summary>
        private async Task<string> WriteDefinitionAsync(MobileApplication designed)
        {
            // A unique name in the temp folder, tracked so Dispose deletes it.
            var path = Path.Combine(Path.GetTempPath(), "designed-" + Guid.NewGuid().ToString("N") + ".mcapp");
            _paths.Add(path);
            using (var fs = File.Create(path))
                await designed.SaveAsync(fs);
            return path;
        }

        /// <summary>The editor shown under the label with the text.</summary>
        private static Task<T> EditorAsync<T>(string label) where T : Element
            => ShownAsync(p => All<Xamarin.Forms.Layout<View>>(p)
                .FirstOrDefault(l => l.Children.FirstOrDefault() is Xamarin.Forms.Label h && h.Text == label && l.Children.OfType<T>().Any())
                ?.Children.OfType<T>().First());

        /// <summary>
        /// Shows the designed Customer edit view, changes its title and its Name item through the
        /// shown editors, opens a button's settings, then backs out and reads the saved file.
        /// </summary>
        [Fact]
        public async Task EditsMadeInTheDesignersEditorsAreSavedToTheDefinitionFile()
        {
            // The page must be shown before navigating, so the designer has a current page to
            // report its edits to.
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var path = await WriteDefinitionAsync(CreateDesignedApplication());

            // The program opens a definition file for design by navigating to it.
            studio.UserExperience.Navigate(NavigationTarget.DesignerService, QueryString.Create().SetValue("Path", path));
            // Waits until the page state's service is the designer; the next two lines fail if
            // that never happens within sixty seconds.
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !(PageState.Current?.Service is DesignerService);)
                await Task.Delay(50);
            var ds = Assert.IsType<DesignerService>(PageState.Current.Service);
            Assert.IsType<DataItemPage.DataItemPageState>(PageState.Current);
            var customer = ds.DesignedApplication.GetObject("Customer");
            var mov = customer.GetView(MobileObjectViewType.Edit);

            // The view's record shows the designed view; its title and its item open their settings.
            await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, mov, customer.Name);
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
            var tr = ds.MobileHost.Translator;
            // Both the placeholder text and the editor's label are looked up through the designer
            // host's translator, so the test does not depend on the language.
            await TapAsync(tr["Placeholder.SetHeader"]);
            var title = await EditorAsync<Entry>(tr["Property.ViewItem.tidDisplayName"]);
            // Controls are changed on the platform thread, like every other access to shown
            // elements here.
            await HeadlessPlatform.InvokeAsync(() => title.Text = "Clients");
            await TapAsync("Name: Name"); // the item: its header and its property
            // SingleOrDefault throws if two check boxes carry this text.
            var hidden = await ShownAsync(p => All<Client.Views.CheckBox>(p).SingleOrDefault(cb => cb.Text == tr["Property.ViewItem.IsHiddenWhenEmpty"]));
            await HeadlessPlatform.InvokeAsync(() => hidden.IsChecked = true);
            // A button's settings offer its menu and sub-menu.
            await TapAsync("Call");
            // Only checks that the sub-menu picker is shown; nothing is picked.
            await EditorAsync<Client.Views.Picker>(tr["Property.ViewItem.SubMenuName"]);

            // Going back out of the designer saves the definition.
            var written = File.GetLastWriteTimeUtc(path);
            // Two Back presses, with an idle wait between them, leave the view record and then the
            // designer.
            await _activity.PerformBackPressedAsync();
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
            await _activity.PerformBackPressedAsync();
            // Waits up to sixty seconds for the write time to change; if no save comes, the loaded
            // file lacks the edits and the assertions fail.
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && File.GetLastWriteTimeUtc(path) == written;)
                await Task.Delay(50);

            MobileApplication saved;
            using (var fs = File.OpenRead(path))
                saved = await MobileApplication.LoadAsync(fs);
            var savedView = saved.GetObject("Customer").GetView(MobileObjectViewType.Edit);
            // The title is stored as a translation id, so it is translated in the designed host's
            // language before comparing.
            Assert.Equal("Clients", saved.Localization.Translate(savedView.tidDisplayName, ds.DesignedHost.Translator.Language));
            var savedItem = (ViewItemData)savedView.ViewTabs[0].ViewSections[0].ViewItems[0];
            Assert.True(savedItem.IsHiddenWhenEmpty);
        }

        /// <summary>
        /// Adds an empty Settings object to the designed application and checks what the item
        /// designer offers when the Settings item type is chosen.
        /// </summary>
        [Fact]
        public async Task TheAddBoxOffersANewSettingWhenTheApplicationHasNoSettingsYet()
        {
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var designed = CreateDesignedApplication();
            designed.Objects.Add(new MobileObject { Name = "Settings", SystemName = MobileSystemObjectName.Settings, IsVirtual = true });
            var path = await WriteDefinitionAsync(designed);

            studio.UserExperience.Navigate(NavigationTarget.DesignerService, QueryString.Create().SetValue("Path", path));
            // Waits both for the designer and for its loaded definition to hold the Settings
            // object.
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !(PageState.Current?.Service is DesignerService ds0 && ds0.DesignedApplication.GetObject("Settings", false) != null);)
                await Task.Delay(50);
            var ds = Assert.IsType<DesignerService>(PageState.Current.Service);
            var customer = ds.DesignedApplication.GetObject("Customer");
            await CommonDesigner.NavigateToMADSAsync(ds.MobileHost, customer.GetView(MobileObjectViewType.Edit), customer.Name);
            var box = await ShownAsync(p => All<Client.Designer.Views.ViewItemDesignBox>(p).FirstOrDefault());

            // The settings item type offers the new setting, even with no setting to pick yet.
            var vm = await HeadlessPlatform.InvokeAsync(() =>
            {
                var model = (Client.Designer.ViewModels.ViewItemDesignViewModel)box.BindingContext;
                // Single fails unless exactly one item type is Settings.
                model.SelectedItemType = model.ItemTypes.Single(w => w.It == Client.Designer.ViewModels.ViewItemDesignViewModel.ItemType.Settings);
                return model;
            });
            var addNew = "<" + ds.MobileHost.Translator["!Menu.AddNew"] + ">";
            Assert.True(vm.IsComboBoxVisible);
            Assert.False(vm.IsTextBoxVisible);
            // With no setting defined, the translated add-new text in angle brackets is the only
            // choice, and it is already selected.
            Assert.Equal(new[] { addNew }, vm.ComboBoxItems);
            Assert.Equal(addNew, vm.ComboBoxSelectedItem);
        }

        /// <summary>
        /// Opens a read-only definition file directly and checks that editors are disabled and that
        /// saving leaves the file's bytes unchanged.
        /// </summary>
        [Fact]
        public async Task AReadOnlyDefinitionOpensWithItsEditorsDisabledAndIsNotWritten()
        {
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var path = await WriteDefinitionAsync(CreateDesignedApplication());
            File.SetAttributes(path, FileAttributes.ReadOnly);
            // The bytes from before the save are what the file must still hold afterwards.
            var bytes = File.ReadAllBytes(path);

            // Created directly, without navigating, so no designer page is shown for it.
            var ds = await DesignerService.CreateAsync(studio, path);
            Assert.True(ds.IsReadOnly);
            Assert.False(ds.IsSaveAllowed);
            var item = ds.DesignedApplication.GetObject("Customer").GetView(MobileObjectViewType.Edit).ViewTabs[0].ViewSections[0].ViewItems[0];
            // Builds one boolean editor for the Name item on the platform thread, inside a new
            // layout.
            var box = await HeadlessPlatform.InvokeAsync(() => new ViewDesigner(ds.MobileHost).AppendBooleanEditor(new StackLayout(), item, nameof(ViewItemData.IsHiddenWhenEmpty)));
            Assert.False(box.IsEnabled);

            ((ViewItemData)item).IsHiddenWhenEmpty = true;
            await ds.SaveChangesAsync();
            Assert.Equal(bytes, File.ReadAllBytes(path));
            // The read-only flag is cleared so Dispose can delete the file.
            File.SetAttributes(path, FileAttributes.Normal);
        }

        /// <summary>
        /// Renames Customer in its MADS:Object record and checks the refused duplicate name, the
        /// exact file contents and the role permission that follows the rename.
        /// </summary>
        [Fact]
        public async Task RenamingAnObjectInItsRecordRenamesItInTheSavedDefinition()
        {
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var designed = CreateDesignedApplication();
            designed.Objects.Add(new MobileObject { Name = "Order", Properties = { new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true } } });
            // The permission names Customer, so the rename must reach it.
            designed.Roles.Add(new MobileUserRole { Name = "Sales", Permissions = { new MobilePermission { ObjectName = "Customer" } } });
            var path = await WriteDefinitionAsync(designed);

            var ds = await DesignerService.CreateAsync(studio, path);
            // Records come in the definition's object order, so records[0] is Customer.
            var records = await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Object" });
            Assert.Equal(new[] { "Customer", "Order" }, await Task.WhenAll(records.Select(r => r.GetStringAsync("Name"))));
            var record = records[0];
            // A name another object has is refused; the object keeps its own.
            await Assert.ThrowsAsync<MobileException>(() => record.EditAsync(async di => await di["Name"].SetValueAsync("Order")));
            Assert.NotNull(ds.DesignedApplication.GetObject("Customer", false));
            // Cl is shorter than Customer, so the saved file is smaller than the one written
            // before it.
            await record.EditAsync(async di => await di["Name"].SetValueAsync("Cl"));
            await ds.SaveChangesAsync();
            // The file holds the shorter definition alone, nothing of the longer one before it.
            var written = new MemoryStream();
            // A fresh save of the in-memory definition must equal the file byte for byte, so
            // nothing of the longer earlier content is left at its end.
            await ds.DesignedApplication.SaveAsync(written);
            Assert.Equal(written.ToArray(), File.ReadAllBytes(path));

            MobileApplication saved;
            using (var fs = File.OpenRead(path))
                saved = await MobileApplication.LoadAsync(fs);
            Assert.Null(saved.GetObject("Customer", false));
            Assert.NotNull(saved.GetObject("Cl", false));
            // The role's permissions follow the object's new name.
            Assert.Equal("Cl", saved.Roles.Single().Permissions.Single().ObjectName);
        }

        /// <summary>
        /// Checks that an application-level action becomes a single MADS:Action record with no
        /// object name, and that the script view can be built for it.
        /// </summary>
        [Fact]
        public async Task AnApplicationsOwnScriptOpensInTheScriptDesigner()
        {
            await ShowPageAsync();
            var studio = await OpenStudioAsync();
            var designed = CreateDesignedApplication();
            // Stored in the application's own Actions, not under an object, so it belongs to no
            // object.
            designed.Actions["Greet"] = new MobileAction("1");
            var path = await WriteDefinitionAsync(designed);

            var ds = await DesignerService.CreateAsync(studio, path);
            // The application's scripts are records of no object.
            var script = Assert.Single(await ds.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "MADS:Action" }));
            Assert.Equal("Greet", await script.GetStringAsync("Name"));
            Assert.Null(await script.GetStringAsync("ObjectName"));
            // InvokeAsync yields the build task from the platform thread, and the second await
            // waits for the panel itself.
            var panel = await await HeadlessPlatform.InvokeAsync(() => new ViewDesigner(ds.MobileHost).BuildViewAsync(script, "Script", MobileObjectViewType.View));
            Assert.NotNull(panel);
        }
    }
}
