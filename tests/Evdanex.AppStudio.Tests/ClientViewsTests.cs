/*
 * Tests the mobile client's layout rules, its logging and its pages on a headless platform. The
 * first tests run plain objects: layout settings pick grid sizes and scroll directions from a
 * style or tab, and the logger routes NLog lines into separate files and zips them. The page tests
 * share one process-wide program that Phone starts once. InstallAsync writes an application's
 * settings and definition and opens its service, StoreAsync saves records through that service,
 * and NavigateAsync opens a page and polls until the shown page holds what the test looks for.
 * Element lookups and bound checks then run on the UI thread through HeadlessPlatform.InvokeAsync,
 * while the collection attribute keeps these tests from overlapping on the shared services,
 * settings and screen size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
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
using GridLength = Xamarin.Forms.GridLength;
using Label = Xamarin.Forms.Label;
using ScrollOrientation = Xamarin.Forms.ScrollOrientation;

namespace Evdanex.AppStudio.Tests
{
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public class ClientViewsTests
    {
        /// <summary>
        /// Builds a style with only its layout alignment set, so each case below differs in
        /// alignment alone.
        /// </summary>
        private static MobileStyle Aligned(MobileStyleLayout.HorizontalAlignmentEnum h, MobileStyleLayout.VerticalAlignmentEnum v) =>
            new MobileStyle { Layout = new MobileStyleLayout { HorizontalAlignment = h, VerticalAlignment = v } };

        [Fact]
        public void StretchedStyleFillsItsCellAndScrollsAlongTheFilledAxes()
        {
            var ls = new LayoutSettings();

            // Stretch on both axes gives a star column and a star row, and the content may scroll
            // both ways.
            var both = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Stretch, MobileStyleLayout.VerticalAlignmentEnum.Stretch));
            Assert.True(both.ColumnWidth.IsStar);
            Assert.True(both.RowHeight.IsStar);
            Assert.Equal(ScrollOrientation.Both, both.DefaultScrollOrientation);

            // Stretch across but Top down: only the column is star, the row sizes to its content,
            // and scrolling is horizontal only.
            var horizontal = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Stretch, MobileStyleLayout.VerticalAlignmentEnum.Top));
            Assert.True(horizontal.ColumnWidth.IsStar);
            Assert.Equal(GridLength.Auto, horizontal.RowHeight);
            Assert.Equal(ScrollOrientation.Horizontal, horizontal.DefaultScrollOrientation);

            // any other alignment takes the content's own size and gives no scrolling
            var none = ls.GetDefaultScrollOrientation(Aligned(MobileStyleLayout.HorizontalAlignmentEnum.Left, MobileStyleLayout.VerticalAlignmentEnum.Center));
            Assert.Equal(GridLength.Auto, none.ColumnWidth);
            Assert.Equal(GridLength.Auto, none.RowHeight);
            Assert.Null(none.DefaultScrollOrientation);
        }

        [Fact]
        public void OnlyStarColumnsThatItemsReachStopHorizontalScrolling()
        {
            // The new grid has at least two column definitions, since indexes 0 and 1 are both
            // used here; column 0 becomes Auto.
            var grid = new GridLayout();
            grid.ColumnDefinitions[0] = MobileGridLength.CreateAuto(); // column 1 keeps the default star width
            var item = new ViewItemData { PropertyName = "Name" };
            // With no span set, the hint places the item in column 0 alone, which is the Auto
            // column.
            var hint = new GridLayoutHint { Column = 0 };
            item.ViewHints.Add(hint);
            var section = new ViewSection();
            section.Layouts.Add(grid);
            section.ViewItems.Add(item);
            var tab = new ViewTab();
            tab.ViewSections.Add(section);
            // GetScrollOrientation starts from this default and narrows it from the tab's
            // sections, their layouts and the items' grid hints.
            var ss = new LayoutSettings.ScrollSettings { DefaultScrollOrientation = ScrollOrientation.Both };

            // While the item reaches only the Auto column, horizontal scrolling stays and Both is
            // kept.
            Assert.Equal(ScrollOrientation.Both, ss.GetScrollOrientation(tab));

            hint.ColumnSpan = 2; // now reaches the star column
            // A span of 2 covers columns 0 and 1, so the item now reaches a star column; Both
            // loses its horizontal part and leaves Vertical.
            Assert.Equal(ScrollOrientation.Vertical, ss.GetScrollOrientation(tab));
        }
        [Fact]
        public void LoggerKeepsDataAndPrintLinesInTheirOwnFilesAndZipsTheLogs()
        {
            // The storage configuration is registered before the logger is set up, so the log
            // directory the test reads lies in test storage.
            TemporaryStorageConfiguration.EnsureRegistered();
            SmartLogger.Initialize();
            try
            {
                // Four loggers: Data and Print each get their own file, and Sync writes to
                // messages.log at Info and above.
                NLog.LogManager.GetLogger("Data").Info("data line");
                NLog.LogManager.GetLogger("Print").Info("print line");
                NLog.LogManager.GetLogger("Sync").Info("info line");
                NLog.LogManager.GetLogger("Sync").Debug("debug line");
                // Buffered lines are written out before the configuration is dropped and the files
                // are read.
                NLog.LogManager.Flush();
            }
            finally
            {
                NLog.LogManager.Configuration = null; // closes the files
            }

            // Reads each file whole from the logs directory, after the finally block has released
            // the files.
            string Read(string name) => File.ReadAllText(Path.Combine(SmartLogger.StorageLogsDirectory, name));
            Assert.Contains("data line", Read("data.log"));
            Assert.Contains("print line", Read("print.log"));
            var messages = Read("messages.log");
            Assert.Contains("INFO|Sync|info line", messages);
            Assert.DoesNotContain("data line", messages);   // the Data and Print rules are final
            Assert.DoesNotContain("print line", messages);
            Assert.DoesNotContain("debug line", messages);  // below Info

            // GetLogs returns the path of a zip of the log files; the using declaration disposes
            // the archive at the end of the test.
            using var zip = ZipFile.OpenRead(SmartLogger.GetLogs());
            // Entry names are sorted before comparing, so the order in which the zip lists them
            // does not matter.
            Assert.Equal(new[] { "data.log", "messages.log", "print.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }
    
        // ---- The client's pages and views on the headless phone ----

        /// <summary>
        /// The program as the activity starts it, on the headless phone's UI thread: the services
        /// the platform start registers for the views, then the App shown.
        /// </summary>
        internal static class Phone
        {
            /// <summary>
            /// The one start task shared by every caller. Once set it is handed back as it is, so a
            /// start that threw stays the same faulted task for later tests.
            /// </summary>
            private static Task _started;

            /// <summary>
            /// Exposes the activity's protected LoadApplication, so a test can show the App as the
            /// platform start does.
            /// </summary>
            private sealed class Activity : FormsAppCompatActivity
            {
                public void Show(Xamarin.Forms.Application app) => LoadApplication(app);
            }

            public static Task StartAsync()
            {
                // The lock and the null-coalescing assignment make two tests that start together
                // share one StartCoreAsync instead of starting the program twice.
                lock (typeof(Phone))
                    return _started ??= StartCoreAsync();
            }

            private static async Task StartCoreAsync()
            {
                // The order matters: storage and the program's startup first, then Forms with a
                // fresh Android activity, then the view services, and only then the activity and
                // the App on the UI thread.
                TemporaryStorageConfiguration.EnsureRegistered();
                Evdanex.AppStudio.Startup.Initialize();
                Forms.Init(new Android.App.Activity(), null);
                var sp = ServiceProvider.Instance;
                sp.AddFactory<IUserExperience>(() => new Evdanex.AppStudio.Platform.Extensions.UserExperience(), false);
                sp.AddSingleton<IPrintManager, UniversalPrintManager>();
                sp.AddSingleton<Evdanex.AppStudio.Extensions.IDispatcher>(new Evdanex.AppStudio.Platform.Extensions.Dispatcher());
                SmartDispatcher.Initialize();
                // The activity is made and the App is loaded through InvokeAsync, so both happen
                // on the headless UI thread.
                var activity = await HeadlessPlatform.InvokeAsync(() => new Activity());
                await HeadlessPlatform.InvokeAsync(() => activity.Show(new App()));
                // The start page goes on to the page it opens first (with no application to open,
                // the log-on page; else that of an application installed by another test); the
                // pages the tests open come after it.
                await WaitForAsync(() => PageState.Current?.Service);
                // The UI is then given time to settle before any test navigates from the start
                // page's follow-up page.
                await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(500));
            }

            /// <summary>Opens a page as the program does, and waits until the page shown holds what is looked for.</summary>
            public static async Task<T> NavigateAsync<TPage, T>(QueryString qs, Func<TPage, T> find) where TPage : Page, IPageWithState, new() where T : class
            {
                // Starting here lets each page test navigate without starting the program itself.
                await StartAsync();
                // The page state of the page shown performs the navigation, as the program's own
                // pages do.
                await HeadlessPlatform.InvokeAsync(() => PageState.Current.Navigate<TPage>(qs));
                // The finder runs only while a TPage is shown and returns null otherwise, so the
                // wait goes on through the pages that come before it.
                return await WaitForAsync(() => HeadlessPlatform.FindShownPage() is TPage p ? find(p) : null);
            }

            /// <summary>
            /// Polls on the UI thread: each round waits for the UI to go idle, with 50 ms given,
            /// and then runs find. A non-null result ends the wait; after 60 seconds of null
            /// results a TimeoutException is thrown.
            /// </summary>
            public static async Task<T> WaitForAsync<T>(Func<T> find) where T : class
            {
                // A deadline rather than a count of waits, so that a loaded machine gets its time.
                for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until;)
                {
                    await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(50));
                    var found = await HeadlessPlatform.InvokeAsync(find);
                    if (found != null)
                        return found;
                }
                throw new TimeoutException("The page never showed what the test looks for.");
            }
        }

        /// <summary>
        /// Walks the element tree depth first and yields each parent before its children. Layouts
        /// are walked through Children, and any other element through its logical children, which
        /// reaches content that is not in a layout's Children. The walk is lazy, so it must be
        /// enumerated on the UI thread.
        /// </summary>
        internal static IEnumerable<Element> Descendants(Element e)
        {
            var children = e is Xamarin.Forms.Layout layout ? layout.Children.Cast<Element>() : ((IElementController)e).LogicalChildren;
            foreach (var c in children)
            {
                yield return c;
                foreach (var d in Descendants(c))
                    yield return d;
            }
        }

        /// <summary>
        /// Collects the non-empty label texts in tree order; for example, a data box with a header
        /// and a value gives its header text followed by its value text.
        /// </summary>
        internal static string[] Texts(Element e) => Descendants(e).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        /// <summary>
        /// Installs the application as the log-on does: its settings, its definition in its
        /// storage folder; the service the pages open for it keeps its local database.
        /// </summary>
        internal static async Task<(QueryString Query, ApplicationService Service)> InstallAsync(MobileApplication app)
        {
            // The started program supplies SettingsContext and the storage that the application's
            // files go into.
            await Phone.StartAsync();
            new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            // The address only keys the settings entry, the application's path and the query
            // string; the entry is marked offline with online use turned off.
            var controller = new Uri("https://controller.test/");
            SettingsContext.Current.InsertOrReplace(new ApplicationSettings
            {
                ControllerAddress = controller, Id = app.Id, UserName = "tester", Name = app.Name,
                DescriptionHeader = app.Name, IsOnline = false, AllowOnline = false, AllowOffline = true,
            });
            // Reads the entry back from settings, since GetApplicationPath takes the stored
            // settings and not the object just inserted.
            var settings = SettingsContext.Current.GetApplication(controller, app.Id, "tester");
            var path = ApplicationService.GetApplicationPath(settings);
            // File.Create does not create folders, so the application's folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is closed by the using statement before the service opens the definition
            // from it.
            using (var f = File.Create(path))
                await app.SaveAsync(f);
            // Names the application by controller, id and user, as a page's query string carries
            // it.
            var qs = QueryString.Create().SetApplicationService(controller, app.Id, "tester");
            // Opens the service as a page would; the query string and the service are returned
            // together, the first for navigating and the second for storing records.
            var service = await ApplicationService.FromPageStateAsync(qs, null, true, false, nameof(ClientViewsTests));
            return (qs, service);
        }

        /// <summary>
        /// Creates a record of the named object through the service's host, sets the values in the
        /// order given between BeginEditAsync and EndEditAsync, and returns it so a test can open
        /// it.
        /// </summary>
        internal static async Task<DataItem> StoreAsync(ApplicationService service, string objectName, params (string Name, object Value)[] values)
        {
            var di = await service.Application.GetObject(objectName).CreateDataItemAsync(service.MobileHost);
            await di.BeginEditAsync();
            foreach (var (name, value) in values)
                await di.SetValueAsync(name, value);
            await di.EndEditAsync();
            return di;
        }

        [Fact]
        public async Task StartPagePlacesEachInstalledApplicationAsATileOfTheWrapLayout()
        {
            // The random suffix lets the test find its own tile among the applications that other
            // tests in this process have installed.
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Tiles " + Guid.NewGuid().ToString("N").Substring(0, 6) };
            await InstallAsync(app);
            // A second application makes sure the layout has more than one tile to place.
            await InstallAsync(new MobileApplication { Id = Guid.NewGuid(), Name = "Tiles too" });

            // On a tablet, as the settings page opens it: the list of applications, none opened.
            HeadlessPlatform.ScreenSize = new Size(1280, 800);
            try
            {
                // Waits until a tile holding this test's application name has been laid out.
                var page = await Phone.NavigateAsync<StartPage, StartPage>(QueryString.Create("IsFromSettings=true"),
                    p => p.FindByName<WrapLayout>("ListApplications").Children.Any(t => Texts(t).Contains(app.Name)) ? p : null);

                await HeadlessPlatform.InvokeAsync(() =>
                {
                    var list = page.FindByName<WrapLayout>("ListApplications");
                    var tiles = list.Children.ToList();
                    // Every settings entry with a non-empty id gets a tile, including those
                    // installed by other tests.
                    Assert.Equal(SettingsContext.Current.Applications.Count(a => a.Id != Guid.Empty), tiles.Count);
                    // Each tile keeps its 400 x 150; the wrap layout puts as many in a row as fit.
                    var perRow = (int)(list.Width / 400);
                    // At a screen width of 1280 the list's width lies between 1200 and 1600, so
                    // three tiles fit in a row.
                    Assert.Equal(3, perRow);
                    // Tiles fill row by row; for example, the tile at index 4 is in column 1 of
                    // row 1, at (400, 150).
                    for (var i = 0; i < tiles.Count; i++)
                        Assert.Equal(new Rectangle(i % perRow * 400, i / perRow * 150, 400, 150), tiles[i].Bounds);

                    var tile = (SmartGrid)tiles.Single(t => Texts(t).Contains(app.Name));
                    var header = Descendants(tile).OfType<Label>().Single(l => l.Text == app.Name);
                    Assert.Equal(152, header.Bounds.X); // beside the 150-wide logo and the 2-wide gap
                    // The tile also shows the controller address from the application's settings.
                    Assert.Contains("https://controller.test/", Texts(tile));
                    // The delete button lies over the tile's bottom right corner.
                    var delete = tile.Children.OfType<MobileButton>().Single();
                    // A 48-wide square whose corner meets the tile's corner at (400, 150) is
                    // placed at (352, 102).
                    Assert.Equal(new Rectangle(400 - 48, 150 - 48, 48, 48), delete.Bounds);
                    // The label for an empty list is hidden while there are tiles.
                    Assert.False(page.FindByName<Label>("LabelEmpty").IsVisible);
                });
            }
            finally
            {
                // The screen size is shared by every test, so the phone's 411 by 731 is restored
                // even when an assertion fails.
                HeadlessPlatform.ScreenSize = new Size(411, 731);
            }
        }

        [Fact]
        public async Task DataItemPageShowsTheRecordInItsSummaryViewWithAHeaderAboveEachValue()
        {
            // A display name with a leading = is shown as the text after it, as the asserts below
            // check: =Full name appears as Full name.
            var person = new MobileObject { Name = "Person", tidDisplayName = "=Person" };
            person.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            person.Properties.Add(new MobileObjectProperty { Name = "Name", tidDisplayName = "=Full name", Type = MobileObjectType.Text });
            person.Properties.Add(new MobileObjectProperty { Name = "Born", tidDisplayName = "=Born on", Type = MobileObjectType.Date });
            var view = new MobileObjectView { ViewType = MobileObjectViewType.View };
            var tab = view.CreateAndAddDefaultViewTab("=Main");
            // Name goes in grid row 0 and Born in row 1 of the section's first column.
            tab.ViewSections[0].ViewItems.Add(new ViewItemData("Name", 0, 0));
            tab.ViewSections[0].ViewItems.Add(new ViewItemData("Born", 0, 1));
            // The navigation path item takes row 2 of the same grid.
            var toFriends = new ViewItemNavigationPath { PathName = "Friends" };
            toFriends.ViewHints.Add(new GridLayoutHint { Row = 2 });
            tab.ViewSections[0].ViewItems.Add(toFriends);
            person.Views.Add(view);
            person.NavigationPaths.Add(new NavigationPath
            {
                Name = "Friends", tidDisplayName = "=Friends",
                ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Person" } } },
            });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "People", Objects = { person } };
            // The user may edit and delete, so the ribbon offers both.
            app.Roles.Add(new MobileUserRole { Name = "Editor", Permissions = { new MobilePermission { ObjectName = "Person", Name = MobilePermissionName.Update }, new MobilePermission { ObjectName = "Person", Name = MobilePermissionName.Delete } } });
            // The user named here matches the user InstallAsync records, so the Editor role's
            // permissions apply to the page.
            app.Users.Add(new MobileUser { Name = "tester", Roles = { new MobileUserRoleInGroup { RoleName = "Editor" } } });
            var (qs, service) = await InstallAsync(app);
            var di = await StoreAsync(service, "Person", ("Code", "P1"), ("Name", "Ann Lee"), ("Born", new DateTime(1990, 5, 17)));
            // Putting the record into the query string makes the data item page open that record.
            await qs.SetDataItemAsync(di);

            // Waits until both boxes exist and each holds a header and a loaded value; before
            // that, fewer texts are shown.
            var boxes = await Phone.NavigateAsync<DataItemPage, DataBox[]>(qs, p =>
            {
                var b = Descendants(p.FindByName<SmartGrid>("ViewContainer")).OfType<DataBox>().ToArray();
                return b.Length == 2 && b.All(x => Texts(x).Length == 2) ? b : null;
            });

            await HeadlessPlatform.InvokeAsync(() =>
            {
                var (name, born) = (boxes[0], boxes[1]);
                Assert.Equal(new[] { "Full name", "Ann Lee" }, Texts(name));
                Assert.Equal("Born on", Texts(born)[0]);
                Assert.Contains("1990", Texts(born)[1]);
                // Grid rows 0 and 1 of the section: one box under the other, each as wide as the view.
                Assert.Equal(0, name.Bounds.Y);
                Assert.Equal(name.Bounds.Bottom, born.Bounds.Y);
                Assert.Equal(name.Bounds.Width, born.Bounds.Width);
                foreach (var box in boxes)
                {
                    var labels = Descendants(box).OfType<Label>().ToArray();
                    Assert.Equal(0, labels[0].Bounds.Y);                              // the header on top
                    Assert.Equal(labels[0].Bounds.Bottom, labels[1].Bounds.Y);        // the value under it
                }
                // Row 2: the navigation path to the related list, as a button across the view.
                var path = ((SmartGrid)name.Parent).Children.OfType<MobileButton>().Single();
                Assert.Contains("Friends", Texts(path));
                // The button is as wide as the boxes, 48 high, and starts at the bottom of the
                // Born box.
                Assert.Equal(new Rectangle(0, born.Bounds.Bottom, name.Bounds.Width, 48), path.Bounds);

                // The title names the object; beside it the ribbon of the record's actions: square
                // buttons in a row.
                Assert.Equal("Person", HeadlessPlatform.FindShownPage().FindByName<Label>("PageTitle").Text);
                var ribbon = HeadlessPlatform.FindShownPage().FindByName<SmartGrid>("RibbonContainerTop");
                // Only visible buttons with a width take part, as hidden actions take no place in
                // the row.
                var actions = Descendants(ribbon).OfType<MobileButton>().Where(b => b.IsVisible && b.Width > 0).ToArray();
                Assert.Contains("Edit", actions.SelectMany(Texts));
                Assert.Contains("Delete", actions.SelectMany(Texts));
                // Each action sits at i times 48 along the top; for example, the second lies at
                // (48, 0, 48, 48).
                for (var i = 0; i < actions.Length; i++)
                    Assert.Equal(new Rectangle(i * 48, 0, 48, 48), actions[i].Bounds);
            });
        }

        [Fact]
        public async Task ScheduleBoxPlacesTheListsRecordsByDateInTheWeekMonthAndGanttViews()
        {
            var meeting = new MobileObject { Name = "Meeting" };
            meeting.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            meeting.Properties.Add(new MobileObjectProperty { Name = "Start", Type = MobileObjectType.DateTime });
            meeting.Properties.Add(new MobileObjectProperty { Name = "End", Type = MobileObjectType.DateTime });
            // The binding tells the schedule which properties hold each record's start and end.
            meeting.ScheduleBindings.Add(new ScheduleBinding { Id = ScheduleBinding.DefaultId, StartTime = "Start", EndTime = "End" });
            meeting.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Meeting" } });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Meetings", Objects = { meeting } };
            var (qs, service) = await InstallAsync(app);
            // The week interval that holds today gives the start that each meeting's day offset
            // counts from.
            var monday = ScheduleBox.GetInterval(ScheduleViewType.Week, DateTime.Today).Start;
            // Day is the offset from the week's start, Start the hour and Hours the length; for
            // example, M2 runs from 13:00 to 14:30 on day 2.
            var meetings = new[]
            {
                (Code: "M1", Day: 0, Start: 9.0, Hours: 1.0),
                (Code: "M2", Day: 2, Start: 13.0, Hours: 1.5),
                (Code: "M3", Day: 4, Start: 8.0, Hours: 1.0),
            };
            foreach (var m in meetings)
            {
                var start = monday.AddDays(m.Day).AddHours(m.Start);
                await StoreAsync(service, "Meeting", ("Code", m.Code), ("Start", start), ("End", start.AddHours(m.Hours)));
            }
            // A record of the week after is not in this week's view.
            await StoreAsync(service, "Meeting", ("Code", "M4"), ("Start", monday.AddDays(7).AddHours(9)), ("End", monday.AddDays(7).AddHours(10)));

            // The list of an object with a schedule binding shows its records in a schedule.
            // The phone's list starts with the day; the week is chosen as the root menu does. (The
            // list builds its schedule again when the frame's size class changes.)
            ScheduleBox box = null;
            // Finds the schedule, sets its view type and Gantt flag on every call because the list
            // may build a new schedule, and returns the action boxes only once all of them show
            // text. Otherwise it returns null so the wait goes on, and it keeps the box it found
            // for the asserts.
            ActionBox[] Shown(ScheduleViewType type, bool gantt = false)
            {
                box = Descendants(HeadlessPlatform.FindShownPage()).OfType<ScheduleBox>().FirstOrDefault();
                if (box == null)
                    return null;
                box.ViewType = type;
                box.IsGanttChart = gantt;
                var a = Descendants(box).OfType<ActionBox>().ToArray();
                return a.Length > 0 && a.All(x => Texts(x).Length > 0) ? a : null;
            }
            // Naming the object opens its list, which shows a schedule because of the binding.
            await Phone.NavigateAsync<ListPage, ListPage>(qs.SetValue("Name", "Meeting"), p => p);
            // Three appointments are expected, since M4 lies in the following week.
            var appointments = await Phone.WaitForAsync(() => Shown(ScheduleViewType.Week) is { Length: 3 } a ? a : null);

            await HeadlessPlatform.InvokeAsync(() =>
            {
                // The week's area is divided into seven equal day columns.
                var day = ((View)appointments[0].Parent).Width / 7;
                foreach (var m in meetings)
                {
                    var a = appointments.Single(x => Texts(x).Contains(m.Code));
                    // Each appointment lies inside its day's column; with 100-wide days, M2 starts
                    // between 200 and 300 minus its own width.
                    Assert.InRange(a.Bounds.X, m.Day * day, (m.Day + 1) * day - a.Bounds.Width);
                    // The top is the start hour times the hour height, so M2 at 13:00 starts at 13
                    // hour heights.
                    Assert.Equal(m.Start * box.HourHeight, a.Bounds.Y);
                    // The height may fall short of the exact length by up to 2 units.
                    Assert.InRange(a.Bounds.Height, m.Hours * box.HourHeight - 2, m.Hours * box.HourHeight);
                }
            });

            // The month view has a column for each day of the month, the week after's record too.
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); // the month of today, which the week shows
            // Only records whose date is in this month are kept; a week that crosses into the next
            // month drops its later days.
            var inMonth = meetings.Select(m => (m.Code, Date: monday.AddDays(m.Day))).Append((Code: "M4", Date: monday.AddDays(7)))
                .Where(m => m.Date.Month == first.Month).ToArray();
            // Waits until the month view shows as many appointments as fall in this month.
            var placed = await Phone.WaitForAsync(() => Shown(ScheduleViewType.Month) is { } a && a.Length == inMonth.Length ? a : null);
            await HeadlessPlatform.InvokeAsync(() =>
            {
                // A month of 30 days, for example, gives 30 equal day columns.
                var day = ((View)placed[0].Parent).Width / DateTime.DaysInMonth(first.Year, first.Month);
                foreach (var m in inMonth)
                {
                    var a = placed.Single(x => Texts(x).Contains(m.Code));
                    // On a 300-wide view of a 30-day month, a record on the 10th starts between 90
                    // and 100 minus its width.
                    Assert.InRange(a.Bounds.X, (m.Date.Day - 1) * day, m.Date.Day * day - a.Bounds.Width);
                }
            });

            // The month as a Gantt chart (as the root menu shows it): a row for each record, its
            // bar from its start to its end on the month's time line.
            var bars = await Phone.WaitForAsync(() => Shown(ScheduleViewType.Month, true) is { } a && a.Length == inMonth.Length ? a : null);
            await HeadlessPlatform.InvokeAsync(() =>
            {
                // Hours in the month, for example 720 for a 30-day month.
                var month = (first.AddMonths(1) - first).TotalHours;
                var width = Descendants(box).OfType<GanttView>().Single().Width;
                foreach (var m in meetings.Where(m => monday.AddDays(m.Day).Month == first.Month))
                {
                    var a = bars.Single(x => Texts(x).Contains(m.Code));
                    // The bar starts at the share of the month that has passed by its start. A
                    // 9:00 start on the 3rd is 57 hours in, so in a 30-day month its x is the
                    // width times 57 over 720, compared to 6 decimal places.
                    Assert.Equal(width * ((monday.AddDays(m.Day) - first).TotalHours + m.Start) / month, a.Bounds.X, 6);
                    // A 1-hour bar in a 720-hour month is one 720th of the width.
                    Assert.Equal(width * m.Hours / month, a.Bounds.Width, 6);
                }
                // Distinct tops for all bars mean each record has a row of its own.
                Assert.Equal(bars.Length, bars.Select(b => b.Bounds.Y).Distinct().Count());
            });
        }

        [Fact]
        public async Task StackLayoutPlacesItsChildrenInsideItsPaddingAlongItsCurrentOrientation()
        {
            await Phone.StartAsync();
            await HeadlessPlatform.InvokeAsync(() =>
            {
                // The program's own StackLayout, with 10 of left padding and 20 of top padding.
                var stack = new Client.Layouts.StackLayout { Padding = new Thickness(10, 20, 0, 0) };
                var a = new BoxView { WidthRequest = 30, HeightRequest = 40 };
                var b = new BoxView { WidthRequest = 30, HeightRequest = 40 };
                stack.Children.Add(a);
                stack.Children.Add(b);
                // As a renderer does for a view shown, so that it is measured.
                foreach (var v in new VisualElement[] { stack, a, b })
                    v.IsPlatformEnabled = true;
                stack.Measure(200, 100); // measured as a vertical stack first
                // The orientation changes after measuring, so the layout must follow the current
                // orientation and not the measured one.
                stack.Orientation = StackOrientation.Horizontal;
                stack.Layout(new Rectangle(0, 0, 210, 120));
                // The first child starts at the padding, keeps its requested width of 30 and fills
                // the remaining height of 120 minus 20; the second follows at 10 plus 30.
                Assert.Equal(new Rectangle(10, 20, 30, 100), a.Bounds);
                Assert.Equal(new Rectangle(40, 20, 30, 100), b.Bounds);
            });
        }

        [Fact]
        public async Task ListPageShowsEachRecordOnceInItsListView()
        {
            var product = new MobileObject { Name = "Product", tidDisplayName = "=Product" };
            product.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            product.Properties.Add(new MobileObjectProperty { Name = "Price", tidDisplayName = "=Price", Type = MobileObjectType.Text });
            // A list row is the record's List view: here its price alone (without it the row
            // would fall back to the record's name, its code).
            var view = new MobileObjectView { ViewType = MobileObjectViewType.List };
            view.CreateAndAddDefaultViewTab().ViewSections[0].ViewItems.Add(new ViewItemData("Price", 0, 0));
            product.Views.Add(view);
            product.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Product" } });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Products", Objects = { product } };
            var (qs, service) = await InstallAsync(app);
            // The three records get the codes P0 to P2, each with one of these prices.
            var prices = new[] { "1.50", "7.25", "3.10" };
            for (var i = 0; i < prices.Length; i++)
                await StoreAsync(service, "Product", ("Code", "P" + i), ("Price", prices[i]));

            // Rows are the dynamic views inside the page's item list.
            DynamicView[] Rows(ListPage p) => Descendants(p.FindByName<ObjectList>("itemListView")).OfType<DynamicView>().ToArray();
            // Waits for at least one row, with every row showing its text.
            var rows = await Phone.NavigateAsync<ListPage, DynamicView[]>(qs.SetValue("Name", "Product"), p => Rows(p) is { Length: > 0 } r && r.All(x => Texts(x).Length > 0) ? r : null);
            // The list's first page loads once: no second data set adds the rows again.
            await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromSeconds(1));
            await HeadlessPlatform.InvokeAsync(() =>
            {
                // The rows are collected again after the idle wait, so rows added by any later
                // load would be counted.
                rows = Rows((ListPage)HeadlessPlatform.FindShownPage());
                Assert.Equal(prices.Length, rows.Length);
                // Each row is drawn from the object's List view.
                Assert.All(rows, r => Assert.Equal(MobileObjectViewType.List, r.ViewType));
                // Both sides are sorted, so the check covers content and count but not row order.
                Assert.Equal(prices.OrderBy(x => x), rows.Select(r => Texts(r).Single()).OrderBy(x => x));
            });
        }

        [Fact]
        public async Task AListPageForcedToFullScreenOpensItsFirstRecord()
        {
            var product = new MobileObject { Name = "Product", tidDisplayName = "=Product" };
            product.Properties.Add(new MobileObjectProperty { Name = "Code", Type = MobileObjectType.Text, IsPrimaryKey = true });
            product.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Product" } });
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Full screen", Objects = { product } };
            var (qs, service) = await InstallAsync(app);
            // The only record, so it is the first one the list can open.
            await StoreAsync(service, "Product", ("Code", "P0"));

            // As a Navigate step with IsForcePreviewExpanded opens it, on the phone's single panel.
            var shown = await Phone.NavigateAsync<ListPage, DataItem>(qs.SetValue("Name", "Product").SetValue("IsForcePreviewExpanded", "1"),
                p => PageState.Current?.CurrentDataItem);
            // The record opened is the one stored above.
            Assert.Equal("P0", await shown.GetStringAsync("Code"));
        }
    }
}
