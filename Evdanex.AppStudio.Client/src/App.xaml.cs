/*
 * Hosts the mobile client: the constructor resolves theme and font scale from the settings, picks
 * the first page and subscribes one static handler to the command actions that data items raise.
 * That handler routes each command by its id and by the data item's object name. "Next" goes first
 * to the current page state; designer commands edit the designed application through a
 * ViewDesigner and save it; a commit imports images downloaded by URI; then the create-application
 * wizard handler sees the command unless a branch has already returned. The wizard and the refresh
 * flow span several separate command calls, so they keep their ApplicationGenerator, dialog item,
 * service and designer service in static fields that later steps read. Within one call some steps
 * overwrite commandId so that the following if-blocks run as the next step, and any exception is
 * wrapped with the command id and object name and shown.
 */
using NLog;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Ical.Net;
using Ical.Net.DataTypes;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using static Evdanex.AppStudio.Client.Views.Common.LayoutSettings;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client
{
	public partial class App : Application
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public App()
		{
			InitializeComponent();
			// On Android the window resizes when the soft keyboard opens, so focused inputs near
			// the bottom stay visible instead of being covered.
			Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(On<Xamarin.Forms.PlatformConfiguration.Android>(), Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);

			var settings = SettingsContext.Current;
			// macOS is pinned to the light system mode; every other platform follows the theme the
			// device reports.
			if (Device.RuntimePlatform == "macOS") {
				MobileHost.SystemColorMode = ThemeColorMode.Light;
			} else {
				MobileHost.SystemColorMode = (AppInfo.RequestedTheme == AppTheme.Dark) ? ThemeColorMode.Dark : ThemeColorMode.Light;
			}
			// The font size setting becomes a global scale that ViewBuilder applies to the views
			// it builds from now on.
			ViewBuilder.Scale = ViewBuilder.ToScale(settings.System.FontSize);
			MobileHost.UserColorMode = settings.System.ColorMode;
			MobileHost.CurrentColorMode = MobileHost.UserColorMode;
			// A user choice of System is replaced by the system mode resolved above, so
			// CurrentColorMode ends up either Dark or Light.
			if (MobileHost.CurrentColorMode == ThemeColorMode.System) {
				MobileHost.CurrentColorMode = MobileHost.SystemColorMode;
			}

			Page page = null;
			// The configured default application is looked up by its local id; if none matches, or
			// the application started for a different id, the start page is used instead.
			var locId = settings.System.DefaultApplicationId;
			var def = settings.Applications.FirstOrDefault(a => a.LocalId == locId);
			if (def != null)
            {
				// A null StartupApplicationId means no specific application was requested at
				// startup, so the default one is opened.
				if ((ApplicationService.StartupApplicationId == null) || (ApplicationService.StartupApplicationId == def.Id))
                {
					// The query string carries the controller address, application id and user
					// name, which the data item page uses to connect to that application's
					// service.
					var queryString = QueryString.Create().SetApplicationService(def.ControllerAddress, def.Id, def.UserName);
					page = new DataItemPage
                    {
						PageState =
						{
							QueryString = queryString
						}
					};
                }
			}

			// The handler is static, so it is removed before it is added to keep a single
			// subscription.
			CommandFactory.DataItemAction -= CommandFactory_DataItemAction;
			CommandFactory.DataItemAction += CommandFactory_DataItemAction;
			if (page == null)
			{
				page = new StartPage();
			}
			// The navigation page gets the system background colour so no other colour shows
			// behind pages during transitions.
			var bc = MobileView.SystemBackgroundColor.GetColor();
			MainPage = new NavigationPage(page) { BackgroundColor = bc };
			BugWorkaround();
		}

		/// <summary>
		/// Two seconds after startup, on a detached task, this builds a daily recurrence pattern;
		/// if that throws, it shows the exception text along with whether reflection could find
		/// DateTime.MinValue and int.MinValue.
		/// </summary>
		private static void BugWorkaround()
		{
			SmartDispatcher.RunDetachedTask(async () => {
				await Task.Delay(2000);
				var fDateTime = typeof(DateTime).GetField("MinValue");
				var fInt = typeof(int).GetField("MinValue");
				try
				{
					// Only building the pattern matters here: an exception from the constructor is
					// what triggers the message below.
					var rp = new RecurrencePattern("FREQ=DAILY;UNTIL=20210928T140000Z");
				}
				catch (Exception ex)
				{
					await ApplicationService.Browser.MobileHost.Task.ShowMessageAsync($"RecurrencePattern reflection bug: {ex.Message}  (fDateTime:{(fDateTime != null)}, fInt:{(fInt != null)})");
				}
			});
		}

		#region command processours
		/// <summary>
		/// Runs the create-application, import and data-source wizard steps; it is called after the
		/// other handlers for every command that reaches the end of CommandFactory_DataItemAction.
		/// Steps keep their state in the static fields, because each step arrives as a separate
		/// command call.
		/// </summary>
		private static async Task CommandFactory_DataItemAction_CreateApplicationAsync(DataItem di, string commandId)
		{
			var service = di.MobileHost.ApplicationService;
			var mh = service.MobileHost;

			// The wizard only acts in a host whose application id is Guid.Empty; for a loaded
			// application it returns at once, so commands from normal applications pass through
			// untouched.
			if (mh.Application.Id != Guid.Empty)
            {
				return;
            }

			// Only commands raised by the create-application dialog itself run in this block; the
			// commit and step 3/4 blocks further down run for whatever object raised the command,
			// such as the credentials item or a lookup.
			if (di.ObjectName == "Dialog.CreateApplication")
			{
				if (commandId == CommandId_CreateApplication)
				{
					await di.SetValueAsync("AllowCreateOrImportApplication", false).ConfigureAwait(false); // refresh toolbar
				}

				if (commandId == CommandId_CreateApplicationStep1)
                {
					await CreateApplicationStep1Async(di, service).ConfigureAwait(false);
				}

				// CreateApplicationStep2 - select objects
				if (commandId == CommandId_CreateApplicationStep2)
				{
					// Step 2 depends on the generator created by Step1Async and on
					// _currentDesignerService set by Step1_Commit; without them there is no object
					// list to select from.
					if (_ag == null)
					{
						throw new NullReferenceException("ApplicationGenerator");
					}
					await di.SetValueAsync("IsValid", false).ConfigureAwait(false); // ako step2 ne napravi nista mora se app isprazniti

					// The build settings object of the generated application becomes a data item
					// that step 4 later writes the selected object list into.
					var buildApplicationSettingsObject = _ag.MobileApplication.GetBuildApplicationSettingsObject();
					_ag.BuildApplicationSettings = await buildApplicationSettingsObject.CreateDataItemAsync().ConfigureAwait(false);
					var diObjects = _currentDesignerService.DataItemApplication.GetProperty("Objects");

					// The lookup list is filled only on the first pass; when step 2 runs again,
					// AvailableObjects is already non-empty and the earlier references stay as
					// they were.
					if (_ag.AvailableObjects.Count == 0)
					{
						await diObjects.SetValueAsync(null).ConfigureAwait(false);

						var diObjectss = await _currentDesignerService.MobileHost.Data.GetDataAsync(
								new GetDataRequest() { Query = new MobileQuery() { ObjectName = "MADS:Object", } }).ConfigureAwait(false);
						var diObjectsss = await diObjectss.ToListAsync().ConfigureAwait(false);

						foreach (var item in diObjectsss)
						{
							var objName = await item.GetStringAsync("Name").ConfigureAwait(false);
							var obj = _ag.MobileApplication.GetObject(objName);
							// System objects and names that don't resolve are skipped. Of the
							// rest, tables whose names don't start with "Api." are preselected,
							// and every one of them is offered in AvailableObjects.
							if ((obj != null) && !obj.IsSystem)
							{
								if ((!obj.Name.StartsWith("Api.")) && (obj.Type == "Table"))
								{
									await diObjects.AddReferenceToDataItemAsync(item).ConfigureAwait(false);
								}
								_ag.AvailableObjects.Add(obj.Name);
							}
						}
					}

					// Committing the lookup raises Step3, which checks for related objects that
					// the selection misses.
					var actionId = MobileAction.BuildSystemCommandAction(CommandId_CreateApplicationStep3, null);
					_currentDesignerService.MobileHost.Task.ShowLookup(diObjects, actionId, null);
				}

				// CreateApplicationStep5 - Final
				if (commandId == CommandId_CreateApplicationStep5)
				{
					// Finalising saves the generated application to a file, uploads it as a data
					// item, waits for it to synchronise and then unhides and opens it.
					if (_ag == null)
					{
						throw new NullReferenceException("ApplicationGenerator");
					}
					var pr = _currentService.MobileHost.Progress;
					pr.Begin(null);
					try
					{
						var app = _ag.MobileApplication;
						app.Name = await di.GetStringAsync("Name").ConfigureAwait(false);
						app.tidDisplayName = $"={app.Name}";
						// CustomerName holds an integer id here, and it is copied to the
						// application's CustomerId.
						app.CustomerId = await di.GetIntegerAsync("CustomerName").ConfigureAwait(false);

						// The application is written to a fixed file in the service's storage
						// folder, under "import", so each run overwrites the previous export.
						var folder = PathBuilder.CombineWithEscape(service.StoragePath, "import");
						if (!Directory.Exists(folder))
							Directory.CreateDirectory(folder);
						var path = Path.Combine(folder, "import.mcapp");
						using (var s = File.Create(path))
						{
							await app.SaveAsync(s).ConfigureAwait(false);
						}
						var mf = SmartFile.CreateFromPath(path);
						var diFile = await service.MobileHost.Data.File.CreateDataItemFromFileAsync(mf, "Application").ConfigureAwait(false);
						var diApp = diFile;
						
						await diApp["Name"].SetValueAsync(app.Name).ConfigureAwait(false);
						await diApp["CustomerId"].SetValueAsync(app.CustomerId).ConfigureAwait(false);

						// If committing or the 30 second synchronise wait fails, the new item is
						// undone so no half-created application stays behind. A failure of the
						// undo itself is ignored, and the original exception is rethrown.
						try
                        {
							await diApp.EndEditAsync().ConfigureAwait(false);
							pr.Report(50);

							await diApp.WhenSynchronized(TimeSpan.FromSeconds(30.0)).ConfigureAwait(false);
						}
						catch
						{
							try
							{
								await diApp.UndoAsync().ConfigureAwait(false);
							}
							catch
							{
							}
							throw;
						}
						pr.Report(80);

						// The application is unhidden only after the first synchronise succeeds,
						// and then synchronised again before it is opened.
						await diApp.EditAsync(async diAppEdit =>
						{
							await diAppEdit.SetValueAsync("IsHidden", false).ConfigureAwait(false);
						}).ConfigureAwait(false);

						await diApp.WhenSynchronized(TimeSpan.FromSeconds(30.0)).ConfigureAwait(false);


						await diApp.InteractiveViewAsync().ConfigureAwait(false);
					}
					finally
					{
						pr.End();
					}
				}

				// Import takes the place of creation: the generator is built from a picked
				// application file, and the dialog is marked valid with the data source and object
				// selection turned off. If the picker is cancelled, nothing changes.
				if (commandId == CommandId_ImportApplicationStep1)
                {
					_currentService = service;
					var f = await _currentService.UserExperience.PickSingleFileAsync(new[] { "application/evdanex-app-studio" });
					if (f != null)
                    {
						MobileApplication app;
						using (var s = f.OpenStreamForRead())
						{
							app = await MobileApplication.LoadAsync(s).ConfigureAwait(false);
						}
						// The loaded model is upgraded to the current model version before the
						// generator imports it, so the generator always works on the current
						// format.
						app.UpgradeModelVersion();
						_ag = new ApplicationGenerator(_currentService.Connection);
						_ag.ImportMobileApplication(app);
						app = _ag.MobileApplication;
						// A name the user has already typed is kept; the imported name fills the
						// field only when it is null or empty.
						if (string.IsNullOrEmpty(await di.GetStringAsync("Name").ConfigureAwait(false)))
						{
							await di.SetValueAsync("Name", app.Name).ConfigureAwait(false);
						}

						await di.SetValueAsync("IsValid", true).ConfigureAwait(false);
						await di.SetValueAsync("AllowDataSource", false).ConfigureAwait(false);
						await di.SetValueAsync("AllowSelectObjects", false).ConfigureAwait(false);
						await di.SetValueAsync("AllowCreateOrImportApplication", false).ConfigureAwait(false);
					}
				}

				// Adds another data source to the application open in _currentDesignerService.
				// This replaces the shared generator, which is used here only to get the adapter
				// application and its log-on object.
				if (commandId == "CreateDataSource")
                {
					var workerAddress = await di.GetStringAsync("WorkerAddress").ConfigureAwait(false);
					var remoteWorkerAddress = DataSource.GetRemoteWorkerAddress(workerAddress);
					var adapterIdValue = await di.GetStringAsync("AdapterIdAppend").ConfigureAwait(false);
					var adapterId = adapterIdValue;
					var ds = new DataSource { WorkerAddress = remoteWorkerAddress, AdapterId = adapterId };

					_ag = new ApplicationGenerator(service.Connection);
					await _ag.Step1_DataSources_Async(null, null, remoteWorkerAddress, adapterId, null).ConfigureAwait(false);
					ds.AdapterApplication = _ag.MobileApplication;
					// The adapter's log-on object is created as a data item; its values and
					// property names become the persistent parameters of the new data source.
					var doda = await ds.AdapterApplication.GetObject(ds.AdapterApplication.LogOnConfiguration.DataSource.ObjectName).
						CreateDataItemAsync(true, _currentDesignerService.MobileHost).ConfigureAwait(false);
					var diLogOn = doda;

					ds.PersistentParameters = await diLogOn.ToDataItemContractAsync().ConfigureAwait(false);
					ds.AddPersistentParameterNames(diLogOn.PropertyNames.ToArray());
					var app = _currentDesignerService.DesignedApplication;

					// The id is the adapter id plus the first free numeric suffix. For example, if
					// "X-1" is the main data source's id and "X-2" is in OtherDataSources, the
					// loop ends at "X-3".
					var basedOnId = $"{adapterId}-";
					var inx = 1;
					var idNew = $"{basedOnId}{inx}";
					while ((app.DataSource.Id == idNew) || (app.OtherDataSources.FirstOrDefault(i => i.Id == idNew) != null))
					{
						inx++;
						idNew = $"{basedOnId}{inx}";
					}

					ds.Id = idNew;
					ds.IsPublic = true;

					app.OtherDataSources.Add(ds);
					_currentDesignerService.MarkSaveChanges();
					// After the change is marked, the DataSources list is reloaded so the new
					// entry appears.
					await _currentDesignerService.MobileHost.Data.DataActionAsync("DataSources", "Reload", null, null).ConfigureAwait(false);
				}
			}

			// CreateApplicationStep1_Commit - open and validate selected data source
			if (commandId == CommandId_CreateApplicationStep1_Commit)
			{
				if (_ag == null)
				{
					throw new NullReferenceException("ApplicationGenerator");
				}

				var pr = _currentService.MobileHost.Progress;
				pr.Begin(mh.Translator["Progress.CheckingCredentials"]);
				try
				{
					// Object selection stays off until the credentials have been checked and the
					// objects fetched.
					await _dialogCreateApplication.SetValueAsync("AllowSelectObjects", false).ConfigureAwait(false);
					// Step2_SystemObjects_Async checks the entered credentials against the data
					// source; false is reported to the user as access denied.
					var isDataSourceValid = await _ag.Step2_SystemObjects_Async(di).ConfigureAwait(false);

					if (isDataSourceValid)
					{
						_diCreateApplicationCredentials = di;

						pr.Report(new MobileTaskProgress() { Progress = 50, Status = mh.Translator["Progress.CheckingRequirements"] });
						await _ag.Step3_Requirements_Async().ConfigureAwait(false);


						pr.Report(new MobileTaskProgress() { Progress = 70, Status = mh.Translator["Progress.FetchingObjects"] });
						await _ag.Step4_Objects_Async().ConfigureAwait(false);

						// The designer service built over the generated application is what steps
						// 2 to 4 read the Objects and MissingRelatedObjects properties from.
						_currentDesignerService = await DesignerService.CreateAsync(service, _ag.MobileApplication).ConfigureAwait(false);

						// If the build settings define System.SelectedObjects, the user picks
						// objects in step 2; otherwise the wizard goes straight to the
						// missing-objects check.
						var mo = _ag.MobileApplication.GetBuildApplicationSettingsObject()?.GetProperty("System.SelectedObjects");
						if (mo != null)
						{
							await _dialogCreateApplication.SetValueAsync("AllowSelectObjects", true).ConfigureAwait(false);
							_dialogCreateApplication.Command[CommandId_CreateApplicationStep2].Execute(null); // forward
						}
						else
						{
							_dialogCreateApplication.Command[CommandId_CreateApplicationStep3].Execute(null); // forward
						}
					}
					else
					{
						_diCreateApplicationCredentials = null;
						await mh.Task.ShowMessageAsync(mh.Translator["!Error.AccessDenied"]).ConfigureAwait(false);

						// On failure the application is transformed back to its log-on state, and
						// the dialog returns to step 1 so the credentials can be entered again.
						_ag.MobileApplication.Transform(MobileApplicationTransformTarget.LogOn, null, null);

						_dialogCreateApplication.Command[CommandId_CreateApplicationStep1].Execute(null); // back
					}
					// IsDataSourceValid is written on both paths, after navigation has already
					// been triggered.
					await _dialogCreateApplication.SetValueAsync("IsDataSourceValid", isDataSourceValid).ConfigureAwait(false);
				}
				finally
				{
					pr.End();
				}
			}

			// CreateApplicationStep3Process
			if (commandId == CommandId_CreateApplicationStep3Process)
			{
				if (_ag == null)
				{
					throw new NullReferenceException("ApplicationGenerator");
				}

				var forward = false;
				if (_ag.AvailableObjects.Count > 0)
				{
					var diObjects = _currentDesignerService.DataItemApplication.GetProperty("Objects");
					var references = await _currentDesignerService.DataItemApplication.GetProperty("MissingRelatedObjects").GetSafeReferencesAsync().ConfigureAwait(false);
					foreach (var reference in references)
					{
						// The first key value of each reference is taken as the object's name in
						// the designed application.
						var name = reference.Key.Values[0];
						var doObject = (await _currentDesignerService.Factory.ConvertToDataItemAsync(
							_currentDesignerService.DesignedApplication.GetObject(name)
							).ConfigureAwait(false));
						var item = doObject;
						await diObjects.AddReferenceToDataItemAsync(item).ConfigureAwait(false);
						forward = true;
					}
				}
				// Reassigning commandId makes the Step3 or Step4 block below run in this same
				// call, because those blocks test commandId after this one.
				commandId = forward ? CommandId_CreateApplicationStep3 : CommandId_CreateApplicationStep4;
			}

			// CreateApplicationStep3
			if (commandId == CommandId_CreateApplicationStep3)
			{
				if (_ag == null)
				{
					throw new NullReferenceException("ApplicationGenerator");
				}

				var forward = false;
				if (_ag.AvailableObjects.Count > 0)
				{
					var requestResult = await service.MobileHost.Data.GetDataAsync(
							new GetDataRequest() { Query = new MobileQuery() { ObjectName = "MADS:MissingRelatedObject", } }).ConfigureAwait(false);
					if (requestResult.Count > 0)
					{
						var diObjects = _currentDesignerService.DataItemApplication.GetProperty("MissingRelatedObjects");
						// The previous list is cleared so only the objects still missing after
						// this round are offered.
						diObjects.ClearReferences();
						var diObjectss = await requestResult.ToListAsync().ConfigureAwait(false);

						foreach (var item in diObjectss)
						{
							var objName = await item.GetStringAsync("Name").ConfigureAwait(false);
							// build system objects has no designed instance, someone has to add system objects in app
							var obj = _ag.MobileApplication.GetObject(objName);
							if ((obj != null) && !obj.IsSystem)
							{
								await diObjects.AddReferenceToDataItemAsync(item).ConfigureAwait(false);
							}
						}


						// A short delay comes before the lookup is shown.
						await Task.Delay(1000).ConfigureAwait(false);
						var actionId = MobileAction.BuildSystemCommandAction(CommandId_CreateApplicationStep3Process, null);
						mh.Task.ShowLookup(diObjects, actionId, null);
					}
					else
					{
						forward = true;
					}
				}
				else
				{
					forward = true;
				}

				if (forward)
				{
					// Falling through here lets the Step4 block below run without another command.
					commandId = CommandId_CreateApplicationStep4;
				}
			}

			// Builds the application from the chosen objects. If the selection differs in size
			// from AvailableObjects, the generator is reset to its step 2 result, the selection is
			// written into the build settings, and objects are fetched again before finalising.
			if (commandId == CommandId_CreateApplicationStep4)
			{
				if (_ag == null)
				{
					throw new NullReferenceException("ApplicationGenerator");
				}

				var pr = _currentService.MobileHost.Progress;
				pr.Begin(null);
				try
				{
					if (_ag.AvailableObjects.Count > 0)
					{
						var diObjects = _currentDesignerService.DataItemApplication.GetProperty("Objects");
						var references = await diObjects.GetSafeReferencesAsync().ConfigureAwait(false);

						foreach (var reference in references)
						{
							var diSelected = await reference.GetDataItemAsync(mh).ConfigureAwait(false);
							// Names are appended to SelectedObjects, so their count is compared
							// with AvailableObjects just below; equal counts skip the refetch.
							_ag.SelectedObjects.Add(await diSelected.GetStringAsync("Name").ConfigureAwait(false));
						}

						if (_ag.AvailableObjects.Count != _ag.SelectedObjects.Count)
						{
							// revert
							_ag.RevertToStep2Result();

							// set settings and re-run step4
							var dp = _ag.BuildApplicationSettings["System.SelectedObjects"];
							var value = await diObjects.GetSerializedValueAsync().ConfigureAwait(false);
							// The serialized reference list becomes the System.SelectedObjects
							// value, and the whole settings item is converted into a contract and
							// stored on the application for Step4_Objects_Async to use.
							await dp.SetValueAsync(value);
							var app = _ag.MobileApplication;
							app.BuildApplicationSettings = await _ag.BuildApplicationSettings.ToDataItemContractAsync().ConfigureAwait(false);

							// step4 - fetch objects
							pr.Report(new MobileTaskProgress() { Progress = 30, Status = mh.Translator["Progress.FetchingObjects"] });
							await _ag.Step4_Objects_Async().ConfigureAwait(false);
						}
					}

					pr.Report(new MobileTaskProgress() { Progress = 50, Status = mh.Translator["Progress.Finalizing"] });
					await _ag.Step5_Final_Async().ConfigureAwait(false);

					// IsValid true on the dialog marks the generated application as ready for the
					// finalise step.
					await _dialogCreateApplication.SetValueAsync("IsValid", true).ConfigureAwait(false);
				}
				finally
				{
					pr.End();
				}
			}

		}

		/// <summary>
		/// Starts the wizard: it reads the worker address and adapter id from the dialog, runs the
		/// generator's first step, and opens the data source log-on object prefilled with
		/// credentials. Committing it raises Step1_Commit.
		/// </summary>
		private static async Task CreateApplicationStep1Async(DataItem di, ApplicationService service)
		{
			if (di == null) {
				throw new ArgumentNullException(nameof(di));
			}

			// IsValid is reset first, so an application from an earlier run cannot be finalised
			// while this step is in progress.
			await di.SetValueAsync("IsValid", false).ConfigureAwait(false);

			var workerAddressValue = await di.GetStringAsync("WorkerAddress").ConfigureAwait(false);
			var workerAddress = DataSource.GetRemoteWorkerAddress(workerAddressValue);

			var ai = await di.GetStringAsync("AdapterId").ConfigureAwait(false);
			var adapterId = ai;

			// The service and dialog are kept in static fields, because the commit step and later
			// steps arrive as separate commands and need both.
			_currentService = service;
			_dialogCreateApplication = di;

			_ag = new ApplicationGenerator(service.Connection);
			await _ag.Step1_DataSources_Async(null, null, workerAddress, adapterId, null).ConfigureAwait(false);


			var app = _ag.MobileApplication;
			if (app == null)
            {
				throw new NullReferenceException("Application not set");
			}
			// The log-on configuration names the data source object; without that object there is
			// nothing to enter credentials into, so the wizard stops with an exception.
			var doa = app.LogOnConfiguration.DataSource.ObjectName;
			var obj = app.GetObject(doa);
			if (obj == null)
			{
				throw new NullReferenceException("DataSource Object not set");
			}

			var ods = await DesignerService.CreateAsync(service, app).ConfigureAwait(false);
			var credentials = await CreateDemoCredentialsAsync(ods, obj, adapterId).ConfigureAwait(false);

			// Every property of the credentials item is recorded as a persistent parameter of the
			// data source, so the values are stored with the application.
			app.DataSource.AddPersistentParameterNames(credentials.PropertyNames.ToArray());

            // A view named "System" is preferred, New type first and then Edit; if neither exists,
            // a null name lets the default view be used.
            string viewName = "System";
            var view = credentials.MobileObject.GetView(MobileObjectViewType.New, viewName)
                ?? credentials.MobileObject.GetView(MobileObjectViewType.Edit, viewName);
            if (view == null)
            {
				viewName = null;
			}
            var fv = MobileAction.BuildSystemCommandAction(CommandId_CreateApplicationStep1_Commit, null);
			ods.DesignedHost.Task.NavigateToDataItem(credentials, null, viewName, fv);
		}

		/// <summary>
		/// Creates the log-on data item in edit mode and fills connection fields for four known
		/// adapter ids; for any other id the item is returned empty. The item is returned still in
		/// edit mode.
		/// </summary>
		private static async Task<DataItem> CreateDemoCredentialsAsync(DesignerService ods, MobileObject obj, string adapterId)
		{
			var dataItem = await obj
									.CreateDataItemAsync(true, ods.DesignedHost)
									.ConfigureAwait(false);
			var credentials = dataItem;
			await credentials.BeginEditAsync().ConfigureAwait(false);

			switch (adapterId)
			{
				case "Microsoft SQL Server":
					await credentials.SetValueAsync("DataSource", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("UserId", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Password", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("InitialCatalog", "MC_EXAMPLE1_EN").ConfigureAwait(false);
					break;
				case "MySQL":
					await credentials.SetValueAsync("DataSource", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("UserId", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Password", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Database", "sakila").ConfigureAwait(false);
					break;
				case "MariaDB":
					await credentials.SetValueAsync("DataSource", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("UserId", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Password", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Database", "nation").ConfigureAwait(false);
					break;
				case "PostgreSQL":
					await credentials.SetValueAsync("DataSource", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("UserId", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Password", "demo").ConfigureAwait(false);
					await credentials.SetValueAsync("Database", "dvdrental").ConfigureAwait(false);
					break;
				default:
					// do nothing for now
					break;
			}

			return credentials;
		}

		/// <summary>
		/// Static handler for every data item command action, subscribed once in the constructor.
		/// It runs the "Next" command, the designer commands, the image-download commit and then
		/// the wizard handler, and it catches every exception so that a failing command is shown
		/// instead of propagating.
		/// </summary>
		private static async Task CommandFactory_DataItemAction(DataItem di, string commandId, string commandParameter)
		{
			var service = di.MobileHost.ApplicationService;

			try
			{
				// most critical command, call first
				if (commandId == CommandId_Next)
				{
					// The current page state is checked on the dispatcher. A log-on page gets its
					// default behaviour, and a data item page commits only when the item is
					// virtual, not a filter item and in edit mode; anything else is just logged.
					SmartDispatcher.BeginInvoke(async () => {
						if (Pages.Common.PageState.Current is Pages.LogonPage.LogonPageState lps)
						{
							lps.OnDefaultBehavior();
						}
						else if ((Pages.Common.PageState.Current is Pages.DataItemPage.DataItemPageState ps)
							&& (di.MobileObject?.IsVirtual ?? false) && (!di.IsFilterItem) && di.IsEditing)
						{
							await ps.OnCommitEditAsync().ConfigureAwait(false);
						}
						else
						{
							Log.Warn($"CommandFactory_DataItemAction: ObjectName: '{di.ObjectName}', commandId: '{commandId}', PageState: '{Pages.Common.PageState.Current?.GetType().FullName}'");
						}
					});
					// Returning here keeps "Next" away from the designer and wizard handlers.
					return;
				}



				// Designer commands run only when the item's service is a DesignerService whose
				// data is DesignerData; items from a normal application skip this whole block.
				if (service is DesignerService ds)
				{
					var data = ds.MobileHost.Data;
					if (data is DesignerData designerData)
					{
                        var service1 = new ViewDesigner(ds.MobileHost);
						var rootService = ds;
						// Progress is reported on the outermost designer service, found by walking
						// ParentService while it is still a DesignerService.
						while (rootService.ParentService is DesignerService p)
						{
							rootService = p;
						}
						
						var pr = rootService.MobileHost.Progress;

						if (commandId == "EditStyle")
						{
							MobileObjectViewType? mt = null;
							string viewName = null;
							// A style parameter names either a tile or a grid style, and the view
							// name is taken from it. A parameter of any other kind, or a view that
							// doesn't exist, opens nothing.
							if (MobileObjectView.IsTileStyle(commandParameter))
							{
								mt = MobileObjectViewType.Tile;
								viewName = MobileObjectView.GetViewNameFromTileStyle(commandParameter);
							}
							else if (MobileObjectView.IsGridStyle(commandParameter))
							{
								mt = MobileObjectViewType.GridRow;
								viewName = MobileObjectView.GetViewNameFromGridStyle(commandParameter);
							}

							if (mt != null)
							{
								var view = di.MobileObject.GetView(mt.Value, viewName);
								if (view != null)
								{
									var o = await ds.Factory.ConvertToDataItemAsync(view, di.MobileObject).ConfigureAwait(false);
									o.InteractiveView();
								}
							}
						}

						if ((commandId == "CreateTileStyle") || (commandId == "CreateGridStyle"))
						{
							var mi = MobileObjectViewType.Tile;
							if (commandId == "CreateGridStyle")
							{
								mi = MobileObjectViewType.GridRow;
							}
							var viewName = commandParameter;
							// An empty parameter becomes a null view name, so the default view of
							// the type is created.
							if (string.IsNullOrEmpty(viewName))
							{
								viewName = null;
							}
							var v = di.MobileObject.CreateDefaultView(mi, viewName);
							service1.SaveChanges();
							var o = await ds.Factory.ConvertToDataItemAsync(v, di.MobileObject).ConfigureAwait(false);
							o.InteractiveView();
						}

						if (commandId == "EditParametersView")
						{
							var viewName = commandParameter;

							// Missing parameters are added as properties, and changes are saved
							// only if EnsureParameters added at least one.
							if (EnsureParameters(di, viewName))
							{
								service1.SaveChanges();
							}

							var v = di.MobileObject.GetView(MobileObjectViewType.Edit, viewName);
							if (v != null)
							{
								var o = await ds.Factory.ConvertToDataItemAsync(v, di.MobileObject).ConfigureAwait(false);
								o.InteractiveView();
							}
						}

						if (commandId == "CreateParametersView")
						{
							var viewName = commandParameter;
							var ps = new List<string>();

							// ps receives every parameter name in GetParameters order; the new
							// Edit view's first section is rebuilt with one item per parameter, in
							// rows 0, 1, 2 and so on.
							EnsureParameters(di, viewName, ps);
							var v = di.MobileObject.CreateDefaultView(MobileObjectViewType.Edit, viewName);
							var vs = v.GetFirstSection();
							vs.ViewItems.Clear();
							for (var i = 0; i < ps.Count; i++)
							{
								var vi = new ViewItemData(ps[i], 0, i, 0);
								vi.SetDefault(di.MobileObject, v);
								vs.ViewItems.Add(vi);
							}

							service1.SaveChanges();
							var o = await ds.Factory.ConvertToDataItemAsync(v, di.MobileObject).ConfigureAwait(false);
							o.InteractiveView();
						}

						if (commandId == "EditConditionalStyle")
						{
							var o = await ds.Factory.ConvertStyleToDataItemAsync(commandParameter).ConfigureAwait(false);
							o.InteractiveView();
						}


						// bivsi app designer
						if (di.ObjectName == "Dialog.Lookup")
						{
							if (commandId == "InvokeAction")
							{
								await ds.GetAction(commandParameter).Invoke().ConfigureAwait(false);
							}
							else if (commandId == "DeleteAction")
							{
								ds.DeleteAction(commandParameter);
							}

							if (commandId == "SetQuickFindProperties")
							{
								// Replaces the object's quick-find list with the names of the
								// references chosen in the lookup. Changes are saved even when the
								// object isn't found.
								var obj = service1.DesignedApplication.GetObject(commandParameter);
								if (obj != null)
								{
									var l = new List<string>();
									var referenceses = await di.GetProperty("QuickFindProperties").GetSafeReferencesAsync().ConfigureAwait(false);
									foreach (var reference in referenceses)
									{
										var d = await reference.GetDataItemAsync(di.MobileHost, false).ConfigureAwait(false);
										l.Add(await d.GetStringAsync("Name").ConfigureAwait(false));
									}
									obj.QuickFindPropertyNames = l;
									ViewDesigner.ActionSetQuickFindProperties?.Invoke();
								}
								service1.SaveChanges();
							}

							// Each chosen property is appended to the section that
							// commandParameter points to. In a grid section each one gets column 0
							// and the next free row.
							if (commandId == "AddProperties" || commandId == "AddFilterProperties")
							{
								await AppendToViewWithRestoreBackNavigationAsync(service, commandParameter, async (obj, v, vs, rowIndex) => {
									var name = "Properties";
									if (commandId == "AddFilterProperties")
									{
										name = "FilterProperties";
									}
									var referenceses = await di.GetProperty(name).GetSafeReferencesAsync().ConfigureAwait(false);
									foreach (var reference in referenceses)
									{
										var d = await reference.GetDataItemAsync(di.MobileHost, false).ConfigureAwait(false);
										var evi = new ViewItemData { PropertyName = await d.GetStringAsync("Name").ConfigureAwait(false) };
										evi.SetDefault(obj, v);

										if (rowIndex >= 0)
										{
											evi.ViewHints.Add(new GridLayoutHint
											{
												Column = 0,
												Row = rowIndex++
											});
										}
										vs.ViewItems.Add(evi);
									}
								}).ConfigureAwait(false);
								ViewDesigner.ActionAddProperties?.Invoke();
							}
						}

						// Creates a navigation path from the chosen relation under a name not yet
						// used on the source object, and can also add it as an embedded list to a
						// view section.
						if (di.ObjectName == "Dialog.CreateNavigationPath")
						{
							if (commandId == "CreateNavigationPath")
							{
								var mh = service.MobileHost;

								var ri = await di.GetStringAsync("RelationId").ConfigureAwait(false);
								var dItem = designerData.NavigationPathExplorer.GetItem(ri);
								var soni = await di.GetStringAsync("SourceObjectName").ConfigureAwait(false);
								var doo = service1.DesignedApplication.GetObject(soni);
								var v = await di.GetStringAsync("Name").ConfigureAwait(false);
								var relationName = v;
								// A taken name gets the first free suffix from 2 upward: with
								// "Orders" and "Orders_2" both taken, the path becomes "Orders_3".
								if (doo.GetNavigationPath(relationName) != null)
								{
									var i = 2;
									while (doo.GetNavigationPath($"{relationName}_{i}") != null)
									{
										i++;
									}
									relationName = $"{relationName}_{i}";
								}
								
								var np = dItem.BuildNavigationPath(relationName);
								doo.NavigationPaths.Add(np);

								service1.SaveChanges();
								v = await di.GetStringAsync("TemplateKey").ConfigureAwait(false);
								var templateKey = v;
								if (templateKey != null)
								{
									v = await di.GetStringAsync("ViewItemStyle").ConfigureAwait(false);
									var viStyle = v;
									// Any non-tile list style gets its own section: one is built
									// around the new item and inserted after the target section in
									// each tab that holds it, and its grid rows start again at 0.
									var newSection = (viStyle != null) && (false == MobileObjectView.IsTileStyle(viStyle));
									await AppendToViewWithRestoreBackNavigationAsync(service, templateKey, async (obj, mov, vs, rowIndex) => {
										var evi = new ViewItemNavigationPath { PathName = relationName };
										evi.SetDefaultEmbeddedList(obj, viStyle);

										if (newSection)
                                        {
											foreach (var tab in mov.ViewTabs)
                                            {
												var indexOf = tab.ViewSections.IndexOf(vs);
												if (indexOf >= 0)
                                                {
													vs = evi.BuildBoundingSection();
													tab.ViewSections.Insert(indexOf + 1, vs);
													if (rowIndex >= 0)
													{
														rowIndex = 0;
													}
												}
                                            }
                                        }

										if (rowIndex >= 0)
										{
											evi.ViewHints.Add(new GridLayoutHint
											{
												Column = 0,
												Row = rowIndex++
											});
										}
										
										vs.ViewItems.Add(evi);
										await Task.CompletedTask;
									}).ConfigureAwait(false);
								}

								// The list is told about the new navigation path so it shows up
								// without a reload.
								var listItem = await service1.DesignerService.Factory.ConvertToDataItemAsync(np).ConfigureAwait(false);
								ListRefreshService.Instance.Notify(ListRefreshService.NotifyType.Added, listItem, false);
							}
						}


						if (di.ObjectName == "MADS:Application")
						{
							if (commandId == CommandId_ImportImages)
							{
								await ImportImagesAsync(service, ds, service1).ConfigureAwait(false);
							}
							if (commandId == CommandId_ImportImagesFromServer)
							{
								await ImportImagesFromServerAsync(ds).ConfigureAwait(false);
							}

							// The log-on data source object is auto-repaired before its views are
							// opened, so the view that is looked up exists.
							if (commandId == "ShowWelcomeView")
							{
								var mo = service1.DesignedApplication.GetObject(service1.DesignedApplication.LogOnConfiguration.DataSource.ObjectName);
								mo.AutoRepair(service1.DesignedApplication);
								var view = mo.GetView(MobileObjectViewType.New, null, "Welcome");
								var diView = await ds.Factory.ConvertToDataItemAsync(view, mo).ConfigureAwait(false);
								diView.InteractiveView();
							}

							if (commandId == "ShowLogOnView")
							{
								var mo = service1.DesignedApplication.GetObject(service1.DesignedApplication.LogOnConfiguration.DataSource.ObjectName);
								mo.AutoRepair(service1.DesignedApplication);
								var view = mo.GetView(MobileObjectViewType.New, null);
								var diView = await ds.Factory.ConvertToDataItemAsync(view, mo).ConfigureAwait(false);
								diView.InteractiveView();
							}
							if (commandId == "ShowReLogOnView")
							{
								var mo = service1.DesignedApplication.GetObject(service1.DesignedApplication.LogOnConfiguration.DataSource.ObjectName);
								var view = mo.GetView(MobileObjectViewType.Edit, null);
								var diView = await ds.Factory.ConvertToDataItemAsync(view, mo).ConfigureAwait(false);
								diView.InteractiveView();

							}
							if (commandId == "UserTemplate")
							{
								var diView = await ds.Factory.ConvertToDataItemAsync(service1.DesignedApplication.UserTemplate, true).ConfigureAwait(false);
								diView.InteractiveView();
							}
							if (commandId == "ShowRegistrationView")
							{
								var mo = service1.DesignedApplication.GetObject(MobileSystemObjectName.User);
								mo.AutoRepair(service1.DesignedApplication);
								var view = mo.GetView(MobileObjectViewType.New, null);
								var diView = await ds.Factory.ConvertToDataItemAsync(view, mo).ConfigureAwait(false);
								diView.InteractiveView();
							}
							if (commandId == "ShowPasswordRecoveryView")
							{
								var mo = service1.DesignedApplication.GetObject(MobileSystemObjectName.User);
								var view = mo.GetView(MobileObjectViewType.New, "PasswordRecovery");
								var diView = await ds.Factory.ConvertToDataItemAsync(view, mo).ConfigureAwait(false);
								diView.InteractiveView();
							}

							// The application is validated first: errors throw and stop the
							// export, while warnings are shown and the export goes on. The bundle
							// is then zipped in memory and copied to a file the user picks.
							if (commandId == "ExportToFile")
							{
								var app = service1.DesignedApplication;

								service.MobileHost.Progress.Begin();
								try
								{
									await ValidateApplicationAsync(app, service.MobileHost).ConfigureAwait(false);
									service.MobileHost.Progress.Report(10);

									var fileName = "app.zip";
									var ct = ContentTypeInfo.GetContentTypesFromFileExtension(".zip").First();
									using (var mem = new MemoryStream())
									{
										// The archive leaves the memory stream open and is
										// disposed before the position reset, so its contents are
										// complete before they are copied out.
										using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
										{
											await app.ExportBundleAsync(new SmartFolder(zip), false).ConfigureAwait(false);
										}
										mem.Position = 0;
										service.MobileHost.Progress.Report(70);

										using (var file = await service.UserExperience.PickSaveFileAsync(fileName, ContentTypeInfo.Create(ct)).ConfigureAwait(false))
										{
											// If the save picker is cancelled, nothing is written,
											// but progress still reaches 100 and ends.
											if (file != null)
											{
												using (var s = file.OpenStreamForCreate())
												{
													await mem.CopyToAsync(s).ConfigureAwait(false);
												}
											}
										}
										service.MobileHost.Progress.Report(100);
									}
								}
								finally
								{
									service.MobileHost.Progress.End();
								}
							}

							if (commandId == "Validate")
							{
								// Validation builds and shows a popup, so it is queued on the
								// dispatcher.
								SmartDispatcher.BeginInvoke(() => {
									Validate(service1, service);
								});
							}

							// Regenerates the application from its existing data source. Stored
							// credentials are loaded into a log-on item, any missing persistent
							// values are copied back into the data source, and if the credentials
							// are accepted, objects are fetched again for the user to reselect.
							if (commandId == "RefreshApplication")
							{
								var mh = service.MobileHost;

								pr.Begin();
								try
								{
									var ds1 = service1.DesignedApplication.DataSource;
									_ag = new ApplicationGenerator(service.ParentService.Connection);
									await _ag.Step1_DataSources_Async(null, null, ds1.WorkerAddress, ds1.AdapterId, service1.DesignedApplication).ConfigureAwait(false);

									var app = _ag.MobileApplication;
									var mo = app.GetObject(app.LogOnConfiguration.DataSource.ObjectName);

									var ods1 = await DesignerService.CreateAsync(service, app);

									var doda = await mo.CreateDataItemAsync(true, ods1.MobileHost).ConfigureAwait(false);

									// upgrade DataSource persistent credentials: UserId, Domain, UserName, Password, DataSource (and more) could be upgraded to use ModelExtension settings
									var diLogOn = doda;
									// Stored credentials fill the log-on item first; parameter
									// names the regenerated log-on configuration requires are then
									// merged into the data source's list.
									await diLogOn.SetPropertiesFromContractAsync(ds1.PersistentParameters).ConfigureAwait(false);
									ds1.AddPersistentParameterNames(app.LogOnConfiguration.DataSource.PersistentParameterNames);

									var changed = false;
									foreach (var name in ds1.PersistentParameterNames)
									{
										// Only parameters without a stored value are filled from
										// the log-on item; values already stored are never
										// overwritten.
										if (false == ds1.PersistentParameters.SerializedValues.ContainsKey(name))
										{
											var dp = diLogOn.GetProperty(name);
											if (dp != null)
											{
												var v = await dp.GetSerializedValueAsync().ConfigureAwait(false);
												ds1.PersistentParameters.SerializedValues[name] = v;
												changed = true;
											}
										}
									}

									if (ds1.ObjectName != app.LogOnConfiguration.DataSource.ObjectName)
									{
										ds1.ObjectName = app.LogOnConfiguration.DataSource.ObjectName;
										changed = true;
									}
									if (changed)
									{
										DesignerService.Current.MarkSaveChanges();
									}

									// If the credentials are rejected, nothing more happens:
									// commandId stays unchanged, so the step 2 block below does
									// not run.
									if (await _ag.Step2_SystemObjects_Async(diLogOn).ConfigureAwait(false))
									{
										await _ag.Step3_Requirements_Async().ConfigureAwait(false);
										await _ag.Step4_Objects_Async().ConfigureAwait(false);

										app = _ag.MobileApplication;
										ods1 = await DesignerService.CreateAsync(service, app).ConfigureAwait(false);
										_currentDesignerService = ods1;

										var mo1 = app.GetBuildApplicationSettingsObject()?.GetProperty("System.SelectedObjects");
										if (mo1 != null)
										{
											_ag.BuildApplicationSettings = await app.GetBuildApplicationSettingsObject().CreateDataItemAsync().ConfigureAwait(false);
											var diObjects = ods1.DataItemApplication.GetProperty("Objects");


											var diObjectss = await ods1.MobileHost.Data.GetDataAsync(
												new GetDataRequest() { Query = new MobileQuery() { ObjectName = "MADS:Object", } }).ConfigureAwait(false);
											var diObjectss1 = await diObjectss.ToListAsync().ConfigureAwait(false);

											foreach (var item in diObjectss1)
											{
												var objName = await item.GetStringAsync("Name").ConfigureAwait(false);
												var obj = app.GetObject(objName);
												if ((obj != null) && !obj.IsSystem)
												{
													// Objects already in the current designed
													// application are preselected, while every
													// non-system object is offered, so by default the
													// refresh keeps the existing selection.
													if (DesignerService.Current.DesignedApplication.GetObject(obj.Name, false) != null)
													{
														await diObjects.AddReferenceToDataItemAsync(item).ConfigureAwait(false);
													}
													_ag.AvailableObjects.Add(obj.Name);
												}
											}

											var actionId = MobileAction.BuildSystemCommandAction(CommandId_RefreshApplicationStep2, null);
											mh.Task.ShowLookup(diObjects, actionId, null);

											// Returning ends this call after the finally block
											// ends progress; committing the lookup raises
											// RefreshApplicationStep2.
											return;
										}

										// Without a selectable object list, commandId moves to
										// step 2 so the block below finishes the refresh in this
										// same call.
										commandId = CommandId_RefreshApplicationStep2;
									}
								}
								finally
								{
									pr.End();
								}
							}

							// Depends on _ag and _currentDesignerService from RefreshApplication.
							// It applies the selection, finalises the generated application and
							// refreshes the current designed application from it for the listed
							// names.
							if (commandId == CommandId_RefreshApplicationStep2)
							{
								var mh = service.MobileHost;

								pr.Begin();
								try
								{
									var names = new List<string>();
									if (_ag.AvailableObjects.Count > 0)
									{
										var diObjects = _currentDesignerService.DataItemApplication.GetProperty("Objects");
										var references = await diObjects.GetSafeReferencesAsync().ConfigureAwait(false);
										foreach (var reference in references)
										{
											var diSelected = await reference.GetDataItemAsync(mh).ConfigureAwait(false);
											var name = await diSelected.GetStringAsync("Name").ConfigureAwait(false);
											names.Add(name);
											_ag.SelectedObjects.Add(name);
										}

										if (_ag.AvailableObjects.Count != _ag.SelectedObjects.Count)
										{
											// revert
											_ag.RevertToStep2Result();

											// set settings and re-run step4
											var dp = _ag.BuildApplicationSettings["System.SelectedObjects"];
											var value = await diObjects.GetSerializedValueAsync().ConfigureAwait(false);
											await dp.SetValueAsync(value);
											var app = _ag.MobileApplication;
											app.BuildApplicationSettings = await _ag.BuildApplicationSettings.ToDataItemContractAsync();

											// step4 - fetch objects
											await _ag.Step4_Objects_Async().ConfigureAwait(false);
										}
									}

									var app1 = DesignerService.Current.DesignedApplication;

									// User roles come from the current designed application, so
									// regeneration does not replace them.
									_ag.MobileApplication.LogOnConfiguration.UserRole = app1.LogOnConfiguration.UserRole;
									_ag.MobileApplication.LogOnConfiguration.Role = app1.LogOnConfiguration.Role;

									await _ag.Step5_Final_Async().ConfigureAwait(false);

									// The log-on object and three system objects are always
									// included, whatever the user selected.
									if (!names.Contains("System.LogOn"))
									{
										names.Add("System.LogOn");
									}
									var sysObjs = new MobileSystemObjectName[]
									{
										MobileSystemObjectName.User,
										MobileSystemObjectName.RefreshDataService,
										MobileSystemObjectName.SendFileService
									};
									foreach (var sysObjName in sysObjs)
                                    {
										var name = MobileObject.GetName(sysObjName);
										if (!names.Contains(name))
										{
											names.Add(name);
										}
									}
									

									// MarkSaveChanges is called only when Refresh returns true.
									if (app1.Refresh(_ag.MobileApplication, names, true, true))
									{
										DesignerService.Current.MarkSaveChanges();
									}
								}
								finally
								{
									pr.End();
								}
							}

							if (commandId == "SetCurrentDesignerService")
							{
								_currentDesignerService = ds;
							}
						}

						// Resets a view's layout. CreateDefaultView on an Edit view first tries to
						// copy tabs, hints and style from an edit view built from the Detail view
						// of the same name; otherwise SetDefaultView gets a flag that tells
						// default from empty.
						if (di.ObjectName == "MADS:ObjectView")
						{
							var mov = di.DataContext as MobileObjectView;
							var ds1 = await di.GetStringAsync("ObjectName");
							var obj = CommonDesigner.GetDesignedApplication(di.MobileHost).GetObject(ds1);
							if (commandId == "CreateDefaultView" || commandId == "CreateEmptyView")
							{
								// An object without properties cannot get a view, so the command
								// fails with an exception.
								if (!obj.Properties.Any())
								{
									throw new InvalidOperationException("Properties missing");
								}
								var createDefaultView = commandId == "CreateDefaultView";
								var noEmbeddedView = false;

								if ((mov.ViewType == MobileObjectViewType.Edit) && createDefaultView)
                                {
                                    var v = obj.GetView(MobileObjectViewType.Detail, mov.Name);
                                    if (v != null)
                                    {
										v = v.CreateEditView(obj);
										mov.ViewTabs.Clear();
										mov.ViewTabs.AddRange(v.ViewTabs);
										mov.ViewHints.Clear();
										mov.ViewHints.AddRange(v.ViewHints);
										mov.StyleName = v.StyleName;
										noEmbeddedView = true;
									}
                                }

								if (!noEmbeddedView)
								{
									mov.SetDefaultView(obj, createDefaultView);
								}
								service1.SaveChanges();
								// The current page reloads so it shows the rebuilt view.
								Pages.Common.PageState.Current.Navigate<ReloadPage>();
							}
						}

						if (di.ObjectName == "MADS:Image")
						{
							var da = di.DataContext;
							if (da is MobileImage mi)
							{
								if (commandId == "ImportFromFile")
								{
									var fiImportFile = await service.UserExperience.PickSingleFileAsync(MobileImage.ImportFileContentTypes);
									if (fiImportFile != null)
									{
										// The picked file replaces the image data, and the page
										// reloads after saving; a cancelled picker does nothing.
										mi.Import(fiImportFile);
										service1.SaveChanges();

										Pages.Common.PageState.Current.Navigate<ReloadPage>();
									}
								}

								if (commandId == "ExportToFile")
								{
									using (var file = await service.UserExperience.PickSaveFileAsync(mi.Name, mi.GetExportContentTypeInfo(service.MobileHost)))
									{
										if (file != null)
										{
											using (var s = file.OpenStreamForCreate())
											{
												mi.Export(s);
											}
										}
									}
								}

								if (commandId == CommandId_ImportImages)
								{
									await ImportImagesAsync(service, ds, service1, mi).ConfigureAwait(false);
								}
								if (commandId == CommandId_ImportImagesFromServer)
								{
									await ImportImagesFromServerAsync(ds, mi).ConfigureAwait(false);
								}

							}
						}
					}
				}


				// Commit of the server image lookup opened by ImportImagesFromServerAsync. It
				// downloads each chosen image by its URI into the designed application, or into a
				// parent image's variants.
				if (di.ObjectName == "Application")
				{
					if (commandId == CommandId_ImportImagesFromServerCommit)
					{
						var diReferences = await di.GetProperty("Virtual.Lookup.Image").GetSafeReferencesAsync().ConfigureAwait(false);
						var references = diReferences;
						var c = references.Count;
						if (c > 0)
						{
							var parentName = await di.GetStringAsync("Virtual.Lookup.Image.ParentName").ConfigureAwait(false);
							MobileImage miParent = null;
							var app = _currentDesignerService.DesignedApplication;
							if (parentName != null)
							{
								// A parent name that is set but does not resolve stops the import
								// before anything is downloaded.
								miParent = app.GetImage(parentName);
								if (miParent == null)
								{
									throw MobileException.CreateError($"Image '{parentName}' not found");
								}
							}

							var progress = service.MobileHost.Progress;
							progress.Begin();
							try
							{
								var inx = 0;
								foreach (var reference in references)
								{
									var doItem = await reference.GetDataItemAsync(service.MobileHost).ConfigureAwait(false);
									var item = doItem;
									var name = await item["Name"].GetStringAsync().ConfigureAwait(false);
									var uri = await item["Uri"].GetStringAsync().ConfigureAwait(false);
									// Progress is the share of items done before this one: with
									// three items it reports 0, 33 and 66.
									progress.Report(new MobileTaskProgress() { Progress = (byte)((inx * 100) / c), Status = name });
									inx++;
									// Clashing names are replaced by a free name, checked against
									// the parent's variants or against the application's images.
									name = PathBuilder.CalculateAvailableFileName(name, fn => GetIsImageNameValid(app, miParent, fn));

									var mi = new MobileImage() { Name = name };
									try
                                    {
										var s = await ApiClient.HttpClient.GetStreamAsync(new Uri(uri)).ConfigureAwait(false);
										mi.Import(SmartFile.CreateFromStream(s, name));
										AppendImage(app, miParent, mi);
									}
									catch (Exception ex)
                                    {
										service.MobileHost.Task.ShowException(ex);
										// The first download failure is shown and ends the loop;
										// images appended before it are kept and saved below.
										break;
                                    }
								}

								_currentDesignerService.MarkSaveChanges();
							}
							finally
							{
								progress.End();

								var designerService = _currentDesignerService;
								// The image list, or the variants list when a parent is set,
								// reloads even when the import failed.
								var designerViewModel = designerService.MobileHost.View.GetObjectListViewModel(miParent == null ? "" : "Variants");
								designerViewModel?.Reload();
							}
						}
					}
				}


				// Runs for every command that reached this point, designer commands included; the
				// wizard handler returns at once unless the host's application id is empty.
				await CommandFactory_DataItemAction_CreateApplicationAsync(di, commandId);


			}
			catch (Exception ex)
			{
				var mef = MobileException.CreateException($"Command: '{commandId}', DataItemObject: '{di?.ObjectName}'", ex);
				service.MobileHost.Task.ShowException(mef);
			}
		}

		/// <summary>
		/// Validates the designed application. With no results it shows a success message;
		/// otherwise it opens a flyout with error and warning tabs, where each result navigates to
		/// its object and can offer an automatic repair.
		/// </summary>
		private static void Validate(ViewDesigner service1, ApplicationService service)
		{
			var app = service1.DesignedApplication;
			var mav = app.Validate(service1.MobileHost);
			if (mav.Items.Count > 0)
			{
				var mh = service.MobileHost;

				// build layout
				var g = new SmartGrid { DefaultColumnWidth = GridLength.Star };
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				g.BackgroundColor = Color.Orange;

				var ac = new Views.TabControl(mh, new ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }) {
					BackgroundColor = Color.White,
					Margin = 4,
				};
				// The tab control sits in the star-height row, below the auto-height toolbar added
				// further down.
				g.Add(ac, 1, 0, 1, 1);

				var errorCount = mav.Items.Count(r => r.IsError);
				var warnignCount = mav.Items.Count(r => false == r.IsError);
				var sgErrors = new SmartGrid();
				var sgWarnings = new SmartGrid();
				Views.TabItem tiErrors = null;
				// Tabs are created only for the kinds present in the first validation; a refresh
				// updates the contents and headers of these tabs.
				if (errorCount > 0)
				{
					tiErrors = new Views.TabItem {
						Content = () => new ScrollView { Content = sgErrors, Orientation = ScrollOrientation.Vertical }
					};
					ac.Items.Add(tiErrors);
				}
				Views.TabItem tiWarnings = null;
				if (warnignCount > 0)
				{
					tiWarnings = new Views.TabItem {
						Content = () => new ScrollView { Content = sgWarnings, Orientation = ScrollOrientation.Vertical }
					};
					ac.Items.Add(tiWarnings);
				}

				// Rebuilds one tab's grid from the current results of one kind, sorted by code,
				// and sets the tab header to their count.
				void f(SmartGrid grid, bool isError) {
					var rs = mav.Items.Where(r => r.IsError == isError).OrderBy(r => r.Code).ToList();
					if (isError) {
						if (tiErrors != null) {
							tiErrors.Header = mh.Translator["!Errors{count}", rs.Count];
						}
					}
                    else {
						if (tiWarnings != null) {
							tiWarnings.Header = mh.Translator["!Warnings{count}", rs.Count];
						}
					}

					grid.Children.Clear();
					grid.DefaultColumnWidth = GridLength.Star;
					grid.DefaultRowHeight = GridLength.Auto;

					var cix = 0;
					foreach (var vr in rs) {
						// The button navigates to the result's root object; when there is none,
						// the template path of the validated object is used to find the root and
						// its parent view or navigation path.
						var validatedObject = (vr.Object ?? vr.ObjectRoot);

						var templatePath = app.GetTemplatePath(validatedObject);
						var validatedObjectRoot = vr.ObjectRoot as MobileObject;
						if ((validatedObjectRoot == null) && (templatePath != null)) {
							validatedObjectRoot = app.GetTemplateItem(templatePath, 1) as MobileObject;
						}
						object validateObjectParent = null;
						if ((validatedObjectRoot != null) && (templatePath != null)) {
							validateObjectParent = app.GetTemplateItem(templatePath, 2) ?? app.GetTemplateItem(templatePath, 1);
						}
						var text = vr.ToString(app, mh, false);

						var sg = new SmartGrid();
						var b = new MobileButton { Text = text, Command = DelegateCommand.Create(async _ => {
							// Document service configurations open their own list filtered by id;
							// results that cannot be located only show their text.
							if (validatedObject is DocumentServiceConfiguration dsc)
                            {
								CommonDesigner.NavigateTo(mh, "MADS:DocumentServiceConfiguration", new FilterCondition(nameof(DocumentServiceConfiguration.Id), dsc.Id).ToFilter());
							}
							else if (validatedObjectRoot != null)
                            {
								if (validateObjectParent is MobileObjectView mov)
                                {
									await CommonDesigner.NavigateToMADSAsync(mh, mov, validatedObjectRoot.Name).ConfigureAwait(false);
								}
								else if (validateObjectParent is NavigationPath np)
								{
									CommonDesigner.NavigateToDesignedNavigationPath(mh, validatedObjectRoot.Name, np.Name);
								}
								else
                                {
									CommonDesigner.NavigateToDesignedObject(mh, validatedObjectRoot.Name);
								}
							}
                            else
                            {
								mh.Task.ShowMessageAsync(text);
							}
							

						}) };
						sg.Children.Add(b);

						if (vr.AutoRepairAction != null) {
							var c = new MobileButton {
								BackgroundColor = Color.Orange,
								HorizontalOptions = LayoutOptions.End,
								Text = mh.Translator["!Menu.AutomaticRepair"],
								SystemImage = SystemImage.Repair,
								Command = DelegateCommand.Create(async _ => {
									if (!await mh.Task.ConfirmAsync(vr.AutoRepairMessage, mh.Translator["!Menu.AutomaticRepair"]).ConfigureAwait(true)) {
										return;
									}

									vr.AutoRepairAction();
									// This calls the local Validate(bool) declared below, not the
									// static method, so after a repair the results are recomputed
									// and both grids redrawn.
									Validate(true);
								})
							};
							sg.Children.Add(c);
						}

						// cix grows once per result, so no two results share a cell.
						grid.Add(sg, cix++, 0, 1, 1);
					}
				}

				// Shadows the static Validate method inside this method. Passing true recomputes
				// the results; both calls redraw both grids.
				void Validate(bool refresh) {
					if (refresh) {
						mav = app.Validate(service1.MobileHost);
					}
					f(sgErrors, true);
					f(sgWarnings, false);
				}
				Validate(false);

				var sl2 = new Layouts.StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End };
				g.Add(sl2, 0, 0, 1, 1);


				var popup = RootFrame.Current.CreateFlyout();
				sl2.Children.Add(new MobileButton { Text = mh.Translator["!Menu.Refresh"], SystemImage = SystemImage.Refresh, Command = DelegateCommand.Create(a => {
					Validate(true);
				}) });

				popup.Show(g, true, true);
			}
			else {
				service.MobileHost.Task.ShowMessageAsync(service.Translator["!Application.Validation.Success"]);
			}
		}

		/// <summary>
		/// Adds an image to the parent's variants, creating that list if it is null, or to the
		/// application's images when there is no parent.
		/// </summary>
		private static void AppendImage(MobileApplication designedApplication, MobileImage miParent, MobileImage mi)
		{
			if (miParent != null)
			{
				if (miParent.Variants == null)
				{
					miParent.Variants = new List<MobileImage>();
				}

				miParent.Variants.Add(mi);
			}
			else
			{
				designedApplication.Images.Add(mi);
			}
		}

		/// <summary>
		/// Tells whether a name is free. With a parent it must differ from every variant name, and
		/// a null variant list accepts any name; without a parent, no application image may have
		/// it.
		/// </summary>
		private static bool GetIsImageNameValid(MobileApplication designedApplication, MobileImage miParent, string fn)
		{
			var isNameValid = true;
			if (miParent != null)
			{
				if (miParent.Variants != null)
				{
					isNameValid = miParent.Variants.All(v => v.Name != fn);
				}
			}
			else
			{
				isNameValid = (null == designedApplication.GetImage(fn));
			}

			return isNameValid;
		}

		/// <summary>
		/// Opens a lookup of server images on an "Application" item from the parent service's host.
		/// Its commit raises ImportImagesFromServerCommit, which reads the parent name and
		/// _currentDesignerService set here.
		/// </summary>
		private static async Task ImportImagesFromServerAsync(DesignerService designerService, MobileImage miParent = null)
		{
			var mh = designerService.ParentService.MobileHost;

			var doApp = mh.Application.GetObject("Application");
			var diItemApplication = await doApp.CreateDataItemAsync(false, mh).ConfigureAwait(false);
			var diApplication = diItemApplication;
			await diApplication.BeginEditAsync(false).ConfigureAwait(false);

			if (miParent != null)
			{
				await diApplication.SetValueAsync("Virtual.Lookup.Image.ParentName", miParent.Name).ConfigureAwait(false);
			}

			_currentDesignerService = designerService;

			var actionId = MobileAction.BuildSystemCommandAction(CommandId_ImportImagesFromServerCommit, null);
			// A limit of -1 is passed as the lookup's fast items count.
			var vif = new ViewItemData { PropertyName = "Virtual.Lookup.Image", FastLookupItemsCountLimit = -1};
			DataBox.ShowLookup(diApplication.GetProperty("Virtual.Lookup.Image"), vif, null, actionId);
		}

		/// <summary>
		/// Imports picked files as images, each under a free name, then saves once after all of
		/// them and reloads the list. If no file is picked, nothing happens.
		/// </summary>
		private static async Task ImportImagesAsync(ApplicationService service, DesignerService designerService, ViewDesigner vd, MobileImage miParent = null)
		{
			var ifs = await service.UserExperience.PickMultipleFilesAsync(null);
			var c = ifs.Count;
			if (c > 0)
			{
				var progress = designerService.MobileHost.Progress;
				progress.Begin();
				try
				{
					var inx = 0;
					foreach (var f in ifs)
					{
						var name = f.Name;
						progress.Report(new MobileTaskProgress() { Progress = (byte)((inx * 100) / c), Status = name });
						inx++;
						name = PathBuilder.CalculateAvailableFileName(name, fn => GetIsImageNameValid(vd.DesignedApplication, miParent, fn));
						var mi = new MobileImage() { Name = name };
						mi.Import(f);
						AppendImage(vd.DesignedApplication, miParent, mi);
					}
					vd.SaveChanges();
				}
				finally
				{
					progress.End();

					var designerViewModel = designerService.MobileHost.View.GetObjectListViewModel(miParent == null ? "" : "Variants");
					designerViewModel?.Reload();
				}
			}
		}

		/// <summary>
		/// Adds a virtual, non-persistent text property for each parameter of the view that the
		/// item lacks, and invalidates the schema after each one. The return value is true when
		/// anything was added; parametersToFill receives every parameter name, including ones that
		/// already existed.
		/// </summary>
		private static bool EnsureParameters(DataItem diSettings, string viewName, List<string> parametersToFill = null)
		{
			var r = false;

			foreach (var p in diSettings.MobileHost.Application.GetParameters(viewName))
			{
				parametersToFill?.Add(p.Name);

				if (diSettings.GetProperty(p.Name) == null)
				{
					diSettings.MobileObject.Properties.Add(new MobileObjectProperty
					{
						Name = p.Name,
						Type = MobileObjectType.Text,
						IsVirtual = true,
						IsPersistent = false
					});
					diSettings.InvalidateSchema();
					r = true;
				}
			}
			return r;
		}

		/// <summary>
		/// Resolves a template key to a view section, its view and its object, works out the next
		/// free grid row, lets the callback append items, then saves. A key that does not resolve
		/// to a section does nothing.
		/// </summary>
		private static async Task AppendToViewWithRestoreBackNavigationAsync(ApplicationService service, string templateKey, Func<MobileObject, MobileObjectView, ViewSection, int, Task> appendAsync)
		{
			var mh = service.MobileHost;

			var app = CommonDesigner.GetDesignedApplication(mh);
			var vs = app.GetTemplateItem(templateKey, int.MaxValue) as ViewSection;
            if (vs != null)
            {
				var templateKeyV = templateKey;
				// The view's key is the section key with two trailing segments removed, and the
				// object's key has two more removed: for "A/B/C/D/E" the view is "A/B/C" and the
				// object is "A". The key therefore needs at least four '/' characters.
				templateKeyV = templateKeyV.Substring(0, templateKeyV.LastIndexOf('/'));
				templateKeyV = templateKeyV.Substring(0, templateKeyV.LastIndexOf('/'));
				var v = app.GetTemplateItem(templateKeyV, int.MaxValue) as MobileObjectView;
				templateKeyV = templateKeyV.Substring(0, templateKeyV.LastIndexOf('/'));
				templateKeyV = templateKeyV.Substring(0, templateKeyV.LastIndexOf('/'));
				var obj = app.GetTemplateItem(templateKeyV, int.MaxValue) as MobileObject;
				// -1 tells the callback the section is not a grid. For a grid the row starts one
				// past the largest hinted row: rows 0 and 2 give 3, and no hints give 0.
				var rowIndex = -1;
				if (vs.Layouts.FirstOrDefault() is GridLayout)
				{
					rowIndex = 0;
					foreach (var vi in vs.ViewItems)
                    {
						var gl = vi.ViewHints.FirstOrDefault(h => h is GridLayoutHint) as GridLayoutHint;
						if (gl != null)
                        {
							if (rowIndex <= gl.Row)
                            {
								rowIndex = gl.Row + 1; 
							}
						}
					}
				}
				await appendAsync(obj, v, vs, rowIndex).ConfigureAwait(false);
				CommonDesigner.SaveChanges(mh);
			}
		}

		/// <summary>
		/// Validates with optional auto-repair, then lists errors first and by code. Any error
		/// throws the combined exception; warnings alone are shown and give false; no results give
		/// true.
		/// </summary>
		private static async Task<bool> ValidateApplicationAsync(MobileApplication app, MobileHost mh, bool autoRepair = true)
		{
			var mav = app.Validate(mh, autoRepair);
			if (mav.Items.Count > 0)
			{
				var ex = MobileException.CreateErrorFromArray(
					mav.Items
					.OrderByDescending(r => r.IsError)
					.ThenBy(r => r.Code)
					.Select(r => r.ToString(app, mh))
					.ToArray());

				if (mav.Items.Count(r => r.IsError) > 0)
				{
					throw ex;
				}
				else
				{
					await mh.Task.ShowMessageAsync(ex.Message);
                    return false;
				}
			}

            return true;
		}

		#endregion

		#region application

		/// <summary>
		/// Shared state of the multi-command wizard and refresh flows: each step reads what the
		/// previous step, raised by a separate command, stored here.
		/// </summary>
		private static ApplicationGenerator _ag;
		
		private static ApplicationService _currentService;
		/// <summary>
		/// Set to the accepted credentials item on a valid data source, and cleared when access is
		/// denied.
		/// </summary>
		private static DataItem _diCreateApplicationCredentials;
		/// <summary>
		/// The create-application dialog item; the commit and later steps write IsValid,
		/// AllowSelectObjects and IsDataSourceValid to it and execute its step commands.
		/// </summary>
		private static DataItem _dialogCreateApplication;

		/// <summary>
		/// Command ids raised by dialogs and lookups; several are passed to
		/// BuildSystemCommandAction so that a commit comes back as the next step.
		/// </summary>
		private const string CommandId_Next = "Next";
		private const string CommandId_CreateApplication = "CreateApplication-Step1";
		private const string CommandId_CreateApplicationStep1 = "CreateApplication-Step1-DataSource";
		private const string CommandId_CreateApplicationStep1_Commit = "CreateApplication-Step1-DataSource-Commit";
		private const string CommandId_CreateApplicationStep2 = "CreateApplication-Step2-SelectObjects";
		private const string CommandId_CreateApplicationStep3 = "CreateApplication-Step3-SelectMissingObjects";
		private const string CommandId_CreateApplicationStep3Process = "CreateApplication-Step3-SelectMissingObjects-Process";
		private const string CommandId_CreateApplicationStep4 = "CreateApplication-Step4-Create";
		private const string CommandId_CreateApplicationStep5 = "CreateApplication-Step5-CreateFinalize";
		private const string CommandId_ImportApplicationStep1 = "ImportApplication-Step1";
		private const string CommandId_RefreshApplicationStep2 = "RefreshApplication-Step2-Refresh";
		private const string CommandId_ImportImages = "ImportImages";
		private const string CommandId_ImportImagesFromServer = "ImportImagesFromServer";
		private const string CommandId_ImportImagesFromServerCommit = "ImportImagesFromServer.Commit";

		/// <summary>
		/// The designer service over the application being generated or edited; the wizard steps,
		/// the refresh and the image commit read its Objects and MissingRelatedObjects properties
		/// and its designed application.
		/// </summary>
		private static DesignerService _currentDesignerService;

		#endregion

		// Application Lifecycle events
		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume()
		{
			// On resume the current page's refresh service runs twice, first with false and then
			// with true.
			PageState.Current?.RefreshService.Refresh(false);
			PageState.Current?.RefreshService.Refresh(true);
		}
	}
}
