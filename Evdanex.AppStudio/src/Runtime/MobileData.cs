using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// The records of a host (MobileHost.Data). Reads go to the server while the application is
    /// online and to its local cache otherwise; the designer overrides the On… members to serve
    /// its own objects.
    /// </summary>
    public class MobileData : ViewModelBase, IDisposable
    {
        private readonly MobileHost _mh;
        private MobileFile _file;

        public MobileData(MobileHost mh)
        {
            _mh = mh;
        }

        public virtual void Dispose()
        {
        }

        public ApplicationService Service => _mh.ApplicationService;

        protected MobileHost MobileHost => _mh;

        public MobileFile File => LazyInitializer.EnsureInitialized(ref _file, () => new MobileFile(_mh));

        #region Reads

        public async Task<IGetDataContext> GetDataAsync(GetDataRequest request, string continuationToken = null, bool? online = null, bool importAll = false, CancellationToken ct = default)
        {
            var isOnline = online ?? _mh.IsOnline;
            var gdr = await OnGetDataAsync(request, continuationToken, isOnline, importAll, ct).ConfigureAwait(false);
            return await GetDataContext.CreateAsync(Service, gdr).ConfigureAwait(false);
        }

        /// <summary>
        /// Online requests go through the connection, through the local cache's data cache unless
        /// the request asks to go directly online; offline ones (and every request of an
        /// application without a connection) to the local cache.
        /// </summary>
        protected virtual async Task<GetDataResult> OnGetDataAsync(GetDataRequest request, string continuationToken, bool prvOnline, bool importAll, CancellationToken ct)
        {
            var service = Service;
            if (prvOnline && service.AllowOnline && service.Connection != null) {
                // A details query goes out prepared: its parent's relation resolved into criteria,
                // or the parent's join values in ParentContract.
                if (request.Query is MobileQueryForDetails) {
                    request.Query = await request.Query.GetPreparedQueryAsync(_mh, request.Filter).ConfigureAwait(false);
                }
                return await service.Connection.GetDataAsync(request, continuationToken, service.IsPublicAccess, request.IsDataCache || (service.HasLocalCache && !request.IsDirectOnline), ct).ConfigureAwait(false);
            }
            var localCache = service.LocalCache;
            if (localCache == null) {
                return new GetDataResult();
            }
            return await localCache.GetDataAsync(request, continuationToken, importAll).ConfigureAwait(false);
        }

        public Task<DataItem> GetDataItemAsync(int id)
        {
            return OnGetDataItemAsync(id);
        }

        protected virtual async Task<DataItem> OnGetDataItemAsync(int id)
        {
            if (id == 0) {
                return null;
            }
            var service = Service;
            var di = await service.TryGetRegisteredExtraItemAsync(id).ConfigureAwait(false);
            if (di != null) {
                return di;
            }
            var localCache = service.LocalCache;
            if (localCache != null) {
                // A record the local database no longer holds (deleted) is null to the callers.
                try {
                    return await localCache.GetDataItemAsync(id).ConfigureAwait(false);
                }
                catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound)) {
                    return null;
                }
            }
            return await service.DataItemCache.GetDataItemAsync(id).ConfigureAwait(false);
        }

        public Task<DataItem> GetDataItemAsync(MobileQuery query, bool? online = null)
        {
            return OnGetDataItemAsync(query, online);
        }

        protected virtual async Task<DataItem> OnGetDataItemAsync(MobileQuery query, bool? online = null)
        {
            var gdc = await GetDataAsync(new GetDataRequest {
                Query = query,
                Count = 1,
                PageMaxCount = 1
            }, null, online, false).ConfigureAwait(false);
            using (gdc) {
                return await gdc.FirstOrDefaultAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The record of the key: from the memory cache when allowed, else read by a query on its
        /// key values (from the server when download is true).
        /// </summary>
        public async Task<DataItem> GetDataItemAsync(DataItemKey key, bool? download = null, bool useCache = true)
        {
            if (key == null) {
                return null;
            }
            if (useCache) {
                var di = await Service.DataItemCache.GetDataItemByKeyAsync(key).ConfigureAwait(false);
                if (di != null) {
                    return di;
                }
            }
            return await Service.DataItemKeyCache.GetDataItemAsync(key, download).ConfigureAwait(false);
        }

        /// <summary>
        /// All records of the query, read page by page (pageSize records a page, at most queryCount
        /// records, -1 for all).
        /// </summary>
        public Task<List<DataItem>> GetAllDataAsync(MobileQuery mq, Dictionary<string, string> parameters = null, bool? online = null, Func<bool> isValid = null, int queryCount = -1, int pageSize = 100)
        {
            return IMobileDataExtensions.GetAllDataAsync(this, mq, parameters, online, isValid, queryCount, pageSize);
        }

        /// <summary>
        /// All records under di along the navigation path (at most maxcount, -1 for all); with
        /// refresh each is read again from the server.
        /// </summary>
        public async Task<List<DataItem>> GetChildrenAsync(DataItem di, NavigationPath nav, Dictionary<string, string> parameters = null, bool? online = null, int maxcount = -1, bool forceIsDirect = false, Filter filter = null, bool refresh = false, int pageSize = 100)
        {
            var children = await IMobileDataExtensions.GetChildrenAsync(this, di, nav, parameters, online, maxcount, forceIsDirect, filter, pageSize).ConfigureAwait(false);
            if (refresh) {
                foreach (var child in children) {
                    await child.RefreshFromServerAsync().ConfigureAwait(false);
                }
            }
            return children;
        }

        /// <summary>
        /// The parent record of di along the navigation path (the path of the parent's object that
        /// leads to di's object).
        /// </summary>
        public async Task<DataItem> GetParentAsync(DataItem di, NavigationPath np, bool? online = null)
        {
            var join = np?.Relation?.Join;
            if (di == null || join == null) {
                return null;
            }
            var inverted = join.CloneInverted();
            var criteria = await Filter.CreateJoinAsync(di, inverted, false).ConfigureAwait(false);
            var query = new MobileQuery {
                ObjectName = join.LeftObjectName,
                Criteria = criteria
            };
            return await GetDataItemAsync(query, online).ConfigureAwait(false);
        }

        protected virtual async Task<MobileCall[]> OnGetCallsAsync(bool? initial, int itemId)
        {
            var localCache = Service.LocalCache;
            if (localCache == null) {
                return new MobileCall[0];
            }
            return (await localCache.GetCallsAsync(initial, itemId).ConfigureAwait(false)).ToArray();
        }

        public Task<MobileCall[]> GetCallsAsync(bool? initial, int itemId) => OnGetCallsAsync(initial, itemId);

        #endregion Reads

        #region Calls and actions

        /// <summary>
        /// Records a call of a server action as a system record; it runs on the server when the
        /// record is synchronised, and its result comes back in the record.
        /// </summary>
        public async Task<MobileCall> BeginInvokeAsync(bool isInitial, int itemId, string name, string[] parameters)
        {
            var mo = _mh.Application.GetObject(MobileSystemObjectName.Call);
            var di = await mo.CreateDataItemAsync(_mh).ConfigureAwait(false);
            await di.BeginEditAsync().ConfigureAwait(false);
            var call = new MobileCall(di);
            await call.SetIsInitialAsync(isInitial).ConfigureAwait(false);
            await call.SetItemIdAsync(itemId).ConfigureAwait(false);
            await call.SetNameAsync(name).ConfigureAwait(false);
            await call.SetParametersAsync(parameters).ConfigureAwait(false);
            await call.EndEditAsync().ConfigureAwait(false);
            return call;
        }

        #region Named lists

        private readonly Dictionary<string, WeakReference<IObjectListViewModel>> _lists = new Dictionary<string, WeakReference<IObjectListViewModel>>();

        /// <summary>
        /// Names a list of records shown by a view (its DataItemListViewHint name), so workflows
        /// reach it as "//Data/{name}"; the list is held weakly and a later list of the same name
        /// replaces it.
        /// </summary>
        public void RegisterList(string name, IObjectListViewModel list)
        {
            lock (_lists) {
                _lists[name ?? string.Empty] = new WeakReference<IObjectListViewModel>(list);
            }
        }

        private IObjectListViewModel GetList(string name)
        {
            lock (_lists) {
                if (_lists.TryGetValue(name ?? string.Empty, out var wr) && wr.TryGetTarget(out var list)) {
                    return list;
                }
                return null;
            }
        }

        /// <summary>
        /// The records of the named list (its loaded records, or only the selected ones); empty
        /// when no such list is shown.
        /// </summary>
        public async Task<List<DataItem>> GetDataAsync(string listName, bool selectedOnly)
        {
            var result = new List<DataItem>();
            var list = GetList(listName);
            if (list == null) {
                return result;
            }
            if (selectedOnly) {
                foreach (var r in list.SelectedItems.ToList()) {
                    var di = r.DataItem ?? await r.GetDataItemAsync(_mh).ConfigureAwait(false);
                    if (di != null) result.Add(di);
                }
            }
            else if (list.CurrentDataLoader != null) {
                result.AddRange(list.CurrentDataLoader.Items.Where(i => i != null));
            }
            return result;
        }

        /// <summary>
        /// Runs an action on the named list: Reload, Count, Create (a new record of the list),
        /// SelectAll, ClearSelection, Select and Deselect (the record given as key). Any other
        /// action is the name of a menu item of the record given as key.
        /// </summary>
        public async Task<object> DataActionAsync(string path, string action, Dictionary<string, object> parameters, object key)
        {
            var list = GetList(path);
            switch (action) {
                case "Reload":
                    list?.Reload();
                    return null;
                case "Count":
                    return list?.CurrentDataLoader?.Items.Count ?? 0;
                case "Create":
                    return list == null ? null : await list.CreateDataItemAsync().ConfigureAwait(false);
                case "SelectAll":
                    if (list != null) await list.SelectAllAsync().ConfigureAwait(false);
                    return null;
                case "ClearSelection":
                    list?.ClearSelection();
                    return null;
                case "Select":
                    if (list != null && key != null) list.Select(key);
                    return null;
                case "Deselect":
                    if (list != null && key != null) list.Deselect(key);
                    return null;
            }
            var di = key as DataItem;
            if (di == null && key is int id) {
                di = await GetDataItemAsync(id).ConfigureAwait(false);
            }
            else if (di == null && key is DataItemKey dik) {
                di = await GetDataItemAsync(dik).ConfigureAwait(false);
            }
            if (di == null) {
                throw MobileException.CreateDataItemNotFound(0, $"DataAction {path}/{action}");
            }
            return await di.InvokeMenuAsync(action, parameters).ConfigureAwait(false);
        }

        #endregion Named lists

        #endregion Calls and actions

        #region Files

        /// <summary>
        /// The content of the record's file under the binding (null for the default binding).
        /// </summary>
        public Task<byte[]> GetFileContentAsync(DataItem di, string bindingName = null)
        {
            return File.ReadAllBytesAsync(di, bindingName);
        }

        public Task SetFileContentAsync(DataItem di, string bindingName, byte[] content, string fileName, string contentType)
        {
            return File.WriteAllBytesAsync(di, bindingName, content, fileName, contentType);
        }

        /// <summary>
        /// Lets the user pick a file and stores its bytes in the binary property.
        /// </summary>
        public async Task SetBinaryFromFileAsync(DataItem di, string propertyName)
        {
            var sf = await Service.UserExperience.PickSingleFileAsync().ConfigureAwait(false);
            if (sf == null) {
                return;
            }
            using (sf) {
                await di[propertyName].SetValueAsync(sf.ReadBytes()).ConfigureAwait(false);
            }
        }

        #endregion Files

        #region Synchronisation

        public Task<int> GetChangesCountAsync()
        {
            var localCache = Service.LocalCache;
            return localCache == null ? Task.FromResult(0) : localCache.GetChangesCountAsync();
        }

        public IObservable<int> WhenChangesCountChanged => Service.LocalCache?.WhenChangesCountChanged ?? Observable.Empty<int>();

        private int _synchronizationConflictsCount;

        /// <summary>
        /// Number of records in conflict with the server, set by the conflict resolver after it
        /// recalculates the conflicts.
        /// </summary>
        public int SynchronizationConflictsCount {
            get => _synchronizationConflictsCount;
            set {
                if (_synchronizationConflictsCount == value) return;
                _synchronizationConflictsCount = value;
                OnPropertyChanged(nameof(SynchronizationConflictsCount));
            }
        }

        public async Task SynchronizeAsync()
        {
            var localCache = Service.LocalCache;
            if (localCache == null) {
                return;
            }
            await localCache.SynchronizationService.SynchronizeAsync().ConfigureAwait(false);
            // Then the changes other devices made since the last call are taken in.
            if (_mh.IsOnline && Service.Connection != null)
                await localCache.ImportRefreshedObjectsAsync(await Service.Connection.GetDataChangeAsync(CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts synchronising without waiting; errors are shown.
        /// </summary>
        public void Synchronize()
        {
            SmartDispatcher.RunDetachedTask(async () => {
                try {
                    await SynchronizeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) {
                    _mh.Task.ShowException(ex);
                }
            });
        }

        #endregion Synchronisation
    }
}
