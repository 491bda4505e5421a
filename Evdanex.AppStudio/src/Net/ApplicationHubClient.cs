/*
 * Connects the device to an application's bridge hub over a web socket and runs the requests that
 * go through it. The hub address is found through the controller API and cached in a JSON file,
 * but only after Configure supplies the application id. Per-connection state lives in one
 * ConnectionSemaphore. LogOnAsync of the default type marks it authenticated, and a full client
 * database state marks its data cache ready. Data, sync and worker requests wait on these marks
 * and are tied to that connection's number. Requests the server pushes back (application download,
 * file download, data set invalidation) are dispatched by OnProcessRequestFromBridgeAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Api;
using Evdanex.AppStudio.Model.Bridge;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using NLog;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Net
{
	// ReSharper disable once InconsistentNaming
	public partial class ApplicationHubClient : WebSocketConnection
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Requests pushed by the server are routed to OnProcessRequestFromBridgeAsync. The service
		/// supplies the controller address, local cache, host UI and log-on used throughout.
		/// </summary>
		public ApplicationHubClient(ApplicationService service) :
			base(true)
		{
			this._service = service;
			this.OnProcessRequestAsync = this.OnProcessRequestFromBridgeAsync;
		}

		private readonly ApplicationService _service;

		public Guid ApplicationId { get; private set; }

		/// <summary>
		/// May be called again, but only with the same id: after the first call a different id
		/// makes ValidateApplicationId throw InvalidOperationException. The first call completes
		/// _whenConfigured and so releases any pending address lookup; later TrySetResult calls do
		/// nothing.
		/// </summary>
		public void Configure(Guid applicationId, string language)
		{
			if (this._wasConfigure)
				ValidateApplicationId(applicationId);

			this.ApplicationId = applicationId;
			this._language = language;
			this._wasConfigure = true;

			this._whenConfigured.TrySetResult(0);
		}

		protected override async Task<Uri> OnGetConnectionMonitorAddressAsync(bool allowFromCache, CancellationToken ct)
		{
			// Address resolution cannot start before Configure, because the file name and query
			// need ApplicationId.
			await this._whenConfigured.Task.ConfigureAwait(false);
			ct.ThrowIfCancellationRequested();

			// Subscribers learn that connecting may now be cancelled; InitDataCacheAsync turns
			// this off again once log-on has finished.
			this.IsCancelConnectingAllowed = true;

			// ReSharper disable once UseObjectOrCollectionInitializer
			ApplicationHubInfo[] hubInfoArray = null;

			// The cache is per application and per controller host, so switching controllers never
			// reuses another controller's hub list.
			var fn = Path.Combine(MobileHost.Configuration.StorageRootDirectory, String.Format("hubinfo.{0:D}.{1}.json", this.ApplicationId, this._service.ControllerAddress.Host));

			if (allowFromCache)
			{
				// A missing or unreadable cache file is only logged; the list is then fetched from
				// the controller.
				try
				{
					if (File.Exists(fn))
						hubInfoArray = JsonConvert.DeserializeObject<ApplicationHubInfo[]>(File.ReadAllText(fn));
				}
				catch (Exception ex)
				{
					Log.Warn(ex, "Exception");
				}
			}

			if (hubInfoArray == null)
			{
				hubInfoArray = await new ApiClient
				{
					BaseUrl = this._service.ControllerAddress,
				}.GetApplicationHubInfoAsync(this.ApplicationId, ct).ConfigureAwait(false);

				// A null answer and an empty list fail with different messages; only a non-empty
				// list is written to the cache.
				if (hubInfoArray == null)
					throw new Exception("Controller not ready");
				if (hubInfoArray.Length == 0)
					throw new Exception("Missing bridge hub");

				// Save to cache
				File.WriteAllText(fn, JsonConvert.SerializeObject(hubInfoArray, Formatting.Indented));
			}

			// Only the first hub in the list is used.
			var id = hubInfoArray[0].Address;
			var cfg = MobileHost.Configuration;
			// Language, device id, device name and start time are escaped because they can hold
			// spaces, colons or other reserved characters. The start time uses the round-trip "O"
			// format.
			return new Uri(
				String.Format("{0}?id={1:D}&language={2}&platform={3}&clientVersion={4}&deviceId={5}&deviceName={6}" +
				              "&number={7}&start={8}",
					id,
					this.ApplicationId,
					Uri.EscapeDataString(this._language ?? ""),
					cfg.Platform,
					this._service.MobileHost.Version,
					Uri.EscapeDataString(cfg.DeviceId ?? ""),
					Uri.EscapeDataString(cfg.DeviceName ?? ""),
					this.ConnectionNumber,
					Uri.EscapeDataString(this.StartTime.ToString("O"))));
		}

		private readonly Subject<PushInfo> _whenNotify = new Subject<PushInfo>();

		public IObservable<PushInfo> WhenNotify
		{
			get { return this._whenNotify; }
		}

		#region IsCancelConnectingAllowed

		private bool _isCancelConnectingAllowed;
		private readonly Subject<bool> _whenIsCancelConnectingAllowedChanged = new Subject<bool>();

		/// <summary>
		/// The setter raises WhenIsCancelConnectingAllowedChanged only on a real change, so setting
		/// the same value twice notifies once.
		/// </summary>
		public bool IsCancelConnectingAllowed
		{
			get { return this._isCancelConnectingAllowed; }
			set
			{
				if (this._isCancelConnectingAllowed == value)
					return;
				this._isCancelConnectingAllowed = value;
				this._whenIsCancelConnectingAllowedChanged.OnNext(value);
			}
		}

		public IObservable<bool> WhenIsCancelConnectingAllowedChanged
		{
			get { return this._whenIsCancelConnectingAllowedChanged; }
		}

		#endregion

		/// <summary>
		/// RunContinuationsAsynchronously keeps an awaiting address lookup from running inline
		/// inside the thread that calls Configure.
		/// </summary>
		private readonly TaskCompletionSource<int> _whenConfigured = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
		private bool _wasConfigure;

		private string _language;

		/// <summary>
		/// Guards the compare-and-replace of _application in SetExecuteApplication.
		/// </summary>
		private readonly object _lockApplication = new object();
		/// <summary>
		/// Set by the first InitDataCacheAsync, so that every later OnConnectedAsync runs the data
		/// cache initialisation again for the new connection.
		/// </summary>
		private bool _initDataCacheAfterConnect;

		/// <summary>
		/// Returns at once. Initialisation runs detached, and its errors are shown through the host
		/// instead of failing the connect. Every registered data loader is then reloaded from the
		/// start.
		/// </summary>
		protected override Task OnConnectedAsync(CancellationToken ct)
		{
			Log.Info("OnConnected: ConnectionNumber={0}, ConnectionStartTime={1}, _initDataCacheAfterConnect={2}",
				this.ConnectionNumber,
				this.ConnectionStartTime,
				this._initDataCacheAfterConnect);

			if (this._initDataCacheAfterConnect)
			{
				// ReSharper disable once AsyncConverter.AsyncWait
				SmartDispatcher.RunDetachedTask(async () =>
				{
					try
					{
						await this.InitDataCacheAsync().ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						this._service.MobileHost.Task.ShowException(ex, null);
					}
				});
			}

			this.InvalidateAllDataLoaders();
			return Task.CompletedTask;
		}

		/// <summary>
		/// The newest application definition seen; it is read without the lock by
		/// GetExecuteApplicationAsync and GetDataAsync.
		/// </summary>
		private MobileApplication _application;

		/// <summary>
		/// A null app is ignored and a foreign id throws. The stored one is replaced only when
		/// IsNewerThen says the new one is newer, so a late push of an older definition does not
		/// overwrite it.
		/// </summary>
		public void SetExecuteApplication(MobileApplication app)
		{
			if (app == null)
				return;

			this.ValidateApplicationId(app.Id);
			lock (this._lockApplication)
			{
				if (app.IsNewerThen(this._application))
					this._application = app;
			}
		}

		private void ValidateApplicationId(Guid appId)
		{
			if (!this._wasConfigure)
				throw new InvalidOperationException(String.Format("HubClient not configured. ApplicationId: {0}", appId));
			if (appId != this.ApplicationId)
				throw new InvalidOperationException(String.Format("Invalid ApplicationId: {0}, expected: {1}", appId, this.ApplicationId));
		}

		/// <summary>
		/// Every operation below wraps its work in one of these counters and adds steps to it with
		/// tc.Mark.
		/// </summary>
		private static TimeCounter CreateTimeCounter(string name, string msg = null)
		{
			return new TimeCounter(name, LogLevel.Info, false, Log, msg, 6000);
		}

		#region SetLanguageAsync

		/// <summary>
		/// Only stores the value; it takes effect in the query of the next connection address and
		/// not on the current connection.
		/// </summary>
		public async Task SetLanguageAsync(string language)
		{
			using (CreateTimeCounter("SetLanguage", "language: " + language))
			{
				this._language = language;
				await Task.CompletedTask;
			}
		}

		#endregion

		#region GetLogOnApplicationAsync

		/// <summary>
		/// Asks for the log-on form of the application, passing currentVersion as NewerThanVersion.
		/// The result is whatever the invoke returns.
		/// </summary>
		public async Task<MobileApplication> GetLogOnApplicationAsync(Version currentVersion = null)
		{
			using (CreateTimeCounter("GetLogOnApplication", String.Format("currentVersion: {0}", currentVersion)))
			{
				var gar = new GetApplicationRequest
				{
					ApplicationId = this.ApplicationId,
					NewerThanVersion = currentVersion,
					Target = MobileApplicationTransformTarget.LogOn,
				};
				return await this.InvokeAsync<MobileApplication>(gar).ConfigureAwait(false);
			}
		}

		#endregion

		#region GetExecuteApplicationAsync

		/// <summary>
		/// The invoke's own result is ignored. A newer definition arrives as a pushed
		/// ApplicationInfo, which SetExecuteApplication stores, and the method then returns
		/// _application. If nothing newer is pushed, the previous value comes back, which can be
		/// null.
		/// </summary>
		public async Task<MobileApplication> GetExecuteApplicationAsync()
		{
			using (CreateTimeCounter("GetExecuteApplication"))
			{
				var gar = new GetApplicationRequest
				{
					ApplicationId = this.ApplicationId,
					NewerThanVersion = this._application?.Version,
					Target = MobileApplicationTransformTarget.Execute,
				};
				await this.InvokeAsync(gar).ConfigureAwait(false);
				return this._application;
			}
		}

		#endregion

		#region LogOnAsync

		private readonly object _lockConnectionSemaphore = new object();
		private ConnectionSemaphore _connectionSemaphore;

		/// <summary>
		/// Keeps a single semaphore, for the newest connection number. Example: the held one is 5;
		/// asking for 4 gives null, 5 gives the same object, and 6 disposes 5 (waking its waiters)
		/// and creates 6.
		/// </summary>
		private ConnectionSemaphore GetConnectionSemaphore(int connectionNumber)
		{
			lock (this._lockConnectionSemaphore)
			{
				if (this._connectionSemaphore != null)
				{
					var sameConnectionNumber = this._connectionSemaphore.ConnectionNumber;
					if (connectionNumber < sameConnectionNumber)
						return null;
					if (connectionNumber == sameConnectionNumber)
						return this._connectionSemaphore;
					this._connectionSemaphore.Dispose();
				}

				this._connectionSemaphore = new ConnectionSemaphore(connectionNumber);
				return this._connectionSemaphore;
			}
		}

		public async Task<LogOnResponse> LogOnAsync(LogOnRequest req, CancellationToken ct)
		{
			using (CreateTimeCounter("LogOn", String.Format("type: {0}", req.Type)))
			{
				// The number is captured once so that the semaphore and the log-on request belong
				// to the same connection even if a reconnect happens meanwhile.
				var connectionNumber = this.ConnectionNumber;
				var cs = this.GetConnectionSemaphore(connectionNumber);

				var logOnResponse = await this.InvokeAsync<LogOnResponse>(req, ct, connectionNumber, logOnResponse_required: false)
					.ConfigureAwait(false);

				// Only a default log-on releases waiters for authentication. cs is null when the
				// captured connection is already older than the held one.
				if (req.Type == LogOnType.Default)
					cs?.SetAuthenticated();

				return logOnResponse;
			}
		}

		/// <summary>
		/// State of one connection. Its events stay set once set, so both current and later waiters
		/// pass. DuringInitDataCache stops a second initialisation from running at the same time.
		/// </summary>
		private class ConnectionSemaphore
		{
			public int ConnectionNumber { get; }
			public bool WasAuthenticated { get; private set; }

			public bool WasDataCacheInit { get; private set; }

			public bool DuringInitDataCache { get; set; }

			public AsyncManualResetEvent WhenAuthenticated { get; } = new AsyncManualResetEvent(false);
			public AsyncManualResetEvent WhenDataCacheReady { get; } = new AsyncManualResetEvent(false);
			public AsyncManualResetEvent WhenSynchronized { get; } = new AsyncManualResetEvent(false);

			public ConnectionSemaphore(int connectionNumber)
			{
				this.ConnectionNumber = connectionNumber;
			}

			private bool _isDisposed;

			/// <summary>
			/// Sets the authentication and data cache events so blocked waiters wake up, see that
			/// the connection number changed and retry. WhenSynchronized is not set here.
			/// </summary>
			public void Dispose()
			{
				if (this._isDisposed)
					return;
				this._isDisposed = true;

				this.WhenAuthenticated.Set();
				this.WhenDataCacheReady.Set();
			}

			public void SetAuthenticated()
			{
				this.WasAuthenticated = true;
				this.WhenAuthenticated.Set();
			}

			public void SetDataCacheReady()
			{
				this.WasDataCacheInit = true;
				this.WhenDataCacheReady.Set();
			}
		}

		#endregion

		#region AuthenticatedConnectionAsync

		/// <summary>
		/// Loops until it holds a semaphore whose connection is still current after every wait.
		/// Otherwise it waits one second and tries again. The do-while makes at least one attempt;
		/// once the monitor is inactive it throws OperationCanceledException("Offline"). Cancelling
		/// ct ends the waits or the delay with an exception.
		/// </summary>
		private async Task<ConnectionSemaphore> GetAuthenticatedConnectionSemaphoreAsync(bool dataCache, CancellationToken ct, TimeCounter tc)
		{
			do
			{
				var connectionNumber = this.ConnectionNumber;
				tc.Mark(String.Format("ConnectionNumber={0}", connectionNumber));
				var cs = this.GetConnectionSemaphore(connectionNumber);
				tc.Mark(String.Format("ConnectionSemaphore: {0}", (cs != null)));

				// wait for authenticated connection
				if (cs != null)
				{
					await cs.WhenAuthenticated.WaitAsync(ct).ConfigureAwait(false);
					tc.Mark("Authenticated");

					if (dataCache)
					{
						// wait for data cache init
						await cs.WhenDataCacheReady.WaitAsync(ct).ConfigureAwait(false);
						tc.Mark("DataCacheReady");
					}

					// validate if the connection has not changed also during waiting for data cache
					if (this.ValidateConnectionNumber(connectionNumber, false))
						return cs;
				}

				// wait another try
				await Task.Delay(1000, ct).ConfigureAwait(false);
			}
			while (this.IsMonitorActive);

			throw new OperationCanceledException("Offline");
		}

		#endregion

		#region CountBulkImportAsync

		/// <summary>
		/// Needs an authenticated connection but not a ready data cache.
		/// </summary>
		public async Task<WorkerGetCountResponse> CountBulkImportAsync(BulkImportSettings bis, CancellationToken ct)
		{
			using (var tc = CreateTimeCounter("CountBulkImport"))
			{
				var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(false, ct, tc).ConfigureAwait(false);
				return await this.InvokeAsync<WorkerGetCountResponse>(bis, ct, cs.ConnectionNumber, false).ConfigureAwait(false);
			}
		}

		#endregion

		#region GetDataAsync 

		/// <summary>
		/// Sends request to remote computer and waits for response
		/// </summary>
		/// <param name="request"></param>
		/// <param name="continuationToken"></param>
		/// <param name="isPublic"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		/// <exception cref="LogOnException">Authentication failed</exception>
		/// <exception cref="OperationCanceledException">Operation canceled</exception>
		public async Task<GetDataResult> GetDataAsync(GetDataRequest request, string continuationToken, bool isPublic, bool isDataCache, CancellationToken ct)
		{
			// ReSharper disable once ExplicitCallerInfoArgument
			var tc = CreateTimeCounter("GetData", "'" + request.Query?.ObjectName + "', continuationToken: '" + continuationToken + "' " +
			                                      (isPublic ? "[Public]" : "") + (isDataCache ? "[DataCache]" : ""));
			try
			{
				object data;
				// A continuation token replaces the request with a small continued-data request.
				// Otherwise the caller's request object is changed in place to carry the flags.
				if (continuationToken != null)
				{
					data = new GetContinuedDataRequest
					{
						Token = continuationToken,
						IsPublic = isPublic,
						IsDataCache = isDataCache,
					};
				}
				else
				{
					request.IsPublic = isPublic;
					request.IsDataCache = isDataCache;
					data = request;
				}

				while (true)
				{
					// Because connections can end with an error we repeat request until we get a result (no exception)
					var cn = default(int);

					// wait for authenticated connection
					try
					{
						// Data cache requests bypass InvokeAsync. They send on a raw channel and
						// read a binary DataSync reply. ImportDeserializeTask lets the local cache
						// consume the embedded sync stream while the reply is deserialised,
						// filling ds.Data. The result is returned without
						// FinalizeDeserializationAsync.
						if (isDataCache)
						{
							var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(true, ct, tc).ConfigureAwait(false);
							cn = cs.ConnectionNumber;

							using (var ch = this.CreateChannel(cn))
							{
								tc.Mark(String.Format("CreateChannel: {0}", ch.Number));
								await ch.SendObjectAsync(data, ct).ConfigureAwait(false);
								tc.Mark("SendObject");
								using (var s = await ch.GetReceiveStreamAsync(ct).ConfigureAwait(false))
								{
									tc.Mark(String.Format("GetReceiveStream ({0:#,0} bytes)", s.Length));
									using (var bs = new BinarySerializer())
									{
										bs.ImportDeserializeTask = async (ds, dsStream) =>
										{
											tc.Mark("Before ProcessDataSyncStream");
											ds.Data = await this._service.LocalCache.ProcessDataSyncStreamAsync(dsStream, false).ConfigureAwait(false);
											tc.Mark(String.Format("ProcessDataSyncStream, count: {0}", ds.Data?.Count));
										};

										var dataSync = (DataSync)await bs.ReadObjectAsync(s).ConfigureAwait(false);
										return dataSync.Data;
									}
								}
							}
						}

						// Public requests do not wait for authentication and go out with
						// connection number 0.
						if (!isPublic)
						{
							var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(false, ct, tc).ConfigureAwait(false);
							cn = cs.ConnectionNumber;
						}

						// Invoke request
						var gdr = await this.InvokeAsync<GetDataResult>(data, ct, cn, false).ConfigureAwait(false);
						tc.Mark("Before FinalizeDeserialization");

						// Finalisation uses the latest execute application. A public request made
						// before one exists falls back to the service's application.
						var ma = this._application;
						if (isPublic && ma == null)
							ma = this._service.Application;
						await gdr.FinalizeDeserializationAsync(ma).ConfigureAwait(false);
						return gdr;
					}
					catch (Exception ex)
					{
						// Retry rule: if the connection number is unchanged, the error is
						// rethrown. Only a change of connection loops to resend on the next
						// connection.
						tc.Mark("Exception: " + ex.Message);
						
						// Important: If connection didn't change fault was thrown from server, so do not repeat but throw further
						if (this.ValidateConnectionNumber(cn, false))
							throw;

						Log.Warn(ex, "GetData - connection changed: {0}", cn);
					}
				}
			}
			finally
			{
				tc?.Dispose();
			}
		}

		#endregion

		#region ClientDatabaseState

		/// <summary>
		/// Set by SignalDatabaseStateChange and waited on by MonitorClientDatabaseStateAsync.
		/// </summary>
		private readonly AsyncAutoResetEvent _signalDatabaseStateChange = new AsyncAutoResetEvent(false);

		public void SignalDatabaseStateChange()
		{
			this._signalDatabaseStateChange.Set();
		}

		/// <summary>
		/// Tells the server which records this device holds: the database id and the committed
		/// versions, or with full the state of every record. After the full state the connection's
		/// data cache counts as ready, so data requests waiting for it go on.
		/// </summary>
		public async Task SendClientDatabaseStateAsync(bool full, CancellationToken ct)
		{
			using (var tc = CreateTimeCounter("ClientDatabaseState", String.Format("full: {0}", full)))
			{
				var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(false, ct, tc).ConfigureAwait(false);
				var lc = this._service.LocalCache;
				// With full the state lists every record; otherwise only the database id and
				// committed versions.
				var state = await lc.GetClientDatabaseState(full).ConfigureAwait(false);
				await this.InvokeAsync<object>(state, ct, cs.ConnectionNumber, false).ConfigureAwait(false);
				if (full)
					cs.SetDataCacheReady();
			}
		}

		/// <summary>
		/// Sends one incremental state for each wake-up of the signal. It is started with
		/// CancellationToken.None, so only an exception from the send ends the loop.
		/// </summary>
		private async Task MonitorClientDatabaseStateAsync(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				await this._signalDatabaseStateChange.WaitAsync(ct).ConfigureAwait(false);
				await this.SendClientDatabaseStateAsync(false, ct).ConfigureAwait(false);
			}
		}

		#endregion

		#region GetDataChangeAsync

		/// <summary>
		/// Sends request to remote computer and waits for response
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		/// <exception cref="LogOnException">Authentication failed</exception>
		/// <exception cref="OperationCanceledException">Operation canceled</exception>
		public async Task<byte[]> GetDataChangeAsync(CancellationToken ct)
		{
			using (var tc = CreateTimeCounter("GetDataChange"))
			{
				// Waits for a ready data cache before asking for changes.
				var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(true, ct, tc).ConfigureAwait(false);
				var r = new GetDataChangeRequest();
				return await this.InvokeAsync<byte[]>(r, ct, cs.ConnectionNumber, false).ConfigureAwait(false);
			}
		}

		#endregion

		#region GetApplicationDefinitionAsync

		/// <summary>
		/// Get Application definition
		/// </summary>
		/// <param name="ct"></param>
		/// <returns></returns>
		public Task<MobileApplication> GetApplicationDefinitionAsync(ApplicationDefinitionPart part, MobileApplication appBase, CancellationToken ct,
			DataItemContract credentials = null,
			DataItemContract settings = null)
		{
			// Passes connection number 0 and does not wait for authentication, so it can run
			// before any log-on.
			using (CreateTimeCounter("GetApplicationDefinition", String.Format("part: {0}", part)))
			{
				var r = new GetApplicationDefinitionRequest
				{
					ApplicationDefinitionPart = part,
					MobileApplication = appBase,
					Credentials = credentials,
					BuildApplicationSettings = settings,
				};

				return this.InvokeAsync<MobileApplication>(r, ct, connectionNumber: 0, logOnResponse_required: false);
			}
		}

		#endregion

		#region Synchronize

		public async Task<WorkerSynchronizeResponse> SynchronizeAsync(WorkerSynchronizeRequest request, CancellationToken ct = default)
		{
			using (var tc = CreateTimeCounter("Synchronize", string.Format("upload size: {0}, refresh count: {1}", request.Data?.Length, request.RefreshIds?.Length)))
			{
				// Synchronisation waits until the connection's data cache is ready, which means
				// after the full database state was sent.
				var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(true, ct, tc).ConfigureAwait(false);
				return await this.InvokeAsync<WorkerSynchronizeResponse>(request, ct, cs.ConnectionNumber, false).ConfigureAwait(false);
			}
		}

		public async Task InitDataCacheAsync()
		{
			// Runs for the current connection only. A null semaphore means a newer connection
			// already exists, so the guard below returns.
			var cs = this.GetConnectionSemaphore(this.ConnectionNumber);
			using (CreateTimeCounter("InitDataCache", string.Format("_wasAuthenticated: {0}, _duringInitDataCache: {1}", cs?.WasAuthenticated,
				cs?.DuringInitDataCache)))
			{
				if (cs == null || cs.DuringInitDataCache)
					return;

				cs.DuringInitDataCache = true;
				try
				{
					// Set before any await that may throw, so reconnects retry initialisation even
					// if this attempt fails.
					this._initDataCacheAfterConnect = true;
					if (!cs.WasAuthenticated) // if we are reconnecting and logon was succesfull in previous connection then we skip this
					{
						await this.ReLogOnAsync().ConfigureAwait(false); // throws when cannot access
						await this.GetExecuteApplicationAsync().ConfigureAwait(false); // throws when cannot access
					}

					// From here on the connect can no longer be cancelled from the UI.
					this.IsCancelConnectingAllowed = false;

					if (this.IsMonitorActive)
					{
						// The full state marks this connection's data cache ready, releasing
						// GetData, Synchronize and GetDataChange waiters. The monitor and the sync
						// are started only after that.
						await this.SendClientDatabaseStateAsync(true, CancellationToken.None).ConfigureAwait(false);
						// ReSharper disable AsyncConverter.AsyncWait

						SmartDispatcher.RunDetachedTask(() => this.MonitorClientDatabaseStateAsync(CancellationToken.None));

						// Receive changes from cache
						SmartDispatcher.RunDetachedTask(async () =>
						{
							try
							{
								// WhenSynchronized is set in the finally block, so
								// WhenSynchronizedAsync callers go on even when the sync throws.
								await this._service.LocalCache.SynchronizationService.SynchronizeAsync(true).ConfigureAwait(false);
							}
							finally
							{
								cs.WhenSynchronized.Set();
							}
						});
						// ReSharper restore AsyncConverter.AsyncWait
					}
				}
				finally
				{
					// Cleared even on failure, so a later call for the same connection can run
					// again.
					cs.DuringInitDataCache = false;
				}
			}
		}

		/// <summary>
		/// Completes once the current connection has synchronised the local changes, as it does
		/// after telling the server its database state (InitDataCacheAsync); a connection replaced
		/// before that never completes it.
		/// </summary>
		public async Task WhenSynchronizedAsync()
		{
			using (var tc = CreateTimeCounter("WhenSynchronized"))
			{
				var cs = await this.GetAuthenticatedConnectionSemaphoreAsync(true, CancellationToken.None, tc).ConfigureAwait(false);
				await cs.WhenSynchronized.WaitAsync().ConfigureAwait(false);
			}
		}

		#endregion

		#region ReLogOnAsync

		/// <summary>
		/// The base is told true once ReLogOnAsync returns; its exceptions pass through to the
		/// base.
		/// </summary>
		protected override async Task<bool> OnLogOnRequiredAsync(CancellationToken ct)
		{
			await this.ReLogOnAsync().ConfigureAwait(false);
			return true;
		}

		/// <summary>
		/// With isChangeCredentials, the credentials are marked as changing and the dialog is shown
		/// first. Otherwise a silent log-on is tried, and only access denied leads to the dialog;
		/// other MobileExceptions are rethrown. In the dialog loop, cancelling ends it without
		/// error and goes offline if allowed. A failed log-on loops only when FillLogOnMessageAsync
		/// accepts the error; otherwise the error is rethrown.
		/// </summary>
		public async Task ReLogOnAsync(bool isChangeCredentials = false)
		{
			using (var tc = CreateTimeCounter("ReLogOn", String.Format("isChangeCredentials: {0}", isChangeCredentials)))
			{
				var settings = this._service.GetApplicationSettings();
				var cred = await this._service.GetReLogOnCredentialsAsync(settings, isShowErrors: !isChangeCredentials).ConfigureAwait(false);
				var isLoopRepeat = false;

				if (isChangeCredentials)
				{
					await ApplicationService.SetLogOn_IsChangeAsync(cred).ConfigureAwait(false);
					isLoopRepeat = true;
				}
				else
				{
					try
					{
						await this._service.LogOnAsync(cred).ConfigureAwait(false);
					}
					catch (MobileException ex)
					{
						if (!ex.IsAccessDenied)
							throw;

						isLoopRepeat = true;
						cred = await this._service.GetReLogOnCredentialsAsync(settings, isShowErrors: false).ConfigureAwait(false);
						Log.Info(ex, "Show relogon dialog");
					}
				}

				while (isLoopRepeat)
				{
					isLoopRepeat = false;

					if (!await this._service.MobileHost.Task.ShowDialogAsync(cred, null).ConfigureAwait(false))
					{
						if (this._service.AllowSwitchOnlineOffline)
							this._service.SetIsOnline(false, "ApplicationHubClient.ReLogOn");
						break;
					}

					try
					{
						await this._service.LogOnAsync(cred).ConfigureAwait(false);
					}
					catch (MobileException ex)
					{
						Log.Warn(ex, "Relogon dialog");

						// This error makes the next attempt start from freshly read credentials
						// marked as changing.
						if (ex.IsAccessDeniedChangeCredentials)
						{
							cred = await this._service.GetReLogOnCredentialsAsync(settings, isShowErrors: false).ConfigureAwait(false);
							await ApplicationService.SetLogOn_IsChangeAsync(cred).ConfigureAwait(false);
						}

						if (!await this._service.FillLogOnMessageAsync(ex, cred).ConfigureAwait(false))
							throw;

						cred.MobileHost.Task.ShowException(ex, null);
						isLoopRepeat = true;
					}
				}
			}
		}

		#endregion

		#region DownloadFile

		/// <summary>
		/// Links one download request id to the target path and progress callback, and later to the
		/// MobileStream the server sends back.
		/// </summary>
		private class DownloadInfo
		{
			public IO.ProgressStream.ProgressDelegate Progress { get; set; }
			public string LocalPath { get; set; }
			public MobileStream Result { get; set; }
		}

		/// <summary>
		/// Keyed by request id and locked on itself, since pushes arrive on other threads than the
		/// caller of DownloadStreamAsync.
		/// </summary>
		private readonly Dictionary<string, DownloadInfo> _streamDownloadCache = new Dictionary<string, DownloadInfo>();

		/// <summary>
		/// Runs when the server pushes a MobileStream. An id that is not registered, because it is
		/// finished or was never sent from here, is ignored. Any old file at the target is deleted
		/// before the new one is written, and a missing directory is created. A path with no
		/// directory part throws.
		/// </summary>
		private void DownloadStreamResponse(WebSocketRun wsrBase, MobileStream ms)
		{
			using (CreateTimeCounter("DownloadStreamResponse", string.Format("RequestId: {0}, IsContentAttached: {1}", ms.RequestId, ms.IsContentAttached)))
			{
				DownloadInfo info;
				lock (this._streamDownloadCache)
					this._streamDownloadCache.TryGetValue(ms.RequestId, out info);
				if (info == null)
					return;

				info.Result = ms;
				// prepare directory
				var directory = Path.GetDirectoryName(info.LocalPath);
				if (directory == null)
					throw new InvalidOperationException();
				if (Directory.Exists(directory))
				{
					if (File.Exists(info.LocalPath))
						File.Delete(info.LocalPath);
				}
				else
				{
					Directory.CreateDirectory(directory);
				}

				// Content arrives after this message, so the file is written in a continuation
				// that copies the request stream with progress.
				if (ms.IsContentAttached)
				{
					wsrBase.RegisterContinuation(async wsr =>
					{
						using (var fs = new FileStream(info.LocalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
						{
							Log.Trace("Receiving response");
							using (var stream = wsr.GetRequestStream())
								await stream.CopyToAsync(fs, info.Progress, wsr.CancellationToken).ConfigureAwait(false);
						}
					});
				}
			}
		}

		/// <summary>
		/// A fresh 32-hex-digit id is registered before the call, so the push that arrives while
		/// InvokeAsync runs finds it. The id is removed in finally. The value returned is the
		/// pushed stream, which stays null if no matching push came, and not the invoke's result.
		/// </summary>
		public async Task<MobileStream> DownloadStreamAsync(string localPath, MobileStream ms,
			IO.ProgressStream.ProgressDelegate progress, CancellationToken ct)
		{
			if (ms.IsUpload)
				throw new InvalidOperationException("Expected MobileStream for download");

			using (CreateTimeCounter("DownloadStream", "Path: '" + ms.Path + "'"))
			{
				var cn = this.ConnectionNumber;
				var reqId = Guid.NewGuid().ToString("N");
				ms.RequestId = reqId;
				// register info and...
				var info = new DownloadInfo
				{
					Progress = progress,
					LocalPath = localPath,
				};
				// when response comes DownloadStreamResponse is called
				lock (this._streamDownloadCache)
					this._streamDownloadCache[reqId] = info;

				try
				{
					// call server
					await this.InvokeAsync<MobileStream>(ms, ct, cn, false).ConfigureAwait(false);

					// fill result with ms remote is that have possibly changed
					return info.Result;
				}
				finally
				{
					// release reference
					lock (this._streamDownloadCache)
						this._streamDownloadCache.Remove(reqId);
				}
			}
		}

		#endregion

		#region UploadFile

		/// <summary>
		/// Sends only the metadata first. The reply says whether content must follow and from which
		/// offset. For example, a ContinuationPosition of 4096 sends the file from byte 4096
		/// onward, then waits for the server's final reply.
		/// </summary>
		public async Task<MobileStream> UploadStreamAsync(MobileStream ms, CancellationToken ct, IO.ProgressStream.ProgressDelegate progress = null)
		{
			if (!ms.IsUpload)
				throw new InvalidOperationException("Expected MobileStream for upload");

			using (var tc = CreateTimeCounter("UploadStream", "Path: '" + ms.Path + "'"))
			{
				// send only info and get response
				using (var ch = this.CreateChannel(this.ConnectionNumber))
				{
					tc.Mark(String.Format("CreateChannel: {0}", ch.Number));
					var resp = await ch.InvokeAsync<MobileStream>(ms, ct);
					tc.Mark(String.Format("IsContentAttached: {0}", resp.IsContentAttached));
					if (resp.IsContentAttached)
					{
						using (var fs = new FileStream(ms.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							fs.Position = resp.ContinuationPosition;
							await ch.SendAsync(fs, ct, progress).ConfigureAwait(false);

							// wait final response
							await ch.ReceiveObjectAsync<object>(ct).ConfigureAwait(false);
						}
					}

					return resp;
				}
			}
		}

		#endregion

		#region CloseDataSet

		/// <summary>
		/// Unregisters the loader first, so invalidations no longer reload it. The close request is
		/// sent on a detached task with a 30 second timeout. ObjectDisposedException is ignored
		/// there.
		/// </summary>
		public void CloseDataSet(int dataSetId)
		{
			if (this.IsDisposed)
				return;

			this.RegisterDataLoader(dataSetId, null);

			// ReSharper disable once AsyncConverter.AsyncWait
			SmartDispatcher.RunDetachedTask(async () =>
			{
				if (this.IsDisposed)
					return;

				try
				{
					var ct = new CancellationTokenSource(TimeSpan.FromSeconds(30));
					var cds = new CloseDataSetRequest
					{
						DataSetId = dataSetId,
					};
					await this.InvokeAsync(cds, ct.Token).ConfigureAwait(false);
				}
				// data set can be closed during session shutdown
				catch (ObjectDisposedException) { }
			});
		}

		#endregion

		#region OnProcessRequestAsync

		/// <summary>
		/// Handles requests the server pushes. The type of the request object chooses the handler,
		/// and an unknown type throws.
		/// </summary>
		private async Task OnProcessRequestFromBridgeAsync(WebSocketRun wsr)
		{
			var req = await wsr.GetRequestObjectAsync().ConfigureAwait(false);

			switch (req)
			{
				case ApplicationInfo info :

					// An application for another id is rejected before any bytes are read.
					this.ValidateApplicationId(info.Id);

					wsr.RegisterContinuation(async additionalResponse =>
					{
						var msgDownloading = this._service.Translator["!Wait.DownloadingApplication"];
						var progress = this._service.MobileHost.Progress;
						progress.Report(new MobileTaskProgress
						{
							Status = msgDownloading,
						});
						var lastProgress = DateTime.UtcNow;

						var pathApplication = this._service.GetApplicationPath();

						using (var requestStream = additionalResponse.GetRequestStream())
						{
							// Only one application download at a time may write the application
							// file.
							await this._allowWriteApp.WaitAsync().ConfigureAwait(false);
							try
							{
								// Bytes go to a temporary file that replaces the application file
								// only after the object has decoded.
								var fn = pathApplication + ".download.part";

								// One network read feeds two readers created below: one decodes
								// the MobileApplication and the other writes the temporary file.
								using (var memStream = new MultiReadSingleWriteMemoryStream(2, requestStream.Length))
								{
									var taskReadObject = SmartDispatcher.RunTask(async () =>
									{
										using (var mrRead = memStream.GetReader())
											return await DataCryptor.ReadObjectAsync<MobileApplication>(null, mrRead).ConfigureAwait(false);
									});

									var taskWriteToFile = SmartDispatcher.RunTask(async () =>
									{
										using (var mrWrite = memStream.GetReader())
										using (var tisf = File.Create(fn))
											await mrWrite.CopyToAsync(tisf).ConfigureAwait(false);
									});

									try
									{
										// Progress is reported at most every 200 ms and is capped
										// at 90 for the transfer. For example, 5 of 10 MB gives
										// 45; an unknown total of 0 reports 0.
										await requestStream.CopyToAsync(memStream, (received, total) =>
										{
											var now = DateTime.UtcNow;
											if ((now - lastProgress).TotalMilliseconds < 200)
												return;
											lastProgress = now;
											byte progressPercent = 0;
											if (total > 0)
												progressPercent = (byte)Math.Min(received * 90 / total, 90);
											progress.Report(new MobileTaskProgress
											{
												Status = msgDownloading,
												Progress = progressPercent
											});
										}).ConfigureAwait(false);
										memStream.FinishWriting(true);
									}
									catch
									{
										// Marks the write as failed, waits for the file writer to
										// stop while ignoring its error, and rethrows the transfer
										// error.
										memStream.FinishWriting(false);
										try
										{
											await taskWriteToFile.ConfigureAwait(false);
										}
										catch
										{
										}

										throw;
									}

									await taskWriteToFile.ConfigureAwait(false);
									progress.Report(new MobileTaskProgress
									{
										Status = msgDownloading,
										Progress = 90,
									});

									// Decoding is awaited only after the file is fully written, so
									// a decode error leaves the existing application file in
									// place.
									var ma = await taskReadObject.ConfigureAwait(false);

									ma.UpgradeModelVersion();

									// File.Move does not overwrite, so the old file is deleted
									// first.
									if (File.Exists(pathApplication))
										File.Delete(pathApplication);

									File.Move(fn, pathApplication);
									progress.Report(new MobileTaskProgress
									{
										Status = msgDownloading,
										Progress = 100,
									});

									// Stored through SetExecuteApplication, which keeps it only if
									// it is newer; this is what GetExecuteApplicationAsync
									// returns.
									this.SetExecuteApplication(ma);
								}
							}
							finally
							{
								this._allowWriteApp.Release();
							}
						}
					});
					break;

				case MobileStream mss :
					this.DownloadStreamResponse(wsr, mss);
					break;

				case InvalidateDataSetRequest cfc :
					this.InvalidateDataLoader(cfc.DataSetId);
					break;

				default :
					throw new InvalidOperationException("Unknown request: " + req?.GetType().FullName);
			}
		}

		#endregion

		#region DataLoader

		/// <summary>
		/// Weak references, so registering a loader does not keep it alive after its owner drops
		/// it.
		/// </summary>
		private readonly Dictionary<int, WeakReference<IDataLoader>> _cacheDataLoader = new Dictionary<int, WeakReference<IDataLoader>>();

		/// <summary>
		/// Id 0 is ignored, a null loader removes the entry, and registering again replaces the
		/// entry.
		/// </summary>
		public void RegisterDataLoader(int dataSetId, IDataLoader dl)
		{
			if (dataSetId == 0)
				return;

			lock (this._cacheDataLoader)
			{
				if (dl == null)
				{
					this._cacheDataLoader.Remove(dataSetId);
					return;
				}

				this._cacheDataLoader[dataSetId] = new WeakReference<IDataLoader>(dl);
			}
		}

		/// <summary>
		/// The lookup runs under the lock but the reload runs outside it, on a detached task. A
		/// missing or collected loader means nothing happens.
		/// </summary>
		private void InvalidateDataLoader(int dataSetId)
		{
			// ReSharper disable once AsyncConverter.AsyncWait
			SmartDispatcher.RunDetachedTask(async () =>
			{
				IDataLoader dl = null;
				lock (this._cacheDataLoader)
				{
					this._cacheDataLoader.TryGetValue(dataSetId, out var wr); // Weak reference, so even TryGetTarget returns true reference could be null
					wr?.TryGetTarget(out dl);
				}

				if (dl != null)
					await dl.LoadFromStartAsync().ConfigureAwait(false);
			});
		}

		/// <summary>
		/// Keys are copied under the lock so the reloads never run while holding it.
		/// </summary>
		private void InvalidateAllDataLoaders()
		{
			List<int> list;
			lock (this._cacheDataLoader)
				list = new List<int>(this._cacheDataLoader.Keys);

			foreach (var d in list)
				this.InvalidateDataLoader(d);
		}

		#endregion

		#region AllowServerWriteUserSettings

		/// <summary>
		/// A count of 1 lets one application download write the file at a time.
		/// </summary>
		private SemaphoreSafe _allowWriteApp = new SemaphoreSafe(1);

		#endregion
	}
}
