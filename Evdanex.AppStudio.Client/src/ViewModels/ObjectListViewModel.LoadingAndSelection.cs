/*
 * Manages how an object list view model gets its DataLoader, binds it to a view, loads pages and
 * tracks what the user has selected. The CurrentDataLoader setter is the hub. Swapping loaders
 * disposes the old one, rewires forwarding of IsEmpty, IsBusy and RecordCountText, and pushes
 * query changes into the parent's destination properties. SetBinding picks a loader filled from
 * static items, the existing loader, or a new one attached through the selected view, then starts
 * the first page unless the list is a schedule. Page loading can be frozen, which defers the first
 * page until unfreezing. Selection is kept as DataItemReference objects in SelectedItems, and each
 * batch of changes is announced once through WhenSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using Evdanex.AppStudio.Threading;
using System.Collections;
using System.Reactive.Disposables;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using System.Threading;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public partial class ObjectListViewModel : Runtime.ViewModelBase, IDisposable, IObjectListViewModel
    {
        public DataLoader CurrentDataLoader
        {
            get
            {
                return _currentDataLoader;
            }
            set
            {
                // Assigning the same instance returns early, so the current loader is never
                // disposed while it is still in use.
                if (_currentDataLoader == value)
                {
                    return;
                }
                Log.Info($"CurrentDataLoader.set null:{value == null}");
                // Subscriptions to the old loader are dropped before it is disposed, so nothing it
                // raises while shutting down reaches this view model.
                _dataLoaderObserver.Clear();
                // The view model owns whatever loader is assigned here; replacing it or setting
                // null disposes the previous one.
                _currentDataLoader?.Dispose();
                _currentDataLoader = value;
                if (_currentDataLoader != null)
                {
                    // IsDataLoaded only ever becomes true here; clearing the loader leaves it set.
                    IsDataLoaded = true;
                    _dataLoaderObserver.Add(_currentDataLoader.SubscribeToPropertyChanged(nameof(DataLoader.IsEmpty), () => OnPropertyChanged("IsEmpty")));
                    _dataLoaderObserver.Add(_currentDataLoader.SubscribeToPropertyChanged(nameof(DataLoader.IsBusy), () => OnPropertyChanged("IsBusy")));
                    _dataLoaderObserver.Add(_currentDataLoader.SubscribeToPropertyChanged(nameof(DataLoader.RecordCount), () => OnPropertyChanged("RecordCountText")));
                    // A change of the loader's query updates the parent's destination properties,
                    // so lookups that aggregate over this list follow the current filter.
                    _dataLoaderObserver.Add(_currentDataLoader.SubscribeToPropertyChanged(nameof(DataLoader.CurrentQuery), SetDestinationProperties));
                    // The derived properties are raised at once because the new loader's values
                    // may differ from the old one's, and its own change events only fire on later
                    // changes.
                    OnPropertyChanged("IsEmpty");
                    OnPropertyChanged("IsBusy");
                    OnPropertyChanged("RecordCountText");
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Points each named property of Parent at the current loader's data: properties using a
        /// direct source get the loader itself, while the others get its query as their aggregate
        /// query. A property's calculated value is invalidated only when what it points at really
        /// changes. Being async void, it reports failures through ShowException instead of to the
        /// caller.
        /// </summary>
        internal async void SetDestinationProperties()
        {
            try
            {
                // With no destination properties or no query there is nothing to propagate, and
                // the properties keep their previous source.
                if (DestinationPropertyNames == null || DestinationPropertyNames.Length == 0)
                {
                    return;
                }
                var dl = CurrentDataLoader;
                var query = dl?.CurrentQuery;
                if (query == null)
                {
                    return;
                }
                // The hash of the new query is computed lazily, at most once per call, and reused
                // for every property that already has a different query object.
                byte[] queryHash = null;
                foreach (var propertyName in DestinationPropertyNames)
                {
                    var prop = Parent.GetProperty(propertyName);
                    if (prop != null)
                    {
                        if (prop.Metadata.CalculationDefinition?.UseDirectSource ?? false)
                        {
                            if (prop.DirectSource != dl)
                            {
                                prop.DirectSource = dl;
                                prop.InvalidateCalculatedValue();
                            }
                        }
                        else
                        {
                            var oldQuery = prop.AggregateCalculationQuery;
                            // Different query instances with equal hashes count as the same query.
                            // For example, an old query and a rebuilt one with the same hash bytes
                            // leave isSet false, so the property is neither reassigned nor
                            // recalculated.
                            if (oldQuery != query)
                            {
                                bool isSet = true;
                                if (oldQuery != null)
                                {
                                    if (queryHash == null)
                                    {
                                        // ConfigureAwait(false) means the rest of the loop may run
                                        // off the calling context once a hash has been awaited.
                                        queryHash = await query.GetQueryHashAsync().ConfigureAwait(false);
                                    }
                                    var oldQueryHash = await oldQuery.GetQueryHashAsync().ConfigureAwait(false);
                                    isSet = !queryHash.ArraysEqual(oldQueryHash);
                                }
                                if (isSet)
                                {
                                    prop.AggregateCalculationQuery = query;
                                    prop.InvalidateCalculatedValue();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }

        /// <summary>
        /// Hidden items are never reported as empty, and a schedule never shows the empty state,
        /// even when its loader holds no records.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (!ItemsVisible)
                {
                    return false;
                }
                var dataLoader = CurrentDataLoader;
                return dataLoader != null && !IsSchedule && dataLoader.IsEmpty;
            }
        }

        /// <summary>
        /// Shows the loader's record count with group separators from the current culture, e.g.
        /// 1234567 becomes "1,234,567" under an English culture. The "…" placeholder is returned
        /// while items are hidden, when there is no loader, or when the count is still unknown
        /// (null).
        /// </summary>
        public string RecordCountText
        {
            get
            {
                if (!ItemsVisible)
                {
                    return "…";
                }
                var result = (string)null;
                var dataLoader = CurrentDataLoader;
                if (dataLoader != null)
                {
                    var recordCount = dataLoader.RecordCount;
                    result = recordCount != null ? recordCount.Value.ToString("#,0") : null;
                }
                return result ?? "…";
            }
        }

        public bool IsBusy
        {
            get
            {
                var dataLoader = CurrentDataLoader;
                return dataLoader != null && dataLoader.IsBusy;
            }
        }

        event EventHandler<HandledEventArgs> DataLoading; // keep strong refference
        /// <summary>
        /// Hands out a weak subscription to DataLoading, so a subscriber does not keep this view
        /// model alive; disposing the result unsubscribes. An exception thrown by the handler is
        /// shown through the host instead of reaching whoever raises the event.
        /// </summary>
        public IDisposable SubscribeToDataLoading(EventHandler<HandledEventArgs> action)
        {
            return new Runtime.Weak.WeakEvent<ObjectListViewModel, EventHandler<HandledEventArgs>, HandledEventArgs>(this,
                a => new EventHandler<HandledEventArgs>(a),
                (s, h) => s.DataLoading += h,
                (s, h) => s.DataLoading -= h,
                p =>
                {
                    try
                    {
                        action(p.Sender, p.EventArgs);
                    }
                    catch (Exception e)
                    {
                        MobileHost.Task.ShowException(e);
                    }
                });
        }

        public bool IsTreeView
        {
            get
            {
                return _isTreeView;
            }
            set
            {
                if (_isTreeView == value)
                {
                    return;
                }
                _isTreeView = value;
                OnPropertyChanged("IsTreeView");
            }
        }

        public bool IsDataLoaded { get; private set; }

        public bool IsFindRequired
        {
            get
            {
                return _isFindRequired;
            }
            set
            {
                if (_isFindRequired == value)
                {
                    return;
                }
                // Requiring a find hides the items and showing them again clears the requirement;
                // ItemsVisible is always set to the inverse here.
                _isFindRequired = value;
                OnPropertyChanged("IsFindRequired");
                ItemsVisible = !value;
            }
        }

        public bool ItemsVisible
        {
            get
            {
                return _itemsVisible;
            }
            set
            {
                if (_itemsVisible == value)
                {
                    return;
                }
                _itemsVisible = value;
                OnPropertyChanged("ItemsVisible");
                // IsEmpty and RecordCountText both read ItemsVisible, so bindings to them must be
                // refreshed too.
                OnPropertyChanged("IsEmpty");
                OnPropertyChanged("RecordCountText");
            }
        }

        public void LoadData(bool isReload = false)
        {
            // Nothing is queued while the find criteria length check fails, so a short search text
            // does not start a query.
            if (CalcIsFindCriteriaLengthValid())
            {
                Log.Info($"LoadData: isReload:{isReload}");
                if (isReload)
                {
                    // A reload and a normal load go through separate task aggregators, each
                    // executed with false.
                    _dtaReloadData.Execute(false);
                }
                else
                {
                    _dtaLoadData.Execute(false);
                }
            }
            else
            {
                Log.Info($"LoadData: isReload:{isReload}, Criteria length not valid");
            }
        }

        event EventHandler DataLoaded;
        /// <summary>
        /// Same weak-subscription pattern as SubscribeToDataLoading; the handler runs after
        /// LoadFirstPage finishes loading, and its exceptions are shown instead of propagated.
        /// </summary>
        public IDisposable SubscribeToDataLoaded(Action action)
        {
            return new Runtime.Weak.WeakEvent<ObjectListViewModel, EventHandler, EventArgs>(this,
                a => new EventHandler(a),
                (s, h) => s.DataLoaded += h,
                (s, h) => s.DataLoaded -= h,
                () =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        MobileHost.Task.ShowException(e);
                    }
                });
        }

        void OnDataLoaded()
        {
            DataLoaded?.Invoke(this, EventArgs.Empty);
        }

        // Parameter actionCollectionChanged must exec sync (without using delay Task)
        internal void SetBinding(View list, Action actionCollectionChanged = null)
        {
            // Earlier collection-change subscriptions are disposed first, so calling SetBinding
            // again does not stack handlers on old collections.
            _cdDelayedCollectionChanged?.Dispose();
            _cdDelayedCollectionChanged = new CompositeDisposable();
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            // The callback runs through an aggregator with a 50 ms interval, not directly on each
            // collection change; with no callback, no change tracking is set up at all.
            _delayedCollectionChanged = actionCollectionChanged != null ? new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), actionCollectionChanged, true) : null;
            var so = SelectedObject;
            // Without a selected object there is nothing to bind; the aggregator is already
            // prepared, but no loader is attached.
            if (so == null)
            {
                return;
            }
            // For selectable lists, changes to the selection also trigger the callback, so a view
            // can redraw selection marks.
            if (IsSelectable && _delayedCollectionChanged != null)
            {
                _cdDelayedCollectionChanged.Add(SelectedItems.SubscribeToCollectionChanged(() =>
                {
                    _delayedCollectionChanged.Execute(false);
                }));
            }
            var dl = (DataLoader)null;
            var slviewItem = so.SelectedView;
            if (slviewItem == null)
            {
                throw new NullReferenceException("SelectedObject.SelectedView");
            }
            var slv = slviewItem.ObjectData;
            if (slv == null)
            {
                throw new NullReferenceException("SelectedObject.SelectedView.Data");
            }
            // Static items on the selected view take priority: a fresh loader is filled from them,
            // each wrapped in an ItemViewModel, and assigning it disposes any previous loader.
            if (slv.Items != null)
            {
                dl = new DataLoader(MobileHost, ActualPageSize, false, false);
                dl.Fill(slv.Items, o => new ItemViewModel(o, ViewItem as ViewItemData, this, null, null, 0));
                CurrentDataLoader = dl;
            }
            // Whatever loader is now current is attached to the view; only when none exists is a
            // new one created through the selected view.
            dl = CurrentDataLoader;
            if (dl != null)
            {
                dl.Attach(list);
            }
            else
            {
                // Reading from the cache passes an explicit false, otherwise null is passed and
                // the choice is left to AttachNewDataLoader.
                dl = slviewItem.AttachNewDataLoader(list, ActualPageSize, SelectFromCache ? new bool?(false) : null, IsManualLoading);
                CurrentDataLoader = dl;
                // The field is checked, not IsSchedule, so a list flagged as a schedule does not
                // load its first page here, even if it is shown as a list view.
                if (!_isSchedule)
                {
                    LoadFirstPage();
                }
            }
            if (_delayedCollectionChanged != null)
            {
                _cdDelayedCollectionChanged.Add(dl.WhenItemsCollectionChanged.Subscribe((_) =>
                {
                    _delayedCollectionChanged.Execute(false);
                }));
                // Items that are already present produce no change event, so the callback is fired
                // right away to show them.
                if (dl.StaticItems != null || dl.Items.Count > 0)
                {
                    _delayedCollectionChanged.Execute(true);
                }
            }
        }

        internal void LoadMore()
        {
            var dl = CurrentDataLoader;
            if (dl == null)
            {
                return;
            }
            // Loading runs detached from the caller, and errors are shown through the host because
            // no one awaits the task.
            SmartDispatcher.RunDetachedTask(async () =>
            {
                try
                {
                    await dl.Items.LoadMoreAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    MobileHost.Task.ShowException(e);
                }
            });
        }

        private void LoadFirstPage()
        {
            Log.Info("LoadFirstPage");
            // While loading is frozen the request is only remembered, and UnfreezeLoadData replays
            // it once.
            if (_isLoadDataFrozen)
            {
                Log.Info("LoadFirstPage - frozen");
                _wasLoadFirstPageWhenFrozen = true;
                return;
            }
            var dl = CurrentDataLoader;
            // A loader without an Object is skipped. After the first page loads, DataLoaded is
            // raised back on the dispatcher so handlers run there.
            if (dl?.Object != null)
            {
                Log.Info("LoadFirstPage - object");
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    await dl.Items.LoadFromStartAsync().ConfigureAwait(false);
                    SmartDispatcher.BeginInvoke(OnDataLoaded);
                });
            }
        }

        public void ClearBinding()
        {
            CurrentDataLoader?.Detach();
        }

        [DataMember]
        public bool IsManualLoading { get; set; }

        [DataMember]
        public bool IsFilterStacked { get; set; }

        public string SourceContext { get; set; }

        internal void DoReload()
        {
            var item = SelectedObject;
            item?.DoReload(false);
        }

        public void ClearNotSelectableSelection()
        {
            if (!IsSelectable)
            {
                ClearSelection();
            }
        }

        public void Dispose()
        {
            // Repeated calls are ignored through the _isDisposed flag.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            _allowUpdateLookup.Dispose();
            // Iterates over a copy so the Objects collection may change while its items are being
            // disposed.
            foreach (var item in Objects.ToList())
            {
                item.Dispose();
            }
            // Setting null goes through the setter, which drops the loader subscriptions and
            // disposes the loader.
            CurrentDataLoader = null;
            _delayedCollectionChanged?.Dispose();
        }
    }

    // LookupDestination
    public partial class ObjectListViewModel
    {
        [DataMember]
        public bool SelectFromCache { get; set; }

        [DataMember]
        public string[] DestinationPropertyNames { get; internal set; }
    }

    // View
    public partial class ObjectListViewModel
    {
        public bool IsPreview { get; internal set; }
        public MobileObjectView ParentObjectView { get; internal set; }
        public ViewItem ViewItem { get; set; }
        public string ViewNameForCreating => (ViewItem as ViewItemNavigationPath)?.ViewNameForCreating;
        public bool IsInlineCreating { get; set; }
        public string ViewNameForEditing => (ViewItem as ViewItemNavigationPath)?.ViewNameForEditing;
        public bool IsInlineEditing { get; set; }

        /// <summary>
        /// The name of the parameter whose change last asked the list to reload (the quick find
        /// field of the parent item sets it).
        /// </summary>
        public string LastPropertyChanged { get; set; }

        public bool IsInlineCreatingActive
        {
            get
            {
                return _isInlineCreatingActive;
            }
            set
            {
                if (_isInlineCreatingActive == value)
                {
                    return;
                }
                _isInlineCreatingActive = value;
                OnPropertyChanged("IsInlineCreatingActive");
            }
        }

        /// <summary>
        /// Returns a template for the reference view when the view item is set to use one for the
        /// selected object's name; otherwise uses the selected view's list views collection.
        /// Returns null when neither is available.
        /// </summary>
        public ViewItemData.DataTemplateSettings GetDataTemplate()
        {
            var vid = ViewItem as ViewItemData;
            if (vid != null)
            {
                var on = SelectedObject?.MobileObject?.Name;
                if (on != null && vid.GetUseReferenceViewOnList(on))
                {
                    var rvn = vid.GetReferenceViewName(on);
                    return new ViewItemData.DataTemplateSettings()
                    {
                        ViewType = MobileObjectViewType.Reference,
                        ViewName = rvn
                    };
                }
            }
            var lvc = SelectedObject?.SelectedView?.ObjectData?.ListViewsCollection;
            if (lvc == null)
            {
                return null;
            }
            return lvc.GetDataTemplate();
        }

        /// <summary>
        /// Ends the edit of the item being created inline, clears it, and when the host is online
        /// waits up to 30 seconds for it to synchronize before reloading, so the new record can
        /// appear in the list. Errors are shown through the host.
        /// </summary>
        public async void InlineCreatingCommit()
        {
            if (!IsInlineCreatingActive)
            {
                return;
            }
            try
            {
                var di = InlineCreatingItem;
                if (di == null)
                {
                    return;
                }
                await di.EndEditAsync().ConfigureAwait(false);
                // Clearing the item also resets IsInlineCreatingActive and makes the loader
                // invalidate its inline item.
                InlineCreatingItem = null;
                if (di.MobileHost.IsOnline)
                {
                    await di.WhenSynchronized(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                }
                DoReload();
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }

        /// <summary>
        /// Cancels the inline edit, clears the item and reloads; unlike commit, it does not wait
        /// for synchronization.
        /// </summary>
        public async Task InlineCreatingCancelAsync()
        {
            if (!IsInlineCreatingActive)
            {
                return;
            }
            try
            {
                var di = InlineCreatingItem;
                if (di == null)
                {
                    return;
                }
                await di.CancelEditAsync().ConfigureAwait(false);
                InlineCreatingItem = null;
                DoReload();
            }
            catch (Exception e)
            {
                MobileHost.Task.ShowException(e);
            }
        }

        public void InlineCreatingBegin(Runtime.DataItem di)
        {
            // Ignored when inline creating is not enabled or another inline item is already
            // active, so an item in progress is never replaced.
            if (IsInlineCreating && !IsInlineCreatingActive)
            {
                InlineCreatingItem = di;
            }
        }

        public Runtime.DataItem InlineCreatingItem
        {
            get
            {
                return _inlineCreatingItem;
            }
            // There is no equality check, so every assignment refreshes the loader's inline item,
            // even when the same item is set again.
            set
            {
                _inlineCreatingItem = value;
                IsInlineCreatingActive = value != null;
                CurrentDataLoader?.Items.InvalidateInlineCreatingItem();
            }
        }

        public int CreatingItemId { get; set; }

        public bool IsTileList
        {
            get
            {
                return _isTileList;
            }
            set
            {
                if (_isTileList == value)
                {
                    return;
                }
                _isTileList = value;
                OnPropertyChanged("IsTileList");
            }
        }

        public bool IsGridView
        {
            get
            {
                return MobileObjectView.IsGridStyle(ViewItem?.StyleName);
            }
        }

        public bool IsEmbeddedSchedule
        {
            get
            {
                return (ViewItem as ViewItemNavigationPath)?.ActualStyleName == "Schedule";
            }
        }

        public bool IsEmbedded
        {
            get
            {
                return ViewItem is ViewItemNavigationPath;
            }
        }

        /// <summary>
        /// A schedule shown as a list view is not treated as a schedule, but an embedded navigation
        /// path styled "Schedule" always is.
        /// </summary>
        public bool IsSchedule
        {
            get
            {
                return (_isSchedule && !IsListView) || IsEmbeddedSchedule;
            }
            set
            {
                if (_isSchedule == value)
                {
                    return;
                }
                _isSchedule = value;
                OnPropertyChanged("IsSchedule");
            }
        }

        public bool IsListView
        {
            get
            {
                return _isListView;
            }
            set
            {
                if (_isListView == value)
                {
                    return;
                }
                _isListView = value;
                // Switching to list view clears VolatileCriteria on every object, and IsSchedule
                // is raised as well because it depends on IsListView.
                if (value)
                {
                    var objs = Objects;
                    if (objs != null)
                    {
                        foreach (var o in objs)
                        {
                            o.VolatileCriteria = null;
                        }
                    }
                }
                OnPropertyChanged("IsListView");
                OnPropertyChanged("IsSchedule");
            }
        }

        public bool IsDictionary { get; set; }

        public int PageSize { get; set; }

        /// <summary>
        /// Schedules load everything at once (int.MaxValue). Otherwise an explicit PageSize wins,
        /// then the mobile object's page size, then 15. For example, PageSize 0 and an object page
        /// size of 0 (or no selected object) give 15, while PageSize 25 gives 25.
        /// </summary>
        public int ActualPageSize
        {
            get
            {
                if (IsSchedule)
                {
                    return int.MaxValue;
                }
                var ps = PageSize;
                if (ps > 0)
                {
                    return ps;
                }
                ps = SelectedObject?.MobileObject.PageSize ?? 0;
                if (ps <= 0)
                {
                    return 15;
                }
                return ps;
            }
        }

        public void FreezeLoadData()
        {
            Log.Info("FreezeLoadData");
            _isLoadDataFrozen = true;
        }

        /// <summary>
        /// Runs on the dispatcher and waits 200 ms before lifting the freeze. If the freeze was
        /// already lifted (for instance by an earlier call), it does nothing. A first page
        /// requested while frozen is then loaded once and the request flag is reset.
        /// </summary>
        public void UnfreezeLoadData()
        {
            SmartDispatcher.BeginInvoke(async () =>
            {
                Log.Info("UnfreezeLoadData");
                await Task.Delay(200);
                if (!_isLoadDataFrozen)
                {
                    Log.Info("UnfreezeLoadData - not frozen");
                    return;
                }
                _isLoadDataFrozen = false;
                if (!_wasLoadFirstPageWhenFrozen)
                {
                    Log.Info("UnfreezeLoadData - was load");
                    return;
                }
                _wasLoadFirstPageWhenFrozen = false;
                LoadFirstPage();
            });
        }
    }

    // ProviderInterface
    public partial class ObjectListViewModel : IObjectListViewModel
    {
        IList<Runtime.DataItemReference> IObjectListViewModel.SelectedItems => SelectedItems;

        IObjectItemViewModel IObjectListViewModel.SelectedObject => SelectedObject;

        IDataLoader IObjectListViewModel.CurrentDataLoader => CurrentDataLoader;

        Task IObjectListViewModel.UpdateAsync(Runtime.DataItemProperty dip)
        {
            return UpdateAsync(dip);
        }

        void IObjectListViewModel.ClearSelection()
        {
            this.ClearSelection();
        }

        Task IObjectListViewModel.SelectAllAsync()
        {
            return this.SelectAllAsync();
        }

        void IObjectListViewModel.Reload()
        {
            this.DoReload();
        }

        void IObjectListViewModel.Select(object item)
        {
            // Builds an item view model for the given item on the dispatcher and marks it selected
            // only when it is not already, so repeated calls cause no extra selection change.
            SmartDispatcher.BeginInvoke(() =>
            {
                var ivm = ItemViewModel.Create(item, null, null, this, null, 0);
                if (ivm != null && !ivm.IsSelected)
                {
                    ivm.IsSelected = true;
                }
            });
        }

        void IObjectListViewModel.Deselect(object item)
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                // Mirrors Select, passing an extra true argument to Create, and clears the mark
                // only if the item is selected.
                var ivm = ItemViewModel.Create(item, null, null, this, null, 0, true);
                if (ivm != null && ivm.IsSelected)
                {
                    ivm.IsSelected = false;
                }
            });
        }

        /// <summary>
        /// Returns null when no object is selected; otherwise creates an item for the selected
        /// object's mobile object.
        /// </summary>
        public async Task<Runtime.DataItem> CreateDataItemAsync()
        {
            var so = SelectedObject;
            if (so == null)
            {
                return null;
            }
            return await CreateDataItemAsync(so.MobileObject).ConfigureAwait(false);
        }
    }

    // Selection
    public partial class ObjectListViewModel
    {
        [DataMember]
        public bool IsSelectable
        {
            get
            {
                return _isSelectable;
            }
            set
            {
                if (_isSelectable == value)
                {
                    return;
                }
                _isSelectable = value;
                // The "Selected" pseudo-list is added or removed before change notification, so
                // listeners see the final set of lists.
                ConfigureSelectable();
                OnPropertyChanged("IsSelectable");
            }
        }

        void ConfigureSelectable()
        {
            // The pseudo-list is created once, shares the SelectedItems collection itself, and
            // after removal it is kept for reuse when selection is turned on again.
            if (IsSelectable && ShowSelected)
            {
                if (SelectedListVM == null)
                {
                    SelectedListVM = new ObjectItem(this)
                    {
                        tidDisplayName = "!Lookup.Selected",
                        Items = SelectedItems
                    };
                    SelectedListVM.ConfigureDefault();
                }
                Add_DataItemListViewModel(SelectedListVM);
            }
            else if (SelectedListVM != null)
            {
                Remove_DataItemListViewModel(SelectedListVM);
            }
        }

        [DataMember]
        public bool IsMultiSelect
        {
            get
            {
                return _isMultiSelect;
            }
            set
            {
                if (_isMultiSelect == value)
                {
                    return;
                }
                _isMultiSelect = value;
                OnPropertyChanged("IsMultiSelect");
            }
        }

        [DataMember]
        public ObservableCollection<Runtime.DataItemReference> SelectedItems
        {
            get
            {
                // Created lazily on first read, so the getter never returns null unless null was
                // assigned through the setter.
                return LazyInitializer.EnsureInitialized(ref _selectedItems);
            }
            set
            {
                if (_selectedItems == value)
                {
                    return;
                }
                _selectedItems = value;
                OnPropertyChanged("SelectedItems");
            }
        }

        public void ClearSelection(bool invokeChanged = true)
        {
            // Items are removed from the collection before they are disposed, so no observer sees
            // a disposed reference still in the list. Change is signalled only if something was
            // actually removed.
            var l = SelectedItems.ToList();
            SelectedItems.Clear();
            foreach (var dir in l)
            {
                dir.Dispose();
            }
            if (invokeChanged && l.Count > 0)
            {
                _whenSelectionChanged.OnNext(this);
            }
        }

        public async Task SelectAllAsync()
        {
            // Only loader-backed lists are handled: all pages are loaded, a snapshot of the items
            // is taken on the dispatcher, and each is added without its own notification, followed
            // by one selection-changed signal.
            if (SelectedObject.Items == null)
            {
                var items = CurrentDataLoader?.Items;
                if (items != null)
                {
                    await items.LoadAllAsync().ConfigureAwait(false);
                    var l = await SmartDispatcher.RunAsync(() => items.ToList(), false).ConfigureAwait(false);
                    foreach (var di in l)
                    {
                        await SelectedItemsAddAsync(di, false).ConfigureAwait(false);
                    }
                    _whenSelectionChanged.OnNext(this);
                }
            }
        }

        /// <summary>
        /// Removes the stored reference equal to dir (found by GetMatchingItem) and disposes that
        /// stored instance. The caller keeps ownership of the dir it passed in. Returns true only
        /// if something was removed.
        /// </summary>
        public bool SelectedItemsRemove(Runtime.DataItemReference dir, bool invokeSelectionChanged = true)
        {
            var result = false;
            if (dir != null)
            {
                using (dir = GetMatchingItem(dir))
                {
                    if (dir != null)
                    {
                        if (SelectedItems.Remove(dir))
                        {
                            result = true;
                        }
                    }
                }
            }
            if (result && invokeSelectionChanged)
            {
                _whenSelectionChanged.OnNext(this);
            }
            return result;
        }

        public bool SelectedItemsContains(Runtime.DataItemReference dir)
        {
            return GetMatchingItem(dir) != null;
        }

        internal IObservable<ObjectListViewModel> WhenSelectionChanged => _whenSelectionChanged;

        /// <summary>
        /// Applies one batch from the view. Entries may be ItemViewModel wrappers, DataItems or
        /// DataItemReferences. Removals are handled before additions, and the whole batch raises at
        /// most one selection-changed signal.
        /// </summary>
        internal async Task<bool> ProcessSelectionChangedAsync(IList addedItems, IList removedItems)
        {
            var result = false;
            var cd = new CompositeDisposable();
            try
            {
                foreach (var item in removedItems)
                {
                    var ivm = item as ItemViewModel;
                    var o = ivm != null ? ivm.Item : item;
                    var di = o as Runtime.DataItem;
                    var dir = o as Runtime.DataItemReference;
                    if (di != null)
                    {
                        // Temporary references built only for comparison are collected in cd and
                        // disposed in the finally block, even when an await fails.
                        dir = await Runtime.DataItemReference.CreateAsync(di);
                        cd.Add(dir);
                    }
                    if (SelectedItemsRemove(dir, false))
                    {
                        result = true;
                    }
                }
                foreach (var item in addedItems)
                {
                    var ivm = item as ItemViewModel;
                    var o = ivm != null ? ivm.Item : item;
                    var di = o as Runtime.DataItem;
                    var dir = o as Runtime.DataItemReference;
                    if (di != null)
                    {
                        if (await SelectedItemsAddAsync(di, false))
                        {
                            result = true;
                        }
                    }
                    else if (dir != null)
                    {
                        if (await SelectedItemsAddAsync(dir, false))
                        {
                            result = true;
                        }
                    }
                }
                // Single-select keeps only the newest entry by removing from the front. For
                // example, with A selected, adding B gives [A, B], then A is removed and disposed,
                // leaving [B].
                if (!IsMultiSelect)
                {
                    while (SelectedItems.Count > 1)
                    {
                        var first = SelectedItems.First();
                        if (SelectedItems.Remove(first))
                        {
                            result = true;
                        }
                        cd.Add(first);
                    }
                }
            }
            finally
            {
                cd.Dispose();
            }
            if (result)
            {
                _whenSelectionChanged.OnNext(this);
            }
            return result;
        }

        public async Task<bool> SelectedItemsAddAsync(Runtime.DataItem di, bool invokeSelectionChanged = true)
        {
            var addedItem = false;
            // Selecting the loading placeholder item fetches the next page instead, and nothing is
            // added.
            if (di.ObjectName == "System.Item.Loading")
            {
                LoadMore();
            }
            else
            {
                var dir = await Runtime.DataItemReference.CreateAsync(di).ConfigureAwait(false);
                if (await SelectedItemsAddAsync(dir, invokeSelectionChanged).ConfigureAwait(false))
                {
                    addedItem = true;
                }
            }
            return addedItem;
        }

        /// <summary>
        /// Takes ownership of dir: it is disposed when already selected, or replaced by a fresh
        /// reference. Returns whether the collection grew.
        /// </summary>
        public async Task<bool> SelectedItemsAddAsync(Runtime.DataItemReference dir, bool invokeSelectionChanged = true)
        {
            var addedItem = false;
            if (!SelectedItemsContains(dir))
            {
                // A reference with a non-zero id, whose DataItem is missing or belongs to this
                // host, is rebuilt from this host's data so the stored reference points at the
                // local item. If the id is not found locally, nothing is added.
                if (dir.ItemId != 0)
                {
                    if (dir.DataItem == null || dir.DataItem.MobileHost == MobileHost)
                    {
                        var di = await MobileHost.Data.GetDataItemAsync(dir.ItemId);
                        dir.Dispose();
                        if (di != null)
                        {
                            dir = await Runtime.DataItemReference.CreateAsync(di);
                        }
                        else
                        {
                            dir = null;
                        }
                    }
                }
                if (dir != null)
                {
                    SelectedItems.Add(dir);
                    addedItem = true;
                }
            }
            else
            {
                // A duplicate is disposed, not kept, because the collection already holds an equal
                // reference.
                dir.Dispose();
            }
            if (addedItem && invokeSelectionChanged)
            {
                _whenSelectionChanged.OnNext(this);
            }
            return addedItem;
        }
    }
}
