/*
 * Sets up the app process and adds two hidden tools. InitializeSettings fills the process-wide
 * defaults once, and Initialize then starts telemetry, registers services, starts logging and the
 * dispatcher, and queues a check for a newer store build. Pressing Ctrl+F12 three times in a row
 * opens a developer flyout. It shows the current data item's state, the user as JSON, and tools
 * that read and edit Translation records. StartKeyboardBarcodeScanner turns lines typed into a
 * flyout entry into barcodes. Static fields hold the scanner's flyout, subject and batch flag, so
 * a new scan replaces the one before it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using NLog;

using Xamarin.Forms;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using Plugin.Media;

using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Activities;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Platform.Extensions;
using Plugin.LatestVersion;
using Evdanex.AppStudio.Client;
using static Evdanex.AppStudio.Client.Views.Common.LayoutSettings;
using Newtonsoft.Json;

using Label = Evdanex.AppStudio.Client.Views.Label;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using Editor = Evdanex.AppStudio.Client.Views.Editor;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using IDispatcher = Evdanex.AppStudio.Extensions.IDispatcher;

namespace Evdanex.AppStudio.Platform
{
	/// <summary>
	/// Every member is static, so the flags and the scanner state below are shared by all callers
	/// in the process.
	/// </summary>
	public static class Startup
	{
		#region Fields

		private static readonly Logger Log = LogManager.GetLogger(nameof(Startup));

		/// <summary>
		/// Set on the first InitializeSettings call, so later calls return at once. Initialize also
		/// calls InitializeSettings, so calling both applies the defaults only once.
		/// </summary>
		private static bool _wasInitializeSettings = false;
		/// <summary>
		/// Filled by InitializeSettings. Initialize picks a per-platform value only if this is
		/// still null, and starts App Center only if a value exists by then.
		/// </summary>
		private static string _appCenterAppSecret = null;
		private static DelayedTaskAggregator _dtaDownloadAndInstall = null;
		/// <summary>
		/// These three fields are set together when a scan flyout opens. The flyout's handlers
		/// compare _barcodeFlyout with their own flyout, so events from a replaced flyout are
		/// ignored.
		/// </summary>
		private static Subject<Barcode> _barcodeSubject = null;
		private static bool _isBatchModeBarcodeScanner = false;
		private static RootFrame.Flyout _barcodeFlyout = null;

		#endregion // Fields

		#region Methods

		/// <summary>
		/// Counts Ctrl+F12 presses in a row. Any other key sets it back to zero, and so does
		/// reaching three.
		/// </summary>
		private static int licznikDevTools = 0;

		/// <summary>
		/// Example: the inputs true, true, false, true, true, true give counts 1, 2, 0, 1, 2, 3,
		/// and the tools open on the last one, which also resets the count to 0.
		/// </summary>
		internal static void OnKeyDeveloperTools(bool ctrlF12) 
		{
			if (ctrlF12) 
				licznikDevTools++;
			else
				licznikDevTools = 0;
			if (licznikDevTools >= 3) {
				licznikDevTools = 0;
				ShowDeveloperTools();
			}
		}

		private static void ShowDeveloperTools()
		{
			// The panel reads page state and builds views, so it runs on the dispatcher. With no
			// root frame there is no page to host the flyout, and nothing is shown.
			SmartDispatcher.BeginInvoke(async () => 
			{
				var pageState = PageState.Current;
				var frame = pageState?.RootFrame;
				if (frame == null)
					return;

				var di = pageState.CurrentDataItem;
				// Takes the host from the current data item, then from the page's service, then
				// from the browser service, whichever is found first.
				var mh = di?.MobileHost ?? pageState.Service?.MobileHost ?? ApplicationService.Browser.MobileHost;

				// The DataItem tab is added only when a data item exists, and the User tab only
				// when a user is signed in. The Translation tab is always added.
				var tc = new TabControl(mh, new ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, false, ItemLocation.Top, MobileStyleText.TextAlignmentEnum.Center);
				if (di != null) 
				{
					var userName = mh.ApplicationService.CurrentUserName;
					var deviceId = mh.DeviceId;
					var objectId = di.MobileObject.ObjectId;
					var keyHash = await di.GetKeyHashAsync();
					// Lists the calculated properties the frame holds as invalid. Each one is
					// followed by indented lines for its source properties, if it has any.
					var i = frame.GetInvalidCalculatedProperties();
					var r = new StringBuilder();
					r.AppendLine(string.Format("IsCalculating: {0}, invalid calculated properties ({1}) [Id Object Property: {2}]:", frame.IsCalculating, i.Count, DataItemProperty.GetDebugStatusHeader()));
					foreach (var dip in i) 
					{
						r.AppendLine(string.Format(" - {0} {1} {2}: {3}", dip.DataItem.Id, dip.DataItem.ObjectName, dip.Metadata.Name, dip.GetDebugStatus()));
						var sources = dip.SourcePropertiesForIsValidCalculatedBindableValue;
						if (sources != null && sources.Count > 0)
						{
							foreach (var dipS in sources)
								r.AppendLine(string.Format("   * source({0}): {1}: {2}", dipS.IsValidCalculatedBindableValue, dipS.Metadata.Name, dipS.GetDebugStatus()));
						}
					}
					var msg = string.Format("ObjectName: {0}\nObjectId: {1}\nId: {2}\nVersion: {3}\nSynchronizationState: {4}\nChangeId: {5}\n\nIsCreated: {6}, IsUpdated: {7}, IsDeleted: {8}, IsPersistent: {9}\nIsEditing : {10}, IsBusy: {11}, IsDisposed: {12}\n\nDeviceId: {13}\nUserName: {14}\nApplicationId: {15}\nApplicationLocalId: {16}\n\n{17}\n",
						di.ObjectName, objectId, di.Id, di.Version, di.SynchronizationState, di.ChangeId, di.IsCreated, di.IsUpdated, di.IsDeleted, di.IsPersistent,
						di.IsEditing, di.IsBusy, di.IsDisposed, deviceId, userName, mh.Application.Id, mh.ApplicationService.ApplicationLocalId, r);
					// The storage and sync details are skipped in the designer. Otherwise the
					// database id is awaited from the local cache's synchronizer.
					if (!mh.IsDesigner)
					{
						var databaseId = await mh.ApplicationService.LocalCache.DatabaseSynchronizer.GetDatabaseIdAsync();
						// Builds the sync table lookup values. The table name puts the application
						// id, as 32 upper-case hex digits with no hyphens, between "app" and
						// "sync". The partition key joins the escaped user name, the Base64 device
						// id and the database id in hex, with colons. The item row key is the data
						// item id, and the key row key is built from the object id in hex and the
						// Base64 key hash.
						msg += string.Format("\nStoragePath: {0}\nDatabasePath: {1}\nDatabaseId: {2}\n\nSync table: app{3}sync\n- PartitionKey eq '{4}'\n- SyncRootEntity: RowKey eq 'root'\n- SyncItemEntity: RowKey eq '{5}'\n- SyncKeyEntity:  RowKey eq '{6}'\n",
							mh.ApplicationService.StoragePath,
							mh.ApplicationService.LocalCache.DatabaseSynchronizer.DatabasePath,
							databaseId,
							mh.Application.Id.ToString("N").ToUpper(),
							PathBuilder.EscapeAzureKey(string.Format("{0}:{1}:{2:X}", Uri.EscapeDataString(userName), Uri.EscapeDataString(PathBuilder.Base64UriFriendly(deviceId)), databaseId)),
							di.Id,
							PathBuilder.EscapeAzureKey(string.Format("k{0:X}:{1}", objectId, Convert.ToBase64String(keyHash))));
					}
					var s = new StackLayout { Orientation = StackOrientation.Vertical, Margin = 10 };
					s.Children.Add(new Label { Text = msg });
					tc.Items.Add(new TabItem { Header = "DataItem", Content = () => s });
				}
				// The flyout is created before the buttons so their commands can capture it and
				// close it before navigating.
				var f = frame.CreateFlyout(true);

				var sTranslation = new StackLayout();
				sTranslation.Children.Add(new MobileButton { Text = "Reload page", Command = DelegateCommand.CreateWeak(_ =>
				{
					f.Close(true);
					pageState.Navigate<ReloadPage>();
				}) });

				var cb = new CheckBox { Text = "Show TranslationId", IsChecked = mh.Translator.IsTranslationIdVisible };
				// A null check state is stored as false by GetValueOrDefault.
				cb.WhenStateChanged.Subscribe(b => mh.Translator.IsTranslationIdVisible = b.GetValueOrDefault());
				sTranslation.Children.Add(cb);

				var currentUser = mh.CurrentUser;
				// The translation tools are added only when both conditions hold. Otherwise the
				// Translation tab has just the reload button and the checkbox.
				if (mh.Application.Id == Guid.Empty && (currentUser?.HasRole("Translator") ?? false))
				{
					var data = mh.Data;
					// In the designer, Translation records are read through the parent service's
					// host, not the designer's own host.
					if (mh.ApplicationService is DesignerService ds)
						data = ds.ParentService.MobileHost.Data;

					// Ids that start with "!" go to the default localization, and all others go to
					// the application's localization. Only a language already in Messages is
					// updated, and any other language is skipped.
					Action<string, string, string> UpdateMessageDictionary = (tid, lang, trans) =>
					{
						var m = tid.StartsWith("!") ? MobileApplicationLocalization.Default : mh.Application.Localization;
						if (m.Messages.TryGetValue(lang, out var md))
							md.Items[tid] = trans;
					};

					sTranslation.Children.Add(new MobileButton { Text = "Download whole development translation", Command = DelegateCommand.CreateWeak(async _ =>
					{
						// Begin and End are paired through finally, so the progress display ends
						// even if the query or a read throws.
						mh.Progress.Begin();
						try
						{
							var allData = await data.GetAllDataAsync(new MobileQuery { ObjectName = "Translation" }).ConfigureAwait(false);
							mh.Progress.Report(50);
							var counter = 0;
							foreach (var diTrans in allData)
							{
								counter++;
								// Progress is 50 after the query and then rises to 100. Example:
								// with 4 records, integer division gives 62, 75, 87 and 100. With
								// no records the loop never runs, so there is no division by zero.
								mh.Progress.Report((byte)(50 + 50 * counter / allData.Count));

								var tid = await diTrans.GetStringAsync("Id").ConfigureAwait(false);
								var lang = await diTrans.GetStringAsync("Language").ConfigureAwait(false);
								var trans = await diTrans.GetStringAsync("Translation").ConfigureAwait(false);

								UpdateMessageDictionary(tid, lang, trans);
							}
						}
						finally
						{
							mh.Progress.End();
						}
					}, true) });

					sTranslation.Children.Add(new MobileButton { Text = "Track/Reset TranslationId usages", Command = DelegateCommand.CreateWeak(_ =>
					{
						// Tracking is switched on and the page is then reloaded, so usages are
						// recorded as the page's texts are rebuilt.
						mh.Translator.TrackTranslationId();
						f.Close(true);
						pageState.Navigate<ReloadPage>();
					})});

					var pTranslationItemsTracked = new SmartGrid();
					var pTranslationItemsSelected = new SmartGrid();

					// Sized to half the frame's height and 90% of its width. Its content switches
					// between the tracked grid and the search grid.
					var sv = new ScrollView { Orientation = ScrollOrientation.Both, HeightRequest = frame.Height * 0.5, WidthRequest = frame.Width * 0.9 };

					// Refills a grid from Translation records whose Id is in the list, sorted by
					// Id and then Language. The awaits use ConfigureAwait(false), so every change
					// to the grid is posted through the dispatcher.
					var FillTranslationItems = new Func<SmartGrid, List<string>, Task>(async (pTranslationItems, list) =>
					{
						mh.Progress.Begin();
						try
						{
							SmartDispatcher.BeginInvoke(() => 
							{
								pTranslationItems.Children.Clear();
								pTranslationItems.DefaultColumnWidth = GridLength.Auto;
								pTranslationItems.DefaultRowHeight = GridLength.Auto;
								pTranslationItems.Margin = new Thickness(0, 0, 40, 100);
								pTranslationItems.Add(new Label { Text = "Id", TextStyle = "BoldData" }, 0, 0);
								pTranslationItems.Add(new Label { Text = "Translation", TextStyle = "BoldData" }, 0, 2);
							});

							var allData = await data.GetAllDataAsync(new MobileQuery { ObjectName = "Translation", Criteria = new FilterCondition("Id", FilterConditionOperator.In, list.ToArray()).ToFilter(),
								Orders = { new ViewOrder("Id", false), new ViewOrder("Language", false) } }).ConfigureAwait(false);
							mh.Progress.Report(50);
							var curLang = mh.Translator.Language;

							// The Id is shown only on the first row of each run of equal Ids,
							// which works only because the query sorts by Id. Example: (A,en),
							// (A,pl), (B,en) show the Id on rows 1 and 3, and those rows get the
							// extra top margin.
							var tidLast = (string)null;
							var counter = 0;
							foreach (var diTrans in allData)
							{
								counter++;
								mh.Progress.Report((byte)(50 + 50 * counter / allData.Count));

								var tid = await diTrans.GetStringAsync("Id").ConfigureAwait(false);
								var lang = await diTrans.GetStringAsync("Language").ConfigureAwait(false);
								var trans = await diTrans.GetStringAsync("Translation").ConfigureAwait(false);

								// The record and row are copied for each pass so the posted lambda
								// uses this record's values. Rows start at 1, so the header row 0
								// stays as it is.
								var diTransLocal = diTrans;
								var row = counter;
								var tidVisible = tid != tidLast;
								tidLast = tid;
								SmartDispatcher.BeginInvoke(() => 
								{
									var m = tidVisible ? new Thickness(0, 10, 10, 0) : new Thickness(0, 0, 10, 0);
									if (tidVisible)
									{
										var l = new Label { Text = tid, TextStyle = "Data", Margin = m };
										pTranslationItems.Add(l, row, 0);
									}
									{
										var l = new Label { Text = lang, TextStyle = lang == curLang ? "BoldData" : "Data", Margin = m };
										pTranslationItems.Add(l, row, 1);
									}
									{
										var s = new StackLayout { Margin = m };
										var area = new Editor { Text = trans, AutoSize = EditorAutoSizeOption.TextChanges };
										var bSave = new MobileButton { SystemImage = SystemImage.Save, Text = "Save", IsVisible = false };
										// Cancel puts back the last saved text. That raises
										// TextChanged, which hides both buttons again.
										var bCancel = new MobileButton { SystemImage = SystemImage.Cancel, Text = "Cancel", IsVisible = false, Command = DelegateCommand.CreateWeak(_ => area.Text = trans) };
										s.Children.Add(area);
										s.Children.Add(bSave);
										s.Children.Add(bCancel);
										area.TextChanged += (sender, e) => 
										{
											// Save and Cancel are shown only while the editor's
											// text differs from the last saved translation.
											var isChanged = e.NewTextValue != trans;
											bSave.IsVisible = isChanged;
											bCancel.IsVisible = isChanged;
										};
										// Saves the new text with ModifiedBy and ModifiedDate.
										// int.Parse throws if the user's ExternalName is not an
										// integer. After the save, trans holds the new text, so
										// later comparisons and Cancel use it, and the in-memory
										// dictionary is updated so the running app shows it.
										bSave.Command = DelegateCommand.CreateWeak(async _ => 
										{
											var newTrans = area.Text;
											await diTransLocal.EditAsync(async diEdit => 
											{
												await diEdit["Translation", false].SetValueAsync(newTrans).ConfigureAwait(false);
												await diEdit["ModifiedBy", false].SetValueAsync(int.Parse(currentUser.ExternalName)).ConfigureAwait(false);
												await diEdit["ModifiedDate", false].SetValueAsync(DateTime.UtcNow).ConfigureAwait(false);
											});
											trans = newTrans;
											bSave.IsVisible = false;
											bCancel.IsVisible = false;
											UpdateMessageDictionary(tid, lang, trans);
										}, false, mh);
										pTranslationItems.Add(s, row, 2);
									}
								});
							}
						}
						finally
						{
							mh.Progress.End();
						}
					});

					// The count is read once, when the panel opens, so the button label does not
					// change while the panel stays open.
					var usedTranslationId = mh.Translator.UsedTranslationId;
					var c = usedTranslationId.Count;
					if (c > 0)
					{
						sTranslation.Children.Add(new MobileButton { Text = $"Show tracked TranslationId ({c})", Command = DelegateCommand.CreateWeak(async _ =>
						{
							// The view is emptied first, because the same grid is cleared and
							// filled again on each press.
							await SmartDispatcher.RunAsync(() => sv.Content = null, false).ConfigureAwait(false);
							await FillTranslationItems(pTranslationItemsTracked, usedTranslationId).ConfigureAwait(false);
							await SmartDispatcher.RunAsync(() => sv.Content = pTranslationItemsTracked, false).ConfigureAwait(false);
						}, true) });
					}

					sTranslation.Children.Add(new MobileButton { Text = "Find TranslationId", Command = DelegateCommand.CreateWeak(async _ =>
					{
						await SmartDispatcher.RunAsync(() => sv.Content = null, false).ConfigureAwait(false);
						// An empty or dismissed input returns at once and leaves the view empty.
						var translationId = await mh.Task.InputDialogAsync("TranslationId", "Find").ConfigureAwait(false);
						if (string.IsNullOrEmpty(translationId))
							return;
						
						await FillTranslationItems(pTranslationItemsSelected, new List<string> { translationId }).ConfigureAwait(false);
						await SmartDispatcher.RunAsync(() => sv.Content = pTranslationItemsSelected, false).ConfigureAwait(false);
					}, true) });

					sTranslation.Children.Add(sv);
				}

				if (currentUser != null)
					tc.Items.Add(new TabItem { Header = "User", Content = () => new Label { Text = JsonConvert.SerializeObject(currentUser, Formatting.Indented), TextStyle = "Data" } });

				tc.Items.Add(new TabItem { Header = "Translation", Content = () => sTranslation });

				var v = new SmartGrid { BackgroundColor = MobileView.SystemBackgroundColor.GetColor(), Content = tc };
				f.Show(v, true);
			}, false);
		}
		
		public static void InitializeSettings()
		{
			// Ensures the defaults below are applied only on the first call.
			if (_wasInitializeSettings)
				return;
			_wasInitializeSettings = true;

			ApplicationManager.DefaultLogOnAdapterId = "~";
			ServiceClient.Version = new Version("2022.0.344.0");
			ApplicationManager.DefaultPackageName = "com.evdanexgroup.DDM9000";
			ApplicationManager.DefaultApplicationName = "DDM9000v2018";
			ApplicationManager.DefaultApplicationVersion = new Version("2019.0.278.0");
			// The start may point the program elsewhere: EVDANEX_CONTROLLER_ADDRESS and
			// EVDANEX_FORCED_APPLICATION_ID override these values, and an empty one means none.
			var controllerAddress = System.Environment.GetEnvironmentVariable("EVDANEX_CONTROLLER_ADDRESS") ?? "https://appcontroller.example/";
			// An empty value means no address. A malformed value makes the Uri constructor throw a
			// UriFormatException here, just as Guid.Parse throws a FormatException on the next
			// line.
			ApplicationManager.DefaultForcedControllerAddress = controllerAddress.Length > 0 ? new Uri(controllerAddress) : null;
			var forcedApplicationId = System.Environment.GetEnvironmentVariable("EVDANEX_FORCED_APPLICATION_ID") ?? "00000000-0000-0000-0000-000000000001";
			ApplicationManager.DefaultForcedApplicationId = forcedApplicationId.Length > 0 ? Guid.Parse(forcedApplicationId) : (Guid?)null;
			var systemLanguage = "pl";
			_appCenterAppSecret = "YOUR_APPCENTER_SECRET";

			// Copied after the value above is set, so both settings carry the same id.
			SystemSettings.DefaultLogOnAdapterId = ApplicationManager.DefaultLogOnAdapterId;
			if (systemLanguage != null)
				MobileApplicationLocalization.SystemLanguage = systemLanguage;
			ApplicationManager.CalcIsAppStudio();
		}

		public static void Initialize()
		{
			// The shared startup runs before the settings are applied.
			Evdanex.AppStudio.Startup.Initialize();
			InitializeSettings();

			// A secret is chosen by platform only if the settings left none. A forced application
			// id selects the first set of values. On any other platform the secret stays null and
			// App Center does not start.
			if (_appCenterAppSecret == null)
			{
				if (ApplicationManager.DefaultForcedApplicationId != null)
				{
					switch (Device.RuntimePlatform)
					{
						case Device.UWP: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_FORCED_UWP"; break;
						case Device.Android: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_FORCED_ANDROID"; break;
						case Device.iOS: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_FORCED_IOS"; break;
						case Device.macOS: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_MACOS"; break;
					}
				}
				else
				{
					switch (Device.RuntimePlatform)
					{
						case Device.UWP: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_UWP"; break;
						case Device.Android: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_ANDROID"; break;
						case Device.iOS: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_IOS"; break;
						case Device.macOS: _appCenterAppSecret = "YOUR_APPCENTER_SECRET_MACOS"; break;
					}
				}
			}
			if (_appCenterAppSecret != null)
				AppCenter.Start(_appCenterAppSecret,
					typeof(Analytics),
					typeof(Crashes));
			
			// Registers MockXamarinDeserializer as the deserializer that Xamarin.Forms resolves
			// through DependencyService.
			DependencyService.Register<Xamarin.Forms.Internals.IDeserializer, MockXamarinDeserializer>();

			Activity.RegisterActivity(typeof(BarcodeScanner));

			// Registers platform implementations in the shared service provider. IUserExperience
			// gets a factory, while the others are registered as singletons.
			var sp = ServiceProvider.Instance;
			sp.AddSingleton<ITelemetry, AppCenterTelemetry>();
			sp.AddFactory<IUserExperience>(() => new Evdanex.AppStudio.Platform.Extensions.UserExperience(), false);
			sp.AddSingleton<IConfiguration, Configuration>();
			sp.AddSingleton<IDataProtection, DataProtection>();
			sp.AddSingleton<IToastService, ToastService>();
			sp.AddSingleton<IAuthService, AuthService>();
			sp.AddSingleton<IPrintManager, UniversalPrintManager>();
			sp.AddSingleton<MediaManager, PlatformMediaManager>();

			// The logger is set up before the first Log.Info, so the values logged next are
			// written.
			SmartLogger.Initialize();
			Log.Info("Starting...");
			Log.Info(string.Format("Version: {0}", Net.ServiceClient.Version.Normalize()));
			Log.Info("DefaultPackageName: " + Client.ApplicationManager.DefaultPackageName);
			Log.Info("DefaultApplicationName: " + Client.ApplicationManager.DefaultApplicationName);
			Log.Info(string.Format("DefaultApplicationVersion: {0}", Client.ApplicationManager.DefaultApplicationVersion));
			Log.Info(string.Format("DefaultForcedControllerAddress: {0}", Client.ApplicationManager.DefaultForcedControllerAddress));
			Log.Info(string.Format("DefaultForcedApplicationId: {0}", Client.ApplicationManager.DefaultForcedApplicationId));

			// Registered just before SmartDispatcher.Initialize. The store check below queues its
			// work through SmartDispatcher, so it comes after both.
			sp.AddSingleton<IDispatcher>(new Evdanex.AppStudio.Platform.Extensions.Dispatcher());

			SmartDispatcher.Initialize();

			PropertyChangedDispatcher.IsEnabled = true;

			CheckNewVersionInStore();
			// These fallbacks apply only when a name is still null after the settings.
			if (Client.ApplicationManager.DefaultApplicationName == null)
				Client.ApplicationManager.DefaultApplicationName = "ObriNo";
			if (Client.ApplicationManager.DefaultPackageName == null)
				Client.ApplicationManager.DefaultPackageName = "com.evdanexgroup.ObriNo";
		}

		private static void CheckNewVersionInStore()
		{
			// Queued on the dispatcher, so waiting on the store does not block Initialize.
			SmartDispatcher.BeginInvoke(async () =>
			{
				var isLatest = true;
				var isMandatoryUpdate = false;

				var installed = CrossLatestVersion.Current.InstalledVersionNumber;
				Log.Info("Installed version: " + installed);

				// The latest version is fetched before the check so both values can go into the
				// log line.
				var latestVersion = await CrossLatestVersion.Current.GetLatestVersionNumber();

				if (isLatest)
					isLatest = await CrossLatestVersion.Current.IsUsingLatestVersion();
				Log.Info(string.Format("Available version: {0} (isLatest: {1})", latestVersion, isLatest));

				if (isLatest)
					return;

				// Uses the current root menu's service if there is one, otherwise the browser
				// service.
				var mh = (RootMenu.Current?.Service ?? ApplicationService.Browser).MobileHost;
				// If the installed and store version numbers are equal but the build is still not
				// the latest, the message names only the installed version. Otherwise it names
				// both versions.
				var message = installed == latestVersion
					? mh.Translator["!Store.NewVersionAvailable{installed}", installed]
					: mh.Translator["!Store.NewVersionAvailable{installed,available}", installed, latestVersion];
				// The store opens only when the update is mandatory or the user confirms.
				if (isMandatoryUpdate || await mh.Task.ConfirmAsync(message, mh.Translator["!Store.UpdateNow"]))
				{
					Log.Info("OpenAppInStore");
					await CrossLatestVersion.Current.OpenAppInStore();
				}
			}, false);
		}

		/// <summary>
		/// Reads codes from a keyboard (wedge) scanner, which types each code as a line ended with
		/// Enter: a flyout holds a focused entry, and each line typed into it is one code. In batch
		/// mode every code is passed on and the flyout stays open until the user closes it;
		/// otherwise the first code closes it. The subject completes when the flyout closes, and a
		/// new scan closes the one before it.
		/// </summary>
		public static Subject<Barcode> StartKeyboardBarcodeScanner(bool isBatchMode)
		{
			// The subject is returned at once, and the flyout is built later on the dispatcher. If
			// no root frame exists, the subject completes without emitting anything.
			var subject = new Subject<Barcode>();
			SmartDispatcher.BeginInvoke(() =>
			{
				// Closes any scan that is still open. Its WhenClosed handler completes that scan's
				// own subject.
				_barcodeFlyout?.Close(false);
				var pageState = PageState.Current;
				var frame = pageState?.RootFrame;
				if (frame == null)
				{
					subject.OnCompleted();
					return;
				}
				var mh = pageState.Service?.MobileHost ?? ApplicationService.Browser.MobileHost;
				var f = frame.CreateFlyout(false);
				_barcodeFlyout = f;
				_barcodeSubject = subject;
				_isBatchModeBarcodeScanner = isBatchMode;

				var entry = new Evdanex.AppStudio.Client.Views.Entry { Placeholder = mh.Translator["!Source.Scanner"], WidthRequest = 300 };
				entry.Completed += (sender, e) =>
				{
					var text = entry.Text;
					// The entry is cleared before the checks, so an ignored line also leaves it
					// empty. Empty lines and lines from a flyout that has been replaced are
					// dropped.
					entry.Text = null;
					if (_barcodeFlyout != f || string.IsNullOrEmpty(text))
						return;
					_barcodeSubject.OnNext(new Barcode { Text = text });
					// In batch mode focus goes back to the entry so the next scanned line lands
					// there.
					if (_isBatchModeBarcodeScanner)
						entry.Focus();
					else
						f.Close(true);
				};
				// The subject completes on every close. The shared fields are cleared only while
				// this flyout is still the current one, so a late close of an older flyout keeps a
				// newer scan's state.
				f.WhenClosed.Subscribe(_ =>
				{
					subject.OnCompleted();
					if (_barcodeFlyout == f)
					{
						_barcodeFlyout = null;
						_barcodeSubject = null;
					}
				});
				f.Show(new SmartGrid { BackgroundColor = MobileView.SystemBackgroundColor.GetColor(), Padding = 10, Content = entry }, true);
				// Focus is set after Show, so the scanner's keystrokes go into the entry.
				entry.Focus();
			}, false);
			return subject;
		}

		#endregion // Methods
	}
}
