/*
 * Loads a paged list of data items for a view and keeps it current. DataLoader owns a lazily
 * created CollectionWithIncrementalLoadingSupport, which holds one DataSourceContext per load and
 * replaces it on every reload, cancelling the older load. A load builds a GetDataRequest from the
 * view item's query, parameters, quick-find text and user filter, may prefetch online pages, then
 * fetches pages on demand by offset or continuation token. Every change is merged on a background
 * task under one item lock and applied on the dispatcher, with request ids keeping stale results
 * out; the loader also binds views and saves and restores state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using ObjectViewItem = Evdanex.AppStudio.Client.ViewModels.ObjectListViewModel.ObjectViewItem;

namespace Evdanex.AppStudio.Client
{
    /// <summary>
    /// Links a view and the data service. It holds the paging settings, exposes state properties
    /// that raise change notifications, and forwards reload and load-all requests to Items. Either
    /// Fill supplies a fixed list in StaticItems, or Items loads pages; Attach prefers StaticItems
    /// when it is set.
    /// </summary>
    public class DataLoader : Runtime.ViewModelBase, IDisposable, Evdanex.AppStudio.Extensions.IDataLoader
    {
        /// <summary>
        /// Held weakly so the loader does not keep the view item alive; once the target is gone,
        /// request building returns null and FillListAsync returns without changing the list.
        /// </summary>
        public WeakReference<ObjectViewItem> ObjectViewItem { get; }

        /// <summary>
        /// Used to build a plain query by name when there is no view item, to pick the root object
        /// for union processing, and to skip saving items for menu and workflow lists.
        /// </summary>
        public MobileObject Object { get; }

        private readonly MobileHost _mh;

        /// <summary>
        /// Ids of the items currently in the collection, rebuilt by CalcContainedItemIds after each
        /// fill or removal; RemoveFromList consults it so RecordCount falls only for items that are
        /// actually listed. Guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<int, bool> _containedItemIds = new Dictionary<int, bool>();

        private bool _appendLoadingTag;

        private bool _prefetchAll;

        private int _pageSize;

        private bool _isDisposed;

        /// <summary>
        /// Becomes Count on each request; ConfigureLimit takes the smaller positive value of it and
        /// the page size as the row limit.
        /// </summary>
        public int MaxCount { get; set; } = 50000;

        /// <summary>
        /// Base constructor, also chained by the view-item one. A pageSize of zero or less falls
        /// back to 15. The reload aggregator is built with a 50 ms delay and an action that reads
        /// Items when it runs, creating the collection if needed.
        /// </summary>
        public DataLoader(MobileHost mh, int pageSize, bool appendLoadingTag, bool prefetchAll)
        {
            _mh = mh;
            _reloadTask = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () => Items.LoadFromStartAsync(), "Reload");

            _appendLoadingTag = appendLoadingTag;
            _prefetchAll = prefetchAll;

            if (pageSize <= 0)
            {
                pageSize = 15;
            }

            _pageSize = pageSize;
        }

        /// <summary>
        /// Locks the same dictionary that CalcContainedItemIds rebuilds, so a lookup never sees a
        /// half-rebuilt set.
        /// </summary>
        private bool ContainsItemId(int id)
        {
            lock (_containedItemIds)
            {
                return _containedItemIds.ContainsKey(id);
            }
        }

        /// <summary>
        /// Rebuilds the id set from the current collection. The collection is copied first so the
        /// loop does not enumerate the live ObservableCollection, and null entries and id 0 are
        /// left out.
        /// </summary>
        private void CalcContainedItemIds()
        {
            lock (_containedItemIds)
            {
                _containedItemIds.Clear();

                var items = _items;
                if (items == null)
                {
                    return;
                }

                foreach (var di in new List<DataItem>(items))
                {
                    var itemid = di?.Id ?? 0;
                    if (itemid != 0)
                    {
                        _containedItemIds[itemid] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Wires the view item's ObjectData.ReloadAsync to a reload from the start, so whoever
        /// holds the object data can refresh this list. _mh is assigned again here from
        /// ObjectData.MobileHost, after the chained constructor set it from the object list's host.
        /// </summary>
        public DataLoader(ObjectViewItem objectViewItem, int pageSize, bool appendLoadingTag = true, bool prefetchAll = false) :
            this(objectViewItem.ObjectData.ObjectList.MobileHost, pageSize, appendLoadingTag, prefetchAll)
        {
            _mh = objectViewItem.ObjectData.MobileHost;
            Object = objectViewItem.ObjectData.MobileObject;

            objectViewItem.ObjectData.ReloadAsync = () => Items.LoadFromStartAsync();

            ObjectViewItem = new WeakReference<ObjectViewItem>(objectViewItem);
        }

        private MobileQuery _currentQuery;

        /// <summary>
        /// Prepared query of the current request, set when a request is built or cached by
        /// IsFilterMatchAsync; the setter notifies only when a different instance is assigned.
        /// </summary>
        public MobileQuery CurrentQuery
        {
            get { return _currentQuery; }
            private set
            {
                if (ReferenceEquals(_currentQuery, value))
                {
                    return;
                }

                _currentQuery = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Copied from DataRequestInfo.IsOnline together with CurrentQuery, telling which source
        /// the current query targets.
        /// </summary>
        public bool IsCurrentQueryOnline { get; private set; }

        private bool _isEmpty;

        /// <summary>
        /// Each load clears it before fetching; it becomes true only when a page from the start
        /// returns no rows, or through Fill or state restore, and any fill with at least one item
        /// sets it false again.
        /// </summary>
        public bool IsEmpty
        {
            get { return _isEmpty; }
            private set
            {
                if (_isEmpty == value)
                {
                    return;
                }

                _isEmpty = value;
                OnPropertyChanged();
            }
        }

        private int? _recordCount;

        /// <summary>
        /// Null while unknown. It comes from a separate count request, from TotalCount when the
        /// request carries GetCount, or is set to 0 for an empty start or a request that could not
        /// be built; AddToList and RemoveFromList adjust it, and on null that arithmetic keeps it
        /// null.
        /// </summary>
        public int? RecordCount
        {
            get { return _recordCount; }
            private set
            {
                if (_recordCount == value)
                {
                    return;
                }

                _recordCount = value;
                OnPropertyChanged();
            }
        }

        private bool _isBusy;

        /// <summary>
        /// True while a page fetch holds the context's AllowGetData semaphore; prefetch rounds do
        /// not set it.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                OnPropertyChanged();
            }
        }

        private readonly DelayedTaskAggregator _reloadTask;

        /// <summary>
        /// When set, overrides MobileHost.IsOnline while building requests; System.LocalChange
        /// queries are read offline regardless.
        /// </summary>
        public bool? IsOnline { get; set; }

        /// <summary>
        /// Used by settings changes, query changes and error paths to restart the list; each call
        /// goes through the 50 ms aggregator instead of loading at once.
        /// </summary>
        public void ReloadDelayed()
        {
            _reloadTask.Execute();
        }

        /// <summary>
        /// Decides whether a restored item still belongs in the list. Non-persistent items never
        /// match. If no query is cached yet, a request is built only to obtain its prepared query,
        /// filter and online flag, which are then cached on the loader, and the request info is
        /// disposed at the end of the using block. With no collection, or on any exception, the
        /// item is kept.
        /// </summary>
        private async Task<bool> IsFilterMatchAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                return false;
            }

            var isFilterMatch = false;

            try
            {
                var items = _items;
                if (items != null)
                {
                    var q = CurrentQuery;
                    if (q == null)
                    {
                        using (var cr = await items.BuildDataRequestAsync().ConfigureAwait(false))
                        {
                            if (cr != null)
                            {
                                CurrentQuery = cr.CurrentQuery;
                                CurrentFilter = cr.GetDataRequest.Filter;
                                IsCurrentQueryOnline = cr.IsOnline;
                                q = CurrentQuery;
                            }
                        }
                    }

                    // An item matches when the prepared query resolves it; if no request could be
                    // built, q stays null and the item is not matched.
                    if (q != null && await q.ResolveAsync(di, true).ConfigureAwait(false))
                    {
                        isFilterMatch = true;
                    }
                }
                else
                {
                    isFilterMatch = true;
                }
            }
            catch
            {
                isFilterMatch = true;
            }

            return isFilterMatch;
        }

        /// <summary>
        /// Runs once. The flag it sets also makes IsEnabled false and stops
        /// CreateDataSourceContext, so pending loads wind down and no new ones start.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the collection-change subscriptions and the current context, which cancels its
        /// loads and closes its server data set; the context is then cleared, so State reads
        /// Cleared and IsPushMonitored false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            _itemsObservers.Dispose();
            var items = _items;
            if (items != null)
            {
                items.CurrentDataSourceContext?.Dispose();
                items.CurrentDataSourceContext = null;
            }
        }

        ~DataLoader()
        {
            Dispose(false);
        }

        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("DataLoader");

        /// <summary>
        /// When true, the loading tag starts not busy and LoadMoreAsync turns its busy flag off
        /// after each page; LoadAllAsync sets it.
        /// </summary>
        public bool IsManualLoading { get; set; }

        public List<ItemViewModel> StaticItems { get; private set; }

        /// <summary>
        /// Filter contract of the current request, copied from GetDataRequest.Filter.
        /// </summary>
        public DataItemContract CurrentFilter { get; set; }

        /// <summary>
        /// Alternative to paged loading: maps the given list once into StaticItems and sets IsEmpty
        /// and RecordCount from it. If the source raises collection changes they are forwarded to
        /// WhenItemsCollectionChanged, but StaticItems is not remapped.
        /// </summary>
        public void Fill(System.Collections.IList items, Func<object, ItemViewModel> map)
        {
            IsEmpty = items.Count == 0;
            StaticItems = items.Cast<object>().Select(map).ToList();
            RecordCount = StaticItems.Count;

            if (items is INotifyCollectionChanged col)
            {
                RegisterObservers(col);
            }
        }

        #region IObservable<DataLoader>

        /// <summary>
        /// Emits this loader after every change of an observed collection, whether the paged Items
        /// or a Fill source.
        /// </summary>
        private readonly Subject<DataLoader> _whenItemsCollectionChanged = new Subject<DataLoader>();

        public IObservable<DataLoader> WhenItemsCollectionChanged => _whenItemsCollectionChanged;

        /// <summary>
        /// Each subscription is kept in _itemsObservers, which is disposed with the loader and
        /// cleared on state restore.
        /// </summary>
        private void RegisterObservers(INotifyCollectionChanged col)
        {
            if (col != null)
            {
                _itemsObservers.Add(col.SubscribeToCollectionChanged(() =>
                {
                    _whenItemsCollectionChanged.OnNext(this);
                }));
            }
        }

        #endregion IObservable<DataLoader>

        #region IsPushMonitored

        /// <summary>
        /// True when the current context was online and its request had a positive
        /// PushCheckInterval; false with no collection or context.
        /// </summary>
        public bool IsPushMonitored => _items?.CurrentDataSourceContext?.IsPushMonitored ?? false;

        #endregion

        #region Modify existing data

        /// <summary>
        /// Adds items created elsewhere at the logical start of the list without a reload. Nothing
        /// happens for an empty array or a push-monitored context. The items queue as newly created
        /// and merge on the next scheduled fill; RecordCount grows by the array length. For an
        /// ObjectList whose view model is not selectable, tile or schedule, the last item is then
        /// selected and tapped later on the dispatcher.
        /// </summary>
        public void AddToList(DataItem[] dis)
        {
            if (dis.Length == 0)
            {
                return;
            }

            if (IsPushMonitored)
            {
                return;
            }

            foreach (var d in dis)
            {
                Items.AddNewlyCreated(d);
            }
            RecordCount += dis.Length;

            var view = AttachedDestination;
            if (view is ObjectList ol)
            {
                if (ol.BindingContext is ObjectListViewModel vm && !vm.IsSelectable && !vm.IsTileList && !vm.IsSchedule)
                {
                    var diToSelect = dis.Last();
                    SmartDispatcher.CallLaterAsync(async () =>
                    {
                        await vm.ProcessSelectionChangedAsync(new List<DataItem> { diToSelect }, new List<DataItem>());
                        ol.OnWhenDataItemTapped(diToSelect, false);
                    });
                }
            }
        }

        /// <summary>
        /// Skipped when push monitored. Only an id in the contained-id set starts a removal and
        /// lowers RecordCount, so an unknown id changes nothing; the removal itself completes
        /// asynchronously.
        /// </summary>
        public void RemoveFromList(DataItem di)
        {
            if (IsPushMonitored)
            {
                return;
            }

            var id = di.Id;

            if (ContainsItemId(id))
            {
                _items?.RemoveDataItem(id);
                RecordCount--;
            }
        }

        #endregion

        #region IDataLoader

        /// <summary>
        /// Explicit interface members map straight onto Items and the host, so callers through
        /// IDataLoader share the same collection and loading paths.
        /// </summary>
        IList<DataItem> Evdanex.AppStudio.Extensions.IDataLoader.Items => Items;

        Task Evdanex.AppStudio.Extensions.IDataLoader.LoadAllItemsAsync() => Items.LoadAllAsync();

        MobileHost Evdanex.AppStudio.Extensions.IDataLoader.MobileHost => _mh;

        Task Evdanex.AppStudio.Extensions.IDataLoader.LoadFromStartAsync() => Items.LoadFromStartAsync();

        #endregion

        /// <summary>
        /// Everything built for one request: the GetDataRequest sent to the data service, the
        /// prepared query, an optional separate count query, whether prefetch and the online source
        /// apply, and a query-changed subscription that Dispose releases.
        /// </summary>
        internal class DataRequestInfo : IDisposable
        {
            public bool IsOnline { get; set; }

            public GetDataRequest GetDataRequest { get; set; }

            public bool AllowPrefetch { get; set; }

            public MobileQuery QueryCount { get; set; }

            public MobileQuery CurrentQuery { get; set; }

            private IDisposable _queryChangedHandler;

            public void Dispose()
            {
                _queryChangedHandler?.Dispose();
                _queryChangedHandler = null;
            }

            /// <summary>
            /// BuildDataRequestAsync calls this for details queries on each new request info, so a
            /// change of the details query triggers a delayed reload until the info is disposed.
            /// </summary>
            public void SubscribeToQueryChanged(MobileQueryForDetails queryForDetails, Action action)
            {
                _queryChangedHandler = queryForDetails.SubscribeToQueryChanged(action);
            }
        }

        /// <summary>
        /// State of one load of the list: paging position (state, continuation token, carried-over
        /// offset), the request, the online flag, a cancellation token, and one semaphore each for
        /// page fetches and prefetches. A context is replaced rather than reset when the list
        /// reloads, and its RequestId orders the fills it produces.
        /// </summary>
        internal class DataSourceContext : IDisposable
        {
            private readonly MobileHost _mh;
            private DataRequestInfo _dataRequestInfo;

            /// <summary>
            /// Both semaphores are created with a count of 1, so page fetches of one context run
            /// one at a time, and so do its prefetch rounds.
            /// </summary>
            public DataSourceContext(MobileHost mh)
            {
                _mh = mh;
                _cts = new CancellationTokenSource();
                CancellationToken = _cts.Token;
                State = DataSourceState.Cleared;
                AllowPrefetchGetData = new SemaphoreSafe(1, 1);
                AllowGetData = new SemaphoreSafe(1, 1);
                ContinuationToken = null;
            }

            /// <summary>
            /// Changed under lock on the context in the paging code; see DataSourceState for the
            /// meaning of each value.
            /// </summary>
            public DataSourceState State { get; set; }

            public bool IsOnline { get; set; }

            public string ContinuationToken { get; set; }

            /// <summary>
            /// Assigning a different info disposes the previous one, releasing its query-changed
            /// subscription.
            /// </summary>
            public DataRequestInfo DataRequestInfo
            {
                get => _dataRequestInfo;
                set
                {
                    if (ReferenceEquals(_dataRequestInfo, value))
                    {
                        return;
                    }

                    _dataRequestInfo?.Dispose();
                    _dataRequestInfo = value;
                }
            }

            public SemaphoreSafe AllowPrefetchGetData { get; private set; }

            public SemaphoreSafe AllowGetData { get; private set; }

            /// <summary>
            /// Taken from LastRequestId in steps of 2; prefetch fills use it as is and page fills
            /// use it plus 1.
            /// </summary>
            public long RequestId { get; set; }

            private readonly CancellationTokenSource _cts;
            public CancellationToken CancellationToken { get; }

            public bool IsPushMonitored { get; set; }

            /// <summary>
            /// Offset reached by the context this one replaced; InternalLoadDataAsync uses it to
            /// refetch at least that many rows after a reload.
            /// </summary>
            public int PreviousOffset { get; set; }

            /// <summary>
            /// The request info is disposed first but stays assigned, so its DataSetId can still be
            /// read to close the server data set after the token is cancelled. Cancelling makes
            /// loads that still hold this context return at their next check.
            /// </summary>
            public void Dispose()
            {
                DataRequestInfo?.Dispose();

                _cts.Cancel();
                _cts.Dispose();

                var dataSetId = DataRequestInfo?.GetDataRequest?.DataSetId ?? 0;
                if (dataSetId != 0)
                {
                    _mh.ApplicationService.Connection.CloseDataSet(dataSetId);
                }
            }

            /// <summary>
            /// Completion tasks of fills started by page fetches; completed ones are pruned on
            /// every register and wait.
            /// </summary>
            readonly List<Task> _fillTasks = new List<Task>();

            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiters of WhenFilledAsync from running inline
            /// when the fetch code completes the source in its finally block.
            /// </summary>
            public TaskCompletionSource<int> RegisterFillTask()
            {
                var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_fillTasks)
                {
                    _fillTasks.RemoveAll(t => t.Status == TaskStatus.RanToCompletion);
                    _fillTasks.Add(tcs.Task);
                }

                return tcs;
            }

            /// <summary>
            /// Takes a snapshot under the lock, so later registrations do not extend the returned
            /// task; only tasks that ran to completion are pruned, so any other task stays in the
            /// wait.
            /// </summary>
            public Task WhenFilledAsync()
            {
                List<Task> fillTasks;
                lock (_fillTasks)
                {
                    _fillTasks.RemoveAll(t => t.Status == TaskStatus.RanToCompletion);
                    fillTasks = new List<Task>(_fillTasks);
                }

                return Task.WhenAll(fillTasks);
            }
        }

        /// <summary>
        /// Observable list bound to views. It creates a new DataSourceContext per reload, pulls
        /// pages through LoadMoreAsync, and routes every content change through FillListAsync or
        /// RemoveDataItem, which hold _lockItems and apply the result on the dispatcher.
        /// </summary>
        public class CollectionWithIncrementalLoadingSupport : ObservableCollection<DataItem>
        {
            private readonly DataLoader _dataLoader;

            /// <summary>
            /// Advanced by 2 per context with Interlocked.Add; restored from saved state so later
            /// contexts number above restored fills.
            /// </summary>
            public long LastRequestId;

            /// <summary>
            /// Sequence numbers of count requests issued and of the last one applied, both guarded
            /// by _countLock.
            /// </summary>
            private int _countRequest;

            private int _countResult;

            /// <summary>
            /// Shared by every collection, so each online request gets a distinct DataSetId,
            /// starting at 1.
            /// </summary>
            private static int _dataSetCounter;

            /// <summary>
            /// The fill aggregator runs FillListAsync without a page after 50 ms, used when newly
            /// created or inline items change; the second aggregator reloads from the start after 3
            /// s. The loading tag, when enabled, starts busy unless loading is manual. A first
            /// context is created at once, so HasMoreItems is true before any load.
            /// </summary>
            public CollectionWithIncrementalLoadingSupport(DataLoader dataLoader)
            {
                _dataLoader = dataLoader;
                _dtaFillData = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () => FillListAsync(), null);
                _dtaReloadAfterCancel = new DelayedTaskAggregator(TimeSpan.FromSeconds(3), () => LoadFromStartAsync());

                IsEnabled = true;
                if (dataLoader._appendLoadingTag)
                {
                    _diLoading = MobileHost.SystemItem.CreateLoading(this);
                    _diLoading.IsBusy = !dataLoader.IsManualLoading;
                }

                CreateDataSourceContext();
            }

            /// <summary>
            /// Turned false by any load error and read as false once the loader is disposed;
            /// HasMoreItems depends on it, so a failed list stops asking for pages.
            /// </summary>
            public bool IsEnabled
            {
                get
                {
                    if (!_isEnabled)
                    {
                        return false;
                    }

                    if (_dataLoader._isDisposed)
                    {
                        return false;
                    }

                    return true;
                }
                set { _isEnabled = value; }
            }

            internal DataSourceContext CurrentDataSourceContext { get; set; }

            private MobileHost MobileHost
            {
                get { return _dataLoader._mh; }
            }

            /// <summary>
            /// Installs the new context before disposing the old one, whose cancellation ends its
            /// pending loads. Example: with LastRequestId 4 the new context gets RequestId 6. The
            /// old request's Offset becomes PreviousOffset. Returns null once the loader is
            /// disposed.
            /// </summary>
            private DataSourceContext CreateDataSourceContext()
            {
                if (_dataLoader._isDisposed)
                {
                    return null;
                }

                var previousDataSourceContext = CurrentDataSourceContext;
                var ctx = new DataSourceContext(MobileHost) { RequestId = Interlocked.Add(ref LastRequestId, 2) };
                ctx.PreviousOffset = previousDataSourceContext?.DataRequestInfo?.GetDataRequest?.Offset ?? 0;

                CurrentDataSourceContext = ctx;
                previousDataSourceContext?.Dispose();

                return ctx;
            }

            /// <summary>
            /// Runs on a background task: replaces the context, cancelling loads of the old one,
            /// then builds the request and fetches the first page in the new context.
            /// </summary>
            internal Task LoadFromStartAsync()
            {
                return SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    if (_dataLoader._isDisposed)
                    {
                        return;
                    }

                    var dsc = CreateDataSourceContext();

                    if (dsc == null)
                    {
                        return;
                    }

                    await InternalLoadDataAsync(dsc).ConfigureAwait(false);
                });
            }

            private readonly DelayedTaskAggregator _dtaReloadAfterCancel;
            private readonly DelayedTaskAggregator _dtaFillData;
            private bool _isEnabled;

            /// <summary>
            /// True in the Cleared, Prefetching and Fetching states; false once Fetched, when
            /// disabled, or without a context.
            /// </summary>
            public bool HasMoreItems
            {
                get
                {
                    if (!IsEnabled)
                    {
                        return false;
                    }

                    var dsc = CurrentDataSourceContext;

                    if (dsc == null)
                    {
                        return false;
                    }

                    lock (dsc)
                    {
                        if (dsc.State != DataSourceState.Fetched)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Coalesces concurrent calls: the first caller creates _tcsLoadMoreItems and loads one
            /// page, and later callers await the same task. The loading tag is marked busy on entry
            /// and, in manual mode, idle again when the load ends. The source is cleared in finally
            /// before it is completed, so a call after completion starts a new load.
            /// </summary>
            public async Task LoadMoreAsync()
            {
                var firstRequest = false;

                TaskCompletionSource<int> tcs;
                lock (_licznikLock)
                {
                    if (_diLoading != null)
                    {
                        _diLoading.IsBusy = true;
                    }

                    if (_tcsLoadMoreItems == null)
                    {
                        tcs = _tcsLoadMoreItems = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                        firstRequest = true;
                    }
                    else
                    {
                        tcs = _tcsLoadMoreItems;
                    }
                }

                if (firstRequest)
                {
                    try
                    {
                        try
                        {
                            if (HasMoreItems)
                            {
                                await InternalLoadDataAsync(CurrentDataSourceContext).ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            lock (_licznikLock)
                            {
                                _tcsLoadMoreItems = null;
                                if (_diLoading != null && _dataLoader.IsManualLoading)
                                {
                                    _diLoading.IsBusy = false;
                                }
                            }
                        }

                        tcs.TrySetResult(0);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }

                await tcs.Task.ConfigureAwait(false);
            }

            /// <summary>
            /// Switches to manual loading, requests pages until HasMoreItems turns false, then
            /// waits for the fills registered by those fetches, so fetched pages are in the
            /// collection when it returns.
            /// </summary>
            public async Task LoadAllAsync()
            {
                _dataLoader.IsManualLoading = true;
                while (HasMoreItems)
                {
                    await LoadMoreAsync().ConfigureAwait(false);
                }

                var dsc = CurrentDataSourceContext;
                if (dsc == null)
                {
                    return;
                }

                await dsc.WhenFilledAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// _licznikLock guards _tcsLoadMoreItems and the loading tag's busy flag, _countLock
            /// guards the count sequence numbers, and _stickSettingsChange is the key that settings
            /// subscriptions are stuck to.
            /// </summary>
            private readonly object _licznikLock = new object();
            private readonly object _countLock = new object();
            private readonly object _stickSettingsChange = new object();
            private TaskCompletionSource<int> _tcsLoadMoreItems;

            /// <summary>
            /// Prepares a context for fetching, then fetches one page. If the context has no
            /// request yet, one is built; a null request means nothing can be loaded, so
            /// RecordCount becomes 0. Any exception disables the collection and is shown through
            /// the task service.
            /// </summary>
            private async Task InternalLoadDataAsync(DataSourceContext dsc)
            {
                var reloadAction = new Action(() =>
                {
                    _dataLoader.ReloadDelayed();
                });

                var timeCounter = new TimeCounter("DataLoader.InternalLoadDataAsync");
                try
                {
                    _dataLoader.IsEmpty = false;

                    var firstRequest = false;

                    if (dsc.DataRequestInfo == null)
                    {
                        var cr = await BuildDataRequestAsync().ConfigureAwait(false);
                        if (cr == null)
                        {
                            _dataLoader.RecordCount = 0;
                            return;
                        }

                        // Property names used with alias s in the query and navigation criteria
                        // are watched in the settings item, and a change of any of them triggers a
                        // delayed reload. Subscriptions stuck for the previous request are reset
                        // first.
                        var props = new List<string>();
                        var query = cr.GetDataRequest.Query;

                        ExtractProps(query.Criteria, ref props);
                        ExtractProps((query as MobileQueryForDetails)?.NavigationCriteria, ref props);

                        Sticker.Reset(_stickSettingsChange);
                        if (props.Count > 0)
                        {
                            var diProps = await MobileHost.GetSettingsAsync().ConfigureAwait(false);
                            foreach (var prop in props)
                            {
                                Sticker.Stick(diProps[prop, true].SubscribeToValueChanged(reloadAction), _stickSettingsChange);
                            }
                        }

                        dsc.DataRequestInfo = cr;
                        _dataLoader.CurrentQuery = cr.CurrentQuery;
                        _dataLoader.IsCurrentQueryOnline = cr.IsOnline;
                        _dataLoader.CurrentFilter = cr.GetDataRequest.Filter;

                        if (0 < dsc.PreviousOffset && cr.GetDataRequest.Offset == 0)
                        {
                            // Reload at the end of page - previous request was made with offset greater than 0 (prefetch page size)
                            cr.AllowPrefetch = false;

                            // Example: page size 15 and a previous offset of 45 give Limit 45, so
                            // the reload fetches the 45 rows that were shown in one request.
                            if (cr.GetDataRequest.Limit < dsc.PreviousOffset)
                            {
                                cr.GetDataRequest.Limit = dsc.PreviousOffset;
                            }
                        }

                        // Only a fresh context takes its online flag and push monitoring from the
                        // request and starts counting rows. A context restored from state arrives
                        // here not Cleared; if its saved online flag differs from the new request,
                        // the list reloads instead of continuing with a token from the other
                        // source.
                        if (dsc.State == DataSourceState.Cleared)
                        {
                            dsc.IsOnline = dsc.DataRequestInfo.IsOnline;

                            if (dsc.IsOnline)
                            {
                                dsc.IsPushMonitored = cr.GetDataRequest.PushCheckInterval > 0;
                            }
                            else
                            {
                                dsc.IsPushMonitored = false;
                            }

                            firstRequest = true;

                            // RecordCount becomes unknown and is filled again only when the view
                            // item shows a count.
                            _dataLoader.RecordCount = null;
                            if (_dataLoader.ObjectViewItem.TryGetTarget(out var ovi) &&
                                ovi.IsRecordCountVisible)
                            {
                                var gdr = dsc.DataRequestInfo.GetDataRequest;

                                // Online, or with a separate count query, the count runs detached
                                // so the first page is not delayed. Example: counts 1 and 2 are
                                // requested; if 2 finishes first, _countResult becomes 2 and the
                                // late result of 1 is dropped. Otherwise the GetCount flag makes
                                // the data response carry TotalCount.
                                if (dsc.DataRequestInfo.IsOnline || dsc.DataRequestInfo.QueryCount != null)
                                {
                                    int countRequest;
                                    lock (_countLock)
                                    {
                                        countRequest = ++_countRequest;
                                    }

                                    async Task RunLoadCountAsync()
                                    {
                                        var count = await MobileHost.Data.GetAllDataCountAsync(
                                            dsc.DataRequestInfo.QueryCount ?? gdr.Query, gdr.Parameters, dsc.DataRequestInfo.IsOnline, gdr.QuickFindCriteria, gdr.Filter).ConfigureAwait(false);
                                        lock (_countLock)
                                        {
                                            if (_countResult < countRequest)
                                            {
                                                _countResult = countRequest;
                                                _dataLoader.RecordCount = count;
                                            }
                                        }
                                    }

                                    SmartDispatcher.RunDetachedTask(RunLoadCountAsync);
                                }
                                else
                                {
                                    dsc.DataRequestInfo.GetDataRequest.Type |= GetDataRequestType.GetCount;
                                }
                            }

                            // Prefetch runs only online and when the request allows it. Without
                            // prefetch-all the first round keeps running in the background while
                            // the page fetch below proceeds; with prefetch-all each round is
                            // awaited and repeated while it returns true.
                            if (dsc.DataRequestInfo.AllowPrefetch && dsc.IsOnline)
                            {
                                var prefetch = InternalLoadDataPrefetchAsync(dsc.DataRequestInfo.GetDataRequest, dsc);

                                while (_dataLoader._prefetchAll && await prefetch.ConfigureAwait(false))
                                {
                                    prefetch = InternalLoadDataPrefetchAsync(dsc.DataRequestInfo.GetDataRequest, dsc);
                                }
                            }
                        }
                        else
                        {
                            if (dsc.IsOnline != dsc.DataRequestInfo.IsOnline)
                            {
                                _dataLoader.ReloadDelayed();
                                return;
                            }
                        }
                    }

                    // firstRequest makes the fetch ignore the context state and start from the
                    // beginning.
                    await InternalLoadDataAsync(timeCounter, dsc, firstRequest).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    IsEnabled = false;
                    MobileHost.Task.ShowException(ex);
                }
                finally
                {
                    timeCounter?.Dispose();
                }
            }

            /// <summary>
            /// Builds a request for the current view item or, without one, for Object by name.
            /// Returns null when the view item is gone or a details parent is disposed, and throws
            /// when neither source gives an object name.
            /// </summary>
            internal async Task<DataRequestInfo> BuildDataRequestAsync()
            {
                var dataRequest = new GetDataRequest
                {
                    PageMaxCount = _dataLoader._pageSize,
                    Count = _dataLoader.MaxCount
                };

                var dri = new DataRequestInfo
                {
                    GetDataRequest = dataRequest
                };

                // Build query
                ObjectViewItem ovi = null;
                MobileQuery queryCount = null;

                MobileQuery query;
                if (_dataLoader.ObjectViewItem != null)
                {
                    if (!_dataLoader.ObjectViewItem.TryGetTarget(out ovi))
                    {
                        return null;
                    }

                    // A separate count query is built only when the view item has volatile
                    // criteria; otherwise counting uses the main query.
                    query = ovi.GetQuery(false, true);

                    if (ovi.ObjectData.VolatileCriteria != null)
                    {
                        queryCount = ovi.GetQuery(false, false);
                    }
                }
                else
                {
                    var objectName = _dataLoader.Object?.Name;

                    if (objectName == null)
                    {
                        throw new Exception("Object name missing");
                    }

                    query = new MobileQuery { ObjectName = objectName };
                }

                // System.LocalChange is always read offline; otherwise the loader's IsOnline, when
                // set, wins over the host's.
                dri.IsOnline = query.ObjectName == "System.LocalChange" ? false : _dataLoader.IsOnline ?? MobileHost.IsOnline;

                if (query is MobileQueryForDetails qfd)
                {
                    // The details of a record disposed once the server holds its delete (e.g. its
                    // Orders, still open on going online) are not read: the join has no values.
                    if (qfd.Parent.IsDisposed)
                    {
                        return null;
                    }

                    dri.SubscribeToQueryChanged(qfd, () => _dataLoader.ReloadDelayed());

                    // Details of a parent whose IsCreated is true and whose relation joins on
                    // properties are read offline.
                    if (qfd.Parent.IsCreated && qfd.NavigationPath?.Relation?.Join?.PropertyJoins?.Count > 0)
                    {
                        dri.IsOnline = false;
                    }
                }

                // Stays true unless a filter-only condition is sent online below.
                dri.AllowPrefetch = true;

                // Online requests get a new DataSetId, a row limit, a 5000 push interval when the
                // host option Push is "true", and register the loader with the connection under
                // that id; DataSourceContext.Dispose later closes that data set.
                if (dri.IsOnline)
                {
                    dataRequest.DataSetId = Interlocked.Increment(ref _dataSetCounter);

                    ConfigureLimit(dataRequest);

                    if (MobileHost.Configuration.Options["Push"] == "true")
                    {
                        dataRequest.PushCheckInterval = 5000;
                    }

                    _dataLoader._mh.ApplicationService.Connection.RegisterDataLoader(dataRequest.DataSetId, _dataLoader);
                }

                // Lists of System.LocalChange are registered as offline data loaders with the
                // application service.
                if (query.ObjectName == "System.LocalChange")
                {
                    _dataLoader._mh.ApplicationService.RegisterOfflineDataLoader(_dataLoader);
                }

                if (ovi != null)
                {
                    var objectListModel = ovi.ObjectData.ObjectList;

                    if (objectListModel.IsSearchVisible)
                    {
                        dataRequest.QuickFindCriteria = objectListModel.QuickFindCriteria;
                    }

                    dataRequest.Parameters = ovi.ObjectData.Parameters;

                    // Build combined criteria
                    var filter = ovi.ObjectData.Filter; // Static filter

                    // The user filter applies only when the list allows user filters; each filled
                    // property becomes one condition, and all of them are combined with And onto
                    // the query.
                    if (objectListModel.AllowUserFilter && filter != null)
                    {
                        var listaFiltrów = new List<Filter>();

                        foreach (var pn in filter.PropertyNames)
                        {
                            var propFilter = filter.GetProperty(pn);

                            // The System.Criteria property carries a whole serialized Filter,
                            // which is deserialized and added as it is.
                            if (pn == "System.Criteria")
                            {
                                var bytes = await propFilter.GetValueAsync().ConfigureAwait(false) as byte[];
                                if (bytes != null)
                                {
                                    var query2 = await DataCryptor.DeserializeAsync<Filter>(bytes).ConfigureAwait(false);
                                    if (query2 != null)
                                    {
                                        listaFiltrów.Add(query2);
                                    }
                                }

                                continue;
                            }

                            string kolumna;
                            FilterConditionOperator op;
                            // kolumna and op are derived from the property name; kolumna is looked
                            // up as an object property and as a filter property, and when the
                            // object has no such property the condition is filter-only and the
                            // filter property's metadata stands in.
                            MobileObjectProperty.TryResolveFilterPrefix(pn, out kolumna, out op);

                            var isFilterOnlyProperty = false;

                            var md = filter.MobileObject.GetProperty(kolumna);
                            var mdFilter = filter.MobileObject.GetFilterProperty(kolumna); // Yes - GetFilterProperty for PicklistInfo and ReferenceInfo!
                            if (md == null)
                            {
                                isFilterOnlyProperty = true;
                                md = mdFilter;
                            }

                            var value = await propFilter.GetValueAsync().ConfigureAwait(false);

                            // An empty text value counts as no value, so that property adds no
                            // condition.
                            if (propFilter.Metadata.Type == MobileObjectType.Text && value is string s && s.Length == 0)
                            {
                                value = null; // Actually (DataItemContract)null would work as well, but ODataBuilder it would throw ArgumentNullException (at least now)
                            }

                            // Order of cases: a picklist option on the filter property with its
                            // own FilterCriteria wins; then a picklist on the object property
                            // compares the option's serialized value, or the serialized raw value
                            // when no option matches; a filter-only property is sent only online
                            // and disables prefetch; everything else becomes a typed condition.
                            if (value != null)
                            {
                                PicklistOption po = null;
                                if (mdFilter.PicklistInfo != null)
                                {
                                    po = mdFilter.GetPicklistOption(value);
                                }

                                if (po?.FilterCriteria != null)
                                {
                                    listaFiltrów.Add(po.FilterCriteria);
                                }
                                else if (md.PicklistInfo != null)
                                {
                                    if (!isFilterOnlyProperty)
                                    {
                                        var po2 = md.GetPicklistOption(value);
                                        if (po2 != null)
                                        {
                                            listaFiltrów.Add(new FilterCondition(md.Name, po2.SerializedValue).ToFilter());
                                        }
                                        else
                                        {
                                            listaFiltrów.Add(new FilterCondition(md.Name, md.SerializeValue(value)).ToFilter());
                                        }
                                    }
                                }
                                else if (isFilterOnlyProperty)
                                {
                                    if (dri.IsOnline)
                                    {
                                        listaFiltrów.Add(new FilterCondition(pn, value as string).ToFilter());
                                        dri.AllowPrefetch = false;
                                    }
                                }
                                else
                                {
                                    FilterCondition fc;
                                    // Multi-select reference filters build their own condition
                                    // from the filter property.
                                    if (propFilter.Metadata.ReferenceInfo?.IsMultiSelect ?? false)
                                    {
                                        fc = await md.CreateFilterConditionToMultiSelectReferenceAsync(propFilter).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        if (op == FilterConditionOperator.Equal && propFilter.Metadata.ReferenceInfo != null && md.ReferenceInfo?.IsMultiSelect == true)
                                        {
                                            // This seems weird, but for reference properties, we use $filer by value, not guid which seems to be the standard reference value (serialized)
                                            var guid = await propFilter.GetSerializedValueAsync().ConfigureAwait(false);
                                            fc = new FilterCondition(md.Name, FilterConditionOperator.GreaterThan, guid);
                                        }
                                        else
                                        {
                                            // Text with * becomes a Like pattern with % for each
                                            // *, for example ab*c gives ab%c. A plain text column
                                            // with no picklist or reference on either side matches
                                            // anywhere: ab becomes %ab% with Like. Other values
                                            // keep the operator derived from the property name.
                                            var str = await propFilter.GetSerializedValueAsync().ConfigureAwait(false);
                                            if (str != null && propFilter.Metadata.Type == MobileObjectType.Text)
                                            {
                                                if (str.Contains("*"))
                                                {
                                                    str = str.Replace("*", "%");
                                                    op = FilterConditionOperator.Like;
                                                }
                                                else
                                                {
                                                    if (md.Type == MobileObjectType.Text && md.PicklistInfo == null && propFilter.Metadata.PicklistInfo == null && md.ReferenceInfo == null && propFilter.Metadata.ReferenceInfo == null)
                                                    {
                                                        str = "%" + str + "%";
                                                        op = FilterConditionOperator.Like;
                                                    }
                                                }
                                            }

                                            fc = new FilterCondition(md.Name, op, str);
                                        }
                                    }

                                    listaFiltrów.Add(fc.ToFilter());
                                }
                            }
                        }

                        // Conditions are set on clones of the query and of the count query; with
                        // no conditions both are used unchanged.
                        if (listaFiltrów.Count > 0)
                        {
                            query = query.Clone();
                            query.Criteria = Filter.Combine(
                                FilterType.And,
                                query.Criteria,
                                Filter.Combine(FilterType.And, listaFiltrów.ToArray()));
                            if (queryCount != null)
                            {
                                queryCount = queryCount.Clone();
                                queryCount.Criteria = Filter.Combine(
                                    FilterType.And,
                                    queryCount.Criteria,
                                    Filter.Combine(FilterType.And, listaFiltrów.ToArray()));
                            }
                        }
                    }

                    // The filter contract is sent whenever the view item has a filter, even when
                    // user filters are not applied to the criteria.
                    if (filter != null)
                    {
                        dataRequest.Filter = await filter.ToDataItemContractAsync(true).ConfigureAwait(false);
                    }
                }

                // The request keeps the unprepared query; the prepared form (details prepared with
                // the filter, or a clone) gets the request's parameters applied and becomes
                // CurrentQuery, which IsFilterMatchAsync uses to test single items.
                dataRequest.Query = query;

                dri.QueryCount = queryCount;

                query = query is MobileQueryForDetails qfd2 ? await qfd2.GetPreparedQueryAsync(MobileHost, dataRequest.Filter).ConfigureAwait(false) : query.Clone();
                query.ApplyParameters(dataRequest);

                dri.CurrentQuery = query;

                return dri;
            }

            /// <summary>
            /// Collects, without duplicates, the property names of conditions and the left property
            /// names of self-conditions whose alias is s.
            /// </summary>
            private static void ExtractProps(Filter criteria, ref List<string> lst)
            {
                if (criteria == null)
                {
                    return;
                }

                foreach (var prop in criteria.GetAllConditions().Where(a => a.Alias == "s"))
                {
                    if (!lst.Contains(prop.PropertyName)) lst.Add(prop.PropertyName);
                }

                foreach (var prop in criteria.GetAllSelfConditions().Where(a => a.Alias == "s"))
                {
                    if (!lst.Contains(prop.LeftPropertyName)) lst.Add(prop.LeftPropertyName);
                }
            }

            /// <summary>
            /// Limit is the smaller of the positive values among Count and PageMaxCount, or
            /// int.MaxValue when neither is positive. Example: Count 50000 and PageMaxCount 15 give
            /// 15; Count 10 and PageMaxCount 15 give 10.
            /// </summary>
            private static void ConfigureLimit(GetDataRequest dataRequest)
            {
                int limit = int.MaxValue;

                if (dataRequest.Count > 0 && limit > dataRequest.Count)
                {
                    limit = dataRequest.Count;
                }

                if (dataRequest.PageMaxCount > 0 && limit > dataRequest.PageMaxCount)
                {
                    limit = dataRequest.PageMaxCount;
                }

                dataRequest.Limit = limit;
            }

            /// <summary>
            /// Fetches one page for the context and passes it to FillListAsync. Cancellation is
            /// checked before and after waiting on AllowGetData, so a fetch queued behind a reload
            /// does nothing. IsBusy covers the time the semaphore is held.
            /// </summary>
            private async Task InternalLoadDataAsync(TimeCounter tc, DataSourceContext dsc, bool isFirst)
            {
                try
                {
                    if (dsc.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var semaphoreSlim = dsc.AllowGetData;

                    await semaphoreSlim.WaitAsync().ConfigureAwait(false);

                    try
                    {
                        if (dsc.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        _dataLoader.IsBusy = true;

                        string continuationToken = null;
                        // Later pages continue from the saved token while Fetching and stop when
                        // Fetched; in Cleared or Prefetching the fetch starts over without a
                        // token.
                        if (!isFirst)
                        {
                            switch (dsc.State)
                            {
                                case DataSourceState.Fetching:
                                    continuationToken = dsc.ContinuationToken;
                                    break;
                                case DataSourceState.Fetched:
                                    return;
                            }
                        }

                        IGetDataContext dane;
                        var mobileData = MobileHost.Data;
                        try
                        {
                            dsc.CancellationToken.ThrowIfCancellationRequested();
                            dane = await mobileData.GetDataAsync(dsc.DataRequestInfo.GetDataRequest, continuationToken, dsc.IsOnline, true, dsc.CancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // A data service that is already disposed ends the load quietly rather
                            // than failing the list.
                            if (mobileData.Service.IsDisposed)
                            {
                                return;
                            }

                            // A details parent disposed while the request was pending (the server
                            // took its delete) leaves the join without values; as before the
                            // request, its details are not read.
                            if (dsc.DataRequestInfo.GetDataRequest.Query is MobileQueryForDetails qfd && qfd.Parent?.IsDisposed == true)
                            {
                                return;
                            }

                            var ecex = MobileException.CreateException(ex, true);

                            // On a RefreshRequired assertion the list is reloaded from the start
                            // after 3 s, unless this context was already cancelled by a newer
                            // load.
                            if (ecex.IsAssertion(AssertionErrorType.RefreshRequired))
                            {
                                if (!dsc.CancellationToken.IsCancellationRequested) // To catch twice: Reload offline/online
                                    _dtaReloadAfterCancel.Execute();
                                return;
                            }

                            // Access denied while continuing a token restarts the list after 3 s
                            // instead of failing it.
                            if (continuationToken != null && ecex.IsAccessDenied)
                            {
                                _dtaReloadAfterCancel.Execute();
                                return;
                            }

                            // A context built online while the host has since gone offline
                            // reloads, which builds an offline request; any other error is
                            // rethrown and disables the collection.
                            if (dsc.IsOnline && !MobileHost.IsOnline)
                            {
                                _dataLoader.ReloadDelayed();
                                return;
                            }

                            throw;
                        }

                        tc.Mark("GetDataAsync");

                        // Only requests that carried the GetCount flag take the row count from the
                        // response.
                        if (dsc.DataRequestInfo.GetDataRequest.Type.HasFlag(GetDataRequestType.GetCount))
                        {
                            _dataLoader.RecordCount = dane.TotalCount;
                        }

                        bool isFromStart;
                        TaskCompletionSource<int> tcs;
                        lock (dsc)
                        {
                            // Offset paging keeps the position in Offset, not in a token. An
                            // unpaged first part or the first page of a context restarts the list
                            // and the offset at its size, and a later page at an offset adds to it. For example, 15 rows unpaged give Offset 15, and
                            // a further 15 rows give 30. EndOfData ends the paging.
                            if (dsc.IsOnline && (dane.Type == GetDataResultType.AllDataFirstPartAvailableUnpaged || dane.Type == GetDataResultType.AllDataFirstPartAvailablePagedWithOffset))
                            {
                                isFromStart = isFirst || dane.Type == GetDataResultType.AllDataFirstPartAvailableUnpaged;

                                dsc.State = dane.EndOfData ? DataSourceState.Fetched : DataSourceState.Fetching;
                                dsc.ContinuationToken = null;

                                // Pop & push again
                                var newDataRequest = dsc.DataRequestInfo.GetDataRequest;

                                if (isFromStart)
                                {
                                    newDataRequest.Offset = dane.Count; // Continue @ get next time
                                }
                                else
                                {
                                    newDataRequest.Offset += dane.Count; // Continue @ get next time
                                }

                                ConfigureLimit(newDataRequest);
                            }
                            else
                            {
                                // Token paging: a fetch without a token starts the list over, the
                                // page's token becomes the next position, and no token means
                                // Fetched.
                                isFromStart = continuationToken == null;

                                dsc.ContinuationToken = dane.ContinuationToken;
                                dsc.State = dane.ContinuationToken == null ? DataSourceState.Fetched : DataSourceState.Fetching;
                            }

                            // Registered under the same lock as the state change and completed in
                            // finally, so WhenFilledAsync waits for this fill even when it fails.
                            tcs = dsc.RegisterFillTask();
                        }

                        try
                        {
                            // Receive items
                            tc.Mark("Enqueued");

                            // An empty first page marks the list empty and sets RecordCount to 0
                            // regardless of any count request.
                            if (isFromStart && dane.Count == 0)
                            {
                                _dataLoader.IsEmpty = true;
                                _dataLoader.RecordCount = 0;
                            }

                            var daneImported = new List<DataItem>(dane.Count);
                            for (int i = 0; i < dane.Count; i++)
                            {
                                DataItem di;
                                try
                                {
                                    di = await dane.GetItemAsync(i).ConfigureAwait(false);
                                }
                                catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound))
                                {
                                    // A record this device removed meanwhile (e.g. its delete synchronised
                                    // while the list reloads on going online) is skipped.
                                    continue;
                                }
                                daneImported.Add(di);
                            }

                            // isData true makes the fill use RequestId + 1, ranking it above this
                            // context's prefetch fills.
                            await FillListAsync(isFromStart, daneImported, dsc, true).ConfigureAwait(false);
                        }
                        finally
                        {
                            tcs.TrySetResult(0);
                        }
                    }
                    finally
                    {
                        _dataLoader.IsBusy = false;
                        semaphoreSlim.Release();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure of the wait, fetch or fill disables the collection and is shown;
                    // the semaphore and IsBusy have already been released by the finally blocks.
                    IsEnabled = false;
                    MobileHost.Task.ShowException(ex);
                }
            }

            /// <summary>
            /// Fetches ahead in the background under AllowPrefetchGetData without setting IsBusy.
            /// The first round moves a Cleared context to Prefetching and fetches only if online;
            /// later rounds continue while the state is still Prefetching and a token exists.
            /// Returns true only when a round was filled, so the prefetch-all loop stops when
            /// nothing is left or a page fetch has taken over. Errors are logged as warnings and
            /// return false.
            /// </summary>
            private Task<bool> InternalLoadDataPrefetchAsync(GetDataRequest getDataRequest, DataSourceContext dsc)
            {
                return SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    try
                    {
                        var isCleared = dsc.State == DataSourceState.Cleared;
                        var online = dsc.IsOnline;
                        bool result = true;

                        var semaphoreSlim = dsc.AllowPrefetchGetData;
                        await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            string continuationToken = null;
                            bool shouldPrefetch = false;
                            if (isCleared)
                            {
                                dsc.State = DataSourceState.Prefetching;

                                if (online)
                                {
                                    shouldPrefetch = true;
                                }
                            }
                            else if (dsc.State == DataSourceState.Prefetching && dsc.ContinuationToken != null)
                            {
                                continuationToken = dsc.ContinuationToken;
                                shouldPrefetch = true;
                            }

                            if (shouldPrefetch)
                            {
                                var dane = await MobileHost.Data.GetDataAsync(getDataRequest, continuationToken, false, true, dsc.CancellationToken).ConfigureAwait(false);

                                var daneImported = await dane.ToListAsync().ConfigureAwait(false);

                                var isFromStart = false;
                                lock (dsc)
                                {
                                    // Once a page fetch has moved the context to Fetching, its
                                    // token is the one to keep, so this prefetched page is
                                    // dropped.
                                    if (dsc.State != DataSourceState.Fetching)
                                    {
                                        isFromStart = continuationToken == null;
                                        dsc.ContinuationToken = dane.ContinuationToken;
                                    }
                                    else
                                    {
                                        result = false;
                                    }
                                }

                                if (result)
                                {
                                    // Filled with the plain RequestId, below this context's page
                                    // fills, so a prefetch that finishes after a page fill is
                                    // skipped by FillListAsync.
                                    await FillListAsync(isFromStart, daneImported, dsc).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        finally
                        {
                            semaphoreSlim.Release();
                        }

                        return result;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Prefetch");
                        return false;
                    }
                });
            }

            /// <summary>
            /// The loading tag is appended only while more items can load.
            /// </summary>
            internal void OnAfterRestoreState()
            {
                if (_diLoading != null && HasMoreItems)
                {
                    Add(_diLoading);
                }
            }

            void RemoveFromNewlyCreated(int id)
            {
                lock (_newlyCreated)
                {
                    _newlyCreated.RemoveAll(di => di.Id == id);
                }
            }

            /// <summary>
            /// Ignores an item already pending or already in the collection; otherwise queues it
            /// and schedules a fill through the 50 ms aggregator, which merges all pending items at
            /// once.
            /// </summary>
            internal void AddNewlyCreated(DataItem di)
            {
                lock (_newlyCreated)
                {
                    if (_newlyCreated.Contains(di) || Contains(di))
                    {
                        return;
                    }

                    _newlyCreated.Add(di);
                }
                
                _dtaFillData.Execute();
            }

            /// <summary>
            /// Removal runs in the background under _lockItems. System.LocalChange entries are
            /// matched by their ItemId value, other items by Id, and only the first match is
            /// removed, on the dispatcher. An emptied collection triggers a delayed reload, and the
            /// contained-id set is rebuilt.
            /// </summary>
            public void RemoveDataItem(int id)
            {
                SmartDispatcher.RunBackgroundAsync(async ()=>
                {
                    await _lockItems.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        RemoveFromNewlyCreated(id);

                        DataItem di = null;

                        foreach (var dataItem in this)
                        {
                            if (dataItem != null)
                            {
                                if (dataItem.ObjectName == "System.LocalChange")
                                {
                                    if (await dataItem.GetIntegerAsync("ItemId").ConfigureAwait(false) != id) 
                                        continue;
                                    di = dataItem;
                                    break;
                                }
                                if (dataItem.Id == id)
                                {
                                    di = dataItem;
                                    break;
                                }
                            }
                        }
                        if (di != null)
                        {
                            if (await SmartDispatcher.RunAsync(() => Remove(di)).ConfigureAwait(false))
                            {
                                if (Count == 0)
                                {
                                    _dataLoader.ReloadDelayed();
                                }

                                _dataLoader.CalcContainedItemIds();
                            }
                        }
                    }
                    finally
                    {
                        _lockItems.Release();
                    }
                });
            }

            /// <summary>
            /// Schedules a fill without a page, which re-reads the view's InlineCreatingItem and
            /// adds it when it is not listed yet.
            /// </summary>
            public void InvalidateInlineCreatingItem()
            {
                _dtaFillData.Execute();
            }

            /// <summary>
            /// Rebuilds the collection content on a background task under _lockItems, reading
            /// current items and applying the result on the dispatcher. isNew starts from an empty
            /// list so a first page replaces everything; otherwise the page is appended to the
            /// items shown. Resulting order: newly created items, existing and page items without
            /// duplicates, the inline creating item, then the loading tag while more items can
            /// load.
            /// </summary>
            private Task FillListAsync(bool isNew = false, IReadOnlyCollection<DataItem> lista = null, DataSourceContext dsc = null, bool isData = false)
            {
                // Example: a context with RequestId 6 fills prefetched pages as 6 and fetched
                // pages as 7; once 7 is applied, a late 6 is skipped, while the next context's 8
                // and 9 pass. Fills without a page use 0 and neither check nor change
                // FilledRequestId.
                long requestId = 0;
                if (dsc != null)
                {
                    requestId = dsc.RequestId;
                    if (isData)
                    {
                        requestId = requestId + 1;
                    }
                }

                return SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    await _lockItems.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (lista != null)
                        {
                            // If data was loaded with requestId N at time T1, and failed to get on SmartDispatcher.RunAsync at time T2, 
                            //   while requested with requestId N+1 at time T2 was successfully loaded in the meantime and wasn't queued up yet,
                            //   the request N should be skipped - newer data was returned in the meantime and it won't be ever loaded
                            //   meaning that we have to refresh entire list to get the newly sent data (now probably without NoAccessToObject)
                            if (FilledRequestId > requestId)
                            {
                                return;
                            }

                            FilledRequestId = requestId;
                        }

                        ObjectViewItem ovi = null;
                        if (_dataLoader.ObjectViewItem?.TryGetTarget(out ovi) == false)
                        {
                            return;
                        }

                        var newList = new List<DataItem>();
                        if (!isNew)
                        {
                            await SmartDispatcher.RunAsync(() =>
                            {
                                newList.AddRange(this);
                            }).ConfigureAwait(false);

                            // With StartLocation End (the list starts at the bottom) the
                            // collection holds items in reverse order, so the work is done in
                            // logical order and reversed back before SetRange. For example, shown
                            // [c, b, a] plus page [d] becomes [a, b, c, d] and is shown as [d, c,
                            // b, a], with the loading tag first.
                            if (_dataLoader.StartLocation == ListItemLocation.End)
                            {
                                newList.Reverse();
                            }
                        }

                        lock (_newlyCreated)
                        {
                            // Walking backwards and inserting at 0 keeps newly created items in
                            // the order they were added, at the logical start; once merged they
                            // are no longer pending, so a reload shows them in the query's order.
                            for (var i = _newlyCreated.Count - 1; i >= 0; i--)
                            {
                                var di = _newlyCreated[i];
                                if (!newList.Contains(di))
                                {
                                    newList.Insert(0, di);
                                }
                            }
                            _newlyCreated.Clear();
                        }

                        if (lista != null)
                        {
                            foreach (var di in lista)
                            {
                                if (!newList.Contains(di))
                                {
                                    newList.Add(di);
                                }
                            }
                        }

                        // The tag is taken out before union processing and re-added at the end
                        // only while HasMoreItems is true, so it never sits in the middle.
                        if (_diLoading != null)
                        {
                            newList.Remove(_diLoading);
                        }

                        // Union keys are collected afresh for each fill, while the key actions
                        // cached per object name are kept.
                        UnionClear();
                        await UnionProcessAsync(newList).ConfigureAwait(false);

                        var iciItem = ovi?.ObjectData.ObjectList.InlineCreatingItem;
                        if (iciItem != null && !newList.Contains(iciItem))
                        {
                            newList.Add(iciItem);
                        }

                        if (_diLoading != null && HasMoreItems)
                        {
                            newList.Add(_diLoading);
                        }

                        // This path only sets IsEmpty false; an empty result leaves the flag as it
                        // was.
                        if (newList.Count > 0)
                        {
                            _dataLoader.IsEmpty = false;
                        }

                        if (_dataLoader.StartLocation == ListItemLocation.End)
                        {
                            newList.Reverse();
                        }

                        await SmartDispatcher.RunAsync(() => this.SetRange(newList)).ConfigureAwait(false);

                        // Rebuilt after SetRange so RemoveFromList checks ids against what is now
                        // shown.
                        _dataLoader.CalcContainedItemIds();
                    }
                    finally
                    {
                        _lockItems.Release();
                    }
                });
            }

            private readonly SemaphoreSafe _lockItems = new SemaphoreSafe(1, 1);
            private readonly List<DataItem> _newlyCreated = new List<DataItem>();

            /// <summary>
            /// Object whose sub-objects define union keys: the object named by the view item's
            /// query, or Object when there is no view item. Resolved once through LazyInitializer
            /// and then cached.
            /// </summary>
            private MobileObject RootObject
            {
                get
                {
                    return LazyInitializer.EnsureInitialized(ref _rootObject, () =>
                    {
                        if (_dataLoader.ObjectViewItem != null)
                        {
                            ObjectViewItem ovi = null;
                            if (_dataLoader.ObjectViewItem?.TryGetTarget(out ovi) == false)
                            {
                                return null;
                            }

                            return _dataLoader._mh.Application.GetObject(ovi.GetQuery(false, true).ObjectName);
                        }

                        return _dataLoader.Object;
                    });
                }
            }

            /// <summary>
            /// Item kept for one union key together with the Index of its sub-object; a lower Index
            /// takes precedence.
            /// </summary>
            class UnionKeyItem
            {
                public int Index { get; set; }

                public DataItem DataItem { get; set; }
            }

            /// <summary>
            /// Union key action and Index of one sub-object, cached per object name.
            /// </summary>
            class UnionKeyData
            {
                public int Index { get; set; }

                public string Action { get; set; }
            }

            private MobileObject _rootObject;

            private readonly Dictionary<string, UnionKeyItem> _unionKeys = new Dictionary<string, UnionKeyItem>();
            private readonly Dictionary<string, UnionKeyData> _unionKeysActions = new Dictionary<string, UnionKeyData>();

            /// <summary>
            /// Request id of the last fill that carried a page; fills with a lower id are skipped.
            /// Saved and restored with the state.
            /// </summary>
            public long FilledRequestId { get; set; }

            /// <summary>
            /// Collapses items of different sub-objects that share a union key. For an item whose
            /// object differs from RootObject, the sub-object's UnionKeyAction workflow gives the
            /// key; the first item with a key is kept, and a later one with the same key is removed
            /// from the list after replacing the kept item when its Index is lower. Example: key K
            /// first seen with Index 2, then with Index 1: the second item takes the first one's
            /// place, and its own slot is removed.
            /// </summary>
            private async Task UnionProcessAsync(List<DataItem> lista)
            {
                var obj = RootObject;

                if (obj == null)
                {
                    return;
                }

                var i = 0;
                while (lista != null && i < lista.Count)
                {
                    var isOk = true;
                    var di = lista[i];

                    if (di != null && obj.Name != di.ObjectName)
                    {
                        if (!_unionKeysActions.TryGetValue(di.ObjectName, out var ukd))
                        {
                            var so = obj.GetSubObject(di.ObjectName);
                            if (so?.UnionKeyAction != null)
                            {
                                ukd = new UnionKeyData { Index = so.UnionKeyIndex, Action = so.UnionKeyAction };
                            }
                            // A null entry is cached as well, so an object name without a union
                            // key action is not looked up again.
                            _unionKeysActions[di.ObjectName] = ukd;
                        }

                        if (ukd != null)
                        {
                            var rs = await di.ExecuteWorkflowAsync(ukd.Action).ConfigureAwait(false);
                            var key = rs?.ToString();

                            if (key != null)
                            {
                                if (_unionKeys.TryGetValue(key, out var ukeys))
                                {
                                    if (ukd.Index < ukeys.Index)
                                    {
                                        bool replaced = false;

                                        // The kept item is replaced where it sits: in the list
                                        // being built if it appears before the current position,
                                        // otherwise in the collection itself.
                                        var iof = lista.IndexOf(ukeys.DataItem);
                                        if (iof >= 0 && iof < i)
                                        {
                                            lista[iof] = di;
                                            replaced = true;
                                        }
                                        else
                                        {
                                            iof = IndexOf(ukeys.DataItem);
                                            if (iof >= 0)
                                            {
                                                this[iof] = di;
                                                replaced = true;
                                            }
                                        }

                                        if (replaced)
                                        {
                                            ukeys.DataItem = di;
                                            ukeys.Index = ukd.Index;
                                        }
                                    }

                                    // Reject other primary subobjects
                                    isOk = false;
                                }
                                else
                                {
                                    _unionKeys[key] = new UnionKeyItem { Index = ukd.Index, DataItem = di };
                                }
                            }
                        }
                    }

                    if (isOk)
                    {
                        i++;
                    }
                    else
                    {
                        lista.RemoveAt(i);
                    }
                }
            }

            private void UnionClear()
            {
                _unionKeys.Clear();
            }

            /// <summary>
            /// Sorts only a fully loaded list and does nothing while HasMoreItems is true. Nulls
            /// sort first when ascending, equal values are ordered by Id, and descending negates
            /// the result. Example, ascending: values null, 3, 1 become null, 1, 3. The loading tag
            /// is removed and, since no more items can load, not put back.
            /// </summary>
            public Task SortInMemoryAsync(string propertyName, bool ascending)
            {
                return SmartDispatcher.RunBackgroundAsync(async () =>
                {
                    await _lockItems.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (HasMoreItems)
                        {
                            return;
                        }

                        var newList = new List<DataItem>();

                        newList.AddRange(this);

                        if (_diLoading != null)
                        {
                            newList.Remove(_diLoading);
                        }

                        await newList.SortAsync(async (i1, i2) =>
                        {
                            var v1 = await i1.GetValueAsync(propertyName).ConfigureAwait(false) as IComparable;
                            var v2 = await i2.GetValueAsync(propertyName).ConfigureAwait(false) as IComparable;

                            int rc;
                            if (v1 == null && v2 == null)
                            {
                                rc = 0;
                            }
                            else if (v1 == null)
                            {
                                rc = -1;
                            }
                            else if (v2 == null)
                            {
                                rc = 1;
                            }
                            else
                            {
                                rc = v1.CompareTo(v2);
                            }

                            if (rc == 0)
                            {
                                rc = i1.Id.CompareTo(i2.Id);
                            }

                            return ascending ? rc : (-rc);
                        }).ConfigureAwait(false);

                        await SmartDispatcher.RunAsync(() => this.SetRange(newList)).ConfigureAwait(false);
                    }
                    finally
                    {
                        _lockItems.Release();
                    }
                });
            }

            private readonly DataItem _diLoading;
        }

        /// <summary>
        /// Saved form of the loader: settings, paging position and the items shown. Items and Keys
        /// are parallel arrays: index i holds either an ItemId in Items or, when that id is 0, a
        /// DataItemKey in Keys.
        /// </summary>
        [DataContract]
        public class SerializedStateData
        {
            [DataMember]
            public int PageSize { get; set; }

            [DataMember]
            public int[] Items { get; set; }

            [DataMember]
            public DataItemKey[] Keys { get; set; }


            /// <summary>
            /// DataSourceState stored as its integer value.
            /// </summary>
            [DataMember]
            public int ContextState { get; set; }

            [DataMember]
            public bool IsOnline { get; set; }

            [DataMember]
            public string ContinuationToken { get; set; }

            [DataMember]
            public bool AppendLoadingTag { get; set; }

            [DataMember]
            public bool PrefetchAll { get; set; }

            [DataMember]
            public bool IsManualLoading { get; set; }

            [DataMember]
            public bool IsEnabled { get; set; }

            [DataMember]
            public int? RecordCount { get; set; }

            [DataMember]
            public long RequestId { get; set; }

            [DataMember]
            public long FilledRequestId { get; set; }
        }

        private CollectionWithIncrementalLoadingSupport _items;

        /// <summary>
        /// Created on first use, with collection-change forwarding registered for the created
        /// instance; SetSerializedStateAsync may replace it directly.
        /// </summary>
        public CollectionWithIncrementalLoadingSupport Items
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _items, () =>
                {
                    var newItems = new CollectionWithIncrementalLoadingSupport(this);

                    RegisterObservers(newItems);

                    return newItems;
                });
            }
        }

        public ListItemLocation StartLocation { get; set; }

        /// <summary>
        /// Reads Cleared when no collection or context exists.
        /// </summary>
        public DataSourceState State
        {
            get { return _items?.CurrentDataSourceContext?.State ?? DataSourceState.Cleared; }
        }

        /// <summary>
        /// Paging states of a context: Cleared before any fetch, Prefetching while background
        /// prefetch owns the token, Fetching while more pages remain, Fetched once the source
        /// reported the end. HasMoreItems is true in every state but Fetched.
        /// </summary>
        public enum DataSourceState
        {
            Cleared,
            Prefetching,
            Fetching,
            Fetched
        }

        /// <summary>
        /// Menu and workflow lists save only settings; other lists save items and paging position
        /// only once a page fetch has run (Fetching or Fetched). The loading tag is left out by its
        /// object name, and each reference is disposed once its id or key has been copied.
        /// </summary>
        public async Task<SerializedStateData> GetStateAsync()
        {
            var ssd = new SerializedStateData { PageSize = _pageSize, AppendLoadingTag = _appendLoadingTag, PrefetchAll = _prefetchAll, IsManualLoading = IsManualLoading, RecordCount = RecordCount };

            var items = _items;
            if (items != null)
            {
                ssd.IsEnabled = _items.IsEnabled;

                if (Object?.SystemName == MobileSystemObjectName.Menu ||
                    Object?.SystemName == MobileSystemObjectName.Workflow)
                {
                    // Skip
                }
                else
                {
                    var ctx = items.CurrentDataSourceContext;
                    if (ctx != null)
                    {
                        if (ctx.State == DataSourceState.Fetching || ctx.State == DataSourceState.Fetched)
                        {
                            var tmpList = new List<DataItemReference>();
                            foreach (var dataItem in items.ToList().Where(di => di != null && di.ObjectName != "System.Item.Loading"))
                            {
                                tmpList.Add(await DataItemReference.CreateAsync(dataItem).ConfigureAwait(false));
                            }

                            ssd.Items = new int[tmpList.Count];
                            ssd.Keys = new DataItemKey[tmpList.Count];
                            for (int i = 0; i < tmpList.Count; i++)
                            {
                                var dr = tmpList[i];
                                if (dr.ItemId != 0)
                                {
                                    ssd.Items[i] = dr.ItemId;
                                }
                                else
                                {
                                    ssd.Keys[i] = dr.Key;
                                }
                                dr.Dispose();
                            }

                            ssd.ContextState = (int)ctx.State;
                            ssd.IsOnline = ctx.IsOnline;
                            ssd.ContinuationToken = ctx.ContinuationToken;
                            ssd.RequestId = ctx.RequestId;

                            ssd.FilledRequestId = _items?.FilledRequestId ?? 0;
                        }
                    }
                }
            }

            return ssd;
        }

        /// <summary>
        /// Restores settings, drops the current collection and disposes its change subscriptions.
        /// Without saved items, _items stays null and the next Items access creates a fresh
        /// collection. Otherwise items are fetched by id or key, kept if editing or matching the
        /// filter, and placed in a new collection whose context resumes the saved state and token
        /// but has no request, so the first load builds one and reloads if the online flag changed.
        /// </summary>
        public async Task SetSerializedStateAsync(SerializedStateData ssd)
        {
            if (ssd != null)
            {
                _pageSize = ssd.PageSize;
                _appendLoadingTag = ssd.AppendLoadingTag;
                _prefetchAll = ssd.PrefetchAll;
                IsManualLoading = ssd.IsManualLoading;
                RecordCount = ssd.RecordCount;

                _items = null;
                _itemsObservers.Clear();

                if (ssd.Items != null)
                {
                    var col = new CollectionWithIncrementalLoadingSupport(this);

                    for (var i = 0; i < ssd.Items.Length; i++)
                    {
                        var itemId = ssd.Items[i];
                        DataItem di;
                        if (itemId != 0)
                        {
                            di = await _mh.Data.GetDataItemAsync(itemId).ConfigureAwait(false);
                        }
                        else
                        {
                            di = await _mh.Data.GetDataItemAsync(ssd.Keys[i], false, false).ConfigureAwait(false);
                        }

                        if (di != null && (di.IsEditing || await IsFilterMatchAsync(di).ConfigureAwait(false)))
                        {
                            col.Add(di);
                        }
                    }

                    // LastRequestId takes the saved RequestId so the next context numbers above
                    // it. Example: saved RequestId 6 and FilledRequestId 7; the next context gets
                    // 8 and fills as 9, which passes the FilledRequestId check.
                    col.CurrentDataSourceContext = new DataSourceContext(_mh) { State = (DataSourceState)ssd.ContextState, IsOnline = ssd.IsOnline, ContinuationToken = ssd.ContinuationToken, RequestId = ssd.RequestId };

                    col.LastRequestId = ssd.RequestId;
                    col.FilledRequestId = ssd.FilledRequestId;

                    IsEmpty = col.Count == 0;

                    // Appends the loading tag only if the restored state still has more items to
                    // load.
                    col.OnAfterRestoreState();
                    RegisterObservers(col);

                    col.IsEnabled = ssd.IsEnabled;

                    _items = col;
                    CalcContainedItemIds();
                }
            }
        }

        /// <summary>
        /// Held weakly so the loader does not keep the view alive.
        /// </summary>
        private WeakReference<View> _attachedDestination;

        private View AttachedDestination
        {
            get
            {
                View res = null;
                _attachedDestination?.TryGetTarget(out res);
                return res;
            }
            set { _attachedDestination = value != null ? new WeakReference<View>(value) : null; }
        }

        /// <summary>
        /// Only ListView has a known items source property here; any other view gets null.
        /// </summary>
        public static BindableProperty GetListItemsSourceProperty(View lis)
        {
            BindableProperty res = null;
            if (lis is ListView)
            {
                res = ItemsView<Cell>.ItemsSourceProperty;
            }

            return res;
        }

        /// <summary>
        /// Binds the loader to one view and remembers it weakly. The destination is first detached
        /// so it starts without an old source. DynamicView shows the first item after one page;
        /// ObjectList takes StaticItems or Items and lends its StartLocation, which decides the
        /// reversed order of fills; Chart gets the view item's list model; other views get the
        /// items source property. Errors are shown rather than thrown.
        /// </summary>
        public void Attach(View destination = null)
        {
            try
            {
                Detach(destination);
                
                AttachedDestination = destination;

                if (destination != null)
                {
                    var lis = destination as DynamicView;
                    if (lis != null)
                    {
                        // Loads one page, then keeps the view's DataItem on the first item after
                        // every collection change; the subscription is stuck to the view.
                        async Task RunWhenCollectionChangedAsync()
                        {
                            await Items.LoadMoreAsync();

                            void UpdateDataItem()
                            {
                                SmartDispatcher.BeginInvoke(() => lis.DataItem = Items.FirstOrDefault());
                            }

                            Sticker.Stick(Items.SubscribeToCollectionChanged(UpdateDataItem), lis);
                            UpdateDataItem();
                        }

                        SmartDispatcher.CallLaterAsync(() => RunWhenCollectionChangedAsync());
                        return;
                    }

                    ObjectList list;

                    if ((list = destination as ObjectList) != null)
                    {
                        // StartLocation is taken before the collection is bound, so fills build
                        // the list in this view's order.
                        StartLocation = list.StartLocation;

                        if (StaticItems != null)
                        {
                            list.CurrentItemsSource = StaticItems;
                            return;
                        }

                        list.CurrentItemsSource = Items;
                        return;
                    }

                    var chart = destination as Chart;

                    if (chart != null)
                    {
                        if (ObjectViewItem.TryGetTarget(out var ovo))
                        {
                            chart.ObjectListViewModel = ovo.ObjectData.ObjectList;
                        }

                        return;
                    }

                    var listItemsSourceP = GetListItemsSourceProperty(destination);

                    if (StaticItems != null)
                    {
                        destination.SetValue(listItemsSourceP, StaticItems);
                        return;
                    }

                    destination.SetValue(listItemsSourceP, Items);
                }
            }
            catch (Exception ex)
            {
                _mh.Task.ShowException(ex);
            }
        }

        /// <summary>
        /// Forgets the attached view before clearing its source; with no attached view nothing
        /// happens.
        /// </summary>
        public void Detach()
        {
            try
            {
                var ad = AttachedDestination;
                if (ad == null)
                {
                    return;
                }

                AttachedDestination = null;

                Detach(ad);
            }
            catch (Exception ex)
            {
                _mh.Task.ShowException(ex);
            }
        }

        /// <summary>
        /// DynamicView loses both its data item and item, ObjectList its items source, and a
        /// ListView its ItemsSource when one is set.
        /// </summary>
        private void Detach(View destination)
        {
            if (destination != null)
            {
                if (destination is DynamicView dynamicView)
                {
                    dynamicView.DataItem = null;
                    dynamicView.Item = null;
                    return;
                }
                
                if (destination is ObjectList o)
                {
                    o.CurrentItemsSource = null;
                    return;
                }
                
                var listItemsSourceP = GetListItemsSourceProperty(destination);
                var listItemsSourceV = listItemsSourceP != null ? destination.GetValue(listItemsSourceP) : null;

                if (listItemsSourceV != null)
                {
                    destination.ClearValue(listItemsSourceP);
                }
            }
        }

        /// <summary>
        /// Collection-change subscriptions made by RegisterObservers, disposed with the loader and
        /// cleared on state restore.
        /// </summary>
        private readonly CompositeDisposable _itemsObservers = new CompositeDisposable();
    }
}
