using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// One running application: its model, user, translator, user experience, local cache and
    /// connection to the server, and whether it is online. An application whose id is
    /// Guid.Empty and that allows offline use runs on its local database with no server.
    /// Browser is the built-in service the start page runs in; DesignerService derives from it.
    /// </summary>
    public class ApplicationService : IDisposable
    {
        private static readonly Logger Log = LogManager.GetLogger("ApplicationService");

        #region Statics

        private static ApplicationService _browser;

        /// <summary>
        /// The service of the start and settings pages: an empty application (the settings page
        /// reads its privacy policy and support address), no user, no local cache.
        /// </summary>
        public static ApplicationService Browser => LazyInitializer.EnsureInitialized(ref _browser, () => new ApplicationService { IsBrowser = true, HasLocalCache = false, Application = new MobileApplication() });

        /// <summary>
        /// Application opened at start; Guid.Empty when the studio itself starts (see RunFromAppStudio).
        /// </summary>
        public static Guid? StartupApplicationId { get; set; }

        /// <summary>
        /// True when a studio on another machine started this client to run an application; its
        /// host sets it. The start page then stays empty and the link it was given is opened.
        /// </summary>
        public static bool RunFromAppStudio { get; set; }

        /// <summary>
        /// Service of the last log-on page, reused by the next one.
        /// </summary>
        public static ApplicationService LastLogonService { get; set; }

        private static readonly Dictionary<int, ApplicationService> _services = new Dictionary<int, ApplicationService>();

        /// <summary>
        /// The service of the application the page's query string names (controller, application
        /// id, user): an open one, or one opened from the installed application's settings. A
        /// query string naming no application gives Browser (the log-on page then creates its
        /// own service). Null when the application is not installed (a settings page then runs in
        /// the service of its open log-on page), or when the page needs a complete application and
        /// the service has only the log-on part.
        /// </summary>
        public static async Task<ApplicationService> FromPageStateAsync(QueryString qs, Dictionary<string, object> data, bool isCompleteApplicationRequired, bool isSettingsPage, string pageName)
        {
            var appId = qs[QueryStringExtensions.ApplicationServiceApplicationId];
            if (appId == null) {
                return Browser;
            }
            var controllerAddress = qs[QueryStringExtensions.ApplicationServiceControllerAddress];
            var userName = qs[QueryStringExtensions.ApplicationServiceUserName];
            var settingsContext = SettingsContext.Current;
            var settings = settingsContext.GetApplication(controllerAddress != null ? new Uri(controllerAddress) : settingsContext.System.DefaultControllerAddress, Guid.Parse(appId), userName);
            if (settings == null) {
                // The settings of an application open on its log-on page, not yet installed.
                var logon = LastLogonService;
                if (isSettingsPage && logon?.IsDisposed == false && logon.Application?.Id == Guid.Parse(appId)) {
                    return logon;
                }
                Log.Warn($"FromPageState: no application settings for {controllerAddress}/{appId}/{userName}, page {pageName}");
                return null;
            }
            ApplicationService service;
            lock (_services) {
                _services.TryGetValue(settings.LocalId, out service);
            }
            if (service == null || service.IsDisposed) {
                service = await CreateFromSettingsAsync(settings).ConfigureAwait(false);
                lock (_services) {
                    _services[settings.LocalId] = service;
                }
            }
            if (isCompleteApplicationRequired && !isSettingsPage && !service.IsCompleteApplication) {
                Log.Warn($"FromPageState: application {appId} is not complete, page {pageName}");
                return null;
            }
            return service;
        }

        /// <summary>
        /// Opens an installed application from its settings: reads its definition from the
        /// storage folder, restores the user and opens the local cache.
        /// </summary>
        public static async Task<ApplicationService> CreateFromSettingsAsync(ApplicationSettings settings)
        {
            var service = new ApplicationService {
                _localId = settings.LocalId,
                ControllerAddress = settings.ControllerAddress,
                AllowOnline = settings.AllowOnline,
                AllowOffline = settings.AllowOffline,
                _isOnline = settings.IsOnline && settings.AllowOnline,
                CurrentUserName = settings.UserName,
                IsCompleteApplication = true
            };
            service._whenIsOnlineChanged.OnNext(service._isOnline);
            var path = GetApplicationPath(settings);
            if (System.IO.File.Exists(path)) {
                using (var s = System.IO.File.OpenRead(path)) {
                    service.Application = await MobileApplication.LoadAsync(s).ConfigureAwait(false);
                }
            }
            if (service.Application == null) {
                throw MobileException.CreateError("Application definition not found: " + path);
            }
            service.Translator.InitializeFromCurrentCulture(settings.Language);
            if (service.CurrentUser == null && settings.UserName != null) {
                service.CurrentUser = service.Application.Users.FirstOrDefault(u => u.Name == settings.UserName) ?? new MobileUser { Name = settings.UserName };
            }
            var connection = service.Connection;
            if (connection != null) {
                connection.Configure(settings.Id, service.Translator.Language);
                if (service.IsOnline) {
                    connection.StartConnectionMonitor();
                }
            }
            if (service.HasLocalCache) {
                await service.LocalCache.InitAsync().ConfigureAwait(false);
                // Online (at once, or once switched online), the connection logs on again with the
                // saved credentials and tells the server the database state once connected; until
                // then data-cache reads wait.
                if (connection != null) {
                    service.WhenIsOnlineChanged.Where(online => online).Take(1).Subscribe(_ => SmartDispatcher.RunDetachedTask(async () => {
                        try {
                            await connection.InitDataCacheAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex) {
                            service.MobileHost.Task.ShowException(ex);
                        }
                    }));
                }
            }
            service.StartNotifications(false);
            return service;
        }

        /// <summary>
        /// A new service for the log-on page, not yet bound to an application.
        /// </summary>
        public static Task<ApplicationService> CreateAndInitializeAsync()
        {
            var service = new ApplicationService {
                ControllerAddress = SettingsContext.Current.System.DefaultControllerAddress,
                AllowOnline = true
            };
            return Task.FromResult(service);
        }

        /// <summary>
        /// Deletes the storage folder (local database, application file) of an installed
        /// application and its entry in the settings; its open service is disposed first.
        /// </summary>
        public static async Task ClearCacheAsync(int localId)
        {
            ApplicationService service;
            lock (_services) {
                _services.TryGetValue(localId, out service);
                _services.Remove(localId);
            }
            if (service != null) {
                await service.DisposeAsync().ConfigureAwait(false);
            }
            var path = ApplicationSettings.GetStoragePath(localId);
            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
            SettingsContext.Current.ClearApplication(localId);
        }

        /// <summary>
        /// The logo saved with an installed application (logo.png in its storage folder), or null.
        /// </summary>
        public static MobileImage GetApplicationLogoImage(int localId)
        {
            var path = Path.Combine(ApplicationSettings.GetStoragePath(localId), LogoFileName);
            if (!System.IO.File.Exists(path)) {
                return null;
            }
            return new MobileImage {
                Name = LogoFileName,
                DataType = "image/png",
                Data = System.IO.File.ReadAllBytes(path)
            };
        }

        private const string LogoFileName = "logo.png";
        private const string ApplicationFileName = "application.mcapp";

        /// <summary>
        /// The "Default" theme: a style for each standard style name (StyleNames), all based on
        /// Root, with the text sizes and weights of their role.
        /// </summary>
        public static MobileTheme CreateDefaultTheme()
        {
            var theme = new MobileTheme { Name = "Default" };
            void Add(string name, double fontSize, MobileStyleText.FontWeightEnum weight = MobileStyleText.FontWeightEnum.Default)
            {
                theme.Styles[name] = new MobileStyle {
                    BasedOn = name == StyleNames.Root ? null : StyleNames.Root,
                    Text = new MobileStyleText { FontSize = fontSize, FontWeightName = weight }
                };
            }
            Add(StyleNames.Root, 14, MobileStyleText.FontWeightEnum.Normal);
            Add(StyleNames.ViewHeader, 20, MobileStyleText.FontWeightEnum.Bold);
            Add(StyleNames.CollectionHeader, 16, MobileStyleText.FontWeightEnum.SemiBold);
            Add(StyleNames.TabHeader, 14);
            Add(StyleNames.SelectedTabHeader, 14, MobileStyleText.FontWeightEnum.Bold);
            Add(StyleNames.SectionHeader, 16, MobileStyleText.FontWeightEnum.SemiBold);
            Add(StyleNames.Data, 14);
            Add(StyleNames.SubData, 12);
            Add(StyleNames.Reference, 14);
            Add(StyleNames.BoldData, 14, MobileStyleText.FontWeightEnum.Bold);
            Add(StyleNames.SemiBoldData, 14, MobileStyleText.FontWeightEnum.SemiBold);
            Add(StyleNames.Tile, 14);
            Add(StyleNames.TileDescription, 12);
            Add(StyleNames.Tab, 14);
            Add(StyleNames.Grid, 14);
            Add(StyleNames.GridView, 14);
            Add(StyleNames.Header, 12);
            Add(StyleNames.Header1, 24, MobileStyleText.FontWeightEnum.Bold);
            Add(StyleNames.Header2, 20, MobileStyleText.FontWeightEnum.Bold);
            Add(StyleNames.Header3, 18, MobileStyleText.FontWeightEnum.SemiBold);
            Add(StyleNames.Header4, 16, MobileStyleText.FontWeightEnum.SemiBold);
            return theme;
        }

        /// <summary>
        /// Writes stored credentials (a contract in JSON) into the credentials record.
        /// </summary>
        public static async Task FillSavedCredentialsAsync(DataItem diCredentials, string credentials)
        {
            if (credentials == null) return;
            var contract = Newtonsoft.Json.JsonConvert.DeserializeObject<DataItemContract>(credentials);
            await diCredentials.SetPropertiesFromContractAsync(contract).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the credentials as a change of credentials (System.IsChange).
        /// </summary>
        public static async Task SetLogOn_IsChangeAsync(DataItem credentials)
        {
            var p = credentials?.GetProperty("System.IsChange", false);
            if (p != null) {
                await p.SetValueAsync(true).ConfigureAwait(false);
            }
        }

        private static long _lastRequestId;

        /// <summary>
        /// Logs a data request and returns its number for the matching result line.
        /// </summary>
        public static long? WriteDataRequestToLog(string source, GetDataRequest request, string continuationToken)
        {
            if (!Log.IsDebugEnabled) return null;
            var id = Interlocked.Increment(ref _lastRequestId);
            Log.Debug($"GetData #{id} {source}: {request.Query?.ObjectName} count={request.Count} token={continuationToken}");
            return id;
        }

        public static void WriteDataRequestResultToLog(long? requestId, GetDataResult result, string error = null)
        {
            if (requestId == null) return;
            if (error != null) {
                Log.Debug($"GetData #{requestId} failed: {error}");
            }
            else {
                Log.Debug($"GetData #{requestId}: {result?.Items.Count} items, total {result?.TotalCount}, token {result?.ContinuationToken}");
            }
        }

        #endregion Statics

        #region Construction

        private MobileHost _mobileHost;
        private Translator _translator;
        private IUserExperience _userExperience;
        private LocalCache _localCache;
        private ApplicationHubClient _connection;
        private DataItemCache _dataItemCache;
        private DataItemKeyCache _dataItemKeyCache;
        private SchemaCache _schemaCache;
        private ConflictResolver _conflictResolver;
        private VisualStateManager _visualStateManager;
        private int _localId;
        private bool _isOnline;
        private LogOnState _logOnState;
        private readonly BehaviorSubject<bool> _whenIsOnlineChanged = new BehaviorSubject<bool>(false);
        private readonly Subject<LogOnState> _whenLogOnStateChanged = new Subject<LogOnState>();
        private readonly Subject<int> _whenAdvanceSelector = new Subject<int>();
        private readonly TaskCompletionSource<bool> _whenCurrentUserReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Dictionary<int, DataItem> _extraItems = new Dictionary<int, DataItem>();
        private readonly HashSet<int> _hiddenItems = new HashSet<int>();
        private readonly List<IDataLoader> _offlineDataLoaders = new List<IDataLoader>();
        private MobileUser _currentUser;
        private NotificationService _notificationService;

        public ApplicationService()
        {
        }

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public bool IsBrowser { get; private set; }

        public bool IsDisposed { get; private set; }

        public ApplicationService ParentService { get; set; }

        public MobileApplication Application { get; set; }

        /// <summary>
        /// The host of the service; created on first use, so a derived service can prepare its
        /// data source first.
        /// </summary>
        public MobileHost MobileHost => LazyInitializer.EnsureInitialized(ref _mobileHost, () => new MobileHost(this));

        public Translator Translator => LazyInitializer.EnsureInitialized(ref _translator, () => new Translator(MobileHost));

        /// <summary>
        /// The user experience the program registered (IUserExperience), bound to this service.
        /// </summary>
        public IUserExperience UserExperience {
            get {
                if (_userExperience == null) {
                    var ux = ServiceProvider.Instance.GetServices<IUserExperience>(false);
                    if (ux != null) {
                        ux.Service = this;
                        _userExperience = ux;
                    }
                }
                return _userExperience;
            }
            set {
                _userExperience = value;
                if (value != null) value.Service = this;
            }
        }

        /// <summary>
        /// Creates the data access of a host; the designer returns its own.
        /// </summary>
        public virtual MobileData OnGetMobileData(MobileHost mobileHost) => null;

        #endregion Construction

        #region Application

        public Uri ControllerAddress { get; set; }

        /// <summary>
        /// Session of the last log-on, as the server sent it.
        /// </summary>
        public byte[] SessionId { get; set; }

        public bool IsCompleteApplication { get; set; }

        public string ApplicationTitle => Application?.tidDisplayName != null ? Translator[Application.tidDisplayName] : Application?.Name;

        public MobileTheme CurrentTheme => Application?.GetDefaultTheme() ?? LazyInitializer.EnsureInitialized(ref _defaultTheme, CreateDefaultTheme);

        private MobileTheme _defaultTheme;

        private IDataFactory _dataFactory;

        /// <summary>
        /// Where records of the application are saved: the local cache unless another source
        /// (the designer's data) is set.
        /// </summary>
        public IDataFactory DataFactory {
            get => _dataFactory ?? LocalCache;
            set => _dataFactory = value;
        }

        public Dictionary<string, object> RuntimeVariables { get; } = new Dictionary<string, object>();

        public object PrivateClipboardContent { get; set; }

        public bool PrivateClipboardMoveOperation { get; set; }

        public VisualStateManager VisualStateManager => LazyInitializer.EnsureInitialized(ref _visualStateManager, () => new VisualStateManager());

        public ApplicationSettings GetApplicationSettings()
        {
            if (IsBrowser) return null;
            if (_localId != 0) {
                return SettingsContext.Current.GetApplication(_localId);
            }
            if (Application == null || ControllerAddress == null || CurrentUserName == null) {
                return null;
            }
            var settings = SettingsContext.Current.GetApplication(ControllerAddress, Application.Id, CurrentUserName);
            if (settings != null) {
                _localId = settings.LocalId;
            }
            return settings;
        }

        /// <summary>
        /// Id of the application in the local settings (its folder under Apps).
        /// </summary>
        public int ApplicationLocalId => _localId;

        /// <summary>
        /// Storage folder of the application ({root}/Apps/{LocalId}); the browser and a service
        /// without installed settings use the storage root.
        /// </summary>
        public string StoragePath {
            get {
                var settings = GetApplicationSettings();
                var path = settings?.StoragePath ?? MobileHost.Configuration.StorageRootDirectory;
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public string GetApplicationPath() => Path.Combine(StoragePath, ApplicationFileName);

        /// <summary>
        /// The file of an installed application's definition, in its storage folder.
        /// </summary>
        public static string GetApplicationPath(ApplicationSettings settings) => Path.Combine(settings.StoragePath, ApplicationFileName);

        public Task<Uri> GetApplicationLogoUriAsync(bool allowDownload)
        {
            var settings = GetApplicationSettings();
            if (settings == null) return Task.FromResult<Uri>(null);
            var path = Path.Combine(settings.StoragePath, LogoFileName);
            return Task.FromResult(System.IO.File.Exists(path) ? new Uri(path) : null);
        }

        protected virtual bool IsObjectReadOnly(string objectName) => false;

        public bool AllowClearCache => !IsBrowser && HasLocalCache;

        /// <summary>
        /// Asked before the application closes; the base service always allows it.
        /// </summary>
        public virtual Task<bool> ConfirmApplicationCloseAsync() => Task.FromResult(true);

        public void AdvanceSelector(int id) => _whenAdvanceSelector.OnNext(id);

        public IObservable<int> WhenAdvanceSelector => _whenAdvanceSelector;

        #endregion Application

        #region User

        public MobileUser CurrentUser {
            get => _currentUser;
            set {
                _currentUser = value;
                if (value != null) {
                    CurrentUserName = value.Name;
                    _whenCurrentUserReady.TrySetResult(true);
                }
            }
        }

        public string CurrentUserName { get; private set; }

        public Task WhenCurrentUserReady => _whenCurrentUserReady.Task;

        public Task<MobileUser> GetCurrentUserAsync() => Task.FromResult(CurrentUser);

        /// <summary>
        /// A service without an application user (the browser, a log-on page) works with public
        /// data only.
        /// </summary>
        public bool IsPublicAccess => IsBrowser || (CurrentUser == null && CurrentUserName == null);

        public Task<bool> GetAllowChangeCredentialsAsync()
        {
            return Task.FromResult(!IsBrowser && AllowOnline && Application?.Id != Guid.Empty);
        }

        #endregion User

        #region Online state

        public bool AllowOnline { get; set; }

        public bool AllowOffline { get; set; }

        public bool AllowSwitchOnlineOffline => AllowOnline && AllowOffline;

        public bool IsOnline => _isOnline;

        public IObservable<bool> WhenIsOnlineChanged => _whenIsOnlineChanged.DistinctUntilChanged();

        /// <summary>
        /// Switches online or offline (online only where allowed) and keeps the choice in the
        /// application's settings.
        /// </summary>
        public void SetIsOnline(bool online, string context)
        {
            if (online && !AllowOnline) {
                online = false;
            }
            Log.Info($"SetIsOnline {online} ({context})");
            if (_isOnline == online) return;
            _isOnline = online;
            var connection = _connection;
            if (connection != null) {
                if (online) connection.StartConnectionMonitor();
                else connection.StopConnectionMonitor();
            }
            var settings = GetApplicationSettings();
            if (settings != null && settings.IsOnline != online) {
                settings.IsOnline = online;
                SettingsContext.Current.InsertOrReplace(settings);
            }
            _whenIsOnlineChanged.OnNext(online);
        }

        public LogOnState LogOnState {
            get => _logOnState;
            private set {
                if (_logOnState == value) return;
                _logOnState = value;
                _whenLogOnStateChanged.OnNext(value);
            }
        }

        public IObservable<LogOnState> WhenLogOnStateChanged => _whenLogOnStateChanged;

        public bool IsOnlineAndStableLogOnState => IsOnline && LogOnState == LogOnState.SignedIn;

        /// <summary>
        /// The connection to the application's server; the browser service has none. An
        /// application not allowed online has one that never goes online (the progress view reads it).
        /// </summary>
        public ApplicationHubClient Connection {
            get {
                if (_connection == null && !IsBrowser) {
                    LazyInitializer.EnsureInitialized(ref _connection, () => new ApplicationHubClient(this));
                }
                return _connection;
            }
        }

        #endregion Online state

        #region Caches

        public bool HasLocalCache { get; set; } = true;

        public LocalCache LocalCache {
            get {
                if (_localCache == null && HasLocalCache && !IsBrowser && Application != null && !IsPublicAccess) {
                    LazyInitializer.EnsureInitialized(ref _localCache, () => new LocalCache(this));
                }
                return _localCache;
            }
        }

        public DataItemCache DataItemCache => LazyInitializer.EnsureInitialized(ref _dataItemCache, () => new DataItemCache(this));

        public DataItemKeyCache DataItemKeyCache => LazyInitializer.EnsureInitialized(ref _dataItemKeyCache, () => new DataItemKeyCache(this));

        public SchemaCache SchemaCache => LazyInitializer.EnsureInitialized(ref _schemaCache, () => new SchemaCache(this, _localCache?.DatabaseSynchronizer));

        public ConflictResolver ConflictResolver => LazyInitializer.EnsureInitialized(ref _conflictResolver, () => new ConflictResolver(this));

        /// <summary>
        /// Gate around the start and end of edits and the registration of extra items.
        /// </summary>
        public SemaphoreSafe IsEditingAndExtraItemsAllowed { get; } = new SemaphoreSafe(1, 1);

        public List<DataItem> EditingItems { get; } = new List<DataItem>();

        private static int _lastExtraItemId;

        /// <summary>
        /// Registers a record that lives outside the data (a settings record, a dialog) so that
        /// reads by its id find it.
        /// </summary>
        public async Task RegisterExtraItemAsync(DataItem di)
        {
            if (di.Id == 0) {
                // Extra items take negative ids, which no stored record has.
                di.Id = Interlocked.Decrement(ref _lastExtraItemId);
            }
            await IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(false);
            try {
                _extraItems[di.Id] = di;
            }
            finally {
                IsEditingAndExtraItemsAllowed.Release();
            }
        }

        public async Task UnregisterExtraItemAsync(int id)
        {
            await IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(false);
            try {
                _extraItems.Remove(id);
            }
            finally {
                IsEditingAndExtraItemsAllowed.Release();
            }
        }

        public async Task<DataItem> TryGetRegisteredExtraItemAsync(int id)
        {
            await IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(false);
            try {
                _extraItems.TryGetValue(id, out var di);
                return di;
            }
            finally {
                IsEditingAndExtraItemsAllowed.Release();
            }
        }

        /// <summary>
        /// A record created by an activity that lists must not show yet.
        /// </summary>
        public void HideItem(int id)
        {
            lock (_hiddenItems) {
                _hiddenItems.Add(id);
            }
        }

        public bool IsItemHidden(int id)
        {
            lock (_hiddenItems) {
                return _hiddenItems.Contains(id);
            }
        }

        /// <summary>
        /// The record to show for one read from a list: a record whose data waits in the delayed
        /// import is imported into the local database first; otherwise the instance already in
        /// memory, so that every page works on one instance; else the record as read, given this
        /// service's host. Null (a record without id) keeps the record as read.
        /// </summary>
        public async Task<DataItem> GetImportedDataItemAsync(DataItem di)
        {
            if (di.Id == 0) return null;
            if (di.IsDelayedImport && _localCache != null) {
                return await _localCache.GetDataItemAsync(di.Id).ConfigureAwait(false);
            }
            var cached = await DataItemCache.GetDataItemAsync(di.Id).ConfigureAwait(false);
            if (cached != null) return cached;
            di.MobileHost = MobileHost;
            return di;
        }

        public bool GetIsFastGetData(string objectName) => !IsOnline && _localCache != null;

        /// <summary>
        /// Records read from a list but not yet imported stay in the delayed import cache while a
        /// list holds them.
        /// </summary>
        public void LocalCache_AddReferenceToDelayedImport(int[] ids)
        {
            var cache = _localCache?.DelayedImportCache;
            if (cache == null) return;
            foreach (var id in ids) {
                cache.AddReferenceToDelayedImport(id);
            }
        }

        public void LocalCache_ReleaseDelayedImport(int[] ids)
        {
            var cache = _localCache?.DelayedImportCache;
            if (cache == null) return;
            foreach (var id in ids) {
                cache.ReleaseDelayedImport(id);
            }
        }

        public void RegisterOfflineDataLoader(IDataLoader dataLoader)
        {
            lock (_offlineDataLoaders) {
                if (!_offlineDataLoaders.Contains(dataLoader)) {
                    _offlineDataLoaders.Add(dataLoader);
                }
            }
        }

        /// <summary>
        /// Drops the records held in memory (on a new log-on).
        /// </summary>
        public Task ClearMemoryCacheAsync()
        {
            _dataItemCache?.Clear();
            lock (_extraItems) {
                _extraItems.Clear();
            }
            return Task.CompletedTask;
        }

        public async Task InvalidateSchemaAsync(string objectName)
        {
            DataItemCache.InvalidateSchema(objectName);
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes this application's local database and memory caches. A new database is made
        /// at once and, online, the server told its state, as at log-on: until then the server
        /// gives the records the ids of the deleted one.
        /// </summary>
        public async Task ClearCacheAsync()
        {
            await ClearMemoryCacheAsync().ConfigureAwait(false);
            var lc = _localCache;
            _localCache = null;
            if (lc != null) {
                await lc.DeleteDatabaseAsync().ConfigureAwait(false);
                await lc.DisposeAsync().ConfigureAwait(false);
                await LocalCache.InitAsync().ConfigureAwait(false);
                await SynchronizeAsync(null).ConfigureAwait(false);
                if (Connection != null && Connection.IsMonitorActive)
                    await Connection.InitDataCacheAsync().ConfigureAwait(false);
            }
        }

        #endregion Caches

        #region Recent items

        private readonly List<int> _recentItems = new List<int>();

        public void AddRecentItem(DataItem di)
        {
            if (di == null || !di.IsPersistent) return;
            lock (_recentItems) {
                _recentItems.Remove(di.Id);
                _recentItems.Insert(0, di.Id);
                if (_recentItems.Count > 100) {
                    _recentItems.RemoveAt(_recentItems.Count - 1);
                }
            }
        }

        public async Task<List<DataItem>> GetRecentItemsAsync(int count)
        {
            int[] ids;
            lock (_recentItems) {
                ids = _recentItems.ToArray();
            }
            var result = new List<DataItem>();
            foreach (var id in ids) {
                if (result.Count >= count) break;
                try {
                    var di = await MobileHost.Data.GetDataItemAsync(id).ConfigureAwait(false);
                    if (di != null && !di.IsDeleted) result.Add(di);
                }
                catch (Exception ex) {
                    Log.Warn(ex, "Recent item " + id);
                }
            }
            return result;
        }

        #endregion Recent items

        #region Permissions

        /// <summary>
        /// The user's roles decide; a service without a user (the designer's own data, an
        /// offline workspace) allows everything that is not read-only.
        /// </summary>
        private async Task<bool> HasPermissionAsync(MobileObject mo, MobilePermissionName name, string specialName = null, DataItem parent = null, NavigationPath np = null)
        {
            if (mo == null) return false;
            if (name != MobilePermissionName.Read && IsObjectReadOnly(mo.Name)) return false;
            var user = CurrentUser;
            if (user == null) return true;
            return await user.CheckPermissionAsync(MobileHost, mo, name, specialName, parent, np).ConfigureAwait(false);
        }

        public Task<bool> AllowReadDataItemAsync(MobileObject mo, DataItem parent = null, NavigationPath np = null)
            => HasPermissionAsync(mo, MobilePermissionName.Read, null, parent, np);

        public Task<bool> AllowCreateDataItemAsync(MobileObject mo, DataItem parent, NavigationPath np)
            => HasPermissionAsync(mo, MobilePermissionName.Create, null, parent, np);

        public Task<bool> AllowEditDataItemAsync(DataItem di, bool isDelete, DataItem parent, NavigationPath np)
            => HasPermissionAsync(di?.MobileObject, isDelete ? MobilePermissionName.Delete : MobilePermissionName.Update, null, parent, np);

        public Task<bool> AllowDeleteDataItemAsync(DataItem di, DataItem parent, NavigationPath np)
            => HasPermissionAsync(di?.MobileObject, MobilePermissionName.Delete, null, parent, np);

        public Task<bool> HasSpecialPermissionDataItemAsync(DataItem di, string menuName, DataItem parent, NavigationPath np)
            => HasPermissionAsync(di?.MobileObject, MobilePermissionName.Special, menuName, parent, np);

        /// <summary>
        /// The objects a new record of the list can be made of: the list's object when the user
        /// may create it.
        /// </summary>
        public async Task<List<MobileObject>> GetObjectsToCreateDataItemAsync(MobileObject mo, DataItem parent, NavigationPath np)
        {
            var result = new List<MobileObject>();
            if (mo != null && await AllowCreateDataItemAsync(mo, parent, np).ConfigureAwait(false)) {
                result.Add(mo);
            }
            return result;
        }

        /// <summary>
        /// Asks for the parameters that have no value (and are visible); with the cache the
        /// answers are kept for the next time. False when the user cancels.
        /// </summary>
        public async Task<bool> ShowParametersDialogAsync(Dictionary<string, string> parameters, bool useParametersCache = false, Func<string, bool> isParameterVisible = null)
        {
            if (parameters == null) return true;
            foreach (var name in parameters.Keys.ToList()) {
                if (!string.IsNullOrEmpty(parameters[name]) || (isParameterVisible != null && !isParameterVisible(name))) {
                    continue;
                }
                var cacheKey = "Parameter:" + name;
                if (useParametersCache) {
                    lock (RuntimeVariables) {
                        if (RuntimeVariables.TryGetValue(cacheKey, out var cached)) {
                            parameters[name] = cached as string;
                            continue;
                        }
                    }
                }
                var value = await MobileHost.Task.InputDialogAsync(name, Translator["!Menu.OK"], Translator["!Menu.Cancel"]).ConfigureAwait(false);
                if (value == null) {
                    return false;
                }
                parameters[name] = value;
                if (useParametersCache) {
                    lock (RuntimeVariables) {
                        RuntimeVariables[cacheKey] = value;
                    }
                }
            }
            return true;
        }

        #endregion Permissions

        #region Log on

        /// <summary>
        /// Loads the log-on application (from the extension the program registered for the
        /// adapter, else from the server) and returns a new credentials record of its log-on
        /// object; the adapter and worker the user logs on with go into its log-on data source.
        /// </summary>
        public async Task<DataItem> PrepareLogOnAsync(Guid applicationId, string adapterId, string workerAddress, string language)
        {
            LogOnState = LogOnState.SigningIn;
            if (Application == null || Application.Id != applicationId) {
                var extension = ServiceProvider.Instance.GetServices<IApplicationExtensionFactory>(false)?.GetFromAdapterId(adapterId);
                if (extension != null) {
                    Application = await extension.GetLogOnApplicationAsync().ConfigureAwait(false);
                }
                else {
                    if (Connection == null) {
                        throw MobileException.CreateError("No connection for application " + applicationId);
                    }
                    Connection.StartConnectionMonitor();
                    Application = await Connection.GetLogOnApplicationAsync().ConfigureAwait(false);
                }
                _translator = null;
            }
            Translator.InitializeFromCurrentCulture(language);
            var dataSource = Application.LogOnConfiguration.DataSource;
            if (adapterId != null) dataSource.AdapterId = adapterId;
            if (workerAddress != null) dataSource.WorkerAddress = workerAddress;
            var mo = Application.GetObject(dataSource.ObjectName);
            var di = await mo.CreateDataItemAsync(MobileHost).ConfigureAwait(false);
            await RegisterExtraItemAsync(di).ConfigureAwait(false);
            LogOnState = LogOnState.SignedOut;
            return di;
        }

        private async Task<LogOnResponse> SendLogOnAsync(DataItem credentials, LogOnType type)
        {
            var req = new LogOnRequest {
                ControllerAddress = ControllerAddress?.ToString(),
                ApplicationId = Application.Id,
                DeviceId = MobileHost.DeviceId,
                DeviceName = MobileHost.Configuration.DeviceName,
                Platform = MobileHost.Platform,
                Language = Translator.Language,
                Type = type,
                Data = await credentials.ToDataItemContractAsync().ConfigureAwait(false)
            };
            return await Connection.LogOnAsync(req, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Logs on with the credentials: the server returns the user and the session; the
        /// application's settings are stored and its definition loaded.
        /// </summary>
        public async Task LogOnAsync(DataItem credentials)
        {
            LogOnState = LogOnState.SigningIn;
            try {
                var response = await SendLogOnAsync(credentials, LogOnType.Default).ConfigureAwait(false);
                SessionId = response.SessionId;
                CurrentUser = response.User;
                var userName = response.User?.Name ?? await credentials.GetStringAsync(Application.LogOnConfiguration.DataSource.UserNameParameterName).ConfigureAwait(false);
                CurrentUserName = userName;
                var settings = SettingsContext.Current.GetApplication(ControllerAddress, Application.Id, userName) ?? new ApplicationSettings {
                    ControllerAddress = ControllerAddress,
                    Id = Application.Id,
                    UserName = userName,
                    AllowOnline = true,
                    IsOnline = true
                };
                settings.Credentials = Newtonsoft.Json.JsonConvert.SerializeObject(await credentials.ToDataItemContractAsync().ConfigureAwait(false));
                settings.Language = Translator.Language;
                SettingsContext.Current.InsertOrReplace(settings);
                settings = SettingsContext.Current.GetApplication(ControllerAddress, Application.Id, userName);
                _localId = settings.LocalId;
                AllowOnline = settings.AllowOnline;
                AllowOffline = settings.AllowOffline;
                SetIsOnline(true, "LogOn");
                // The server sends the application the user works with; without a newer one the
                // application held stays.
                var executeApplication = await Connection.GetExecuteApplicationAsync().ConfigureAwait(false);
                if (executeApplication != null && executeApplication != Application) {
                    Application = executeApplication;
                    _translator = null;
                }
                IsCompleteApplication = true;
                // The start page and the settings show the application by its name and user.
                settings.FillDescription(Translator, Application);
                SettingsContext.Current.InsertOrReplace(settings);
                LogOnState = LogOnState.SignedIn;
                lock (_services) {
                    _services[_localId] = this;
                }
                if (HasLocalCache) {
                    await LocalCache.InitAsync().ConfigureAwait(false);
                    // The local database exists before the server is told its state; once told,
                    // the connection's data cache is ready (ApplicationHubClient.InitDataCacheAsync).
                    await SynchronizeAsync(null).ConfigureAwait(false);
                    if (Connection != null && Connection.IsMonitorActive)
                        await Connection.InitDataCacheAsync().ConfigureAwait(false);
                }
                StartNotifications(true);
            }
            catch {
                LogOnState = LogOnState.SignedOut;
                throw;
            }
        }

        /// <summary>
        /// The stored credentials of the application as a credentials record, for a new log-on.
        /// </summary>
        public async Task<DataItem> GetReLogOnCredentialsAsync(ApplicationSettings settings, bool isShowErrors)
        {
            try {
                var objectName = Application.LogOnConfiguration.DataSource.ObjectName;
                var di = await Application.GetObject(objectName).CreateDataItemAsync(MobileHost).ConfigureAwait(false);
                await FillSavedCredentialsAsync(di, settings?.Credentials).ConfigureAwait(false);
                return di;
            }
            catch (Exception ex) {
                if (isShowErrors) MobileHost.Task.ShowException(ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the message of an access-denied error into the credentials (System.Message);
        /// false for other errors.
        /// </summary>
        public async Task<bool> FillLogOnMessageAsync(Exception ex, DataItem credentials)
        {
            if (ex is MobileException mex && mex.IsAccessDenied) {
                var p = credentials?.GetProperty("System.Message", false);
                if (p != null) {
                    await p.SetValueAsync(mex.GetTranslatedMessage(MobileHost)).ConfigureAwait(false);
                }
                return true;
            }
            return false;
        }

        public async Task<bool> RegisterNewUserAsync(Guid applicationId, DataItem registration)
        {
            var response = await SendLogOnAsync(registration, LogOnType.Registration).ConfigureAwait(false);
            if (response.RegistrationCredentials != null && Application.LogOnConfiguration.AutoLogonAfterRegistration) {
                var di = await Application.GetObject(response.RegistrationCredentials.ObjectName).CreateDataItemAsync(MobileHost).ConfigureAwait(false);
                await di.SetPropertiesFromContractAsync(response.RegistrationCredentials).ConfigureAwait(false);
                await LogOnAsync(di).ConfigureAwait(false);
            }
            return true;
        }

        public async Task<bool> RecoverPasswordAsync(Guid applicationId, DataItem recovery)
        {
            var response = await SendLogOnAsync(recovery, LogOnType.PasswordRecovery).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(response.WelcomeMessage)) {
                await MobileHost.Task.ShowMessageAsync(response.WelcomeMessage).ConfigureAwait(false);
            }
            return true;
        }

        #endregion Log on

        #region Synchronisation

        /// <summary>
        /// First filling of the local database: a missing database is created from the model (an
        /// application with no server stays with it empty); with bulk import settings the
        /// server's records of those settings are imported.
        /// </summary>
        public async Task SynchronizeAsync(BulkImportSettings bulkImportSettings)
        {
            var lc = LocalCache;
            if (lc == null) return;
            if (!lc.DatabaseSynchronizer.DatabaseExists) {
                using (var importer = new DatabaseImporter(lc.DatabaseSynchronizer)) {
                    await importer.CreateDatabaseModelAsync(lc.Metadata).ConfigureAwait(false);
                }
            }
            if (bulkImportSettings != null && AllowOnline && Connection != null) {
                var response = await Connection.SynchronizeAsync(new WorkerSynchronizeRequest {
                    BulkImportSettings = bulkImportSettings
                }).ConfigureAwait(false);
                await lc.ImportRefreshedObjectsAsync(response.RefreshedObjects).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// After local changes were synchronised the lists are refreshed.
        /// </summary>
        public void OnAfterSynchronize()
        {
            lock (_offlineDataLoaders) {
                foreach (var dl in _offlineDataLoaders) {
                    SmartDispatcher.RunDetachedTask(dl.LoadFromStartAsync);
                }
            }
        }

        #endregion Synchronisation

        /// <summary>
        /// Starts the notifications the application configures (toasts of matching records) for
        /// its user; a new start replaces the running one.
        /// </summary>
        private void StartNotifications(bool afterLogon)
        {
            _notificationService?.Dispose();
            _notificationService = null;
            if (Application?.NotificationConfigurations.Count > 0) {
                _notificationService = new NotificationService(this, afterLogon);
            }
        }

        #region Dispose

        public async Task DisposeAsync()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            var lc = _localCache;
            if (lc != null) {
                await lc.DisposeAsync().ConfigureAwait(false);
            }
            _notificationService?.Dispose();
            _connection?.Dispose();
            _dataItemCache?.Dispose();
            _mobileHost?.Dispose();
        }

        public void Dispose()
        {
            SmartDispatcher.RunDetachedTask(DisposeAsync);
        }

        #endregion Dispose
    }
}
