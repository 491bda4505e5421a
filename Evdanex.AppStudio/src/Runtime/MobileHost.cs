/*
 * Per-application runtime host that ties a MobileTask, MobileData, MobileView and MobileLogger to
 * one ApplicationService and passes user, theme, online-state and translation queries on to that
 * service. Construction builds these parts in order. Data, View and Logger, together with the
 * settings subscriptions made later, go into one CompositeDisposable that Dispose releases.
 * GetSettingsAsync builds the Settings item under a semaphore, loads it from the stored
 * application settings through the nested SettingsDataFactory, and wires settings changes to cache
 * invalidation. The nested ProgressClass counts Begin/End pairs and shows progress only while at
 * least one pair is open.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions.DependencyInjection;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using TimeZoneConverter;

#endregion Using

namespace Evdanex.AppStudio.Runtime {
    /// <summary>
    /// Members that read ApplicationService without a null check (GetSystemImage, CurrentUser,
    /// Translator, IsOnline, LogOff and others) need the constructor that takes a service, because
    /// the parameterless one leaves it null.
    /// </summary>
    public class MobileHost : IDisposable, IDataSourceReader, IMobileHostServicesInternal {
        /// <summary>
        /// Owns Data, View, Logger and every settings value-changed subscription, so disposing the
        /// host ends them together.
        /// </summary>
        private readonly CompositeDisposable _cd = new CompositeDisposable();

        private static Extensions.IConfiguration _configuration;
        /// <summary>
        /// Resolved on first read and cached in the static field for all hosts. When the
        /// ServiceProvider call returns null, a DefaultConfiguration with empty paths and the
        /// WindowsDesktop platform is used and cached instead.
        /// </summary>
        public static Extensions.IConfiguration Configuration => _configuration ?? (_configuration = ServiceProvider.Instance.GetServices<Extensions.IConfiguration>(false) ?? new DefaultConfiguration());

        /// <summary>
        /// Chooses which side's action content is fetched; ExecuteApplicationWorkflowAsync passes
        /// it to GetActionContent.
        /// </summary>
        public bool IsClientLogicEnabled { get; set; } = MobileAction.DefaultMobileHostSide == MobileHostSide.Client;

        /// <summary>
        /// Initialised from the static Configuration, so creating the first host also triggers that
        /// resolution.
        /// </summary>
        public MobilePlatform Platform { get; set; } = Configuration.Platform;

        /// <summary>
        /// Counter per aggregator id, used by DelayedTaskAggregatorIdCheck and guarded by locking
        /// the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, int> _delayedTaskAggregatorIds = new Dictionary<string, int>();

        #region Constructors

        /// <summary>
        /// Leaves ApplicationService null, so Task gets a null service and Data falls back to a new
        /// MobileData.
        /// </summary>
        public MobileHost() {
            InitProperties();
        }

        public void Dispose() {
            _cd.Dispose();
        }

        /// <summary>
        /// Task is created first and is not added to _cd. Data comes from OnGetMobileData when the
        /// service supplies one, and otherwise from new MobileData(this).
        /// </summary>
        private void InitProperties() {
            Task = new MobileTask(this, ApplicationService);
            var applicationService = ApplicationService;
            var data = applicationService?.OnGetMobileData(this);
            try {
                Data = data ?? new MobileData(this);
                _cd.Add(Data);
                View = new MobileView(this);
                _cd.Add(View);
                Logger = new MobileLogger(this);
                _cd.Add(Logger);
            }
            catch {
                // Clear disposes whatever was already added, so a constructor that fails leaves no
                // live Data or View before the exception is rethrown.
                _cd.Clear();
                throw;
            }
        }

        public ApplicationService ApplicationService { get; }

        public MobileImage GetSystemImage(SystemImage si) {
            return ApplicationService.UserExperience.GetSystemImage(si);
        }

        /// <summary>
        /// The service is set before InitProperties, which reads it.
        /// </summary>
        public MobileHost(ApplicationService service) {
            ApplicationService = service;
            InitProperties();
        }

        #endregion Constructors

        public void LogInfo(string msg) {
            Log.Info(msg);
        }

        public void LogError(string msg) {
            Log.Error(msg);
        }

        #region Properties

        /// <summary>
        /// Set once in InitProperties.
        /// </summary>
        public MobileTask Task { get; private set; }

        public MobileData Data { get; private set; }

        public MobileView View { get; private set; }

        public MobileLogger Logger { get; private set; }

        public virtual MobileApplication Application => ApplicationService?.Application;

        // The designed application's records (a preview) are not records of the designer's data.
        public IDataFactory DataFactory => IsDesigned ? null : ApplicationService?.DataFactory;

        #endregion Properties

        #region Settings

        /// <summary>
        /// Binary semaphore so only one caller builds the settings item at a time; the others wait,
        /// then find the cached item.
        /// </summary>
        private readonly SemaphoreSafe _allowGetSettings = new SemaphoreSafe(1,1);

        /// <summary>
        /// Cached settings item, reused only for hosts that are not designed and only while it is
        /// not disposed.
        /// </summary>
        private DataItem _iMobileHostSettings;


        /// <summary>
        /// Returns the application's Settings item, or null when the application has no Settings
        /// object. A check before the semaphore and a second one after it stop two callers from
        /// both building the item. A designed host reuses nothing: each call builds a fresh item
        /// with calculations suspended, not read from stored settings and not registered.
        /// </summary>
        public async Task<DataItem> GetSettingsAsync() {
            var allowCacheWithDefaultValues = !IsDesigned;
            var imhs = _iMobileHostSettings;
            if (allowCacheWithDefaultValues && imhs != null && !imhs.IsDisposed) {
                return imhs;
            }

            var objSettings = Application?.GetObject(MobileSystemObjectName.Settings, false);
            if (objSettings == null) {
                return null;
            }

            // Waits at most 30 seconds for the semaphore; any failure of the wait, including
            // cancellation by that timeout, is reported as a deadlock exception.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try {
                await _allowGetSettings.WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch {
                throw new Exception("GetSettings deadlock");
            }

            try {
                imhs = _iMobileHostSettings;
                if (allowCacheWithDefaultValues && imhs != null && !imhs.IsDisposed) {
                    return imhs;
                }

                var settings = await objSettings.CreateDataItemAsync(allowCacheWithDefaultValues, this).ConfigureAwait(false);
                if (allowCacheWithDefaultValues) {
                    // Stored XML is applied first. ReadAsync also makes this factory the item's
                    // DataFactory, so ending an edit of the settings writes them back.
                    var dataFactory = new SettingsDataFactory(ApplicationService);
                    await dataFactory.ReadAsync(settings).ConfigureAwait(false);

                    // For every property of every object, the settings names it depends on are
                    // collected so that later settings changes can refresh it.
                    foreach (var obj in Application.Objects) {
                        foreach (var p in obj.Properties) {

                            // Names of Settings-type parameters of the property's calculation. The
                            // HashSet drops duplicates, so each settings property gets one
                            // subscription per dependent property.
                            var pars = new HashSet<string>();
                            if (p.CalculationDefinition?.Parameters?.Items is { } items) {
                                foreach (var par in items.Where(par => par.Type == MobileParameterType.Settings)) {
                                    pars.Add(par.PropertyName);
                                }
                            }

                            var referenceSettingsPropertyNames = new HashSet<string>();
                            // Only a pure virtual, single-select reference that picks its first
                            // match as default and points at a Function object is scanned. Its
                            // lookup conditions with alias "s" name settings properties, taken
                            // from PropertyName for plain conditions and LeftPropertyName for self
                            // conditions.
                            if (p.IsPureVirtual) {
                                var rin = p.ReferenceInfo;
                                if (rin is { SelectFirstAsDefault: true, IsMultiSelect: false }) {
                                    var referencedObject = rin.ReferencedObjects?.FirstOrDefault();
                                    var n = referencedObject?.ObjectName;
                                    if (n != null) {
                                        var r = Application.GetObject(n, false);
                                        if (r != null && r.Type == "Function") {
                                            if (referencedObject?.LookupCriteria is { } filter) {
                                                foreach (var condition in filter.GetAllConditions()) {
                                                    if (condition.Alias == "s") {
                                                        referenceSettingsPropertyNames.Add(condition.PropertyName);
                                                    }
                                                }

                                                foreach (var condition in filter.GetAllSelfConditions()) {
                                                    if (condition.Alias == "s") {
                                                        referenceSettingsPropertyNames.Add(condition.LeftPropertyName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Copied into locals so the closures below keep this object's and
                            // property's names.
                            var objName = obj.Name;
                            var propName = p.Name;
                            // Settings names with no matching property are skipped. A change then
                            // invalidates the cached calculated values of this property, and _cd
                            // owns the subscription.
                            foreach (var propS in pars.Select(sp => settings.GetProperty(sp, false)).Where(propS => propS != null)) {
                                _cd.Add(propS.SubscribeToValueChanged(() => {
                                    ApplicationService.DataItemCache.InvalidateCalculatedValues(objName, propName);
                                }, false));
                            }

                            foreach (var propS in referenceSettingsPropertyNames.Select(sp => settings.GetProperty(sp, false)).Where(propS => propS != null)) {
                                _cd.Add(propS.SubscribeToValueChanged(() => {
                                    // A change of a filter setting resets the default of this
                                    // property on every cached item of the object, so the default
                                    // picked through the filtered reference is taken again. Each
                                    // reset runs as a detached task, then invalidates the
                                    // calculated value.
                                    var dictDis = ApplicationService.DataItemCache.GetDataItemsByObjectName(objName)
                                                                    .Select(di => di[propName, false])
                                                                    .Where(h => h != null);
                                    foreach (var dictProp in dictDis) {
                                        SmartDispatcher.RunDetachedTask(async () => {
                                            await dictProp.SetDefaultValueAsync(true).ConfigureAwait(false);
                                            dictProp.InvalidateCalculatedValue(false);
                                        });
                                    }
                                }, false));
                            }
                        }
                    }

                    // Registered with the service only after all subscriptions are wired.
                    await ApplicationService.RegisterExtraItemAsync(settings).ConfigureAwait(false);
                }
                else {
                    // A designed host's settings keep their default values: calculations are
                    // suspended and nothing is read or registered.
                    settings.SuspendCalculations();
                }

                _iMobileHostSettings = settings;
            }
            finally {
                // Released in finally so that an exception while building does not make later
                // callers wait out the 30-second timeout.
                _allowGetSettings.Release();
            }

            return _iMobileHostSettings;
        }

        public DataItem CurrentDataItem { get; set; }

        public MobileUser CurrentUser => ApplicationService.CurrentUser;

        public Task<MobileUser> GetCurrentUserAsync() {
            return ApplicationService.GetCurrentUserAsync();
        }

        /// <summary>
        /// Looks up the action content by name for the side chosen by IsClientLogicEnabled. With no
        /// Application or no content, ExecuteWorkflowAsync returns null without running anything.
        /// </summary>
        public Task<object> ExecuteApplicationWorkflowAsync(string name, Dictionary<string, object> parameters = null) {
            var content = Application?.GetActionContent(name, IsClientLogicEnabled);
            return ExecuteWorkflowAsync(content, parameters);
        }

        /// <summary>
        /// Parses the content into an Activity and runs it in a new WorkflowApplication through
        /// SmartDispatcher.RunBackgroundAsync, awaiting its result. Parameters and changeContext go
        /// to RunAsync unchanged.
        /// </summary>
        public async Task<object> ExecuteWorkflowAsync(string content, Dictionary<string, object> parameters = null, DataItemProperty.ChangeContext changeContext = null) {
            if (string.IsNullOrEmpty(content)) {
                return null;
            }

            _ = IsDesigned;

            return await SmartDispatcher.RunBackgroundAsync(async () => {
                var a = new WorkflowApplication(this, AppStudio.Model.Activities.Activity.Create(content));
                return await a.RunAsync(parameters, changeContext).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual Translator Translator => ApplicationService.Translator;

        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("MobileHost");

        public IObservable<bool> WhenIsOnlineChanged => ApplicationService.WhenIsOnlineChanged;

        public bool IsOnline => ApplicationService.IsOnline;

        public void SetIsOnline(bool online, string context) {
            ApplicationService.SetIsOnline(online, context);
        }

        public IObservable<LogOnState> WhenLogOnStateChanged => ApplicationService.WhenLogOnStateChanged;

        /// <summary>
        /// Subject behind WhenBackup; FireBackup pushes one value to every current subscriber.
        /// </summary>
        private readonly Subject<System.Reactive.Unit> _whenBackup = new Subject<System.Reactive.Unit>();

        /// <summary>
        /// Fires when the shown state changed (e.g. a list's selection), so the current page saves
        /// its state again.
        /// </summary>
        public IObservable<System.Reactive.Unit> WhenBackup => _whenBackup;

        public void FireBackup() => _whenBackup.OnNext(System.Reactive.Unit.Default);

        /// <summary>
        /// Acts only when application settings exist. It clears the stored credentials, saves the
        /// record, and navigates to the logon page with the application id and controller address
        /// in the query string; otherwise nothing happens.
        /// </summary>
        public void LogOff() {
            var settings = ApplicationService.GetApplicationSettings();
            if (settings != null) {
                settings.Credentials = null;
                SettingsContext.Current.InsertOrReplace(settings);
                var qs = QueryString.Create();
                qs["LogOnApplicationId"] = Application.Id.ToString();
                qs["ControllerAddress"] = ApplicationService.ControllerAddress.ToString();
                Task.NavigateToLogon(qs);
            }
        }

        /// <summary>
        /// Calls the action after the online or log-on state changed and stayed so for the delay;
        /// the subscription lives as long as the owner.
        /// </summary>
        public void SubscribeToNetworkAvailabilityChanged(int delayMilliseconds, object owner, Action action) {
            // Both streams are mapped to 0 so they can be merged. Throttle then calls the action
            // only once the delay has passed with no further change: with 500 ms, three changes
            // 100 ms apart give one call 500 ms after the last.
            var changes = WhenIsOnlineChanged.Select(_ => 0).Merge(WhenLogOnStateChanged.Select(_ => 0));
            changes.Throttle(TimeSpan.FromMilliseconds(delayMilliseconds)).Subscribe(_ => action()).Stick(owner);
        }

        /// <summary>
        /// An error with the translated text of the id.
        /// </summary>
        public MobileException CreateException(string tid) {
            return MobileException.CreateError(Translator[tid]);
        }

        /// <summary>
        /// The program's services (ServiceProvider) by type.
        /// </summary>
        public IocContainer Ioc { get; } = new IocContainer();

        /// <summary>
        /// Resolve passes the type straight to ServiceProvider.Instance.GetServices&lt;T&gt;().
        /// </summary>
        public class IocContainer {
            public T Resolve<T>() => ServiceProvider.Instance.GetServices<T>();
        }

        /// <summary>
        /// When the lookup returns null, no print command runs.
        /// </summary>
        public void PrintCurrentDataItem() {
            ServiceProvider.Instance.GetServices<IPrintManager>(false)?.PrintCurrentDataItemCommand.Execute(null);
        }

        public MobileTheme CurrentTheme => ApplicationService.CurrentTheme;

        public List<DataItem> GetDeletedDataItems() {
            return ApplicationService.DataItemCache.GetDeletedDataItems();
        }

        private SystemItemClass _systemItem;

        /// <summary>
        /// Created on first access. LazyInitializer may build more than one instance in a race, but
        /// only one is kept.
        /// </summary>
        public SystemItemClass SystemItem => LazyInitializer.EnsureInitialized(ref _systemItem, () => new SystemItemClass(this));

        public class SystemItemClass {
            private readonly MobileHost _mh;

            public SystemItemClass(MobileHost mh) {
                _mh = mh;
            }

            /// <summary>
            /// Placeholder item named by the translated "!Wait.Loading" text, marked filled and
            /// carrying the caller's context as DataContext.
            /// </summary>
            public DataItem CreateLoading(object context) {
                return new DataItem {
                    MobileHost = _mh,
                    ObjectName = "System.Item.Loading",
                    IsFilled = true,
                    Name = _mh.Translator["!Wait.Loading"],
                    DataContext = context
                };
            }
        }

        private ProgressClass _progress;

        public ProgressClass Progress => LazyInitializer.EnsureInitialized(ref _progress, () => new ProgressClass(this));

        /// <summary>
        /// Begin/End pairs nest through _allowReport, and Report is ignored outside any Begin. The
        /// visible Data and IsBusy change only from work added to _tqp, the one queue both Report
        /// and End use.
        /// </summary>
        public class ProgressClass : ViewModelBase, IProgress {
            private readonly MobileHost _mh;
            private readonly TaskQueueProcessor _tqp = new TaskQueueProcessor(1, true);
            public static bool TraceProgress { get; } = false;
            private readonly object _allowReportLock = new object();
            /// <summary>
            /// Static, so the progress object definition is built once and shared by all hosts;
            /// each ProgressClass still creates its own data item from it.
            /// </summary>
            private static MobileObject _progressObject;
            /// <summary>
            /// Number of open Begin calls, guarded by _allowReportLock.
            /// </summary>
            private int _allowReport;
            private readonly Subject<bool> _whenIsBusyChanged = new Subject<bool>();
            private string _lastStatus;
            private DataItem _data;
            private bool _isBusy;

            public ProgressClass(MobileHost mh) {
                _mh = mh;
            }

            /// <summary>
            /// Counts before reporting so the initial status and percentage pass the check in
            /// Report.
            /// </summary>
            public void Begin(string status = null, byte progress = 0) {
                lock (_allowReportLock) {
                    _allowReport++;
                }
                Report(new MobileTaskProgress {
                    Status = status,
                    Progress = progress
                });
            }

            /// <summary>
            /// Throws when no Begin is open. Only the End that brings the count to 0 queues IsBusy
            /// = false, so nested pairs keep the display busy until the outermost one ends.
            /// </summary>
            public void End() {
                lock (_allowReportLock) {
                    if (_allowReport == 0) {
                        throw new Exception("Progress.End without Progress.Begin");
                    }
                    _allowReport--;
                    if (_allowReport == 0) {
                        _tqp.Add(() => {
                            IsBusy = false;
                        });
                    }
                }
            }

            /// <summary>
            /// Checks the count under the lock, but records _lastStatus and queues the update
            /// outside it. The queued work creates the progress data item on first use and maps the
            /// 0–100 byte to a fraction before setting IsBusy: 45 becomes 0.45.
            /// </summary>
            public void Report(MobileTaskProgress value) {
                lock (_allowReportLock) {
                    if (_allowReport == 0 || value == null) {
                        return;
                    }
                }
                _lastStatus = value.Status;
                _tqp.Add(async () => {
                    var dataItem = Data;
                    if (dataItem == null) {
                        LazyInitializer.EnsureInitialized(ref _progressObject, () => new MobileObject {
                            Name = "System.Item.Progress",
                            Properties = {
                                new MobileObjectProperty {
                                    Name = "Progress",
                                    Type = MobileObjectType.Double
                                },
                                new MobileObjectProperty {
                                    Name = "Status",
                                    Type = MobileObjectType.Text
                                }
                            }
                        });
                        dataItem = await _progressObject.CreateDataItemAsync().ConfigureAwait(false);
                        dataItem.MobileHost = _mh;
                        Data = dataItem;
                    }
                    dataItem["Progress"].BindableValue = value.Progress / 100d;
                    dataItem["Status"].BindableValue = value.Status;
                    IsBusy = true;
                });
            }

            /// <summary>
            /// A progress for a part of the work, mapped onto start..end percent of this one.
            /// </summary>
            public IProgressWithCancellation GetSubProgress(byte start, byte end) {
                return new ProgressWithCancellationSubTask(this, start, end, CancellationToken.None);
            }

            /// <summary>
            /// Keeps the last reported status and changes only the percentage.
            /// </summary>
            public void Report(byte value) {
                Report(new MobileTaskProgress {
                    Progress = value,
                    Status = _lastStatus
                });
            }

            /// <summary>
            /// Raises PropertyChanged only when a different item is set.
            /// </summary>
            public DataItem Data {
                get { return _data; }
                private set {
                    if (_data == value) return;
                    _data = value;
                    OnPropertyChanged();
                }
            }

            public IObservable<bool> WhenIsBusyChanged => _whenIsBusyChanged;

            /// <summary>
            /// Pushes to WhenIsBusyChanged and raises PropertyChanged only on an actual change, so
            /// repeated Reports do not repeat notifications.
            /// </summary>
            public bool IsBusy {
                get { return _isBusy; }
                private set {
                    if (_isBusy == value) return;
                    _isBusy = value;
                    _whenIsBusyChanged.OnNext(value);
                    OnPropertyChanged();
                }
            }
        }

        #endregion Setting

        /// <summary>
        /// True when the service has a parent service.
        /// </summary>
        public bool IsDesigner => ApplicationService?.ParentService != null;

        /// <summary>
        /// Set only by derived classes. It turns off settings caching and makes DataFactory null.
        /// </summary>
        public bool IsDesigned { get; protected set; }

        /// <summary>
        /// The application a designed host shows (its Application); null for other hosts.
        /// </summary>
        public MobileApplication GetDesignedApplication() => IsDesigned ? Application : null;

        private string _deviceId;
        /// <summary>
        /// An assigned value wins; while it is null, the configuration's device id is returned.
        /// </summary>
        public string DeviceId {
            get {
                return _deviceId ?? (Configuration.DeviceId);
            }
            set {
                _deviceId = value;
            }
        }

        public Version Version => ServiceClient.Version;

        public static ThemeColorMode UserColorMode { get; set; }
        public static ThemeColorMode SystemColorMode { get; set; } = ThemeColorMode.Light;

        public static ThemeColorMode CurrentColorMode { get; set; }

        /// <summary>
        /// Falls back in steps while the value is System: theme, then UserColorMode, then
        /// SystemColorMode. Theme System with user Dark gives Dark; theme System, user System and
        /// system Light give Light.
        /// </summary>
        public ThemeColorMode ColorMode {
            get {
                var theme = CurrentTheme.ColorMode;
                if (theme == ThemeColorMode.System) {
                    theme = UserColorMode;
                }
                if (theme == ThemeColorMode.System) {
                    theme = SystemColorMode;
                }
                return theme;
            }
        }

        public Guid StateId { get; set; }

        /// <summary>
        /// On the two Windows platforms, TimeZoneInfo ids are Windows names and are converted to
        /// IANA; elsewhere the id is returned as it is.
        /// </summary>
        public static string GetLocalTimeZoneIana() {
            var tzi = TimeZoneInfo.Local;

            if (Configuration.Platform == MobilePlatform.Windows || Configuration.Platform == MobilePlatform.WindowsDesktop) {
                return TZConvert.WindowsToIana(tzi.Id);
            }
            return tzi.Id;
        }

        /// <summary>
        /// Starts from the local id and appends each conversion TZConvert can make, so an IANA id
        /// gets a Windows suffix and a Windows id gets an IANA suffix.
        /// </summary>
        public static string GetLocalTimeZoneDescription() {
            var tzi = TimeZoneInfo.Local;
            var result = tzi.Id ?? "";

            if (TZConvert.TryIanaToWindows(tzi.Id, out var windows)) {
                result += $" (Windows: {windows})";
            }
            if (TZConvert.TryWindowsToIana(tzi.Id, out var iana)) {
                result += $" (IANA: {iana})";
            }
            return result;
        }

        /// <summary>
        /// A zero ItemId uses diDefault; any other id loads the item from Data. The named menu runs
        /// with the parsed arguments as "jsArgs" only when that menu item has
        /// IsJavaScriptNotifyEnabled; otherwise a warning is logged. A null parse result or a
        /// missing item ends the call without action.
        /// </summary>
        public async Task JavaScriptNotifyAsync(string args, DataItem diDefault = null) {
            var jsAction = Extensions.Text.InvokeCSharpArgs.Parse(args);
            if (jsAction != null) {
                var di = jsAction.ItemId == 0 ? diDefault : (await Data.GetDataItemAsync(jsAction.ItemId).ConfigureAwait(false));
                if (di != null) {
                    if (di.GetMenuItem(jsAction.MenuName, false)?.IsJavaScriptNotifyEnabled ?? false) {
                        var d = new Dictionary<string, object> {
                            ["jsArgs"] = jsAction.Args
                        };
                        await di.InvokeMenuAsync(jsAction.MenuName, d).ConfigureAwait(false);
                    } else {
                        Log.Warn("JavaScriptNotifyNotAllowed: " + Translator["!Error.JavaScriptNotifyNotAllowed{objectName,menuName}", di.ObjectName, jsAction.MenuName]);
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty ids always give 0. With init, the counter for the id is raised and the new
        /// value returned; without it, the current value is returned. Init, init, check gives 1, 2,
        /// 2, and a check of an id never initialised gives 0.
        /// </summary>
        public int DelayedTaskAggregatorIdCheck(string delayedTaskAggregatorId, bool init) {
            if (string.IsNullOrEmpty(delayedTaskAggregatorId)) {
                return 0;
            }

            lock (_delayedTaskAggregatorIds) {
                _delayedTaskAggregatorIds.TryGetValue(delayedTaskAggregatorId, out var result);
                if (init) {
                    _delayedTaskAggregatorIds[delayedTaskAggregatorId] = ++result;
                }
                return result;
            }
        }

        /// <summary>
        /// Answers a worker request with the content that Data.GetDataAsync returns.
        /// </summary>
        async Task<WorkerResult> IMobileHostServicesInternal.ExecuteWorkerAsync(Evdanex.AppStudio.Model.Worker.GetDataRequest request) {
            return new WorkerResult { Content = await Data.GetDataAsync(request, null, true).ConfigureAwait(false) };
        }

        /// <summary>
        /// Reads all items for the query through Data with the given online preference.
        /// </summary>
        Task<List<DataItem>> IDataSourceReader.GetAllDataAsync(MobileQuery mq, bool? online) {
            return this.Data.GetAllDataAsync(mq, null, online, null);
        }

        /// <summary>
        /// Fallback used when no configuration service is found: empty ids and paths,
        /// WindowsDesktop platform, one raw pixel per view pixel, and SetOption has no effect.
        /// </summary>
        private class DefaultConfiguration : Extensions.IConfiguration {
            public bool IsControlKeyDown { get; set; }

            public bool IsShiftKeyDown { get; }

            public void SetOption(string name, string value) {
            }

            public string DeviceId { get; } = "";

            public string DeviceName { get; } = "";

            public string StorageRootDirectory { get; } = "";

            public string StorageDocumentsDirectory { get; } = "";

            public string ResourceDirectory { get; } = "";

            public MobilePlatform Platform { get; } = MobilePlatform.WindowsDesktop;

            public double RawPixelsPerViewPixel { get; } = 1d;

            public QueryString Options { get; } = QueryString.Create();
        }

        /// <summary>
        /// Data factory attached to the settings item by ReadAsync; it reads and writes the XML
        /// kept in the application settings record. Delete and undo throw NotSupportedException,
        /// and begin and cancel edit do nothing.
        /// </summary>
        private class SettingsDataFactory : IDataFactory {
            private readonly ApplicationService _service;

            public SettingsDataFactory(ApplicationService service) {
                _service = service;
            }

            /// <summary>
            /// Writes only when the record exists and the serialized XML differs from the stored
            /// one, so an unchanged edit causes no save.
            /// </summary>
            private async Task SaveAsync(DataItem item) {
                if (item != null) {
                    var settings = _service.GetApplicationSettings();
                    var xml = await item.ToXmlAsync(false, false).ConfigureAwait(false);
                    if (settings != null && settings.Settings != xml) {
                        settings.Settings = xml;
                        SettingsContext.Current.InsertOrReplace(settings);
                    }
                }
            }

            /// <summary>
            /// Leaves the item's default values when no XML is stored, but attaches the factory in
            /// either case.
            /// </summary>
            internal async Task ReadAsync(DataItem item) {
                var settings = _service.GetApplicationSettings();
                if (settings?.Settings != null) {
                    await item.SetPropertiesFromXmlAsync(settings.Settings).ConfigureAwait(false);
                }
                item.DataFactory = this;
            }

            Task IDataFactory.DeleteAsync(DataItem item, string[] tokens) {
                throw new NotSupportedException();
            }

            Task IDataFactory.BeginEditAsync(DataItem item) {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            Task IDataFactory.CancelEditAsync(DataItem item) {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            /// <summary>
            /// Reports success after saving.
            /// </summary>
            async Task<EndEditResult> IDataFactory.EndEditAsync(DataItem item) {
                await SaveAsync(item).ConfigureAwait(false);
                return new EndEditResult(true);
            }

            Task IDataFactory.UndoAsync(DataItem item) {
                throw new NotSupportedException();
            }

            public Task<bool> GetIsEditingAndHasPersistentChangesAsync(object dataContext) {
                return System.Threading.Tasks.Task.FromResult(false);
            }
        }
    }
}
