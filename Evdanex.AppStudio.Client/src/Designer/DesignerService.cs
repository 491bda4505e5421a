/*
 * Opens a mobile application definition for editing in the designer and converts it into a
 * DataItem tree through ConvFactory. The definition can come from a file path, a SmartFile or an
 * in-memory MobileApplication. The service copies the application, user, controller address,
 * session and language from its parent service. Saving is allowed only for writable, path-based
 * definitions whose model version is supported. Save requests go through a delayed aggregator, and
 * SaveChangesAsync compares a memory hash so that an unchanged definition is not rewritten. A
 * table of one-shot async actions keyed by GUID strings is also kept.
 */
using Evdanex.AppStudio.Client.Designer.Converters;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using System.Runtime.InteropServices;

namespace Evdanex.AppStudio.Client.Designer
{
	public class DesignerService : ApplicationService
	{
		#region Members
		string _designedApplicationPath;
		SmartFile _designedApplicationFile;
		/// <summary>
		/// MarkSaveChanges schedules SaveChangesAsync through this aggregator.
		/// </summary>
		readonly DelayedTaskAggregator _dtaSave;

		#endregion
		#region Properties

		/// <summary>
		/// Set by NavigateToHome to the designer that last navigated home.
		/// </summary>
		public static DesignerService Current { get; private set; }
		public MobileApplication DesignedApplication { get; private set; }
		public MobileHost DesignedHost { get; private set; }
		internal ConvFactory Factory { get; private set; }

		public bool IsReadOnly { get; private set; }

		public DataItem DataItemApplication { get; private set; }

		#endregion

		public override MobileData OnGetMobileData(MobileHost mobileHost)
		{
			return new DesignerData(this,mobileHost);
		}

		/// <summary>
		/// Hash of the definition at load or last save; it stays null when saving wasn't allowed at
		/// initialisation, and then SaveChangesAsync skips the comparison and always writes.
		/// </summary>
		byte[] _lastAppHash;
		readonly Dictionary<string, Func<Task>> _actions = new Dictionary<string, Func<Task>>();
		/// <summary>
		/// Single-count semaphore so only one save writes the file at a time.
		/// </summary>
		private readonly SemaphoreSafe _allowSave = new SemaphoreSafe(1, 1);

		private DesignerService(ApplicationService baseService)
		{
			this.HasLocalCache = false;

			this.ParentService = baseService;

			this.DataItemKeyCache.IsAggregateEnabled = false;
			this.Application = this.ParentService.Application;
			this.IsCompleteApplication = this.ParentService.IsCompleteApplication;
			this.CurrentUser = this.ParentService.CurrentUser;
			this.ControllerAddress = this.ParentService.ControllerAddress;
			this.SessionId = this.ParentService.SessionId;
			this.Translator.Language = baseService.Translator.Language;
			// The aggregator is given a five-minute span and SaveChangesAsync as its task.
			this._dtaSave = new DelayedTaskAggregator(TimeSpan.FromMinutes(5), () => SaveChangesAsync(), "SaveChanges", false);
		}

		/// <summary>
		/// The file is read-only if its ReadOnly attribute is set, or if the model version is newer
		/// than the supported one, in which case a message is shown first. UpgradeModelVersion runs
		/// before this check, so the check sees the upgraded version.
		/// </summary>
		public static async Task<DesignerService> CreateAsync(ApplicationService baseService, String path)
		{
		
			var ds = new DesignerService(baseService) {  Id=Guid.NewGuid().ToString()  };
			using (var s = File.OpenRead(path))
				ds.DesignedApplication = await MobileApplication.LoadAsync(s).ConfigureAwait(false);
			ds.DesignedApplication.IsDefinitionFixed = false;
			
			ds.DesignedApplication.UpgradeModelVersion();

			var fileAttributes = File.GetAttributes(path);
			var isReadOnly = fileAttributes.HasFlag(System.IO.FileAttributes.ReadOnly);
			if (!isReadOnly)
			{
				var appModelVersion = ds.DesignedApplication.ModelVersion;
				if (appModelVersion > MobileApplication.CurrentModelVersion)
				{
					isReadOnly = true;
					var message = $"Can't edit the application. ApplicationModelVersion={appModelVersion}, SupportedModelVersion={MobileApplication.CurrentModelVersion}";
					await baseService.MobileHost.Task.ShowMessageAsync(message);
				}
			}

			ds.IsReadOnly = isReadOnly;
			ds._designedApplicationPath = path;
			await ds.InitializeAsync().ConfigureAwait(false);
			return ds;
		}
		/// <summary>
		/// Always read-only, and with no path set IsSaveAllowed stays false.
		/// </summary>
		public static async Task<DesignerService> CreateAsync(ApplicationService baseService, SmartFile sf)
		{

			var ds = new DesignerService(baseService) { Id = Guid.NewGuid().ToString() };
			using (var s = sf.OpenStreamForRead())
				ds.DesignedApplication = await MobileApplication.LoadAsync(s).ConfigureAwait(false);
			ds.DesignedApplication.IsDefinitionFixed = false;

			ds.DesignedApplication.UpgradeModelVersion();

			ds.IsReadOnly = true;
			ds._designedApplicationFile = sf;
			await ds.InitializeAsync().ConfigureAwait(false);
			return ds;
		}
		/// <summary>
		/// No path is set, so saving is never allowed; the model is neither upgraded nor has
		/// IsDefinitionFixed changed here.
		/// </summary>
		public static async Task<DesignerService> CreateAsync(ApplicationService baseService, MobileApplication app)
		{
			var ds = new DesignerService(baseService) { Id = Guid.NewGuid().ToString(), DesignedApplication=app };
			await ds.InitializeAsync().ConfigureAwait(false);
			return ds;
		}

