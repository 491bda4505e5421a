/*
 * Tests the runtime's services. An API client is run against one-shot HTTP listeners, and a
 * WebSocket connection logs on again after a denied request. An application service fetches its
 * log-on application from a local controller and logs on through it. Offline applications are
 * installed into the settings store and keep their records in a local database. Helper types give
 * a configuration rooted in a fresh temporary folder, a user experience that records prompts,
 * navigations and menus, and a list that records selection and reloads. Classes that touch
 * process-wide state share the "ApplicationServices" collection, and parallel runs are off for the
 * whole assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Xunit;

// Tests of the runtime share process-wide state the program keeps once (SettingsContext.Current,
// MobileHost.Configuration, the services of installed applications); the settings store is not
// safe for parallel use, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Each test serves exactly one HTTP request from a local listener and checks how the API
    /// client reads the answer or fails on it.
    /// </summary>
    public class ServicesTests
    {
        /// <summary>
        /// Binding to port 0 makes the operating system assign an unused loopback port. Its number
        /// is read from the bound endpoint, and the listener is stopped so the caller can bind that
        /// port itself.
        /// </summary>
        internal static int GetFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task HubDiscoveryReadsTheHubsOfTheApplicationFromTheController()
        {
            // A fresh id per run. The assertion below expects it in the request path in "D"
            // format: 32 hex digits with hyphens and no braces.
            var appId = Guid.NewGuid();
            var port = GetFreePort();
            var prefix = $"http://localhost:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string requested = null;
            // Serves a single request: it records the path and answers with a JSON array of one
            // hub, then closes the response so the client sees the end of the body.
            var serve = Task.Run(async () => {
                var ctx = await listener.GetContextAsync();
                requested = ctx.Request.Url.AbsolutePath;
                var body = Encoding.UTF8.GetBytes("[{\"Id\":\"h1\",\"Address\":\"ws://localhost:1/hub\"}]");
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                ctx.Response.Close();
            });

            var hubs = await new ApiClient { BaseUrl = new Uri(prefix) }.GetApplicationHubInfoAsync(appId, CancellationToken.None);
            // Awaiting the serving task makes sure the recorded path has been written before it is
            // read. It also makes any failure inside the handler surface in this test.
            await serve;

            Assert.Equal($"/api/applications/{appId:D}/hubs", requested);
            // Assert.Single fails unless there is exactly one hub, and returns that hub for the
            // address check.
            var hub = Assert.Single(hubs);
            Assert.Equal("ws://localhost:1/hub", hub.Address);
        }

        [Fact]
        public async Task ControllerErrorsReachTheCaller()
        {
            var port = GetFreePort();
            var prefix = $"http://localhost:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Answers the one request with status 503 and no body. The client is expected to throw
            // HttpRequestException rather than return an empty list.
            var serve = Task.Run(async () => {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = 503;
                ctx.Response.Close();
            });

            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() =>
                new ApiClient { BaseUrl = new Uri(prefix) }.GetApplicationHubInfoAsync(Guid.NewGuid(), CancellationToken.None));
            await serve;
        }
    }
}

namespace Evdanex.AppStudio.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Subjects;
    using Evdanex.AppStudio.Extensions;
    using Evdanex.AppStudio.Extensions.DependencyInjection;
    using Evdanex.AppStudio.IO;
    using Evdanex.AppStudio.Model.Communication;
    using Evdanex.AppStudio.Runtime;
    using Evdanex.AppStudio.Runtime.Data;
    using Evdanex.AppStudio.Runtime.Model;

    /// <summary>
    /// The platform's configuration for tests of installed applications: a storage root of its
    /// own under the temporary folder (settings store, application folders, hub caches). The
    /// program reads it once, so the first test class to need it registers it.
    /// </summary>
    internal sealed class TemporaryStorageConfiguration : IConfiguration
    {
        /// <summary>MobileHost keeps the first configuration it reads: this one, whichever test reads first.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFirst() => EnsureRegistered();

        /// <summary>
        /// Adds the configuration only when the service provider gives null for IConfiguration, so
        /// a second call adds nothing. Locking on the type keeps the check and the add together
        /// when the module initializer and the static constructors of test classes both call this.
        /// </summary>
        public static void EnsureRegistered()
        {
            lock (typeof(TemporaryStorageConfiguration)) {
                if (ServiceProvider.Instance.GetServices<IConfiguration>(false) == null)
                    ServiceProvider.Instance.AddSingleton<IConfiguration>(new TemporaryStorageConfiguration());
            }
        }

        /// <summary>
        /// A new folder name per instance, made of 32 hex digits from a Guid without hyphens. The
        /// folder itself is not created here; the tests create it before use.
        /// </summary>
        public string StorageRootDirectory { get; } = Path.Combine(Path.GetTempPath(), "evdanex-services-" + Guid.NewGuid().ToString("N"));
        public string DeviceId => "test-device";
        public string DeviceName => "Test device";
        /// <summary>
        /// Documents sit beneath the per-run root, so they share its lifetime and location.
        /// </summary>
        public string StorageDocumentsDirectory => Path.Combine(StorageRootDirectory, "Documents");
        public string ResourceDirectory => "";
        public MobilePlatform Platform => MobilePlatform.WindowsDesktop;
        public double RawPixelsPerViewPixel => 1d;
        /// <summary>
        /// Only the control key state can be changed; the shift key always reads as released.
        /// </summary>
        public bool IsControlKeyDown { get; set; }
        public bool IsShiftKeyDown => false;
        /// <summary>
        /// Starts empty, and SetOption ignores every call, so the options stay empty for the whole
        /// run.
        /// </summary>
        public QueryString Options { get; } = QueryString.Create();
        public void SetOption(string name, string value) { }
    }

    /// <summary>
    /// The user experience a program hands in, reduced to what the tests watch: prompts are
    /// recorded and answered with <see cref="Answer"/>.
    /// </summary>
    internal sealed class RecordingUserExperience : IUserExperience
    {
        /// <summary>
        /// Every prompt in the order it was shown. The tests read them by index or take the last
        /// one.
        /// </summary>
        public List<MessagePromptSettings> Prompts { get; } = new List<MessagePromptSettings>();
        /// <summary>
        /// Returned as it is when no Respond callback is set. Null stands for a prompt closed
        /// without a choice.
        /// </summary>
        public bool? Answer { get; set; }

        /// <summary>
        /// When set, answers in place of <see cref="Answer"/>, e.g. by running an entry's command
        /// as a tap does.
        /// </summary>
        public Func<MessagePromptSettings, bool?> Respond { get; set; }

        /// <summary>
        /// The test expects the application service to fill this in when the experience is assigned
        /// to it.
        /// </summary>
        public ApplicationService Service { get; set; }

        /// <summary>
        /// The prompt is recorded before answering, so a Respond callback already finds it in
        /// Prompts. The answer comes back as an already completed task, so the awaiting caller goes
        /// on without waiting.
        /// </summary>
        public Task<bool?> ShowMessagePromptAsync(MessagePromptSettings mps)
        {
            Prompts.Add(mps);
            return Task.FromResult(Respond != null ? Respond(mps) : Answer);
        }

        public MobileImage GetSystemImage(SystemImage si) => null;
        public Task<MobileImage> ConvertImageAsync(MobileImage img, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100) => Task.FromResult(img);
        public Task<byte[]> ConvertImageToBinaryAsync(SmartFile inputFile, string imageType, int newWidth = 0, int newHeight = 0, int quality = 100) => Task.FromResult<byte[]>(null);
        public Task ConvertToMultiPageAsync(IEnumerable<string> inputFiles, string outputFile, string format) => Task.CompletedTask;
        /// <summary>
        /// Each navigation with its query string, which may be null when the caller passes none.
        /// </summary>
        public List<Tuple<NavigationTarget, QueryString>> Navigations { get; } = new List<Tuple<NavigationTarget, QueryString>>();
        public void Navigate(NavigationTarget nd, QueryString qs = null) => Navigations.Add(Tuple.Create(nd, qs));
        /// <summary>
        /// Each menu shown, kept as the item list that was passed in; the tap position flag is
        /// ignored.
        /// </summary>
        public List<IList<ActionItem>> Menus { get; } = new List<IList<ActionItem>>();
        public void ShowMenu(IList<ActionItem> menuItems, bool useTapPosition = true) => Menus.Add(menuItems);
        public void LaunchFile(string path, string suggestedFileName, bool preview = false) { }
        public void ShowLookup(DataItemProperty dip, ViewItemData vid, Filter criteria = null, string commitScript = null, string rollbackScript = null) { }
        public Task SaveMultipleFilesAsync(IList<DataItemFile> files, bool compress, string suggestedZipFileName = null) => Task.CompletedTask;
        public Task<string> ShowInputAsync(string message, string msgCommit = null, string msgCancel = null, bool isMultiline = false, MobileObjectType inputType = MobileObjectType.Text) => Task.FromResult<string>(null);
        public Task<List<SmartFile>> PickMultipleFilesAsync(string[] contentTypes = null) => Task.FromResult<List<SmartFile>>(null);
        public Task<SmartFile> PickSingleFileAsync(string[] contentTypes = null, string source = null) => Task.FromResult<SmartFile>(null);
        public Task<SmartFile> PickSaveFileAsync(string suggestedFileName, ContentTypeInfo cti = null) => Task.FromResult<SmartFile>(null);
        public void PhoneCall(string phoneNumber, string displayName) { }
        public Task SendMessageAsync(Message message, EmailServerConfiguration serverConfiguration = null) => Task.CompletedTask;
        public string GetFontsInfo() => "";
        public void SetLanguage(string language) { }
        public void OpenUri(Uri uri) { }
        public void SetCursor(CursorType ct) { }
        public Tuple<double, double> PointerPosition => Tuple.Create(0d, 0d);
        public void ShowItems(List<DataItem> items) { }
        public void SetWindowTitle(string title) { }
        public Task<SmartFile> InvokeImageEditorAsync(ImageEditorSettings settings) => Task.FromResult<SmartFile>(null);
        public void ShowFlyout(DataItem di, MobileObjectViewType viewType = MobileObjectViewType.View, string viewName = null) { }
        public void CloseApplication() { }
        public Task<SmartFile> ScanImageAsync(string format) => Task.FromResult<SmartFile>(null);
        public Task<bool> GetIsTiffAsync(Stream data) => Task.FromResult(false);
        /// <summary>
        /// A fresh subject that nothing ever feeds, so subscribers receive no barcodes.
        /// </summary>
        public Subject<Barcode> StartKeyboardBarcodeScanner(bool isBatchMode) => new Subject<Barcode>();
        public Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
        public Task<Location> GetLocationAsync(GeolocationAccuracy accuracy, TimeSpan timeout) => Task.FromResult<Location>(null);
        /// <summary>
        /// Always zero, whatever property is asked about.
        /// </summary>
        public Task<int> GetLookupTotalCountAsync(DataItemProperty dip) => Task.FromResult(0);
    }

    /// <summary>
    /// Runs a client connection against a hub that answers by request count, checking when a denied
    /// request leads to a new log-on.
    /// </summary>
    public sealed class HubConnectionTests
    {
        /// <summary>
        /// A client connection to a local hub; a re-log-on is counted and succeeds.
        /// </summary>
        private sealed class Client : WebSocketConnection
        {
            private readonly Uri _address;
            /// <summary>
            /// Incremented once per log-on the connection asks for; the tests read it after the
            /// call completes.
            /// </summary>
            public int LogOns;

            public Client(Uri address) : base(true) { _address = address; }

            /// <summary>
            /// The hub address is fixed, so whether the cache may be used makes no difference.
            /// </summary>
            protected override Task<Uri> OnGetConnectionMonitorAddressAsync(bool allowFromCache, CancellationToken ct) => Task.FromResult(_address);

            /// <summary>
            /// Reports every log-on as successful, which lets the connection repeat the denied
            /// request.
            /// </summary>
            protected override Task<bool> OnLogOnRequiredAsync(CancellationToken ct)
            {
                LogOns++;
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// A hub on localhost whose n-th request is answered by answer(n, request); an
        /// exception goes back as the error of the request.
        /// </summary>
        private static (HttpListener, Uri) StartHub(Func<int, object, object> answer)
        {
            // Only the first HTTP request is accepted and turned into a WebSocket. Every later
            // request on that socket goes to the server connection's callback. The caller owns the
            // returned listener and disposes it to end the hub.
            var port = ServicesTests.GetFreePort();
            var prefix = $"http://localhost:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () => {
                var ctx = await listener.GetContextAsync();
                var ws = await ctx.AcceptWebSocketAsync(null);
                // Counts requests on this one connection, so the first request gets n = 1.
                var calls = 0;
                var server = new WebSocketConnection(ws.WebSocket, true, prefix);
                server.OnProcessRequestAsync = async wsr => {
                    var req = await wsr.GetRequestObjectAsync();
                    // For example, the first request gets answer(1, "ping"). When that answer is
                    // an exception, it is thrown so the connection sends it back as the request's
                    // error.
                    var reply = answer(++calls, req);
                    if (reply is Exception ex) throw ex;
                    await wsr.SendObjectAsync(reply);
                };
            });
            // The WebSocket address uses the same port. The listener's prefix covers every path
            // under the root, including /hub.
            return (listener, new Uri($"ws://localhost:{port}/hub"));
        }

        [Fact]
        public async Task ARequestDeniedForAccessIsRepeatedAfterLoggingOnAgain()
        {
            // The first request is denied. Every later one is answered with "pong:" plus the
            // request, so "ping" gives "pong:ping" only after one log-on and a repeated call.
            var (listener, address) = StartHub((n, req) => n == 1 ? Runtime.MobileException.CreateAccessDenied() : (object)("pong:" + req));
            using (listener) {
                var client = new Client(address);
                client.StartConnectionMonitor();
                Assert.Equal("pong:ping", await client.InvokeAsync<string>("ping"));
                Assert.Equal(1, client.LogOns);
                // The monitor is stopped before the listener is disposed.
                client.StopConnectionMonitor();
            }
        }

        [Fact]
        public async Task ALogOnRequestDeniedForAccessFailsAtOnce()
        {
            // Every request is denied, including the very first.
            var (listener, address) = StartHub((n, req) => Runtime.MobileException.CreateAccessDenied());
            using (listener) {
                var client = new Client(address);
                client.StartConnectionMonitor();
                // Called with more arguments than in the test above. The test expects the denial
                // to surface at once as an access-denied MobileException, with no log-on attempt.
                var ex = await Assert.ThrowsAsync<Runtime.MobileException>(() => client.InvokeAsync<string>("logon", default, 0, false));
                Assert.True(ex.IsAccessDenied);
                Assert.Equal(0, client.LogOns);
                client.StopConnectionMonitor();
            }
        }
    }

    /// <summary>
    /// A list of records as a page shows it, with what workflows ask of it recorded.
    /// </summary>
    internal sealed class ListDouble : IObjectListViewModel, IDataLoader
    {
        /// <summary>
        /// Backs Items, so AddToList and RemoveFromList change what the data layer reads as the
        /// list's records.
        /// </summary>
        public List<DataItem> Loaded { get; } = new List<DataItem>();
        /// <summary>
        /// Records Select, Deselect, ClearSelection and SelectAllAsync calls. It is kept apart from
        /// SelectedItems, which the tests fill to report the page's selection.
        /// </summary>
        public List<object> Selected { get; } = new List<object>();
        /// <summary>
        /// Counts calls to Reload.
        /// </summary>
        public int Reloads;

        public IList<DataItem> Items => Loaded;
        /// <summary>
        /// The list is its own data loader, so a workflow's loads and list changes land on the same
        /// recorded state.
        /// </summary>
        public IDataLoader CurrentDataLoader => this;
        public IList<DataItemReference> SelectedItems { get; } = new List<DataItemReference>();
        public void Select(object item) => Selected.Add(item);
        public void Deselect(object item) => Selected.Remove(item);
        public void Reload() => Reloads++;
        public void ClearSelection() => Selected.Clear();
        /// <summary>
        /// Adds every loaded record to Selected without clearing it first.
        /// </summary>
        public Task SelectAllAsync() { Selected.AddRange(Loaded); return Task.CompletedTask; }
        public Task<DataItem> CreateDataItemAsync() => Task.FromResult<DataItem>(null);
        public Task UpdateAsync(DataItemProperty dip) => Task.CompletedTask;
        public bool IsSchedule => false;
        public bool IsTileList => false;
        public IObjectItemViewModel SelectedObject => null;
        public Task LoadAllItemsAsync() => Task.CompletedTask;
        public Task LoadFromStartAsync() => Task.CompletedTask;
        public MobileHost MobileHost => null;
        public MobileQuery CurrentQuery => null;
        public DataItemContract CurrentFilter => null;
        public bool IsCurrentQueryOnline => false;
        public bool IsPushMonitored => false;
        public void AddToList(DataItem[] di) => Loaded.AddRange(di);
        public void RemoveFromList(DataItem di) => Loaded.Remove(di);
    }

    [Collection("ApplicationServices")]
    public sealed class OnlineServiceTests
    {
        /// <summary>
        /// The static constructor registers the temporary configuration before the application
        /// service reads it.
        /// </summary>
        static OnlineServiceTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// A controller on localhost: GET api/applications/{id}/hubs names its hub, and the hub
        /// (a WebSocket on the same port) answers requests with answer(request).
        /// </summary>
        private static (HttpListener, Uri) StartController(Func<object, object> answer)
        {
            // Serves requests until the listener stops. WebSocket requests become hubs; every
            // other request, whatever its path, gets a list of one hub that points back to this
            // port.
            var port = ServicesTests.GetFreePort();
            var prefix = $"http://localhost:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () => {
                while (listener.IsListening) {
                    HttpListenerContext ctx;
                    // Once the listener is disposed, GetContextAsync throws and the serving loop
                    // ends.
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    if (ctx.Request.IsWebSocketRequest) {
                        // The accepted socket stays with the hub connection, which goes on
                        // answering on it after the loop moves to the next request.
                        var ws = await ctx.AcceptWebSocketAsync(null);
                        var hub = new WebSocketConnection(ws.WebSocket, true, prefix);
                        // Each request object is passed to answer, and its result is sent back as
                        // the reply.
                        hub.OnProcessRequestAsync = async wsr => await wsr.SendObjectAsync(answer(await wsr.GetRequestObjectAsync()));
                        continue;
                    }
                    var body = Encoding.UTF8.GetBytes($"[{{\"Id\":\"hub\",\"Address\":\"ws://localhost:{port}/hub\"}}]");
                    await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            return (listener, new Uri(prefix));
        }

        [Fact]
        public async Task LogOnStartsWithTheLogOnApplicationOfTheServer()
        {
            var appId = Guid.NewGuid();
            // A minimal log-on application: one System.LogOn object with a single text property,
            // UserName.
            var logOnApp = new MobileApplication {
                Id = appId,
                Name = "LogOn",
                Objects = { new MobileObject { Name = "System.LogOn", Properties = { new MobileObjectProperty { Name = "UserName", Type = MobileObjectType.Text } } } },
            };
            GetApplicationRequest asked = null;
            // Keeps the last request as a GetApplicationRequest, or null when the request has
            // another type.
            var (listener, controller) = StartController(req => { asked = req as GetApplicationRequest; return logOnApp; });
            using (listener) {
                var service = await ApplicationService.CreateAndInitializeAsync();
                service.ControllerAddress = controller;
                service.Connection.Configure(appId, "en");

                var credentials = await service.PrepareLogOnAsync(appId, "~", "~", "en");

                // The service is expected to ask the controller for the application's log-on form.
                Assert.Equal(MobileApplicationTransformTarget.LogOn, asked.Target);
                Assert.Equal(appId, service.Application.Id);
                Assert.Equal("System.LogOn", credentials.ObjectName);
                // The credentials record is expected to be the same instance the data layer
                // returns for its id.
                Assert.Same(credentials, await service.MobileHost.Data.GetDataItemAsync(credentials.Id));
                service.Connection.StopConnectionMonitor();
            }
            // Removes the hub information cache named for the application and host from the shared
            // storage root. File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(MobileHost.Configuration.StorageRootDirectory, $"hubinfo.{appId:D}.localhost.json"));
        }

        [Fact]
        public async Task ALogOnInstallsTheApplicationForItsUser()
        {
            var appId = Guid.NewGuid();
            var app = new MobileApplication {
                Id = appId,
                Name = "Shop",
                Objects = { new MobileObject { Name = "System.LogOn", Properties = { new MobileObjectProperty { Name = "UserName", Type = MobileObjectType.Text } } } },
            };
            // Numbered as a saved definition is; the log-on creates the local database from it.
            new Model.Database.Metadata(app, null);
            // Log-on requests get a response naming the user "ann". Every other request, such as
            // fetching the application, gets the numbered application.
            var (listener, controller) = StartController(req => req is LogOnRequest logOn
                ? new LogOnResponse { User = new MobileUser { Name = "ann" } }
                : (object)app);
            using (listener) {
                var service = await ApplicationService.CreateAndInitializeAsync();
                service.ControllerAddress = controller;
                service.Connection.Configure(appId, "en");
                var credentials = await service.PrepareLogOnAsync(appId, "~", "~", "en");
                // The user name matches the one in the controller's log-on response.
                await credentials["UserName"].SetValueAsync("ann");

                await service.LogOnAsync(credentials);

                Assert.True(service.IsOnline);
                Assert.Equal("ann", service.CurrentUserName);
                // Settings are looked up by controller, application id and user name.
                var settings = SettingsContext.Current.GetApplication(controller, appId, "ann");
                Assert.NotNull(settings.Credentials);
                // Pages of the application find the service that logged on.
                var qs = QueryString.Create().SetValue(service);
                Assert.Same(service, await ApplicationService.FromPageStateAsync(qs, null, true, false, "ListPage"));
                service.Connection.StopConnectionMonitor();
            }
            File.Delete(Path.Combine(MobileHost.Configuration.StorageRootDirectory, $"hubinfo.{appId:D}.localhost.json"));
        }
    }

    [Collection("ApplicationServices")]
    public sealed class OfflineServiceTests : IDisposable
    {
        static OfflineServiceTests() => TemporaryStorageConfiguration.EnsureRegistered();

        /// <summary>
        /// Storage folders created by OpenAsync for this test. Dispose deletes those still present,
        /// together with their contents.
        /// </summary>
        private readonly List<string> _folders = new List<string>();

        public void Dispose()
        {
            foreach (var f in _folders.Where(Directory.Exists))
                Directory.Delete(f, true);
        }

        /// <summary>
        /// One object, numbered as a published definition is (object and property ids).
        /// </summary>
        private static MobileApplication CreateApplication()
        {
            // The id is Guid.Empty, which OpenAsync uses for the settings and the query string.
            // Note binds its default file to FilePath. Customer's Orders path joins Customer.Id to
            // Order.CustomerId.
            var app = new MobileApplication
            {
            Id = Guid.Empty,
            Name = "Notes",
            Objects =
            {
                new MobileObject
                {
                    Name = "Note",
                    Properties =
                    {
                        new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                        new MobileObjectProperty { Name = "Title", Type = MobileObjectType.Text },
                        new MobileObjectProperty { Name = "FilePath", Type = MobileObjectType.Text },
                    },
                    FileBindings = { new FileBinding { Id = FileBinding.DefaultId, Path = "FilePath" } },
                },
                new MobileObject
                {
                    Name = "Customer",
                    Properties =
                    {
                        new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                        new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text },
                    },
                    NavigationPaths =
                    {
                        new NavigationPath
                        {
                            Name = "Orders",
                            Relation = new Relation
                            {
                                Join = new MobileJoin
                                {
                                    LeftObjectName = "Customer",
                                    RightObjectName = "Order",
                                    PropertyJoins = { new PropertyJoin { LeftPropertyName = "Id", RightPropertyName = "CustomerId" } },
                                },
                            },
                        },
                    },
                },
                new MobileObject
                {
                    Name = "Order",
                    Properties =
                    {
                        new MobileObjectProperty { Name = "Id", Type = MobileObjectType.Integer, IsPrimaryKey = true },
                        new MobileObjectProperty { Name = "CustomerId", Type = MobileObjectType.Integer },
                    },
                },
            },
            };
            // Only the constructor's effect on the application is needed; the instance is
            // discarded.
            _ = new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            return app;
        }

        /// <summary>
        /// Installs the application as the studio's offline workspace (no server) and opens it as
        /// a page does, from the query string naming it.
        /// </summary>
        private async Task<ApplicationService> OpenAsync(string userName = null)
        {
            // A fixed controller address. It is not reached, since the settings disallow online
            // use.
            var controller = new Uri("https://localhost/");
            // Without a given name, each call gets a new user, and with it its own settings entry
            // and storage folder.
            userName ??= "tester-" + Guid.NewGuid().ToString("N");
            var settings = SettingsContext.Current.GetApplication(controller, Guid.Empty, userName);
            // Installs only on first use. Reopening with the same user finds the existing
            // settings, folder and definition.
            if (settings == null) {
                SettingsContext.Current.InsertOrReplace(new ApplicationSettings {
                    ControllerAddress = controller, Id = Guid.Empty, UserName = userName,
                    AllowOffline = true, AllowOnline = false, IsOnline = false
                });
                // Read back after the insert; the stored settings supply the storage path used
                // below.
                settings = SettingsContext.Current.GetApplication(controller, Guid.Empty, userName);
                Directory.CreateDirectory(settings.StoragePath);
                _folders.Add(settings.StoragePath);
                // The definition is saved to the file GetApplicationPath names for these settings.
                using (var fs = File.Create(ApplicationService.GetApplicationPath(settings)))
                    await CreateApplication().SaveAsync(fs);
            }
            // Names controller, application and user the way a page's query string does.
            var qs = QueryString.Create().SetApplicationService(controller, Guid.Empty, userName);
            return await ApplicationService.FromPageStateAsync(qs, null, true, false, "DataItemPage");
        }

        [Fact]
        public async Task OfflineApplicationKeepsItsRecordsInItsLocalDatabase()
        {
            var service = await OpenAsync();
            Assert.False(service.IsOnline);
            var mh = service.MobileHost;

            var note = await service.Application.GetObject("Note").CreateDataItemAsync(mh);
            // The title is set between BeginEditAsync and EndEditAsync, which ends the edit before
            // the query.
            await note.BeginEditAsync();
            await note["Title"].SetValueAsync("first");
            await note.EndEditAsync();

            var read = await mh.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Note" });
            Assert.Equal("first", await Assert.Single(read).GetStringAsync("Title"));
            // The new record waits in the local changes for a synchronisation.
            Assert.Equal(1, await mh.Data.GetChangesCountAsync());
            // Opening again for the same user is expected to return the same service instance.
            Assert.Same(service, await OpenAsync(service.CurrentUserName));
        }

        [Fact]
        public async Task TheParentOfARecordIsFoundAlongTheNavigationPathOfItsObject()
        {
            var service = await OpenAsync();
            var mh = service.MobileHost;
            // Creates a record of the named object and sets each name/value pair inside one edit.
            async Task<DataItem> SaveAsync(string objectName, params (string, object)[] values)
            {
                var di = await service.Application.GetObject(objectName).CreateDataItemAsync(mh);
                await di.EditAsync(async d => { foreach (var (n, v) in values) await d[n].SetValueAsync(v); });
                return di;
            }
            // Customer 1 is saved too, so finding the parent has to follow the join rather than
            // take any customer.
            await SaveAsync("Customer", ("Id", 1), ("Name", "first"));
            var second = await SaveAsync("Customer", ("Id", 2), ("Name", "second"));
            var order = await SaveAsync("Order", ("Id", 10), ("CustomerId", 2));

            var orders = service.Application.GetObject("Customer").GetNavigationPath("Orders");
            // Order 10 has CustomerId 2. Orders joins Customer.Id to CustomerId, so the parent is
            // customer 2, "second".
            var parent = await mh.Data.GetParentAsync(order, orders);
            Assert.Equal("second", await parent.GetStringAsync("Name"));
            Assert.Equal(second.Id, parent.Id);
            // Without a navigation path, no parent is found.
            Assert.Null(await mh.Data.GetParentAsync(order, null));
        }

        [Fact]
        public async Task WorkflowsReachTheNamedListsOfThePage()
        {
            var service = await OpenAsync();
            var mh = service.MobileHost;
            var a = await service.Application.GetObject("Note").CreateDataItemAsync(mh);
            var b = await service.Application.GetObject("Note").CreateDataItemAsync(mh);
            var list = new ListDouble();
            list.Loaded.AddRange(new[] { a, b });
            // SelectedItems reports the page's selection to the data layer, here just b.
            list.SelectedItems.Add(new DataItemReference { DataItem = b });
            // Workflows reach the list by the name it is registered under.
            mh.Data.RegisterList("Notes", list);

            // false gives all loaded records; true gives only the selected ones.
            Assert.Equal(new[] { a, b }, await mh.Data.GetDataAsync("Notes", false));
            Assert.Equal(new[] { b }, await mh.Data.GetDataAsync("Notes", true));
            // The Count action gives the number of loaded records, here 2.
            Assert.Equal(2, await mh.Data.DataActionAsync("Notes", "Count", null, null));
            await mh.Data.DataActionAsync("Notes", "Reload", null, null);
            // Select reaches the list's Select call, so Selected becomes [a].
            await mh.Data.DataActionAsync("Notes", "Select", null, a);
            Assert.Equal(1, list.Reloads);
            Assert.Equal(new object[] { a }, list.Selected);
            // A list no page shows has no records.
            Assert.Empty(await mh.Data.GetDataAsync("Other", false));
        }

        [Fact]
        public async Task RecordsOfAnOfflineApplicationOutliveItsService()
        {
            var service = await OpenAsync();
            var user = service.CurrentUserName;
            var note = await service.Application.GetObject("Note").CreateDataItemAsync(service.MobileHost);
            await note.EditAsync(async di => await di["Title"].SetValueAsync("kept"));
            var settings = service.GetApplicationSettings();
            // The service is disposed, so the reopen below has to build a new instance from the
            // stored settings and files.
            await service.DisposeAsync();

            var reopened = await OpenAsync(user);
            Assert.NotSame(service, reopened);
            var read = await reopened.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Note" });
            Assert.Equal("kept", await Assert.Single(read).GetStringAsync("Title"));
            // The settings are found again by their local id and still allow offline use.
            Assert.True(SettingsContext.Current.GetApplication(settings.LocalId).AllowOffline);
        }

        [Fact]
        public async Task MessagesAndConfirmationsGoToTheUserExperience()
        {
            var service = await OpenAsync();
            // Every prompt is answered with true unless the test changes Answer.
            var ux = new RecordingUserExperience { Answer = true };
            service.UserExperience = ux;
            Assert.Same(service, ux.Service);
            MobileTask.AllowShowMessage.Set();
            var task = service.MobileHost.Task;

            await task.ShowMessageAsync("Saved.");
            var message = Assert.Single(ux.Prompts);
            Assert.Equal("Saved.", message.Message);
            // A plain message has exactly one entry, and that entry is the default.
            Assert.True(Assert.Single(message.ActionItems).IsDefault);

            // With "Delete" as its label, the confirmation has two entries: Delete as the default
            // and Cancel as the cancel entry. The answer true yields true.
            Assert.True(await task.ConfirmAsync("Delete?", "Delete"));
            var confirm = ux.Prompts[1];
            Assert.Equal(new[] { "Delete", "Cancel" }, confirm.ActionItems.Select(a => a.Text));
            Assert.True(confirm.ActionItems[0].IsDefault);
            Assert.True(confirm.ActionItems[1].IsCancel);

            // Both false and a prompt closed without a choice (null) give false.
            ux.Answer = false;
            Assert.False(await task.ConfirmAsync("Delete?"));
            ux.Answer = null;
            Assert.False(await task.ConfirmAsync("Delete?"));
        }

        [Fact]
        public async Task PagesFindTheServiceOfTheApplicationTheirQueryStringNames()
        {
            // An empty query string names no application and is expected to give the browser
            // service. An application that was never installed gives null.
            Assert.Same(ApplicationService.Browser, await ApplicationService.FromPageStateAsync(QueryString.Create(), null, true, false, "StartPage"));
            var unknown = QueryString.Create().SetApplicationService(new Uri("https://localhost/"), Guid.NewGuid(), "nobody");
            Assert.Null(await ApplicationService.FromPageStateAsync(unknown, null, true, false, "ListPage"));
        }

        [Fact]
        public async Task AFileOfARecordIsKeptAsALocalCopy()
        {
            var service = await OpenAsync();
            var mh = service.MobileHost;
            var note = await service.Application.GetObject("Note").CreateDataItemAsync(mh);
            await note.BeginEditAsync();
            // Written while the record is being edited. The test expects FilePath to point into
            // the service's storage folder and reading the file back to give the same three bytes.
            await mh.Data.SetFileContentAsync(note, null, new byte[] { 1, 2, 3 }, "a.bin", "application/octet-stream");
            await note.EndEditAsync();

            var path = await note.GetStringAsync("FilePath");
            Assert.StartsWith(service.StoragePath, path);
            Assert.Equal(new byte[] { 1, 2, 3 }, await mh.Data.GetFileContentAsync(note));
        }

        [Fact]
        public async Task DialogsChoicesAndErrorsAreAnsweredThroughTheUserExperience()
        {
            var service = await OpenAsync();
            var ux = new RecordingUserExperience();
            service.UserExperience = ux;
            MobileTask.AllowShowMessage.Set();
            var task = service.MobileHost.Task;

            // A choice answers with the option whose entry the user took, null when none.
            ux.Respond = p => { p.ActionItems[1].Command.Execute(null); return null; };
            Assert.Equal("blue", await task.ChooseAsync("Colour?", new[] { "red", "blue" }));
            ux.Respond = null;
            // With no callback and Answer unset, no entry is taken, so the choice gives null.
            Assert.Null(await task.ChooseAsync("Colour?", new[] { "red" }));

            // A dialog opens the record's page and ends with the page's answer.
            var note = await service.Application.GetObject("Note").CreateDataItemAsync(service.MobileHost);
            // Not awaited. The task stays pending until CompleteDialog is called with its id.
            var dialog = task.ShowDialogAsync(note, "Edit");
            // The dialog is expected to navigate exactly once; the target and query string are
            // split out for the checks.
            var (target, qs) = Assert.Single(ux.Navigations);
            Assert.Equal(NavigationTarget.DataItem, target);
            Assert.Equal("Edit", qs["ViewName"]);
            // The record exists only in memory: the page finds it by its id.
            Assert.Same(note, await service.MobileHost.Data.GetDataItemAsync(qs.GetItemId()));
            Assert.False(dialog.IsCompleted);
            // The dialog id is read from the navigation's query string. Completing it with true
            // makes the awaited dialog yield true.
            task.CompleteDialog(int.Parse(qs["DialogId"]), true);
            Assert.True(await dialog);

            // An error reaches the user as a message with its translated text.
            await task.ShowExceptionAsync(MobileException.CreateUserError("Disk full"));
            Assert.Equal("Disk full", ux.Prompts.Last().Message);
        }

        [Fact]
        public void ScreensShowTextsOfTheDefaultTranslations()
        {
            // The browser service's translator. Placeholders in braces are filled in order:
            // {counter} with 3 and {count} with 7.
            var tr = ApplicationService.Browser.Translator;
            Assert.Equal("Save", tr["!Menu.Save"]);
            Assert.Equal("Restoring sync database: 3, 7", tr["!Progress.RestoringSyncDatabase{counter,count}", 3, 7]);
        }
    }
}
