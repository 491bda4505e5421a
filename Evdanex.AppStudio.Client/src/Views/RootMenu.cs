/*
 * Builds and runs a collapsible side menu with three bands: fixed commands at the top, items taken
 * from the home page in a scrolling middle, and system commands at the bottom. Changes to Service,
 * DataItem, ObjectListViewModel or Schedule go through RefreshView to a delayed BuildMenu, which
 * lays out the grid once and then refills the top and bottom bands. Changes to width or expansion
 * go through a second delayed task to OnExpandOrCollapse, which sets the width and rebuilds the
 * middle band. It then calls every callback that BuildMenu registered, passing whether the menu is
 * expanded and the application complete. Those callbacks show or hide the individual buttons.
 * Connection, busy, change-count and online streams are held through weak references and Sticker
 * keys, so they do not keep the menu alive.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using ImageSource = Evdanex.AppStudio.Model.MobileImage;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using System.Runtime.CompilerServices;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Side menu control whose width switches between a collapsed and an expanded value;
    /// PageState's root frame holds the instance, which Current returns.
    /// </summary>
    public class RootMenu : ContentView
    {
        /// <summary>
        /// Collapsed width is one icon column; the expanded width adds 216 to it, giving 264.
        /// </summary>
        internal const double MinimizedWidthDefault = 48.0;
        internal const double MaximizedWidthDefault = MinimizedWidthDefault + 216.0;

        double _collapsedWidth;
        double _expandedWidth;
        bool _isExpanded;
        /// <summary>
        /// Each width-related setter ignores unchanged values and then schedules
        /// OnExpandOrCollapse; before InitialBuild the aggregator is null, so values only get
        /// stored.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged();
                _dtaOnExpandOrCollapse?.Execute(false);
            }
        }

        public double ExpandedWidth
        {
            get { return _expandedWidth; }
            set
            {
                if (_expandedWidth == value) return;
                _expandedWidth = value;
                OnPropertyChanged();
                _dtaOnExpandOrCollapse?.Execute(false);
            }
        }

        public double CollapsedWidth
        {
            get
            {
                // When hidden-when-collapsed is set the collapsed width reads as 0, which makes
                // OnExpandOrCollapse hide the whole control.
                return IsHiddenWhenCollapsed ? 0.0 : _collapsedWidth;
            }
            set
            {
                if (_collapsedWidth == value) return;
                _collapsedWidth = value;
                OnPropertyChanged();
                _dtaOnExpandOrCollapse?.Execute(false);
            }
        }

        bool _isHiddenWhenCollapsed;
        public bool IsHiddenWhenCollapsed
        {
            get
            {
                return _isHiddenWhenCollapsed;
            }
            set
            {
                if (_isHiddenWhenCollapsed == value) return;
                _isHiddenWhenCollapsed = value;
                // The stored field has no property of its own that binds to it, so the
                // notification is for the width it changes.
                OnPropertyChanged(nameof(CollapsedWidth));
                _dtaOnExpandOrCollapse?.Execute(false);
            }
        }

        /// <summary>
        /// Callbacks that BuildMenu registers; OnExpandOrCollapse runs them in registration order
        /// to toggle button visibility. Clear empties the list before each rebuild so callbacks
        /// from old buttons do not pile up.
        /// </summary>
        readonly List<OnExpandedAndValidApplicationDelegate> _expandedAndValidAppActions = new List<OnExpandedAndValidApplicationDelegate>();
        private delegate void OnExpandedAndValidApplicationDelegate(Boolean isExpanded, Boolean isValid);

        /// <summary>
        /// Runs after the 10 ms aggregator fires. It is async void, so every exception is caught
        /// here and sent to the host's exception display instead of escaping.
        /// </summary>
        async void OnExpandOrCollapse()
        {
            try
            {
                var isExpanded = IsExpanded;
                WidthRequest = isExpanded ? ExpandedWidth : CollapsedWidth;
                // For example, collapsed with IsHiddenWhenCollapsed set gives a width of 0, so the
                // control becomes invisible.
                IsVisible = WidthRequest > 0;

                var s = Service;
                var spItems = _spItems;
                if (s != null && spItems != null)
                {
                    Boolean hasItems = false;
                    spItems.Children.Clear();

                    var isDesigner = s is DesignerService;
                    var isComplateApplication = IsCompleteApplication(s);
                    // Home-page shortcuts appear only when the menu is expanded, the application
                    // is complete, and the service is not the designer.
                    if (isExpanded && isComplateApplication && !isDesigner)
                    {
                        spItems.IsVisible = true;
                        var items = await BuildHomeMenuAsync(s);
                        // Cleared again after the await, because a run that overlaps with this one
                        // may have added items while BuildHomeMenuAsync was pending.
                        spItems.Children.Clear();
                        foreach (var menuItem in items)
                            spItems.Children.Add(menuItem);
                        hasItems = items.Count > 0;
                    }
                    else
                        spItems.IsVisible = false;

                    // The first registered callback updates _isExpandedAndValid, so later
                    // callbacks and change-count updates read the current state.
                    foreach (var action in _expandedAndValidAppActions)
                        action(isExpanded, isComplateApplication);
                    // The separators around the middle band show only when at least one home
                    // shortcut was added.
                    if (_sepItemsStart != null)
                        _sepItemsStart.IsVisible = hasItems;
                    if (_sepItemsEnd != null)
                        _sepItemsEnd.IsVisible = hasItems;
                }
            }
            catch (Exception x)
            {
                Service?.MobileHost.Task.ShowException(x);
            }
        }

        /// <summary>
        /// Walks the home page's View tabs, then sections, then navigation items, and skips any
        /// level whose style compiles to hidden. It returns one button per item whose object exists
        /// and which the service allows to be read; each button opens that object's list.
        /// </summary>
        async Task<List<MobileButton>> BuildHomeMenuAsync(ApplicationService s)
        {
            List<MobileButton> listaMenu = new List<MobileButton>();
            // On the home page itself this returns an empty list, so the middle band stays empty.
            if (_isHomePage)
            { // Home page, already has it's own menu.
                return listaMenu;
            }
            var myView = Service.Application.GetObject(MobileSystemObjectName.HomePage).GetView(MobileObjectViewType.View);
            if (myView == null) return listaMenu;

            foreach (var tab in myView.ViewTabs)
            {
                if (await GetIsVisibleAsync(tab.Style))
                {
                    foreach (var section in tab.ViewSections)
                    {
                        if (await GetIsVisibleAsync(section.Style))
                        {
                            foreach (var ivn in section.ViewItems.OfType<ViewItemNavigation>())
                            {
                                if (await GetIsVisibleAsync(ivn.Style))
                                {
                                    var objName = ivn.ObjectName;
                                    var myObject = s.Application.GetObject(objName);
                                    if (myObject == null) continue;
                                    // Objects the user may not read are left out of the menu
                                    // instead of giving a button that would fail.
                                    if (!await s.AllowReadDataItemAsync(myObject)) continue;

                                    MobileButton mb = new MobileButton()
                                    {
                                        Image = s.Application.GetImage(ivn.GetActualImageName(s.MobileHost)),
                                        Text = s.Translator[ivn.tidDisplayName],
                                        Command = DelegateCommand.CreateWeak(
                                            (o) => s.MobileHost.Task.NavigateToList(objName), 
                                            true, 
                                            s.MobileHost)
                                    };
                                    listaMenu.Add(mb);
                                }
                            }
                        }
                    }
                }
            }
            return listaMenu;
        }

        /// <summary>
        /// Compiles a style against the current host. A missing IsVisible result counts as visible,
        /// and a failed compile counts as hidden, so one bad style hides only its own item.
        /// </summary>
        async Task<Boolean> GetIsVisibleAsync(MobileStyle style)
        {

            try
            {
                return (await style.CompileAsync(null, null, Service.MobileHost).ConfigureAwait(false)).IsVisible ?? true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static RootMenu Current
        {
            get
            {
                // Returns null when there is no page state or root frame, so callers must check
                // the result.
                var ps = PageState.Current;
                if (ps == null) return null;
                return ps.RootFrame?.RootMenu;
            }
        }

        /// <summary>
        /// Key that groups the connection and busy subscriptions so the Service setter can drop
        /// them all with a single Sticker.Reset.
        /// </summary>
        readonly object _stickerProgress = new object();
        public RootMenu()
        {
            IsClippedToBounds = true;
            // Every RefreshView call goes through this aggregator with a 100 ms delay before
            // BuildMenu runs.
            _dtaBuildMenu = new DelayedTaskAggregator(
                    TimeSpan.FromMilliseconds(100),
                    () => BuildMenu(), true
            );
        }

        /// <summary>
        /// Does nothing if the menu was never built, because the grids and the stack it clears do
        /// not exist until InitialBuild.
        /// </summary>
        public void Release()
        {
            if (!_wasInitialBuild) return;
            Clear();
            var g = Content as SmartGrid;
            if (g != null)
                g.Children.Clear();
            Content = null;
            _gridTop.Children.Clear();
            _gridBottom.Children.Clear();
            _spItems.Children.Clear();
        }

        void ConfigureSetIsBusy()
        {
            SetIsBusy();
        }

        /// <summary>
        /// The busy value is fixed at false, so the activity indicator is always stopped, disabled
        /// and hidden; progress is shown in the flyout from ShowProgress instead.
        /// </summary>
        void SetIsBusy()
        {
            var isBusy = false;
            _activityIndicator.IsRunning = isBusy;
            _activityIndicator.IsEnabled = isBusy;
            _activityIndicator.IsVisible = isBusy;
        }

        ApplicationService _service;
        SmartGrid _gridTop;
        StackLayout _spItems;
        SmartGrid _gridBottom;
        readonly DelayedTaskAggregator _dtaBuildMenu;
        ObjectListViewModel _objectListViewModel;
        DataItem _dataItem;
        DelayedTaskAggregator _dtaOnExpandOrCollapse;
        bool _isHomePage;
        View _sepItemsStart;
        View _sepItemsEnd;
        ScheduleBox _schedule;

        ActivityIndicator _activityIndicator;
        RootFrame.Flyout _flyoutProgress;
        bool _isProgressVisible;

        bool _isExpandedAndValid;

        MobileButton _miConnect;
        MobileButton _miSynchronize;
        MobileButton _miNotSynchronized;
        bool _wasInitialBuild;

        /// <summary>
        /// When no service has been assigned, the getter returns the Browser service, so readers
        /// never see null unless Browser is null.
        /// </summary>
        public ApplicationService Service
        {
            get
            {
                return _service ?? ApplicationService.Browser;
            }
            set
            {
                if (_service == value) return;
                _service = value;
                RefreshView();

                // Drops the subscriptions made for the previous service before subscribing to the
                // new one; if the new value or its progress is null, nothing new is subscribed.
                Sticker.Reset(_stickerProgress);
                var p = value?.MobileHost?.Progress;
                if (p != null)
                {
                    // The subscriptions capture only a weak reference, so a menu that is no longer
                    // used can be collected even while the host streams stay alive.
                    var thisWeak = new WeakReference<RootMenu>(this);
                    var c = value.Connection;
                    if (c != null)
                    {
                        c.WhenStateChanged.Subscribe(b =>
                        {
                            RootMenu rm;
                            if (thisWeak.TryGetTarget(out rm))
                                rm.ShowConnectionState((ApplicationHubClient)b);
                        })
                        .Stick(_stickerProgress);
                        // Applied once right away, because the subscription only reports later
                        // changes.
                        ShowConnectionState(c);
                    }
                    p.WhenIsBusyChanged.Subscribe(b =>
                    {
                        RootMenu rm;
                        if (thisWeak.TryGetTarget(out rm))
                            rm.ShowProgress(b);
                    })
                    .Stick(_stickerProgress);
                    ShowProgress(p.IsBusy);
                }
            }
        }

        void ShowConnectionState(ApplicationHubClient connection)
        {
        }

        public void RefreshView()
        {
            _dtaBuildMenu.Execute(false);
        }

        /// <summary>
        /// Forces the progress flyout to match the current busy state, even if the flag already
        /// says it is shown, for example after the page was covered.
        /// </summary>
        public void OnReturnToPage()
        {
            ShowProgress(Service.MobileHost.Progress.IsBusy, true);
        }

        /// <summary>
        /// Shows or closes a flyout with the progress data. The _isProgressVisible flag stops
        /// repeated calls from opening the flyout twice, unless force is set.
        /// </summary>
        void ShowProgress(Boolean b, Boolean force = false)
        {
            if (b)
            {
                var pr = Service?.MobileHost?.Progress;
                if (pr == null) return;
                if (!force && _isProgressVisible) return;
                _isProgressVisible = true;
                // The flyout can open only once the current root frame uses this menu. Go retries
                // every 50 ms; starting at 20, counter-- > 0 allows 20 retries, so at most 21
                // tries over about one second.
                var counter = 20;
                async void Go()
                {
                    try
                    {
                        // Stops retrying once the busy state has turned off in the meantime.
                        if (!_isProgressVisible) return;
                        var fr = PageState.Current.RootFrame;
                        if (fr != null && fr.RootMenu == this)
                        {
                            // Closes any existing progress flyout first so that only one is ever
                            // held in _flyoutProgress.
                            CloseFlyoutProgress();
                            _flyoutProgress = fr.CreateFlyout(false);
                            var v = new DynamicView()
                            {
                                ViewType = MobileObjectViewType.View,
                                DataItem = pr.Data,
                                MinimumWidthRequest = 320,
                                Padding = 10D,
                            };
                            v.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
                            var c2 = v;
                            _flyoutProgress.Show(c2, false, false);
                            return;
                        }
                        if (counter-- > 0)
                        {
                            await Task.Delay(50);
                            Go();
                        }
                    }
                    catch { }
                }
                SmartDispatcher.BeginInvoke(Go);
            }
            else
            {
                if (!force && !_isProgressVisible) return;
                _isProgressVisible = false;
                // Closing runs on the dispatcher, matching how Go opens the flyout, so an open and
                // a close are handled in the order they were posted.
                SmartDispatcher.BeginInvoke(CloseFlyoutProgress);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; after the first call the field is null and later calls return
        /// at once.
        /// </summary>
        void CloseFlyoutProgress()
        {
            if (_flyoutProgress == null) return;
            _flyoutProgress.Close(true);
            _flyoutProgress = null;
        }

        /// <summary>
        /// Places the view in a new row at the bottom: the row index is the current row count. For
        /// example, an empty grid puts the view in row 0 and then has one row. Stretch makes that
        /// row take the remaining space.
        /// </summary>
        static void AddItemToGrid(SmartGrid gMenu, View fe, bool stretch = false)
        {
            Grid.SetRow(fe, gMenu.RowDefinitions.Count);
            gMenu.Children.Add(fe);
            gMenu.RowDefinitions.Add(new RowDefinition { Height = stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }

        MobileButton AddButtonToGrid(SmartGrid gMenu, SystemImage si, String tidDisplayName)
        {
            var mb = CreateButton(si, tidDisplayName);
            AddItemToGrid(gMenu, mb);
            return mb;
        }

        MobileButton CreateButton(SystemImage si, String tidDisplayName)
        {
            var s = Service;
            return new MobileButton
            {
                Image = s.UserExperience.GetSystemImage(si),
                Text = s.Translator[tidDisplayName],
            };
        }

        /// <summary>
        /// Toggle button that uses the same image for both states; its checked state is shown only
        /// by the dark gray background set below.
        /// </summary>
        CheckBox CreateToggleButton(SystemImage si, String tidDisplayName)
        {
            var s = Service;
            var image = s.UserExperience.GetSystemImage(si);
            var mb = new CheckBox(true)
            {
                ImageSize = 24,
                ItemSize = MinimizedWidthDefault,
                CheckedImage = image,
                UncheckedImage = image,
                Text = s.Translator[tidDisplayName]
            };
            mb.WhenStateChanged.Subscribe((state) =>
                mb.BackgroundColor = (state ?? false) ? Color.DarkGray : Color.Default
            ).Stick(mb);
            // Black background for CheckBox, bug from Xamarin, this helps.
            return mb;
        }

        /// <summary>
        /// The browser service never counts as a complete application, whatever its own flag says.
        /// </summary>
        static bool IsCompleteApplication(ApplicationService s)
        {
            return !s.IsBrowser && s.IsCompleteApplication;
        }

        SmartGrid mainGrid;
        /// <summary>
        /// On the first call it creates the layout: row 0 hamburger, row 1 top grid, row 2
        /// scrolling home items (star height), row 3 bottom grid and activity indicator, with a
        /// vertical separator across all rows. Later calls only clear the buttons and reapply the
        /// theme, keeping that layout.
        /// </summary>
        void InitialBuild()
        {
            if (_wasInitialBuild)
            {
                Clear();
                SetupTheme();
                return;
            }
            _wasInitialBuild = true;

            _spItems = new StackLayout { Orientation = StackOrientation.Vertical };
            // Created here and not in the constructor, so the width setters trigger nothing until
            // the layout exists.
            _dtaOnExpandOrCollapse = new DelayedTaskAggregator(
                        TimeSpan.FromMilliseconds(10),
                        () => OnExpandOrCollapse(), true
            );

            #region new grid
            HorizontalOptions = LayoutOptions.Start;
            mainGrid = new SmartGrid();
            SetupTheme();


            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _activityIndicator = new ActivityIndicator { VerticalOptions = LayoutOptions.End };
            _activityIndicator.Color = ViewBuilder.EvdanexColor;
            _activityIndicator.IsVisible = false;
            if (MobileHost.Configuration.Platform == MobilePlatform.Android)
            { // Android is too fast with indeterminate progress
                _activityIndicator.HorizontalOptions = LayoutOptions.Fill;
                _activityIndicator.HeightRequest = 4;
            }
            else
            {
                _activityIndicator.HorizontalOptions = LayoutOptions.Start;
                _activityIndicator.HeightRequest = 16;
                _activityIndicator.WidthRequest = 16;
            }
            // The indicator shares the last row with _gridBottom.
            Grid.SetRow(_activityIndicator, mainGrid.RowDefinitions.Count - 1);
            mainGrid.Children.Add(_activityIndicator);

            var btnHamburger = new MobileButton()
            {
                SystemImage = SystemImage.Hamburger,
                IsSquare = true,
                Command = DelegateCommand.CreateWeak((_) => IsExpanded = !IsExpanded)
            };
            // Without a row set, the hamburger stays in row 0; it toggles IsExpanded, which
            // schedules OnExpandOrCollapse.
            mainGrid.Children.Add(btnHamburger);


            _gridTop = new SmartGrid();
            Grid.SetRow(_gridTop, 1);
            mainGrid.Children.Add(_gridTop);
            var svGridUpper = new ScrollView() { Orientation = ScrollOrientation.Vertical, Content = _spItems };
            Grid.SetRow(svGridUpper, 2);
            mainGrid.Children.Add(svGridUpper);

            _gridBottom = new SmartGrid();
            Grid.SetRow(_gridBottom, 3);
            mainGrid.Children.Add(_gridBottom);

            var sepMain = ViewBuilder.CreateVerticalSeparator();
            sepMain.HorizontalOptions = LayoutOptions.End;
            Grid.SetRowSpan(sepMain, mainGrid.RowDefinitions.Count);
            mainGrid.Children.Add(sepMain);


            ConfigureSetIsBusy();
            Content = mainGrid;

            // These setters now schedule OnExpandOrCollapse. If the values were already equal they
            // return early, which is why Execute is called again below.
            CollapsedWidth = MinimizedWidthDefault;
            ExpandedWidth = MaximizedWidthDefault;
            #endregion
            _dtaOnExpandOrCollapse.Execute(false);
        }

        public ObjectListViewModel ObjectListViewModel
        {
            get { return _objectListViewModel; }
            set
            {
                if (_objectListViewModel == value) return;
                _objectListViewModel = value;
                RefreshView();
            }
        }

        public ScheduleBox Schedule
        {
            get { return _schedule; }
            set
            {
                if (_schedule == value) return;
                _schedule = value;
                RefreshView();
            }
        }

        public DataItem DataItem
        {
            get { return _dataItem; }
            set
            {
                var di = value;
                // Recomputed before the equality check, so the home-page flag is refreshed even
                // when the same item is assigned again.
                _isHomePage = di?.MobileObject?.SystemName == MobileSystemObjectName.HomePage;
                if (_dataItem == di) return;
                _dataItem = di;
                RefreshView();
            }
        }

        /// <summary>
        /// Refreshes the theme only of buttons that sit directly in mainGrid, such as the
        /// hamburger; buttons inside the top and bottom grids are not reached by this loop.
        /// </summary>
        void SetupTheme()
        {

            mainGrid.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
            foreach (var b in mainGrid.Children.OfType<MobileButton>())
            {
                b.RefreshTheme();
            }
        }

        /// <summary>
        /// Rebuilds the menu buttons. It fills two lists, itemsStart for the top grid and itemsEnd
        /// for the bottom grid, and registers a visibility callback for each button that depends on
        /// expansion. The lists are only added to the grids at the end, so the order of adds
        /// decides the order on screen.
        /// </summary>
        void BuildMenu()
        {
            var s = Service;
            if (s == null) return;

            // Clears the previous buttons and callbacks on every rebuild after the first, so each
            // rebuild starts empty.
            InitialBuild();

            var isDesigner = s is DesignerService;
            bool isCompleteApplication = IsCompleteApplication(s);

            List<View> itemsStart = new List<View>();
            List<View> itemsEnd = new List<View>();

            // Registered first so that it runs before every other callback in the list.
            _expandedAndValidAppActions.Add((e, v) => _isExpandedAndValid = (e && v));

            // Settings
            var miSettings = CreateButton(SystemImage.Settings, "!Menu.Settings");
            // Settings stays visible in a collapsed menu only when the application is not
            // complete, so there is always a way to reach it.
            miSettings.IsVisible = IsExpanded || !isCompleteApplication;
            miSettings.Command = DelegateCommand.CreateWeak((a) =>
            {
                Collapse();
                s.MobileHost.Task.NavigateToSettings();
            }, true, s.MobileHost);
            itemsEnd.Add(miSettings);
            _expandedAndValidAppActions.Add((e, v) => miSettings.IsVisible = (e || !v));

            // Print
            var pm = ServiceProvider.Instance.GetServices<IPrintManager>();
            if (pm != null)
            {
                var miPrint = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(s.MobileHost, "@System.Print"));
                miPrint.IsVisible = (IsExpanded && pm.IsActive);
                miPrint.Command = pm.PrintCommand?.ToWeakCommand();
                itemsEnd.Add(miPrint);
                _expandedAndValidAppActions.Add((e, v) => miPrint.IsVisible = (e && pm.IsActive));
            }

            // Everything below appears only for a complete application; otherwise the bottom band
            // holds just Settings and, if available, Print.
            if (isCompleteApplication)
            {
                var olvm = ObjectListViewModel;
                var sb = Schedule;
                var di = DataItem;


                if (di != null)
                {
                    // Items without an object, whose object cannot load data, or whose object is a
                    // system object are treated as absent, so Refresh falls back to the list or is
                    // left out.
                    if (di.MobileObject == null || !di.MobileObject.CanGetData || di.MobileObject.IsSystem)
                        di = null;
                }

                if (olvm != null)
                {
                    var miAdd = CreateButton(SystemImage.Add, "!Menu.Add");
                    olvm.CreateAddBehavior(miAdd);
                    itemsStart.Add(miAdd);
                }

                if (!isDesigner)
                {
                    // Home
                    var miHome = CreateButton(SystemImage.Home, "!Menu.Home");
                    miHome.Command = DelegateCommand.CreateWeak(_ =>
                    {
                        s.MobileHost.Task.NavigateToHome();
                    }, true, null);
                    itemsStart.Add(miHome);

                    // Recent
                    var miRecentItems = CreateButton(SystemImage.RecentItems, "!Menu.RecentItems");
                    // Hidden until a callback confirms that at least one recent item exists;
                    // asking for just one item is enough to decide.
                    miRecentItems.IsVisible = false;
                    miRecentItems.Command = DelegateCommand.CreateWeak(async _ =>
                    {
                        Collapse();
                        // The click fetches up to 25 recent items and shows them in a flyout.
                        var items = await s.GetRecentItemsAsync(25).ConfigureAwait(false);
                        await RootMenu.ShowItemsAsync(items, s);
                    }, true, s.MobileHost);
                    itemsStart.Add(miRecentItems);
                    _expandedAndValidAppActions.Add(async (e, v) =>
                    {
                        try
                        {
                            miRecentItems.IsVisible = (e && v && (await s.GetRecentItemsAsync(1)).Count > 0);
                        }
                        catch (Exception x)
                        {
                            s.MobileHost.Task.ShowException(x);
                        }
                    });
                }

                if (olvm != null)
                {

                    // The schedule view toggles act like radio buttons. Each toggle reacts only to
                    // becoming checked, writes the schedule state, and then calls
                    // whenToggleButtonChanged to recheck all toggles from that state.
                    if (sb != null)
                    { // Show Day/Week/Month/List Button
                        itemsStart.Add(ViewBuilder.CreateHorizontalSeparator());
                        // Null until the end of this block. The lambdas capture the variable, not
                        // its value, so they call OnToggleButtonChanged once it is assigned.
                        Action whenToggleButtonChanged = null;

                        var miDayView = CreateToggleButton(SystemImage.CalendarDay, "!Menu.View.Day");
                        miDayView.WhenStateChanged.Subscribe(state =>
                            {
                                if (state != true) return;
                                sb.ViewType = ScheduleViewType.Day;
                                sb.IsGanttChart = false;
                                olvm.IsListView = false;
                                whenToggleButtonChanged?.Invoke();
                                Collapse();
                            }
                        ).Stick(miDayView);
                        itemsStart.Add(miDayView);

                        var miWeekView = CreateToggleButton(SystemImage.CalendarWeek, "!Menu.View.Week");
                        miWeekView.WhenStateChanged.Subscribe(state =>
                            {
                                if (state != true) return;
                                sb.ViewType = ScheduleViewType.Week;
                                sb.IsGanttChart = false;
                                olvm.IsListView = false;
                                whenToggleButtonChanged?.Invoke();
                                Collapse();
                            }
                        ).Stick(miWeekView);
                        itemsStart.Add(miWeekView);

                        var miMonthView = CreateToggleButton(SystemImage.CalendarMonth, "!Menu.View.Month");
                        miMonthView.WhenStateChanged.Subscribe(state =>
                            {
                                if (state != true) return;
                                sb.ViewType = ScheduleViewType.Month;
                                sb.IsGanttChart = false;
                                olvm.IsListView = false;
                                whenToggleButtonChanged?.Invoke();
                                Collapse();
                            }
                        ).Stick(miMonthView);
                        itemsStart.Add(miMonthView);

                        var miCalendarWorkTimeOnly = CreateToggleButton(SystemImage.WorkTimeOnly, "!Menu.View.ShowWorkTimeOnly");

                        void OnAllowWorkTimeOnly()
                        {
                            miCalendarWorkTimeOnly.IsVisible = sb.IsAllowedWorkTimeOnly;
                        }

                        // The work-time-only toggle is shown or hidden whenever the view type
                        // changes, following the schedule's IsAllowedWorkTimeOnly.
                        sb.WhenViewTypeChanged.Subscribe(vt => OnAllowWorkTimeOnly()).Stick(miMonthView);
                        OnAllowWorkTimeOnly();

                        CheckBox miCalendarList = null;
                        // The list toggle is offered only when the selected object has a List
                        // view.
                        if (olvm.SelectedObject?.MobileObject.GetView(MobileObjectViewType.List) != null)
                        {
                            miCalendarList = CreateToggleButton(SystemImage.XamarinList, "!MobileObjectCollectionViewType.List");
                            miCalendarList.WhenStateChanged.Subscribe(state =>
                                {
                                    if (state != true) return;
                                    olvm.IsListView = true;
                                    whenToggleButtonChanged?.Invoke();
                                    Collapse();
                                }
                            ).Stick(miCalendarList);
                            itemsStart.Add(miCalendarList);
                        }

                        // Show Gantt
                        itemsStart.Add(ViewBuilder.CreateHorizontalSeparator());
                        var miCalendarGanttChart = CreateToggleButton(SystemImage.GanttChart, "!Menu.View.GanttChart");
                        itemsStart.Add(miCalendarGanttChart);
                        miCalendarGanttChart.WhenStateChanged.Subscribe(state =>
                            {
                                if (state != true) return;
                                // Gantt always switches the schedule to Month view type and sets
                                // the Gantt flag.
                                sb.ViewType = ScheduleViewType.Month;
                                sb.IsGanttChart = true;
                                olvm.IsListView = false;
                                whenToggleButtonChanged?.Invoke();
                                Collapse();
                            }
                        ).Stick(miCalendarGanttChart);

                        sb.WhenIsGanttChartChanged.Subscribe(vt => whenToggleButtonChanged?.Invoke());

                        // Show WorkTimeOnly
                        itemsStart.Add(miCalendarWorkTimeOnly);
                        miCalendarWorkTimeOnly.WhenStateChanged.Subscribe(state =>
                            {
                                sb.WorkTimeOnly = state ?? false;
                                Collapse();
                            }
                        ).Stick(miCalendarWorkTimeOnly);

                        void OnWorkTimeOnlyChanged()
                        {
                            miCalendarWorkTimeOnly.IsChecked = sb.WorkTimeOnly;
                            OnAllowWorkTimeOnly();
                        }

                        sb.WhenWorkTimeOnlyChanged.Subscribe(vt => OnWorkTimeOnlyChanged());
                        OnWorkTimeOnlyChanged();

                        // Rebuilds all check states from the schedule and list model. For example,
                        // Week with Gantt off and list off checks only Week; list on checks only
                        // the list toggle, whatever the view type.
                        void OnToggleButtonChanged()
                        {
                            var isGanttChart = sb.IsGanttChart;
                            var vt = sb.ViewType;
                            var isListView = olvm.IsListView;
                            miDayView.IsChecked = !isListView && !isGanttChart && (vt == ScheduleViewType.Day);
                            miWeekView.IsChecked = !isListView && !isGanttChart && (vt == ScheduleViewType.Week);
                            miMonthView.IsChecked = !isListView && !isGanttChart && (vt == ScheduleViewType.Month);
                            miCalendarGanttChart.IsChecked = !isListView && isGanttChart;
                            if (miCalendarList != null)
                                miCalendarList.IsChecked = isListView;

                            OnAllowWorkTimeOnly();
                        }
                        whenToggleButtonChanged = OnToggleButtonChanged;
                        whenToggleButtonChanged();
                    }

                    // Multi-select toggle: turning it off also clears the current selection. The
                    // property subscription keeps it in step when multi-select changes elsewhere.
                    if (DeveloperTools.Configuration.IsSelectionButtonVisible && !olvm.IsDictionary)
                    {
                        var miSelection = CreateToggleButton(SystemImage.ObjectSelect, "!Menu.Selection");
                        miSelection.IsVisible = false;
                        void OnSelectionMode()
                        {
                            miSelection.IsChecked = olvm.IsMultiSelect;
                        }
                        miSelection.WhenStateChanged.Subscribe(state =>
                        {
                            Collapse();
                            var b = state ?? false;
                            olvm.IsMultiSelect = b;
                            if (!b)
                                olvm.ClearSelection(true);
                            OnSelectionMode();
                        }).Stick(miSelection);

                        olvm.SubscribeToPropertyChanged(nameof(olvm.IsMultiSelect), () => OnSelectionMode()).Stick(miSelection);
                        OnSelectionMode();
                        itemsStart.Add(miSelection);
                        _expandedAndValidAppActions.Add((e, v) => miSelection.IsVisible = (e && v));
                    }


                    if (!isDesigner)
                    {
                        itemsStart.Add(CreateRootMenuNavigatorItems(olvm));
                    }
                }

                // Refresh is added when there is a usable data item outside the designer, or when
                // there is a list model. The && binds first.
                if (di != null && !isDesigner || olvm != null)
                { // At least Refresh
                    var miRefresh = CreateButton(SystemImage.Refresh, "!Menu.Refresh");
                    itemsEnd.Add(miRefresh);
                    // With a data item, Refresh asks for a short connection when offline and stops
                    // if the user declines; without one, it reloads the list data.
                    if (di != null)
                    {
                        miRefresh.Command = DelegateCommand.CreateWeak(async (o) =>
                        {
                            Collapse();
                            await s.LocalCache.SynchronizationService.AssertOnlineAllowedAsync().ConfigureAwait(false);
                            if (!s.IsOnline && !await s.MobileHost.Task.ConfirmShortConnectionAsync().ConfigureAwait(false))
                                return;
                            await di.RefreshFromServerAsync(true, true).ConfigureAwait(false);
                        }, true, s.MobileHost);
                    }
                    else
                    {
                        miRefresh.Command = DelegateCommand.CreateWeak((o) =>
                        {
                            Collapse();
                            olvm.LoadData(true);
                        }, true, s.MobileHost);
                    }
                }

                if (!isDesigner)
                {
                    // Its text and enabled state come from OnChangesCountChanged, and its
                    // visibility follows _isExpandedAndValid.
                    _miSynchronize = CreateButton(SystemImage.Synchronize, null);
                    _miSynchronize.IsVisible = false;
                    itemsEnd.Add(_miSynchronize);
                    _miSynchronize.Command = DelegateCommand.CreateWeak(async (_) =>
                    {
                        Collapse();
                        if (!await s.MobileHost.Task.ConfirmShortConnectionAsync().ConfigureAwait(false))
                            return;
                        await s.MobileHost.Data.SynchronizeAsync().ConfigureAwait(false);
                    }, true, s.MobileHost);

                    _miNotSynchronized = CreateButton(SystemImage.Unsynchronize, "!ShowLocalChanges");
                    _miNotSynchronized.IsVisible = false;
                    itemsEnd.Add(_miNotSynchronized);
                    _miNotSynchronized.Command = DelegateCommand.CreateWeak((o) =>
                    {
                        Collapse();
                        s.MobileHost.Task.NavigateToList("System.LocalChange");
                    }, true, s.MobileHost);

                    // Must follow the creation of _miSynchronize, because the subscription is
                    // stuck to that button.
                    SubscribeWhenChangesCountChanged(s);

                    // Reads the current pending-change count once now and again on every expand or
                    // collapse, because the change stream only reports later changes.
                    async void RefreshChangesCount()
                    {
                        try
                        {
                            var cc = await s.MobileHost.Data.GetChangesCountAsync();
                            OnChangesCountChanged(cc);
                        }
                        catch (Exception x)
                        {
                            s?.MobileHost.Task.ShowException(x);
                        }
                    }

                    RefreshChangesCount();
                    _expandedAndValidAppActions.Add((e, v) => RefreshChangesCount());

                    var goLocalFiles = s.Application.GetObject(MobileSystemObjectName.LocalFile);
                    // Local files get a button only when that object exists and has sub-objects.
                    // The button is hidden while the current list already shows local files.
                    if (goLocalFiles != null && goLocalFiles.SubObjects.Count > 0)
                    {
                        var miLocalFiles = CreateButton(SystemImage.LocalFiles, goLocalFiles.tidDisplayCollectionName);
                        miLocalFiles.IsVisible = false;
                        itemsEnd.Add(miLocalFiles);
                        miLocalFiles.Command = DelegateCommand.CreateWeak((o) =>
                        {
                            s.MobileHost.Task.NavigateToList("System.LocalFile");
                        }, true, s.MobileHost);

                        _expandedAndValidAppActions.Add((e, v) => miLocalFiles.IsVisible = (e && v && olvm?.SelectedObject?.MobileObject?.SystemName != MobileSystemObjectName.LocalFile));
                    }
                }

                _miConnect = CreateButton(SystemImage.Connect, null);
                itemsEnd.Add(_miConnect);
                // One button switches either way based on the host's current online state; its
                // image and text are set by SetupButtonConnect.
                _miConnect.Command = DelegateCommand.CreateWeak(async (_) =>
                {
                    if (s.MobileHost.IsOnline)
                        await OnlineSwitchBehaviorToOffline().ConfigureAwait(false);
                    else
                        await OnlineSwitchBehaviorToOnline().ConfigureAwait(false);
                }, true, s.MobileHost);
                // Must follow the creation of _miConnect, because the subscription is stuck to
                // that button.
                SubscribeSetupButtonConnect(s);
                // The separators frame the middle band: one ends the top items, and one is
                // inserted first in the bottom items. Both start hidden.
                if (itemsStart.Count > 0)
                {
                    _sepItemsStart = ViewBuilder.CreateHorizontalSeparator();
                    _sepItemsStart.IsVisible = false;
                    _sepItemsStart.VerticalOptions = LayoutOptions.Start;
                    itemsStart.Add(_sepItemsStart);
                }
                if (itemsEnd.Count > 0)
                {
                    _sepItemsEnd = ViewBuilder.CreateHorizontalSeparator();
                    _sepItemsEnd.IsVisible = false;
                    _sepItemsEnd.VerticalOptions = LayoutOptions.Start;
                    itemsEnd.Insert(0, _sepItemsEnd);
                }
            }

            foreach (var item in itemsStart)
                AddItemToGrid(_gridTop, item);

            foreach (var item in itemsEnd)
                AddItemToGrid(_gridBottom, item);
        }

        public Task ShowItemsAsync(List<DataItem> items)
        {
            return ShowItemsAsync(items, Service);
        }
        /// <summary>
        /// Opens a flyout with one bordered 400-wide box per item, each showing its List view;
        /// tapping a box opens the item's interactive view. Built on the dispatcher because it
        /// creates views.
        /// </summary>
        static Task ShowItemsAsync(List<DataItem> items, ApplicationService s)
        {
            return SmartDispatcher.RunAsync(() =>
            {
                #region buid menu
                var sl = new StackLayout { Orientation = StackOrientation.Vertical };
                sl.Margin = new Thickness(10);
                foreach (var diRecent in items)
                {
                    var diRecentTmp = diRecent; // for closure
                    var ab = new ActionBox(null) // Black as default color
                    {
                        WidthRequest = 400,
                        IsBordered = true,
                        Content = new DynamicView
                        {
                            ViewType = MobileObjectViewType.List,
                            DataItem = diRecentTmp
                        },
                        Command = DelegateCommand.CreateWeak(_ =>
                        {
                            diRecentTmp.InteractiveView();
                        }, true, s.MobileHost)
                    };
                    sl.Children.Add(ab);
                }
                var flyout = PageState.Current.RootFrame.CreateFlyout(true);
                var sv = new ScrollView { Orientation = ScrollOrientation.Vertical };
                sv.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
                sv.Content = sl;
                flyout.Show(sv, true);
                #endregion
            });
        }

        /// <summary>
        /// Nulling the button fields makes pending dispatched updates in OnChangesCountChanged and
        /// SetupButtonConnect return without touching buttons from an old build.
        /// </summary>
        void Clear()
        {
            _miConnect = null;
            _miSynchronize = null;
            _miNotSynchronized = null;
            _expandedAndValidAppActions.Clear();
            _gridTop.Children.Clear();
            _gridBottom.Children.Clear();
            _sepItemsStart = null;
            _sepItemsEnd = null;
        }

        /// <summary>
        /// The subscription holds the menu only weakly and is stuck to the current synchronize
        /// button, so it is tied to that build of the menu.
        /// </summary>
        void SubscribeWhenChangesCountChanged(ApplicationService s)
        {
            var thisWeak = new WeakReference<RootMenu>(this);
            s.MobileHost.Data.WhenChangesCountChanged.Subscribe(cc =>
            {
                if (thisWeak.TryGetTarget(out var rm))
                    rm.OnChangesCountChanged(cc);
            })
            .Stick(_miSynchronize);
        }

        /// <summary>
        /// For example, cc = 3 sets a translated text that includes 3, enables the synchronize
        /// button, and shows the local-changes button when expanded and valid. cc = 0 disables
        /// synchronize and hides local changes.
        /// </summary>
        void OnChangesCountChanged(Int32 cc)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                var s = Service;
                if (s == null || _miSynchronize == null || _miNotSynchronized == null) return;
                var hasData = cc > 0;
                _miSynchronize.Text = s.Translator["!Menu.Synchronize{1}", cc];
                _miSynchronize.IsEnabled = hasData;

                _miSynchronize.IsVisible = _isExpandedAndValid;
                _miNotSynchronized.IsVisible = _isExpandedAndValid && hasData;
            });
        }

        /// <summary>
        /// Returns a grid whose ribbon buttons are rebuilt each time the list model's selected
        /// object changes. The subscription is stuck to that grid and reaches the menu only weakly.
        /// </summary>
        SmartGrid CreateRootMenuNavigatorItems(ObjectListViewModel olvm)
        {
            var thisWeak = new WeakReference<RootMenu>(this);
            var gRootMenuNavigatorItems = new SmartGrid();
            olvm.SubscribeToPropertyChanged("SelectedObject", () =>
            {
                if (thisWeak.TryGetTarget(out var rm))
                    rm.SetObjectRibbon(olvm, gRootMenuNavigatorItems);
            }).Stick(gRootMenuNavigatorItems);
            SetObjectRibbon(olvm, gRootMenuNavigatorItems);
            return gRootMenuNavigatorItems;
        }

        void SubscribeSetupButtonConnect(ApplicationService s)
        {
            var thisWeak = new WeakReference<RootMenu>(this);
            s.WhenIsOnlineChanged.Subscribe(b =>
            {
                if (thisWeak.TryGetTarget(out var rm))
                    rm.SetupButtonConnect(b);
            }).Stick(_miConnect);
            SetupButtonConnect(s.IsOnline);
        }

        /// <summary>
        /// Runs on the dispatcher and returns quietly if the connect button was cleared. Online
        /// gives the Connect image with the go-offline text; offline gives the Disconnect image
        /// with the go-online text.
        /// </summary>
        void SetupButtonConnect(Boolean isOnline)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                var s = Service;
                if (s == null || _miConnect == null) return;
                _miConnect.Image = s.UserExperience.GetSystemImage(isOnline ? SystemImage.Connect : SystemImage.Disconnect);
                _miConnect.Text = s.Translator[isOnline ? "!GoOffline" : "!GoOnline"];
            });
        }

        /// <summary>
        /// Checks that going online is allowed first, then switches the host online with the reason
        /// "Manual" and asks about synchronizing.
        /// </summary>
        async Task OnlineSwitchBehaviorToOnline()
        {
            await Service.LocalCache.SynchronizationService.AssertOnlineAllowedAsync().ConfigureAwait(false);
            var mh = Service.MobileHost;
            mh.SetIsOnline(true, "Manual");
            await mh.Task.ConfirmSynchronizeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Prompts with a Close action and, when bulk import settings exist, a bulk import action.
        /// The host goes offline only if the prompt returns true; false or null keeps it online.
        /// </summary>
        async Task OnlineSwitchBehaviorToOffline()
        {
            var mh = Service.MobileHost;
            var settings = new MessagePromptSettings
            {
                Message = mh.Translator["!Before.Offline"],
            };

            var items = new List<ActionItem>();
            items.Add(new ActionItem { Text = mh.Translator["!Menu.Close"], IsDefault = true });

            if (mh.Application.DefaultBulkImportSettings != null)
            {
                items.Add(ActionItem.CreateBulkImport(mh, true));
            }
            settings.ActionItems = items.ToArray();

            var preparation = await mh.Task.ShowMessagePromptAsync(settings).ConfigureAwait(false);
            if (preparation == true)
            {
                mh.SetIsOnline(false, "Manual");
            }
        }


        /// <summary>
        /// Posted to the dispatcher, so it can be called from continuations that used
        /// ConfigureAwait(false).
        /// </summary>
        void Collapse()
        {
            SmartDispatcher.BeginInvoke(() => IsExpanded = false);
        }
        #region Header methods class OM
        /// <summary>
        /// Fills the grid from the selected object's "System.Navigator" ribbon view and leaves it
        /// empty when there is no host, object or view. The parent item and navigation path are
        /// read once here and captured by each button.
        /// </summary>
        void SetObjectRibbon(ObjectListViewModel vm, SmartGrid gRootMenuNavigatorItems)
        {
            gRootMenuNavigatorItems.Children.Clear();

            var mh = vm.MobileHost;
            var o = vm.SelectedObject;
            var g = o?.MobileObject;
            if (mh == null || g == null) return;
            var v = g.GetView(MobileObjectViewType.Ribbon, "System.Navigator");
            if (v == null) return;

            var diParent = vm.Parent;
            var np = o.NavigationPath;
            foreach (ViewItemButton vib in v.GetAllViewItems().OfType<ViewItemButton>())
            {
                // Falls back to the "!DefaultButton" image; a button with neither image is
                // skipped.
                var image = mh.Application.GetImage(vib.ImageName)
                         ?? mh.Application.GetImage("!DefaultButton");
                if (image == null) continue;

                var mb = new MobileButton
                {
                    Image = image,
                    Text = mh.Translator[vib.tidDisplayName],
                    ToolTip = mh.Translator[vib.tidToolTip]
                };
                AddItemToGrid(gRootMenuNavigatorItems, mb);

                var script = vib.TapAction;
                // When the button has no tap action of its own, it uses the action of the object's
                // menu item with the matching name, if one exists.
                if (script == null && vib.MenuName != null)
                {
                    var mi = g.MenuItems.FirstOrDefault(item => item.Name == vib.MenuName);
                    if (mi != null)
                    {
                        script = mi.Action;
                    }
                }

                mb.Command = DelegateCommand.CreateWeak(async (_) => {
                    Collapse();
                    // Only the values that exist are passed to the workflow, under the keys
                    // "diParent" and "np".
                    var settings = new Dictionary<String, Object>();
                    if (diParent != null)
                    {
                        settings["diParent"] = diParent;
                    }
                    if (np != null)
                    {
                        settings["np"] = np;
                    }
                    await mh.ExecuteWorkflowAsync(script, settings).ConfigureAwait(false);
                }, true, mh);
            }
        }
        #endregion
    }
}