		/// <summary>
		/// Must run after DesignedApplication, IsReadOnly and the path are set, since IsSaveAllowed
		/// decides whether the baseline hash is taken.
		/// </summary>
		private async Task InitializeAsync()
		{
			this.DesignedHost = new DesignedHost(this);
			Factory = new ConvFactory(this);
			var appData=await Factory.ConvertToDataItemAsync(this.DesignedApplication).ConfigureAwait(false);
			DataItemApplication = appData;
			if (IsSaveAllowed)
			{
				var hash = await this.DesignedApplication.GetMemoryHashAsync().ConfigureAwait(false);
				_lastAppHash = hash;
			}
		}

		/// <summary>
		/// Makes this designer current and opens DataItemPage with a ServiceId query value and the
		/// application data item; failures are shown as exceptions.
		/// </summary>
		public async void NavigateToHome()
		{
			try
			{
				Current = this;
				var ps = PageState.Current;
				QueryString qs = QueryString.Create(null).SetValue("ServiceId", Id);
				await qs.SetDataItemAsync(this.DataItemApplication).ConfigureAwait(false);
				ps.Navigate<DataItemPage>(qs, 0);
			}
			catch (Exception e)
			{
				this.MobileHost.Task.ShowException(e);
			}


		}


		/// <summary>
		/// No-op when saving isn't allowed.
		/// </summary>
		public void MarkSaveChanges()
		{
			if (this.IsSaveAllowed == false)
				return;
			this._dtaSave.Execute();
			PageState.Current.RootFrame.InvokeDeveloperPanelChange();
		}

		public bool IsSaveAllowed { get { return IsReadOnly == false && this._designedApplicationPath != null; } }
		
		/// <summary>
		/// Waits for the semaphore, then returns early if the memory hash matches the last one; the
		/// finally block still releases the semaphore and ends progress. Otherwise it overwrites
		/// the file and keeps the hash returned by SaveAsync. Errors are shown as a message rather
		/// than thrown.
		/// </summary>
		public async Task SaveChangesAsync(bool showProgress = false)
		{
			if (IsSaveAllowed == false)
				return;
			try
			{
				MobileHost.ProgressClass _mobileTaskProgress = null;
				if (showProgress)
					_mobileTaskProgress = MobileHost.Progress;
				// Progress begins before waiting on the semaphore, so it is visible while another
				// save is still running.
				_mobileTaskProgress?.Begin(Translator["!CheckingForChanges"]);

				await _allowSave.WaitAsync().ConfigureAwait(false);
				try
				{
					using (var tc = new TimeCounter("DesignerService.SaveChangesAsync", true))
					{
						var h = this.DesignedApplication;
						if (_lastAppHash != null)
						{
							var h2 = await h.GetMemoryHashAsync().ConfigureAwait(false);
							tc.Mark("GetMemoryHashAsync");
							if (_lastAppHash.ArraysEqual(h2) == true)
								return;
						}
						// Writing takes the range from 20 to 100 through the sub-progress passed
						// to SaveAsync.
						_mobileTaskProgress?.Report(new MobileTaskProgress() { Status = Translator["!Saving"], Progress = 20 });

						using (var fs = File.Create(_designedApplicationPath))
							_lastAppHash = await h.SaveAsync(fs, null, true, _mobileTaskProgress?.GetSubProgress(20, 100)).ConfigureAwait(false);
						tc.Mark("Saved");

						_mobileTaskProgress?.Report(new MobileTaskProgress() { Progress = 100 });
					}
				}
				finally
				{
					_allowSave.Release();
					_mobileTaskProgress?.End();
				}
			}
			catch (Exception e)
			{
				await this.MobileHost.Task.ShowMessageAsync(e.Message);
			}

		}

		protected override bool IsObjectReadOnly(string objectName)
		{
			// When read-only, names starting with "MADS:" are also treated as read-only, in
			// addition to what the base reports.
			return (IsReadOnly && objectName.StartsWith("MADS:") == true) || base.IsObjectReadOnly(objectName);
		}

		/// <summary>
		/// Saves with progress shown only when the base service agrees to close.
		/// </summary>
		public override async Task<bool> ConfirmApplicationCloseAsync()
		{
			var res = await base.ConfirmApplicationCloseAsync().ConfigureAwait(false);
			if (res == true)
			{
				await SaveChangesAsync(true).ConfigureAwait(false);
			}
			return res;
		}

		/// <summary>
		/// Stores an action under a new GUID key that callers later pass to GetAction or
		/// DeleteAction.
		/// </summary>
		public string CreateAction(Func<Task> action)
		{
			var key = Guid.NewGuid().ToString("D");
			_actions[key] = action;
			return key;
		}
		/// <summary>
		/// One-shot: the action is removed once fetched, so a second call with the same id throws
		/// KeyNotFoundException from the dictionary indexer.
		/// </summary>
		public Func<Task> GetAction(string id)
		{
			var a= _actions[id];
			_actions.Remove(id);
			return a;
		}
		/// <summary>
		/// Removing an unknown id does nothing.
		/// </summary>
		public void DeleteAction(string id)
		{
			_actions.Remove(id);
		}
	}
}
