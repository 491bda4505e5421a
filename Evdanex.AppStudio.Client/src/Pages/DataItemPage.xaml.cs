/*
 * Backs a page that shows one data item, or a lookup list for choosing a value, and rebuilds its
 * ribbon and main view as the item changes. The constructor creates a nested state object, and its
 * load step first resolves the item from saved state or the query string and fills a shared
 * DialogContext. It then picks a ribbon container on the UI thread and subscribes to item changes.
 * Every rebuild request goes through a delayed aggregator that runs BuildViewAsync, which fills
 * the ribbon and view container. Back presses and commits are routed through the DialogContext.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Client.Views;
using Xamarin.Essentials;
using static Evdanex.AppStudio.Client.Views.DataBox;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataItemPage : PageWithState
    {
        /// <summary>
        /// Set by InitView to either the bottom footer ribbon or the top ribbon; BuildViewAsync and
        /// AppendToRibbonContainer use it, so InitView must run before the first build.
        /// </summary>
        private SmartGrid _ribbonContainer;

        public DataItemPage()
        {
            PageState = new DataItemPageState(this);
            InitializeComponent();
            // Must follow InitializeComponent, because Root, PageTitle and the separators are
            // XAML-generated fields that stay null until the markup is loaded.
            PageState.SetRoot(Root, PageTitle, new View[] { RootSeparator, RootFooterSeparator });
        }

        #region DataItemPageState

        public class DataItemPageState : PageState<DataItemPage>
        {
            #region Variables

            /// <summary>
            /// Created with a 50 ms delay and BuildViewAsync as its task; property-change handlers
            /// call Execute on it instead of calling BuildViewAsync directly.
            /// </summary>
            private readonly DelayedTaskAggregator _dtaInvalidateView;
            /// <summary>
            /// OnSaveStateAsync writes the item id under this key and InitDataAsync reads it back.
            /// The value is read back only if it is a boxed non-zero int, so a saved null id is
            /// ignored.
            /// </summary>
            private const string StateDataItemId = "DataItem.Id";
            /// <summary>
            /// Set only when the query string names a "Dialog" item and LookupData.CreateAsync
            /// returns a value; when non-null, BuildViewAsync builds a selection list and a back
            /// press cancels the lookup.
            /// </summary>
            private LookupData _lookupData;

            private string _viewName;

            /// <summary>
            /// BuildViewAsync compares the newly computed view type with this and returns early
            /// when they match, so repeated rebuild requests that give the same view type leave the
            /// current controls in place.
            /// </summary>
            private MobileObjectViewType? _lastViewType;

            #endregion Variables

            #region Properties

            public DataItem DataItem { get; private set; }

            /// <summary>
            /// The item actually displayed and edited; it equals DataItem unless the query string
            /// supplies a separate "Dialog" item id.
            /// </summary>
            public DataItem DialogItem { get; private set; }

            public DialogContext DialogContext { get; private set; }

            /// <summary>
            /// True when the view name starts with the related-action preview prefix; it hides the
            /// commit and cancel ribbon and skips the cancel-on-back handling.
            /// </summary>
            private bool _isDynamicPreview;

            #endregion Properties

            #region Constructors

            public DataItemPageState(DataItemPage page) : base(page)
            {
                _dtaInvalidateView = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), BuildViewAsync, true);
            }

            #endregion Constructors

            #region Methods

            /// <summary>
            /// Data must be resolved before any UI work; without a DialogItem the page has nothing
            /// to show, so it navigates back at once. InitView touches controls and so runs on the
            /// UI thread, and InitEvents runs after it because the first build needs
            /// _ribbonContainer.
            /// </summary>
            protected override async Task OnLoadStateAsync()
            {
                var page = Page;

                InitStyles();
                await InitDataAsync().ConfigureAwait(false);
                var di = DialogItem;
                if (di == null)
                {
                    NavigateBack(true);
                    return;
                }

                await SmartDispatcher.RunAsync(() => InitView(page)).ConfigureAwait(false);
                InitEvents(di);
            }

            private void InitEvents(DataItem di)
            {
                // Entering or leaving edit mode queues a rebuild, which recomputes the view type
                // from the item's state.
                di.SubscribeToPropertyChanged(nameof(DataItem.IsEditing), () => _dtaInvalidateView.Execute()).Stick(this);

                // Queues the first build; later builds come only from property changes.
                _dtaInvalidateView.Execute();

                di.SubscribeToPropertyChanged(new[] { nameof(DataItem.IsDeleted), nameof(DataItem.SynchronizationState) }, () => {
                    if (IsCurrent && di.IsDeleted && di.SynchronizationState == SynchronizationState.DeletedPermanently)
                    {
                        NavigateBack();
                    }
                }).Stick(this);

                // Repeats the handler's check right away, since the item may already be
                // permanently deleted before the subscription exists and the handler runs only on
                // later changes.
                if (IsCurrent && di.IsDeleted && di.SynchronizationState == SynchronizationState.DeletedPermanently)
                {
                    NavigateBack();
                }
            }

            /// <summary>
            /// When this page becomes current again, the item may have been permanently deleted on
            /// another page, so the same deletion check runs here.
            /// </summary>
            protected override Task OnReturnAsync()
            {
                var di = DialogItem;
                if (IsCurrent && di != null && di.IsDeleted && di.SynchronizationState == SynchronizationState.DeletedPermanently)
                {
                    NavigateBack();
                }
                return base.OnReturnAsync();
            }

            /// <summary>
            /// Resolves DataItem in this order: the saved-state id, then the query-string item id,
            /// then a query-string key, and finally a newly created item. For example, with no
            /// saved id, an item id of 0 and no key, a new object is created and registered.
            /// DialogItem then comes from the "Dialog" id or falls back to DataItem.
            /// </summary>
            private async Task InitDataAsync()
            {
                var mh = Service.MobileHost;
                DialogContext = new DialogContext {
                    Service = this.Service,
                    NavigateBackAction = () => NavigateBack(),
                    UpdateSourceTask = () => ViewBuilder.UpdateSourceAsync(),
                };

                //Get Data
                if (Data != null && Data.TryGetValue(StateDataItemId, out var di) && di is int id && id != 0)
                {
                    DataItem = await mh.Data.GetDataItemAsync(id).ConfigureAwait(false);
                }

                //Handle ViewName, CommitAction, CancelAction
                _viewName = base.QueryString["ViewName"];
                DialogContext.ViewName = _viewName;
                DialogContext.CommitAction = base.QueryString["Commit"];
                DialogContext.CancelAction = base.QueryString["Cancel"];
                // int.Parse throws on a non-numeric DialogId, which aborts loading.
                if (base.QueryString["DialogId"] is string dialogId)
                    DialogContext.DialogId = int.Parse(dialogId);

                //Handle currentItemId
                var currentItemId = base.QueryString.GetItemId();
                // The query-string id and key are consulted only when the saved state did not
                // already give an item.
                if (DataItem == null)
                {
                    if (currentItemId == 0)
                    {
                        //if there is a key, fetch data item by key
                        var key = base.QueryString.GetKey();
                        if (key != null)
                        {
                            DataItem = await Service.DataItemCache.GetDataItemByKeyAsync(key).ConfigureAwait(false);
                        }
                        else
                        {
                            //If there is no id, find MobileObject based on the current state and create a new one based on that, and finally navigate there
                            DataItem = await mh.Application.GetObject(MobileSystemObjectName.NewObject)!.CreateDataItemAsync(mh).ConfigureAwait(false);
                            // The newly created item is registered as an extra item, and
                            // PlanUnregisterExtraItem schedules its removal by id.
                            await Service.RegisterExtraItemAsync(DataItem).ConfigureAwait(false);
                            PlanUnregisterExtraItem(DataItem.Id);
                        }
                    }
                    else
                    {
                        DataItem = await mh.Data.GetDataItemAsync(currentItemId).ConfigureAwait(false);
                    }
                }

                //Get DialogItem
                var itemId = base.QueryString.GetItemId("Dialog");
                if (itemId != 0)
                {
                    // A temporary dialog item is scheduled for unregistering just as a newly
                    // created item is.
                    if (base.QueryString.GetIsTemporary("Dialog"))
                        PlanUnregisterExtraItem(itemId);
                    DialogItem = await mh.Data.GetDataItemAsync(itemId).ConfigureAwait(false);

                    // Assumes DataItem was resolved above; the lookup pairs that item with the
                    // dialog item, and when a lookup exists, its view model and update task are
                    // exposed through DialogContext.
                    _lookupData = await LookupData.CreateAsync(DataItem!, DialogItem).ConfigureAwait(false);
                    if (_lookupData != null)
                    {
                        DialogContext.LookupViewModel = _lookupData.ViewModel;
                        DialogContext.LookupUpdateTask = () => _lookupData.ViewModel.UpdateAsync(_lookupData.Property);
                    }
                }

                //Set DialogItem
                if (DialogItem == null)
                    DialogItem = DataItem;
                DialogContext.DialogItem = DialogItem;
                DialogContext.DataItem = DataItem;
            }

            /// <summary>
            /// A handheld frame, an item not in edit mode and an object other than "System.Bin"
            /// give a visible footer ribbon at the bottom. Any other case uses the top ribbon,
            /// whose maximum width follows the title header. IsEditing is read only here, so later
            /// edit-mode changes rebuild the content but keep the chosen container.
            /// </summary>
            private void InitView(DataItemPage page)
            {
                page.SystemToolbar.IsBackButtonVisible = DialogItem.MobileObject?.IsBackButtonVisible ?? true;
                page.RibbonContainerTop.Children!.Clear();
                page.RibbonContainerBottom.Children!.Clear();

                if (page.PageState.Tailor.IsFramePropertyHandheld && DialogItem.IsEditing == false && DialogItem.ObjectName != "System.Bin")
                {
                    page.Footer.IsVisible = true;
                    page._ribbonContainer = page.RibbonContainerBottom;
                    page.Footer.FadeInSafe(250);

                    page.Footer.SubscribeToSizeChangedEvent(() => {
                        // The footer separator is shown only while the footer is taller than 4
                        // units, so an empty footer shows no line.
                        page.RootFooterSeparator.IsVisible = page.Footer.Height > 4;
                    }).Stick(page);
                    page.RootFooterSeparator.IsVisible = page.Footer.Height > 4;
                }
                else
                {
                    page.Footer.IsVisible = false;
                    page._ribbonContainer = page.RibbonContainerTop;
                    // Any exception from setting the width during a size change is swallowed, so
                    // layout changes never raise errors here.
                    page.ItemTitleRibbonHeaderContainer.SubscribeToSizeChangedEvent(() => {
                        try
                        {
                            page.RibbonContainerTop.MaximumWidthRequest = page.ItemTitleRibbonHeaderContainer.Width;
                        }
                        catch { }

                    }).Stick(page);
                }
                CurrentDataItem = DialogItem;
            }

            /// <summary>
            /// step records how far the build got, so a failure is reported with its stage. For
            /// example, an exception thrown inside SetDataItemHeader is reported as "BuildView
            /// step=20". The method also exits quietly when the page or either item is gone.
            /// </summary>
            private async Task BuildViewAsync()
            {
                var step = 0;
                var mh = Service.MobileHost;
                try
                {
                    var page = this.Page;
                    if (page == null)
                        return;
                    var dialogItem = DialogItem;
                    if (dialogItem == null)
                        return;
                    var di = DataItem;
                    if (di == null)
                        return;

                    _isDynamicPreview = _viewName?.StartsWith("System.Dynamic:RelatedActionPreviewNavigationPaths=") ?? false;

                    var viewType = dialogItem.GetViewTypeFromState(MobileObjectViewType.View, _viewName);
                    if (_lastViewType == viewType)
                        return;
                    _lastViewType = viewType;
                    DialogContext.ViewType = viewType;

                    step = 10;

                    // Clearing both the children and the column definitions resets column
                    // numbering, so AppendToRibbonContainer starts again at column 0.
                    page._ribbonContainer.Children.Clear();
                    page._ribbonContainer.ColumnDefinitions.Clear();

                    page.ViewContainer.Children.Clear();

                    // The view description is fetched on a background thread with the current
                    // frame properties.
                    var mov = await SmartDispatcher.RunBackgroundAsync(() => dialogItem.GetViewAsync(viewType, _viewName, Tailor?.FrameProperties));

                    step = 20;

                    SetDataItemHeader(mov, page.PageTitle, page.ViewHeader, di, _lookupData);

                    step = 30;

                    // The lookup branch ends in a return, so it skips the root menu item, the
                    // recent-items entry, the filter snapshot and the main DynamicView.
                    if (_lookupData != null)
                    {
                        _lookupData.ViewModel.IsDictionary = true;
                        RootFrame.RootMenu.ObjectListViewModel = _lookupData.ViewModel;
                        var ol = new ObjectList { IsHeaderVisible = true, BindingContext = _lookupData.ViewModel };
                        page.ViewContainer.Children.Add(ol);

                        if (_lookupData.AllowClean)
                        {
                            var btnClean = new MobileButton { SystemImage = SystemImage.CleanSelectedItem, Text = mh.Translator["!Menu.Clean"], Command = DelegateCommand.CreateWeak(async _ => {
                                await _lookupData.Property.SetValueAsync(null).ConfigureAwait(false);
                                mh.Task.NavigateBack();
                            }, true)};
                            AppendToRibbonContainer(btnClean, GridLength.Auto);
                        }

                        if (_lookupData.ViewModel.IsMultiSelect)
                        {
                            var btnSelectAll = new MobileButton { SystemImage = SystemImage.SelectAll, ToolTip = mh.Translator["!Menu.SelectAll"], IsSquare = true, Command = DelegateCommand.CreateWeak(_ => _lookupData.ViewModel.SelectAllAsync(), true)};
                            AppendToRibbonContainer(btnSelectAll, GridLength.Auto);
                            var btnClearSelection = new MobileButton { SystemImage = SystemImage.ClearSelection, ToolTip = mh.Translator["!Menu.ClearSelection"], IsSquare = true, Command = DelegateCommand.CreateWeak(_ => _lookupData.ViewModel.ClearSelection(true), false)};
                            AppendToRibbonContainer(btnClearSelection, GridLength.Auto);
                            var btnDone = new MobileButton { SystemImage = SystemImage.OK, Text = mh.Translator["!Menu.Done"], Command = DelegateCommand.CreateWeak(_ => OnCommitEditAsync(), true, mh)};
                            AppendToRibbonContainer(btnDone, GridLength.Auto);
                        }
                        else
                        {
                            //Start listening for IObjectListViewModel.WhenSelectionChanged observable
                            _lookupData.ViewModel.WhenSelectionChanged.Subscribe(async _ =>
                            {
                                try
                                {
                                    await OnCommitEditAsync().ConfigureAwait(false);
                                }
                                catch (Exception e)
                                {
                                    mh.Task.ShowException(e);
                                }
                            }).Stick(ol);
                        }
                        return;
                    }

                    RootFrame.RootMenu.DataItem = di;

                    step = 40;

                    Service.AddRecentItem(di);

                    step = 50;

                    // For filter items, the original JSON is captured before filter updating
                    // begins, so DialogContext keeps the state from before any edits.
                    if (di.IsFilterItem)
                    {
                        DialogContext.FilterOriginalData = await di.ToJsonAsync(true);
                        di.BeginFilterUpdate();
                    }

                    step = 60;

                    // An edit view hint can set going back after create, supply the commit button
                    // text and compute the page title by running a workflow.
                    var cmt = mov?.GetViewHint<EditViewHint>();
                    string? commitText = null;
                    if (cmt != null)
                    {
                        DialogContext.GoBackAfterCreate = cmt.GoBackAfterCreate;
                        commitText = Service.Translator[cmt.Commit?.tidDisplayName];
                        if (cmt.TitleAction != null)
                        {
                            page.PageTitle.Text = await di.ExecuteWorkflowAsync(cmt.TitleAction) as string;
                        }
                    }

                    if (_isDynamicPreview == false)
                    {
                        step = 70;

                        //Insert Commit and Cancel buttons
                        var editButtons = new DynamicView {
                            RibbonSettings = { CommitCommand = DelegateCommand.CreateWeak(_ => OnCommitEditAsync(), true, mh), CommitText = commitText, ViewNameForEditing = this._viewName },
                            ViewType = MobileObjectViewType.Layout,
                            ViewName = _viewName,
                            DataItem = dialogItem,
                        };
                        editButtons.FadeInSafe(250);
                        AppendToRibbonContainer(editButtons, GridLength.Star);
                    }

                    step = 80;

                    var dvMain = new DynamicView { IsMainView = true, ViewType = viewType, ViewName = _viewName, ViewSettings = new ViewSettings{ Tailor = this.Tailor }, DataItem = dialogItem };
                    dvMain.FadeInSafe(250);
                    page.ViewContainer.Children.Add(dvMain);

                    step = 90;

                    // The refresh service is reinitialised on each build and then tracks only the
                    // displayed dialog item.
                    RefreshService.Init();
                    RefreshService.Add(dialogItem);

                    if (mh.Application.BuildWarnings.Count > 0)
                    {
                        var btnWarning = new MobileButton { SystemImage = SystemImage.ViewErrorInfo, Command = DelegateCommand.CreateWeak(async _ => {
                            var msg = String.Join("\n", mh.Application.BuildWarnings);
                            await mh.Task.ShowMessageAsync(msg);
                        }, false)};
                        AppendToRibbonContainer(btnWarning, GridLength.Auto);
                    }

                    step = 100;

                    TrySetFocusOnEditor(dvMain);

                    // The "Seen" interactive action runs detached, and only for the plain view
                    // type on items that are not filter items.
                    if (viewType == MobileObjectViewType.View && di.IsFilterItem == false)
                    {
                        step = 110;

                        SmartDispatcher.RunDetachedTask(() => di.InvokeInteractiveActionAsync("Seen"));
                    }
                }
                catch (Exception exc)
                {
                    // Once the page has been removed, build errors are dropped instead of being
                    // shown.
                    if (Page == null)
                        return;

                    mh.Task.ShowException(exc, $"BuildView step={step}");
                }
            }

            /// <summary>
            /// Each view goes into a new column at index ColumnDefinitions.Count; starting from an
            /// empty ribbon, the first view lands in column 0 and the next in column 1.
            /// </summary>
            private void AppendToRibbonContainer(View v, GridLength gl)
            {
                v.HorizontalOptions = LayoutOptions.EndAndExpand;
                var page = Page;
                if (page == null)
                    return;
                Grid.SetColumn(v, page._ribbonContainer.ColumnDefinitions.Count);
                page._ribbonContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = gl });
                page._ribbonContainer.Children.Add(v);
            }

            /// <summary>
            /// Pending bindings are pushed to the source before the item id is saved; with no item,
            /// the id saved is null.
            /// </summary>
            protected override async Task OnSaveStateAsync()
            {
                await ViewBuilder.UpdateSourceAsync();
                this.Data[StateDataItemId] = DataItem?.Id;
            }

            /// <summary>
            /// Returns true so the platform never handles the press itself; the real back handling
            /// runs asynchronously in OnBackAsync.
            /// </summary>
            protected override bool OnBackButtonPressed()
            {
                SmartDispatcher.RunDetachedTask(OnBackAsync);
                return true;
            }

            /// <summary>
            /// As an async void method, it catches every exception and shows it. A NavigatingBack
            /// handler returning true stops the navigation. Otherwise, editing or an open lookup
            /// cancels through DialogContext and stays on the page, and only then do the base
            /// handler and NavigateBack run on the UI thread.
            /// </summary>
            private async void OnBackAsync()
            {
                try
                {
                    var dialogItem = DialogItem;
                    if (dialogItem != null && await dialogItem.InvokeInteractiveEventHandlerAsync("System.NavigatingBack").ConfigureAwait(false))
                        return;

                    if (_isDynamicPreview == false)
                    {
                        // Back while editing cancels the edit and stays on the page; back on a
                        // lookup page runs the lookup's cancel, which a workflow's ShowLookup awaits.
                        if ((DialogItem?.IsEditing ?? false) || _lookupData != null)
                        {
                            await DialogContext.OnCancelAsync().ConfigureAwait(false);
                            return;
                        }
                    }
                    await SmartDispatcher.RunAsync(() =>
                    {
                        if (base.OnBackButtonPressed())
                            return;
                        NavigateBack();
                    }).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationService.Browser.MobileHost.Task.ShowException(e);
                }
            }

            /// <summary>
            /// The progress indicator is closed in finally, so a failed commit still ends it; the
            /// exception still propagates to the caller.
            /// </summary>
            public async Task OnCommitEditAsync()
            {
                var mh = Service.MobileHost;
                mh.Progress.Begin(null);
                try
                {
                    await DialogContext.OnCommitAsync().ConfigureAwait(false);
                }
                finally
                {
                    mh.Progress.End();
                }
            }

            #endregion Methods
        }

        #endregion DataItemPageState
    }
}
