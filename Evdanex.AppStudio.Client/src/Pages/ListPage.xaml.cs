/*
 * Drives a list page that shows data items either as a full-width list or item, or as a list with
 * the selected item beside it. ListPage builds its XAML and hands all behaviour to the nested
 * ListPageState. OnLoadStateAsync sets up styles, the ribbon and the view model, then waits twice:
 * first for OnSizeChanged to settle the panel mode, then for the first ConfigureVisualElements
 * pass. After that it wires list selection to ShowPreview. Size changes, guarded property setters,
 * selection and the back button all lead back to ConfigureVisualElements through a delayed
 * aggregator, and that method reworks the grid columns, visibility and navigation buttons.
 */
#pragma warning disable SA1402 // File may only contain a single class
#pragma warning disable SA1649 // File name must match first type name

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Tailor = Evdanex.AppStudio.Runtime.Tailor;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Pages
{
    /// <summary>
    /// Defines a page for data item lists.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPage : PageWithState
    {
        /// <summary>
        /// A Layout dynamic view created in OnLoadStateAsync. It goes into the footer on handheld
        /// frames and into the item ribbon header otherwise; ConfigureVisualElements sets its
        /// DataItem to the shown record.
        /// </summary>
        private DynamicView Ribbon;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListPage"/> class.
        /// </summary>
        public ListPage()
        {
            // The state is created first. SetRoot needs Root and RootFooterSeparator, which the
            // XAML loader assigns only inside InitializeComponent.
            this.PageState = new ListPageState(this);
            this.InitializeComponent();
            this.PageState.SetRoot(this.Root, null, new View[] { this.RootFooterSeparator });
            // These panels are prepared here and faded in with FadeInSafe by OnLoadStateAsync once
            // the view model and first layout are ready.
            this.PanelFilterList.FadeInSafeInit();
            this.PanelFilterTileList.FadeInSafeInit();
            this.Splitter.FadeInSafeInit();
        }

        /// <summary>
        /// Releases all page resources.
        /// </summary>
        public void Release()
        {
            // Drops the page's content, template and list view field so the page no longer holds
            // its visual tree.
            this.Content = null;
            this.ControlTemplate = null;
            this.itemListView = null;
        }

        /// <summary>
        /// Represents the page state.
        /// </summary>
        private class ListPageState : PageState<ListPage>
        {
            /// <summary>
            /// Runs ShowMultipleView 250 ms after a request; the view model's SelectedItemsMessage
            /// and SelectedItemsActions changes trigger it.
            /// </summary>
            private readonly DelayedTaskAggregator _dtaMultipleItemsChanged;
            /// <summary>
            /// Once true, OnFilterSizeChanged does nothing more. Only an orientation change in
            /// FilterExpandViewInit resets it, so the filter toggle button is built at most once
            /// per orientation.
            /// </summary>
            private bool _showFilterSwitch;
            private readonly DelayedTaskAggregator _dtaFilterSizeChanged;
            private readonly DelayedTaskAggregator _dtaConfigureVisualElements;
            /// <summary>
            /// TailorList receives the list column's size and is handed to the item list view.
            /// TailorDetails receives the detail area's size and goes to the dynamic view cache's
            /// settings.
            /// </summary>
            private readonly Tailor TailorList = new Tailor();
            private readonly Tailor TailorDetails = new Tailor();
            /// <summary>
            /// True from start and after each orientation change, and set false one second after
            /// FilterExpandViewInit. Only while it is true does a filter judged as hidden get
            /// collapsed automatically.
            /// </summary>
            private bool _autoHideFilter = true;
            /// <summary>
            /// Starts at -2, outside the -1, 0 and 1 that CompareTo yields, so the first
            /// SizeChanged always counts as an orientation change.
            /// </summary>
            private int _sizeOrientation = -2;
            private ObjectListViewModel _vm;
            private DataItem _currentDataItem;
            private bool _isForceSinglePanel;
            /// <summary>
            /// True when the list and the item are shown side by side. ConfigureVisualElements
            /// computes it, and OnBackAsync reads it to decide whether back should close the item.
            /// </summary>
            private bool _listAndItem;
            /// <summary>
            /// Set by ShowItemFullScreen to show the item across all columns even in two-panel
            /// mode. It is cleared by back or when no record is shown.
            /// </summary>
            private bool _isPreviewExpanded;
            private bool _isForcePreviewExpanded;
            private DynamicViewCache _dynamicViewCache;
            /// <summary>
            /// Completed by the first OnSizeChanged; OnLoadStateAsync awaits it so IsTwoPanel is
            /// settled before the view model is used. RunContinuationsAsynchronously keeps the
            /// awaiting code from running inline inside TrySetResult.
            /// </summary>
            private readonly TaskCompletionSource<int> _tcsListViewConfigured = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            private bool _isTwoPanel = true;
            /// <summary>
            /// Queue on which ConfigureVisualElements loads each shown record's header view in the
            /// background.
            /// </summary>
            private TaskQueueProcessor _tqpHeader = new TaskQueueProcessor(1, true);
            /// <summary>
            /// Completed at the end of the first full ConfigureVisualElements pass;
            /// OnLoadStateAsync waits for it before subscribing to selection and multi-select
            /// changes.
            /// </summary>
            private readonly TaskCompletionSource<int> _tcsVisualElementsConfigured = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Right falls to the switch's default branch, which puts the previous and next buttons
            /// into ItemHeader columns 4 and 5.
            /// </summary>
            private ItemLocation _navigationLocation = ItemLocation.Right;

            /// <summary>
            /// Initializes a new instance of the <see cref="ListPageState"/> class.
            /// </summary>
            /// <param name="page">The page.</param>
            public ListPageState(ListPage page)
                : base(page)
            {
                // Creates three aggregators: layout work after 50 ms, filter sizing through the
                // size-changed factory, and the multi-select panel after 250 ms.
                _dtaConfigureVisualElements = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () => this.ConfigureVisualElements(), true);
                _dtaFilterSizeChanged = DelayedTaskAggregator.CreateSizeChanged(() => this.OnFilterSizeChanged());
                _dtaMultipleItemsChanged = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250), () => this.ShowMultipleView(), true);
            }

            /// <summary>
            /// Fills the multi-select panel with the view model's message and one button per
            /// selected-items action. It only acts while multi-select is on.
            /// </summary>
            private void ShowMultipleView()
            {
                if (this.IsDisposed)
                {
                    return;
                }

                ObjectListViewModel vm = _vm;
                if (this.Service == null || vm == null)
                {
                    // _vm is assigned late in OnLoadStateAsync. Re-requesting here makes the
                    // update run again until the service and view model exist.
                    _dtaMultipleItemsChanged.Execute(false);
                    return;
                }

                if (!vm.IsMultiSelect)
                {
                    return;
                }

                var p = this.Page;
                if (p is null)
                {
                    return;
                }

                p.MultipleItemsHeader.Text = vm.SelectedItemsMessage;
                List<MultipleActionItem> mai = vm.SelectedItemsActions;
                // Clearing first means repeated runs replace the buttons instead of adding
                // duplicates; a null action list leaves the panel empty.
                p.MultipleItemsActions.Children.Clear();
                if (mai != null)
                {
                    foreach (MultipleActionItem a in mai)
                    {
                        p.MultipleItemsActions.Children.Add(MobileButton.Create(a.ActionItem));
                    }
                }
            }

            /// <summary>
            /// Decides whether to offer a button that toggles the filter, using how much of the
            /// list container the list leaves empty.
            /// </summary>
            private void OnFilterSizeChanged()
            {
                ListPage p = this.Page;

                if (_showFilterSwitch || _vm == null || p == null || this.IsDisposed)
                {
                    return;
                }

                if (this.IsForcePreviewExpanded)
                {
                    // In forced preview mode the filter is always collapsed and no toggle is
                    // offered.
                    _vm.IsFilterExpanded = false;
                    return;
                }

                double lvH = p.itemListViewContainer.Bounds.Height;
                double liH = p.itemListView.Bounds.Height;
                // A list taller than its container leaves no gap, so the filter is not crowding
                // it.
                if (liH > lvH)
                {
                    return;
                }

                // Example: container height 600 and list height 350 give diff 250. Since 750 ≥
                // 600, hiddenFilter is true. A list height of 500 gives diff 100, and 300 < 600
                // makes it false.
                double diff = lvH - liH;

                bool hiddenFilter = diff * 3 >= lvH;
                // Goes on only if the filter takes a third or more of the area, is already
                // collapsed, or single-panel mode leaves more than 10 units of gap.
                if (!(hiddenFilter || !_vm.IsFilterExpanded || this.IsForceSinglePanel && diff > 10) || _showFilterSwitch)
                {
                    return;
                }

                _showFilterSwitch = true;
                MobileImage mi = _vm.MobileHost.GetSystemImage(SystemImage.FilterAdvanced);
                // The weakly held command flips IsFilterExpanded on each tap.
                var button = new MobileButton()
                {
                    IsSquare = true,
                    Image = mi,
                    Command = DelegateCommand.CreateWeak((arg) => _vm.IsFilterExpanded = !_vm.IsFilterExpanded, false),
                };
                p.FilterExpandView.IsVisible = true;
                p.FilterExpandView.Content = button;
                // Collapses automatically only when the filter really crowds the list and it is
                // early after load or an orientation change; later the user decides with the
                // button.
                if (hiddenFilter && _autoHideFilter)
                {
                    _vm.IsFilterExpanded = false;
                }
            }

            /// <summary>
            /// Wires size and command events to the filter and layout aggregators. It is called on
            /// the UI thread once the list is bound in OnLoadStateAsync.
            /// </summary>
            private void FilterExpandViewInit()
            {
                ListPage p = this.Page;
                if (p == null)
                {
                    return;
                }

                p.itemListViewContainer.SizeChanged += (s, e) => _dtaFilterSizeChanged.Execute(false);
                p.itemListView.SizeChanged += (s, e) => _dtaFilterSizeChanged.Execute(false);
                p.SizeChanged += (s, e) =>
                {
                    var bounds = p.Bounds;
                    // CompareTo gives -1 when taller than wide, 0 when square and 1 when wider.
                    // Only a change of this sign re-enables auto-hide and lets the filter button
                    // be built again.
                    int newOrientation = bounds.Width.CompareTo(bounds.Height);
                    if (_sizeOrientation != newOrientation)
                    {
                        _sizeOrientation = newOrientation;
                        _autoHideFilter = true;
                        _showFilterSwitch = false;
                        _dtaFilterSizeChanged.Execute(false);
                    }
                };

                // The add command's availability decides whether an add button is shown, so its
                // changes trigger a layout pass.
                p.itemListView.CommandAdd.CanExecuteChanged += (s, e) => _dtaConfigureVisualElements.Execute(false);
                // CollapsedWidth decides whether ConfigureVisualElements offers an add button in
                // single-panel mode.
                RootFrame.RootMenu.SubscribeToPropertyChanged("CollapsedWidth", () => _dtaConfigureVisualElements.Execute(false)).Stick(this);
                _dtaFilterSizeChanged.Execute(false);
                _dtaConfigureVisualElements.Execute(false);
                // After one second auto-hide is switched off, so only sizing during startup
                // collapses the filter by itself.
                Task.Delay(1000).ContinueWith((t) => _autoHideFilter = false);
            }

            /// <inheritdoc/>
            protected override void OnSizeChanged()
            {
                // Chooses between two panels and one. At or above FrameLargeMinSize two panels are
                // kept unless forced preview is on. Below it an existing two-panel layout stays
                // only if 2.5 × the primary column + 100 is less than the width. Example: a 300
                // column keeps two panels at width 900 (850 < 900), but at 800 the column is set
                // to 0. Once in single mode, only reaching FrameLargeMinSize restores two panels
                // with a 400 column.
                var p = this.Page;
                if (p == null)
                {
                    return;
                }

                var bounds = p.Bounds;
                double w = bounds.Width;
                bool forceOneColumn = this.IsForcePreviewExpanded;
                bool isTileListOrSchedule = !forceOneColumn && w >= Tailor.FrameLargeMinSize;
                double primaryColumn = p.primaryColumn.Width.Value;
                if (IsTwoPanel)
                {
                    if (!isTileListOrSchedule)
                    {
                        if (!forceOneColumn && (primaryColumn * 2.5 + 100 < w))
                        {
                            isTileListOrSchedule = true;
                        }
                        else
                        {
                            p.primaryColumn.Width = new GridLength(0);
                        }
                    }
                }
                else
                {
                    if (isTileListOrSchedule)
                    {
                        p.primaryColumn.Width = new GridLength(400);
                        primaryColumn = p.primaryColumn.Width.Value;
                    }
                }

                if (isTileListOrSchedule)
                {
                    // In two-panel mode the list tailor gets the primary column width and the
                    // details tailor the rest. In single mode both get the full page size.
                    TailorList.OnSizeChanged(primaryColumn, bounds.Height);
                    TailorDetails.OnSizeChanged(bounds.Width - primaryColumn, bounds.Height);
                }
                else
                {
                    TailorList.OnSizeChanged(bounds.Width, bounds.Height);
                    TailorDetails.OnSizeChanged(bounds.Width, bounds.Height);
                }

                // Goes through the property so a change requests a layout pass.
                IsTwoPanel = isTileListOrSchedule;
                // Only the first call completes the task; later calls do nothing to it.
                _tcsListViewConfigured.TrySetResult(0);
            }

            /// <inheritdoc/>
            protected override async Task OnLoadStateAsync()
            {
                ListPage p = this.Page;
                // Unbound until the view model is ready, when the UI-thread block below binds it.
                p.itemListViewContainer.BindingContext = null;
                InitStyles();
#pragma warning disable CS0618 // Type or member is obsolete
                // A restored Data means the page is being returned to. The flag is later passed as
                // isInteractive for the preselected item.
                bool wasNavigateBack = this.Data != null;
#pragma warning restore CS0618 // Type or member is obsolete
                p.MultipleItemsHeader.ApplyStyle(this.Service, "Data");
                p.ButtonPrevious.Image = MobileMenuItem.GetDefaultMenuIcon(this.Service.MobileHost, "@System.Previous");
                p.ButtonNext.Image = MobileMenuItem.GetDefaultMenuIcon(this.Service.MobileHost, "@System.Next");
                // A missing query-string key falls back to the text "0", deserialized as a
                // Boolean.
                IsForcePreviewExpanded = (bool)MobileObjectProperty.DeserializeValue(MobileObjectType.Boolean, this.QueryString["IsForcePreviewExpanded"] ?? "0", null);
                this.Page.MainView.IsSwipeEnabled = IsForcePreviewExpanded;
                // Forced preview shows one panel with the list hidden. The container fades in
                // later only if no preselected item is opened.
                if (IsForcePreviewExpanded)
                {
                    this.IsTwoPanel = false;
                    p.itemListViewContainer.FadeInSafeInit();
                    p.itemListView.IsListHidden = true;
                }

                // Swipe gestures are added outside designer modes and UWP. OnSwipe maps a right
                // swipe to the previous item and a left swipe to the next.
                if (!Service.MobileHost.IsDesigner && !Service.MobileHost.IsDesigned && Device.RuntimePlatform != "UWP")
                {
                    var swipeLeft = new SwipeGestureRecognizer() { Direction = SwipeDirection.Left };
                    swipeLeft.Swiped += (s, e) => this.OnSwipe(SwipeDirection.Left);
                    p.SingleItemContainer.GestureRecognizers.Add(swipeLeft);

                    var swipeRight = new SwipeGestureRecognizer() { Direction = SwipeDirection.Right };
                    swipeRight.Swiped += (s, e) => this.OnSwipe(SwipeDirection.Right);
                    p.SingleItemContainer.GestureRecognizers.Add(swipeRight);
                }

                p.Header.IsVisible = !IsForcePreviewExpanded;
                p.Ribbon = new DynamicView()
                {
                    ViewType = MobileObjectViewType.Layout,
                };
                // On handheld frames the ribbon sits in footer row 1. The separator above the
                // footer is visible only while the footer is taller than 4 units.
                if (p.PageState.Tailor.IsFramePropertyHandheld)
                {
                    p.Footer.IsVisible = true;
                    Grid.SetRow(p.Ribbon, 1);
                    p.Footer.Children.Add(p.Ribbon);
                    p.Footer.FadeInSafe(250);
                    p.Footer.SubscribeToSizeChangedEvent(() => p.RootFooterSeparator.IsVisible = p.Footer.Height > 4).Stick(p);
                    p.RootFooterSeparator.IsVisible = p.Footer.Height > 4;
                }
                else
                {
                    p.Footer.IsVisible = false;
                    // The header ribbon's width is capped to the title ribbon container's current
                    // width.
                    p.ItemRibbonHeaderContainer.Children.Add(p.Ribbon);
                    p.ItemTitleRibbonHeaderContainer.SubscribeToSizeChangedEvent(() => p.ItemRibbonHeaderContainer.MaximumWidthRequest = p.ItemTitleRibbonHeaderContainer.Width).Stick(p);
                }

                ObjectListViewModel vm = await ViewModelBuilder.GetObjectListViewModelAsync(this);

                p.MainView.ViewName = this.QueryString["ItemViewName"];
                // The cache is created before _vm is assigned. In forced preview its swipes feed
                // the same OnSwipe.
                _dynamicViewCache = new DynamicViewCache(p.MainView, vm, this.IsForcePreviewExpanded);
                if (IsForcePreviewExpanded)
                {
                    _dynamicViewCache.Swiped += (s, e) => this.OnSwipe(e.Direction);
                }

                vm.SubscribeToPropertyChanged(new string[] { nameof(IObjectListViewModel.IsTileList), "IsSchedule" }, () =>
                {
                    this.IsForceSinglePanel = vm.IsTileList || vm.IsSchedule;
                })
                .Stick(this);

                ItemLocation il = vm.SelectedObject?.MobileObject?.NavigationLocation ?? ItemLocation.Right;
                // The query string names an ItemLocation value; without it the selected object's
                // location is used, or Right. Enum.Parse throws on a name that is not a member.
                NavigationLocation = (ItemLocation)Enum.Parse(typeof(ItemLocation), this.QueryString["NavigationLocation"] ?? il.ToString());
                // Waits for the first OnSizeChanged so IsTwoPanel is final before the preview
                // decision below.
                await _tcsListViewConfigured.Task;

                // Assigned only here. Layout and multi-select runs requested earlier keep
                // re-requesting themselves until now.
                _vm = vm;
                this.Service.MobileHost.View.SetObjectListViewModel(string.Empty, _vm);
                this.IsForceSinglePanel = vm.IsTileList || vm.IsSchedule;
                this._dtaConfigureVisualElements.Execute(true);
                // Waits until ConfigureVisualElements has run once with the view model.
                await _tcsVisualElementsConfigured.Task;

                vm.SubscribeToPropertyChanged(new string[] { "SelectedItemsMessage", "SelectedItemsActions" }, () => _dtaMultipleItemsChanged.Execute(false)).Stick(this);
                _vm.SubscribeToPropertyChanged("IsMultiSelect", () => _dtaConfigureVisualElements.Execute(false)).Stick(this);

                RootFrame.RootMenu.ObjectListViewModel = _vm;
                p.PanelFilterList.FadeInSafe(250);
                p.PanelFilterTileList.FadeInSafe(250);
                p.Splitter.FadeInSafe(1000);

                _dynamicViewCache.ViewSettings = new ViewSettings() { Tailor = this.TailorDetails };

                // Captured before the background work; the network handler also sets it when it
                // sees the service offline.
                bool wasOffline = !this.Service.IsOnline;
                await SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    bool onlineAndStable = this.Service.IsOnlineAndStableLogOnState;
                    DataItem diSel = null;
                    // A selected item is loaded only when a preview can show: two panels or forced
                    // preview, and a view model that is not selectable.
                    if (this.IsTwoPanel || this.IsForcePreviewExpanded)
                    {
                        DataItemReference dir = !_vm.IsSelectable ? _vm.SelectedItems.FirstOrDefault() : null;
                        if (dir != null)
                        {
                            diSel = await dir.GetDataItemAsync(this.Service.MobileHost, null).ConfigureAwait(false);
                        }
                    }

                    await SmartDispatcher.RunAsync(() =>
                    {
                        ListPage lp = this.Page;
                        if (lp == null)
                        {
                            return;
                        }

                        // From here every list selection goes to ShowPreview with its own
                        // interactive flag.
                        lp.itemListView.WhenDataItemSelected.Subscribe((disArgs) => this.ShowPreview(disArgs.DataItem, disArgs.IsInteractive)).Stick(this);
                        lp.itemListViewContainer.BindingContext = _vm;
                        if (diSel != null)
                        {
                            // On a fresh load wasNavigateBack is false, so ShowPreview treats the
                            // preselected item as non-interactive.
                            this.ShowPreview(diSel, wasNavigateBack);
                        }
                        else if (IsForcePreviewExpanded)
                        {
                            p.itemListViewContainer.FadeInSafe(3000);
                        }

                        lp.Header.BindingContext = _vm;
                        lp.itemListView.ViewSettings.Tailor = this.TailorList;
                        FilterExpandViewInit();
                    }, false).ConfigureAwait(false);

                    // Reloads only when the state turns online and stable after having been
                    // offline. Example: online at start, unstable then stable again causes no
                    // reload; offline then back online and stable calls ReloadDelayed.
                    Service.MobileHost.SubscribeToNetworkAvailabilityChanged(100, this, () =>
                    {
                        if (!Service.IsOnline)
                        {
                            wasOffline = true;
                        }

                        bool sAndStable = Service.IsOnlineAndStableLogOnState;
                        if (sAndStable != onlineAndStable)
                        {
                            onlineAndStable = sAndStable;
                            if (onlineAndStable && wasOffline)
                            {
                                _vm.CurrentDataLoader?.ReloadDelayed();
                            }
                        }
                    });
                }).ConfigureAwait(false);
            }

            /// <summary>
            /// Right swipe selects the previous list item and left the next; other directions are
            /// ignored.
            /// </summary>
            private void OnSwipe(SwipeDirection direction)
            {
                ListPage p = this.Page;
                if (p == null)
                {
                    return;
                }

                if (direction == SwipeDirection.Right)
                {
                    p.itemListView?.CommandSelectPrevious?.Execute(null);
                    return;
                }

                if (direction == SwipeDirection.Left)
                {
                    p.itemListView?.CommandSelectNext?.Execute(null);
                }
            }

            /// <inheritdoc/>
            protected override async Task OnSaveStateAsync()
            {
                await ViewModelBuilder.SaveObjectListViewModelStateAsync(this, _vm);
            }

            /// <inheritdoc/>
            protected override async Task OnReleaseStateAsync()
            {
                // State is saved before the view model is disposed, since saving reads it.
                await ViewModelBuilder.SaveObjectListViewModelStateAsync(this, _vm);
                _vm?.Dispose();
            }

            /// <inheritdoc/>
            protected override bool OnBackButtonPressed()
            {
                // Always reports the press as handled; the real decision runs asynchronously in
                // OnBackAsync.
                SmartDispatcher.RunDetachedTask((Action)this.OnBackAsync);
                return true;
            }

            /// <summary>
            /// Back runs in this order. First, the shown item's NavigatingBack handler may consume
            /// it. Next, in single-panel mode with an item and no forced preview, back collapses a
            /// full-screen item or else closes the item to the list. Otherwise the base handler or
            /// page navigation runs. Exceptions are shown to the user.
            /// </summary>
            private async void OnBackAsync()
            {
                try
                {
                    DataItem di = _currentDataItem;
                    if (di is object &&
                        await di.InvokeInteractiveEventHandlerAsync("System.NavigatingBack").ConfigureAwait(false))
                    {
                        return;
                    }

                    if (!_listAndItem && _currentDataItem != null && !this.IsForcePreviewExpanded)
                    {
                        if (_isPreviewExpanded)
                        {
                            _isPreviewExpanded = false;
                            this._dtaConfigureVisualElements.Execute(false);
                            return;
                        }

                        await SmartDispatcher.RunAsync(() => this.ShowPreview(null, false)).ConfigureAwait(false);
                        return;
                    }

                    await SmartDispatcher.RunAsync(() =>
                    {
                        // Page navigation happens only when the base handler does not take the
                        // press.
                        if (!base.OnBackButtonPressed())
                        {
                            this.NavigateBack();
                        }
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ApplicationService.Browser.MobileHost.Task.ShowException(ex);
                }
            }

            /// <summary>
            /// Makes di the shown record. Interactive selections and null always pass. A
            /// non-interactive record is ignored unless the item can be visible: two panels without
            /// forced single panel, an expanded preview or forced preview.
            /// </summary>
            private void ShowPreview(DataItem di, bool isInteractive)
            {
                if (!isInteractive && di is object)
                {
                    if (!(IsTwoPanel && !this.IsForceSinglePanel || _isPreviewExpanded || this.IsForcePreviewExpanded))
                    {
                        // The list selects the next row once the shown record's row leaves it; when
                        // the server holds that record's delete, the single panel closes it to the
                        // list, as the record's page goes back.
                        if (_currentDataItem?.SynchronizationState != SynchronizationState.DeletedPermanently)
                        {
                            return;
                        }

                        di = null;
                    }
                }

                // RefreshService is reset and given each newly shown record, null included.
                RefreshService.Init();
                RefreshService.Add(di);

                _currentDataItem = di;
                // Both the local field and the base property get the record.
                this.CurrentDataItem = di;
                // A record whose delete is settled after its row left the list (a conflict's
                // Download against a delete elsewhere) closes then, as its own page goes back.
                di?.SubscribeToPropertyChanged(nameof(DataItem.SynchronizationState), () => SmartDispatcher.BeginInvoke(() => {
                    if (_currentDataItem == di && di.IsDeleted && di.SynchronizationState == SynchronizationState.DeletedPermanently)
                        this.ShowPreview(null, false);
                })).Stick(this);

                // Layout follows every change of the shown record.
                _dtaConfigureVisualElements.Execute(false);
                RootFrame?.HideDeveloperPanel();
                // Forced preview shows a chosen record across the whole page at once.
                if (IsForcePreviewExpanded && di is object)
                {
                    ShowItemFullScreen();
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether it is showing two panels.
            /// </summary>
            public bool IsTwoPanel
            {
                get
                {
                    return _isTwoPanel;
                }

                // The equality guard makes unchanged values request no layout pass; the other
                // guarded setters below work the same way.
                set
                {
                    if (_isTwoPanel == value)
                    {
                        return;
                    }

                    _isTwoPanel = value;
                    _dtaConfigureVisualElements.Execute(false);
                }
            }

            /// <summary>
            /// True in tile-list or schedule mode. It stops side-by-side layout and switches to the
            /// tile filter panel.
            /// </summary>
            private bool IsForceSinglePanel
            {
                get
                {
                    return _isForceSinglePanel;
                }

                set
                {
                    if (_isForceSinglePanel == value)
                    {
                        return;
                    }

                    _isForceSinglePanel = value;
                    _dtaConfigureVisualElements.Execute(false);
                }
            }

            /// <summary>
            /// Read from the query string in OnLoadStateAsync. It keeps one panel, hides the header
            /// and list, and shows records full width.
            /// </summary>
            private bool IsForcePreviewExpanded
            {
                get
                {
                    return _isForcePreviewExpanded;
                }

                set
                {
                    if (_isForcePreviewExpanded == value)
                    {
                        return;
                    }

                    _isForcePreviewExpanded = value;
                    _dtaConfigureVisualElements.Execute(false);
                }
            }

            /// <summary>
            /// Chooses where ConfigureVisualElements puts the previous and next buttons.
            /// </summary>
            private ItemLocation NavigationLocation
            {
                get
                {
                    return _navigationLocation;
                }

                set
                {
                    if (_navigationLocation == value)
                    {
                        return;
                    }

                    _navigationLocation = value;
                    _dtaConfigureVisualElements.Execute(false);
                }
            }

            /// <summary>
            /// Central layout pass, run through the 50 ms aggregator. It arranges grid columns,
            /// visibility, the add, previous, next and full-screen buttons, and navigation button
            /// placement, then refreshes the ribbon and header when the cache takes the record.
            /// </summary>
            private void ConfigureVisualElements()
            {
                if (this.IsDisposed)
                {
                    return;
                }

                // Re-requests itself until OnLoadStateAsync has assigned the service, view model
                // and view cache.
                if (this.Service == null || _vm == null || _dynamicViewCache == null)
                {
                    _dtaConfigureVisualElements.Execute(false);
                    return;
                }

                ListPage p = this.Page;
                if (p is null)
                {
                    return;
                }

                DataItem di = _currentDataItem;
                bool isMultiSelect = _vm.IsMultiSelect;
                bool hasDI = di != null;
                if (!hasDI)
                {
                    // With no record, the full-screen flag is cleared so the next record opens
                    // side by side again.
                    _isPreviewExpanded = false;
                }

                bool forceSinglePanel = this.IsForceSinglePanel;

                // Example: IsTwoPanel true in tile-list mode gives forceSinglePanel true, so
                // _listAndItem is false and one full-width column is used.
                this._listAndItem = this.IsTwoPanel && !forceSinglePanel && !this._isPreviewExpanded;
                // The list selects its first item after loading only when that item will be
                // visible at once.
                p.itemListView.SelectFirstItemAfterLoad = _listAndItem || this.IsForcePreviewExpanded;
                // The shown record may hide the back buttons; with no record they stay visible.
                p.SystemToolbar.IsBackButtonVisible = p.ItemSystemToolbar.IsBackButtonVisible = di?.MobileObject?.IsBackButtonVisible ?? true;
                // Side by side, the header and list keep column 0 and the item header and view
                // move to column 2. The full-screen button's image and command are set once, the
                // first time a record is shown.
                if (_listAndItem)
                {
                    Grid.SetColumnSpan(p.Header, 1);
                    Grid.SetColumnSpan(p.itemListViewContainer, 1);
                    Grid.SetColumn(p.ItemHeader, 2);
                    Grid.SetColumnSpan(p.ItemHeader, 1);
                    Grid.SetColumn(p.MainViewContainer, 2);
                    Grid.SetColumnSpan(p.MainViewContainer, 1);

                    p.Header.IsVisible = !this.IsForcePreviewExpanded;
                    p.itemListViewContainer.IsVisible = true;
                    p.ItemHeader.IsVisible = !isMultiSelect;
                    p.MainViewContainer.IsVisible = true;
                    p.ItemSystemToolbar.IsVisible = false;
                    if (hasDI && p.ButtonFullScreen.Image == null)
                    {
                        p.ButtonFullScreen.Image = this.Service.UserExperience.GetSystemImage(SystemImage.FormMaximize);
                        p.ButtonFullScreen.ToolTip = this.Service.Translator["!Menu.FullScreen"];
                        p.ButtonFullScreen.Command = DelegateCommand.CreateWeak(arg => this.ShowItemFullScreen(), true);
                    }

                    p.ButtonFullScreen.IsVisible = hasDI;
                    p.ButtonPrevious.IsVisible = false;
                    p.ButtonNext.IsVisible = false;
                    p.ButtonAdd.IsVisible = false;
                }
                else
                {
                    // Single column: all four views span three columns, with the list visible
                    // without a record and the item visible with one.
                    Grid.SetColumnSpan(p.Header, 3);
                    Grid.SetColumnSpan(p.itemListViewContainer, 3);
                    Grid.SetColumn(p.ItemHeader, 0);
                    Grid.SetColumnSpan(p.ItemHeader, 3);
                    Grid.SetColumn(p.MainViewContainer, 0);
                    Grid.SetColumnSpan(p.MainViewContainer, 3);

                    p.Header.IsVisible = !hasDI && !this.IsForcePreviewExpanded;
                    p.itemListViewContainer.IsVisible = !hasDI;
                    p.ItemHeader.IsVisible = hasDI && !isMultiSelect;
                    p.MainViewContainer.IsVisible = hasDI;
                    p.ItemSystemToolbar.IsVisible = hasDI;
                    p.ButtonFullScreen.IsVisible = false;

                    ICommand cmdAdd = null;
                    // A toolbar add button is offered only when the root menu has no collapsed
                    // width and the list's add command can run.
                    if (RootFrame.RootMenu.CollapsedWidth <= 0)
                    {
                        cmdAdd = p.itemListView.CommandAdd;
                        if (!cmdAdd.CanExecute(null))
                        {
                            cmdAdd = null;
                        }
                    }

                    // Previous and next are shown with a record, disabled and faded to 0.2 opacity
                    // when their list command cannot run. Commands and images are assigned only
                    // once.
                    if (hasDI)
                    {
                        var cmdp = p.itemListView.CommandSelectPrevious;
                        var cmdn = p.itemListView.CommandSelectNext;
                        bool canp = cmdp.CanExecute(null);
                        bool cann = cmdn.CanExecute(null);
                        if (p.ButtonPrevious.Image == null)
                        {
                            p.ButtonPrevious.Image = this.Service.UserExperience.GetSystemImage(SystemImage.ArrowLeftBold);
                        }

                        if (p.ButtonPrevious.Command == null)
                        {
                            p.ButtonPrevious.Command = cmdp;
                        }

                        p.ButtonPrevious.IsVisible = true;
                        p.ButtonPrevious.IsEnabled = canp;
                        p.ButtonPrevious.Opacity = (canp) ? 1 : 0.2;
                        if (p.ButtonNext.Image == null)
                        {
                            p.ButtonNext.Image = this.Service.UserExperience.GetSystemImage(SystemImage.ArrowRightBold);
                        }

                        if (p.ButtonNext.Command == null)
                        {
                            p.ButtonNext.Command = cmdn;
                        }

                        p.ButtonNext.IsVisible = true;
                        p.ButtonNext.IsEnabled = cann;
                        p.ButtonNext.Opacity = (cann) ? 1 : 0.2;
                        p.ButtonAddList.IsVisible = false;
                        if (cmdAdd != null && p.ButtonAdd.Image == null)
                        {
                            p.ButtonAdd.Image = Service.UserExperience.GetSystemImage(SystemImage.Add);
                            p.ButtonAdd.Command = cmdAdd;
                        }

                        p.ButtonAdd.IsVisible = cmdAdd != null;
                    }
                    else
                    {
                        p.ButtonAdd.IsVisible = false;
                        p.ButtonPrevious.IsVisible = false;
                        p.ButtonNext.IsVisible = false;
                        if (cmdAdd != null && p.ButtonAddList.Image == null)
                        {
                            p.ButtonAddList.Image = Service.UserExperience.GetSystemImage(SystemImage.Add);
                            p.ButtonAddList.Command = cmdAdd;
                        }

                        p.ButtonAddList.IsVisible = cmdAdd != null;
                    }
                }

                // Moves a navigation button into grid g at the given column. It returns early when
                // the button is already there, so its column and size are not updated again. A
                // null g only detaches the button. A button whose parent is not a Layout<View> is
                // left unchanged.
                void SetNavigationLocation(SmartGrid g, MobileButton b, int column, LayoutOptions vo, bool isSmall)
                {
                    if (g != null && g.Children.Contains(b))
                    {
                        return;
                    }

                    if (b.Parent is Layout<View> ct)
                    {
                        ct.Children.Remove(b);
                        if (g != null)
                        {
                            g.Children.Add(b);
                            Grid.SetColumn(b, column);
                            b.VerticalOptions = vo;
                            if (isSmall)
                            {
                                int w = 20;
                                b.WidthRequest = w;
                                // With w = 20: -(48 - 20) / 2 - 4 = -14 - 4 = -18, shifting the
                                // image left to fit the narrow button.
                                b.ImageTranslationX = -(48 - w) / 2 - 4;
                            }
                            else
                            {
                                b.WidthRequest = -1;
                                b.ImageTranslationX = 0;
                            }
                        }
                    }
                }

                // The splitter shows only side by side; the multi-select panel replaces the single
                // item while multi-select is on.
                p.Splitter.IsVisible = this._listAndItem;
                p.SingleItemContainer.IsVisible = !isMultiSelect;
                p.MultipleItemsContainer.IsVisible = isMultiSelect;
                p.itemListView.IsMultipleItemsButtonVisible = !this._listAndItem;
                // Tile and schedule modes use their own filter panel in place of the list filter
                // panels.
                p.PanelFilterList.IsVisible = !forceSinglePanel;
                p.PanelFilterListUp.IsVisible = !forceSinglePanel;
                p.PanelFilterTileList.IsVisible = forceSinglePanel;

                p.ItemTitleHeaderContainer.IsVisible = hasDI;
                p.ItemViewHeaderContainer.IsVisible = hasDI;
                // Top detaches the buttons, Bottom places small ones in SingleItemContainer, and
                // any other value puts them in the item header.
                switch (this.NavigationLocation)
                {
                    case ItemLocation.Top:
                        SetNavigationLocation(null, p.ButtonPrevious, 0, LayoutOptions.Start, false);
                        SetNavigationLocation(null, p.ButtonNext, 2, LayoutOptions.Start, false);
                        break;
                    case ItemLocation.Bottom:
                        SetNavigationLocation(p.SingleItemContainer, p.ButtonPrevious, 0, LayoutOptions.Center, true);
                        SetNavigationLocation(p.SingleItemContainer, p.ButtonNext, 2, LayoutOptions.Center, true);
                        break;
                    default:
                        SetNavigationLocation(p.ItemHeader, p.ButtonPrevious, 4, LayoutOptions.Start, false);
                        SetNavigationLocation(p.ItemHeader, p.ButtonNext, 5, LayoutOptions.Start, false);
                        break;
                }

                // Unblocks OnLoadStateAsync on the first full pass; later passes leave the task as
                // it is.
                _tcsVisualElementsConfigured.TrySetResult(0);
                this.Service.AddRecentItem(di);
                // Ribbon, headers and header view are refreshed only when the cache reports true
                // for this record.
                if (this._dynamicViewCache.SetDataItem(di))
                {
                    p.Ribbon.FadeInSafe(250);
                    p.Ribbon.DataItem = di;
                    p.ItemTitleHeaderContainer.FadeInSafe(250);
                    p.ItemViewHeaderContainer.FadeInSafe(250);
                    if (di != null)
                    {
                        // The header view is fetched off the UI thread through the queue and
                        // applied on the UI thread. The captured di keeps each job tied to its own
                        // record.
                        _tqpHeader.Add(async () =>
                        {
                            MobileObjectView mov = await di.GetViewAsync(MobileObjectViewType.Header, null, this.Tailor?.FrameProperties).ConfigureAwait(false);
                            await SmartDispatcher.RunAsync(() => this.SetDataItemHeader(mov, p.PageTitle, p.ViewHeader, di, null), false).ConfigureAwait(false);
                        });
                    }
                }

                // Each pass that has a non-filter record fires its "Seen" action without waiting
                // for it.
                if (di != null && !di.IsFilterItem)
                {
                    SmartDispatcher.RunDetachedTask(() => di.InvokeInteractiveActionAsync("Seen", null));
                }
            }

            /// <summary>
            /// Sets the full-screen flag; the next layout pass turns _listAndItem off so the item
            /// spans all columns until back clears it.
            /// </summary>
            private void ShowItemFullScreen()
            {
                _isPreviewExpanded = true;
                this._dtaConfigureVisualElements.Execute(false);
            }

            /// <inheritdoc/>
            protected override Task OnReturnAsync()
            {
                // On return the list view is told first, and the view model is registered again
                // with the host view as in OnLoadStateAsync.
                ListPage p = this.Page;
                if (p is null)
                {
                    return Task.CompletedTask;
                }

                p.itemListView.OnReturn();
                this.Service.MobileHost.View.SetObjectListViewModel(string.Empty, _vm);
                return base.OnReturnAsync();
            }

            /// <inheritdoc/>
            public override bool HasPreviousItem()
            {
                // Previous and next availability and actions come from the list view's selection
                // commands; with the page gone, both report false or do nothing.
                ListPage p = this.Page;
                if (p is null)
                {
                    return false;
                }

                return p.itemListView.CommandSelectPrevious.CanExecute(null);
            }

            /// <inheritdoc/>
            public override bool HasNextItem()
            {
                ListPage p = this.Page;
                if (p is null)
                {
                    return false;
                }

                return p.itemListView.CommandSelectNext.CanExecute(null);
            }

            /// <inheritdoc/>
            public override void PreviousItem()
            {
                ListPage p = this.Page;
                if (p is null)
                {
                    return;
                }

                p.itemListView.CommandSelectPrevious.Execute(null);
            }

            /// <inheritdoc/>
            public override void NextItem()
            {
                ListPage p = this.Page;
                if (p is null)
                {
                    return;
                }

                p.itemListView.CommandSelectNext.Execute(null);
            }
        }
    }
}
