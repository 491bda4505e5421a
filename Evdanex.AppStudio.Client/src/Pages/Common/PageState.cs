/*
 * Base state object attached to each Xamarin.Forms page, driving its lifecycle through appearing,
 * loading, saving, returning and release. When a page appears, OnPageAppearingAsync makes it the
 * static Current state, saves or releases the previous state depending on whether its page is
 * still on the stack, resolves an ApplicationService, and then calls the load hooks, or
 * OnReturnAsync on later appearances. Navigation requests run as detached tasks gated by
 * MobileTask's allow-navigate signal, which the appearing path re-opens. Service setup, styling
 * and toolbars wait on the RootFrame, whose first assignment completes a readiness task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Tailor = Evdanex.AppStudio.Runtime.Tailor;
using DependencyInjection = Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Threading;
using NLog;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Pages.Common
{
public abstract class PageState: ViewModelBase, IDisposable, IPageState
{
	/// <summary>
	/// Completed by the size-changed callback once the page has non-negative bounds;
	/// OnPageAppearingAsync awaits it before the upgrade check and loading, so layout-dependent
	/// code sees measured sizes.
	/// </summary>
	private readonly Task                            _whenPageIsPlaced;
	/// <summary>
	/// Guards the register/unregister pair so event handlers are attached at most once per pairing.
	/// </summary>
	private          bool                            _wasRegisterEventHandlers;
	/// <summary>
	/// Collapses bursts of SizeChanged events into one callback; it is nulled in Dispose and then
	/// disposed on the dispatcher.
	/// </summary>
	private          DelayedTaskAggregator           _dtaSizeChanged;
	private          QueryString                     _queryString;
	/// <summary>
	/// Set only after a load completes; a later Appearing then takes the return path
	/// (OnReturnAsync) instead of loading again, and a load that throws is attempted again on the
	/// next appearance.
	/// </summary>
	private          bool                            _wasOnLoadStateAsync;
	protected        bool                            BackButtonPressed;
	private          bool                            _wasSaveInvoked;
	/// <summary>
	/// Shared counter; the constructor pre-increments it, so the first state gets Id 1.
	/// ListRefreshService tracks pages by this Id.
	/// </summary>
	private static   int                             _idCounter;
	private          ApplicationService              _service;
	/// <summary>
	/// Shared by all states, keyed by service Id, filled by RegisterService and read when the query
	/// string carries a ServiceId; every access locks the dictionary.
	/// </summary>
	private static readonly Dictionary<string, ApplicationService> _serviceCache = new Dictionary<string, ApplicationService>();
	private          View                            _root;
	private          View                            _header;
	private          View[]                          _separators;
	/// <summary>
	/// Most recently assigned service of any state, used for styling while this state has no
	/// Service yet.
	/// </summary>
	private static   ApplicationService              _lastServiceForStyle;
	private          RootFrame                       _rootFrame;
	/// <summary>
	/// Completed by the RootFrame setter; RunContinuationsAsynchronously keeps awaiting code from
	/// running inline inside that setter.
	/// </summary>
	private readonly TaskCompletionSource<int>       _tcsWhenRootFrameIsReady = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
	private          List<SystemToolbar>             _systemToolbars = new List<SystemToolbar>();
	public           bool                            IsCompleteApplicationRequired { get; protected set; } = true;
	/// <summary>
	/// Ids collected by PlanUnregisterExtraItem, kept without duplicates.
	/// </summary>
	private readonly List<int>                       _registeredItems = new List<int>();
	/// <summary>
	/// Emits this state each time its page is returned to, just before OnReturnAsync.
	/// </summary>
	private readonly Subject<PageState>              _whenReturned = new Subject<PageState>();
	public           RefreshService                  RefreshService { get; } = new RefreshService();
	public           Tailor                          Tailor { get; }
	
	#region write
	
	/// <summary>
	/// Starts two endless detached loops: every five minutes Refresh(false) and every fifteen
	/// seconds Refresh(true), each on whichever state is Current at that moment. Exceptions are
	/// swallowed so a failed refresh does not end its loop.
	/// </summary>
	static PageState()
	{
		SmartDispatcher.RunDetachedTask(async () =>
		{
			while (true)
				try
				{
					await Task.Delay(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
					
					Current?.RefreshService.Refresh(false);
				}
				catch
				{
				}
		});
		
		SmartDispatcher.RunDetachedTask(async () =>
		{
			while (true)
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
					
					Current?.RefreshService.Refresh(true);
				}
				catch
				{
				}
		});
	}
	private static readonly Logger       Log = LogManager.GetLogger("PageState");
	private static readonly List<string> KnownService = new List<string>();
	/// <summary>
	/// Credentials keyed by application Id, stored by UpgradeControllerAsync before a forced
	/// re-logon and consumed by ConfigureAutomaticLogOnAsync; all access locks the dictionary.
	/// </summary>
	private static readonly Dictionary<Guid, string> _autoLogoOnCredentials = new Dictionary<Guid, string>();
	
	#endregion
	
	protected Page Page { get; private set; }
	
	protected PageState(Page page)
	{
		Id = ++_idCounter;
		
		// The page starts transparent and is shown by SetPageVisible once appearing logic finishes
		// or fails, so partly loaded content is not seen.
		page.Opacity = 0;
		Page         = page;
		
		TaskCompletionSource<bool> tcsWhenPageIsPlaced = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		_whenPageIsPlaced                = tcsWhenPageIsPlaced.Task;
		page.Appearing                  += Page_Appearing;
		Tailor                           = new Tailor();
		
		// Forwards the page bounds to Tailor and OnSizeChanged; Xamarin.Forms reports negative
		// bounds before layout, so only a measured page releases _whenPageIsPlaced. TrySetResult
		// makes later calls harmless.
		_dtaSizeChanged = DelayedTaskAggregator.CreateSizeChanged(() =>
		{
			Rectangle bounds = page.Bounds;
			
			Tailor.OnSizeChanged(bounds.Width, bounds.Height);
			OnSizeChanged();
			
			if (bounds.Width >= 0 && bounds.Height >= 0)
			{
				tcsWhenPageIsPlaced.TrySetResult(true);
			}
		});
		
		NavigationPage.SetHasNavigationBar(page, false);
	}
	
	private void UnregisterEventHandlers()
	{
		if (!_wasRegisterEventHandlers)
			return;
		
		// The flag is cleared before the null-page check, so a later RegisterEventHandlers can
		// attach again even if nothing was detached.
		_wasRegisterEventHandlers = false;
		
		Page p = Page;
		if (p == null)
			return;
		
		p.SizeChanged -= Page_SizeChanged;
		// Stops host backup requests from saving this page once another page has become current.
		_backupSubscription?.Dispose();
	}
	private IDisposable _backupSubscription;
	/// <summary>
	/// A backup asked by the host (e.g. a list's selection changed) saves the page's state again.
	/// </summary>
	private Task BackupStateAsync()
	{
		// Ensures Data exists so OnSaveStateAsync overrides can write into it.
		Data = Data ?? new Dictionary<string, object>();
		return OnSaveStateAsync();
	}
	private void RegisterEventHandlers()
	{
		if (_wasRegisterEventHandlers)
			return;
		
		_wasRegisterEventHandlers = true;
		
		Page p = Page;
		if (p == null)
			return;
		
		p.SizeChanged += Page_SizeChanged;
		// Each host backup signal saves this page's state on a detached task; when Service is null
		// no subscription is made.
		_backupSubscription = Service?.MobileHost.WhenBackup.Subscribe(_ => SmartDispatcher.RunDetachedTask(BackupStateAsync));
		// Runs the size callback once right away, so bounds are processed even if no SizeChanged
		// event follows.
		_dtaSizeChanged?.Execute(false);
	}
	private void Page_SizeChanged(object sender, EventArgs e)
	{
		_dtaSizeChanged?.Execute(false);
	}
	protected virtual void OnSizeChanged()
	{
	}
	
	protected void SetLanguage(string language)
	{
		// Returns early when the language is unchanged; otherwise the root menu is refreshed so
		// its labels use the new language.
		if (Service.Translator.Language == language)
			return;
		
		Service.Translator.Language = language;
		RootFrame.RootMenu.RefreshView();
	}
	
	//----------------------------------------------------------------------------------------------
	
	#region read
	
	public QueryString QueryString
	{
		get
		{
			// Created on first read from QueryString.Create(null), so readers get an instance even
			// if no query string was assigned.
			return LazyInitializer.EnsureInitialized(ref _queryString, () => QueryString.Create(null));
		}
		set
		{
			_queryString = value;
		}
	}
	
	// {thread} : WorkerThread
	public Dictionary<string,object> Data { get; set; }
	public Dictionary<string,string> Parameters { get; set; }
	
	#endregion
	
	private static readonly List<IPageWithState> KnownPages = new List<IPageWithState>();
	private void Page_Appearing(object sender, EventArgs e)
	{
		Page p = Page;
		
		// The log line notes a null page, which happens after Dispose has detached it.
		Log.Info($"PageAppearing: {GetType().Name} '{QueryString}'{(p == null ? ", (page is null)" : "")}");
		
		if (p == null)
			return;
		
		// The most recently appearing page supplies the navigation used by every state's static
		// navigation calls.
		GlobalNavigation = p.Navigation;
		
		// Deferred through the dispatcher so the Appearing handler returns at once.
		SmartDispatcher.CallLaterAsync(() => OnPageAppearingAsync());
	}
	private async Task OnPageAppearingAsync()
	{
		bool changePageOpacityInFinally = true;
		try
		{
			try
			{
				// {thread} : MainThread
				PageState lastPageState = Current;
				// Current switches before the previous state is handled, so that state's IsCurrent
				// is already false while it saves or releases.
				Current          = this;
				
				// Only the presence of the key matters; callers set it to an empty string.
				bool clearNavigation = QueryString["ClearNavigationStack"] != null;
				
				if (lastPageState != null)
				{
					lastPageState.UnregisterEventHandlers();
					
					Page lastPage = lastPageState.Page;
					// If the previous page is still on the stack, this page was pushed over it, so
					// its state is saved into a fresh Data dictionary for a later return.
					// Otherwise it was popped or cleared, so it is released and dropped from list
					// refresh tracking.
					if (lastPage != null && !clearNavigation && GlobalNavigation.NavigationStack.Contains(lastPage))
					{
						lastPageState.Data = new Dictionary<string, object>();
						await lastPageState.OnSaveStateAsync(); // Because lastPageState.IsCurrent = false after navigatebackward.
					}
					else
					{
						await lastPageState.OnReleaseStateAsync();
						
						ListRefreshService.Instance.RemovePage(lastPageState.Id);
					}
				}
				
				Page currentPage = Page;
				if (currentPage == null)
					return;
				
				RegisterEventHandlers();
				
				if (clearNavigation)
					ClearNavigationStack(false);
				
				//
				// When the App is closed (Android) with navigation to a web page
				// and the App is opened again, then the old pages that were still available in the navigation stack are temporarily displayed.
				//
				ReleaseKnownPagesOutOfNavigationStack();
				// When PageStateManager.Process reports a change, the stack is scanned again so
				// pages it removed are disposed as well.
				if (PageStateManager.Process(GlobalNavigation)) ReleaseKnownPagesOutOfNavigationStack();
				RegisterInKnownPages();
				
				// Return path: the page was loaded before, so its service must still be usable; a
				// PageBrokenException here makes the catch navigate back without showing an error.
				if (_wasOnLoadStateAsync)
				{
					if (Service == null)
						throw new PageBrokenException($"Service == null (back). Page={currentPage.GetType().Name}, QueryString={QueryString}");
					
					if (Service.IsDisposed)
						throw new PageBrokenException($"Service.IsDisposed (back). Page={currentPage.GetType().Name}, QueryString={QueryString}");
					
					SetWindowsTitle();
					
					MobileHost mh = Service.MobileHost;
					
					mh.View.SetPageState(this);
					
					// Get a fresh copy
					CurrentDataItem = CurrentDataItemId == 0 ? null : await mh.Data.GetDataItemAsync(CurrentDataItemId);
					
					_whenReturned.OnNext(this);
					await OnReturnAsync();
					
					// {thread} : MainThread
					ListRefreshService.Instance.NavigateToPage(Id);
					RootFrame.OnReturnToPage();
					
					return;
				}

				// First-appearance path.
				ListRefreshService.Instance.NavigateToPage(Id);
				
				CurrentDataItem = null;
				
				// A ReloadPage skips the root frame wait and service resolution.
				if (!(currentPage is ReloadPage))
				{
					// Service assignment writes to RootFrame.RootMenu, so the root frame must
					// exist first.
					await WhenRootFrameIsReady;
					
					await InitializeServiceAsync(currentPage);
					
					Parameters = QueryString.GetDictionary("Parameters");
					
					Service.MobileHost.View.SetPageState(this);
				}
				
				await _whenPageIsPlaced;
				// True means a re-logon has been scheduled; loading stops here and the finally
				// block makes the page visible.
				if (await UpgradeControllerAsync())
					return;
				
				currentPage = Page;
				if (currentPage == null)
					return;
				
				
				// {thread} : MainThread
				MobileTask.AllowShowMessage.Set();
				
				// A data-item page of a non-public service with no signed-in user, not opened as a
				// dialog, waits for the user before loading; the deferred callback then shows the
				// page instead of the finally block.
				if (Service != null
					&& currentPage is DataItemPage
					&& Service.CurrentUser == null && !Service.IsPublicAccess && QueryString["DialogId"] == null)
				{
					changePageOpacityInFinally = false;
					SmartDispatcher.CallLaterAsync(async () =>
					{
						await Service.WhenCurrentUserReady;
						await InvokeLoadStateAsync();
						SetPageVisible();
					});
					return;
				}
				
				await InvokeLoadStateAsync();
			}
			finally
			{
				if (changePageOpacityInFinally)
					SetPageVisible();

				// Navigate and NavigateBack re-open the navigation gate themselves only when they
				// did not navigate, so after a push or pop this call releases queued navigation
				// once the new page has appeared.
				MobileTask.SetAllowNavigate();
			}
		}
		catch(Exception err)
		{
			// A PageBrokenException navigates back silently with fromBrokenPage set; other errors
			// are shown through the service's host, or the browser host when no service is set,
			// before navigating back.
			changePageOpacityInFinally = err is PageBrokenException;
			if (!changePageOpacityInFinally)
			{
				MobileHost mh = Service?.MobileHost ?? ApplicationService.Browser.MobileHost;
				if (mh != null)
					await mh.Task.ShowExceptionAsync(err);
			}
			
			NavigateBack(changePageOpacityInFinally);
		}
	}
	private class PageBrokenException: Exception
	{
		public PageBrokenException(string message)
			: base(message)
		{
		}
	}
	private async Task InvokeLoadStateAsync()
	{
		// Skipped when the state was disposed in the meantime; the synchronous hook runs before
		// the asynchronous one.
		if (Page != null)
		{
			OnLoadState();
			await OnLoadStateAsync();
			_wasOnLoadStateAsync = true;
			SetWindowsTitle();
		}
	}
	private async Task<bool> UpgradeControllerAsync()
	{
		// Upgrading applies only to a complete application whose controller host equals the fixed
		// host here and whose address differs from the default controller address.
		if (Service?.IsCompleteApplication != true
			|| Service.ControllerAddress?.Host != "legacy-controller.example"
			|| Service.ControllerAddress == SettingsContext.Current.System.DefaultControllerAddress)
		{
			return false;
		}
		
		
		// Pending local changes block the upgrade: synchronization is started and the check runs
		// again on a later appearance.
		if (await Service.MobileHost.Data.GetChangesCountAsync() > 0)
		{
			// Do not logoff and do not use the Default.
			// Synchronize first and then try to upgrade
			Service.MobileHost.Data.Synchronize();
			return false;
		}
		
		
		// upgrade the controller address of the application
		ApplicationSettings appSettings = Service.GetApplicationSettings();
		lock (_autoLogoOnCredentials)
		{
			// Saved credentials let the log-on page sign in again automatically through
			// ConfigureAutomaticLogOnAsync.
			_autoLogoOnCredentials[appSettings.Id] = appSettings.Credentials;
		}
		
		SmartDispatcher.RunDetachedTask(async () =>
		{
			// After a short delay the cache is cleared and log-on opens with the navigation stack
			// cleared.
			await Task.Delay(250).ConfigureAwait(false);
			await Service.ClearCacheAsync().ConfigureAwait(false);
			NavigateToCreateApplicationLogOn(appSettings.Id, true);
		});
		
		return true;
	}
	private async Task InitializeServiceAsync(Page currentPage)
	{
		// Settings pages are flagged to FromPageStateAsync when resolving the service.
		bool isSettingsPage = currentPage is SettingsPage || currentPage is SettingsAboutPage || currentPage is SettingsApplicationsPage || currentPage is SettingsLanguageAppearancePage;
		
		string serviceId = QueryString["ServiceId"];
		if (serviceId != null)
		{
			// A cached service is looked up by id; the first page seen for an id is marked
			// IsFirstPageOfService, which OnBackButtonPressed uses.
			Service = await GetServiceFromCacheAsync(serviceId);
			if (Service == null)
				throw new Exception($"ServiceId='{serviceId}' not found, IsCompleteApplicationRequired={IsCompleteApplicationRequired}, Page={currentPage.GetType().Name}, QueryString={QueryString}");
			
			if (!KnownService.Contains(serviceId))
			{
				IsFirstPageOfService = true;
				KnownService.Add(serviceId);
			}
		}
		else
		{
			Service = await ApplicationService.FromPageStateAsync(QueryString, Data, IsCompleteApplicationRequired, isSettingsPage, currentPage.GetType().Name);
			
			if (Service == null)
				throw new PageBrokenException($"Service == null. Page={currentPage.GetType().Name}, QueryString={QueryString}");
		}
	}
	public void SetPageVisible()
	{
		Page p = Page;
		// Only raises opacity; it never hides the page.
		if (p != null && p.Opacity < 1)
			p.Opacity = 1;
	}
	private void SetWindowsTitle()
	{
		ApplicationService service = Service;
		if (service == null)
			return;
		
		// The window title is set only when running from AppStudio for an application with a
		// non-empty Id, falling back to the application name when the title is blank.
		if (ApplicationService.RunFromAppStudio && service.Application != null && service.Application.Id != Guid.Empty)
		{
			string title = service.ApplicationTitle;
			if (string.IsNullOrWhiteSpace(title))
				title = service.Application?.Name;
			
			Service?.UserExperience.SetWindowTitle(title);
		}
	}
	
	//----------------------------------------------------------------------------------------------
	
	protected async Task<bool> ConfigureAutomaticLogOnAsync(DataItem diCredentials)
	{
		string credentials;
		lock (_autoLogoOnCredentials)
		{
			// Returns false when no credentials are stored for this application; the entry is
			// removed only after filling succeeds, so a failed fill leaves it for another attempt.
			_autoLogoOnCredentials.TryGetValue(Service.Application.Id, out credentials);
		}
		
		if (credentials == null)
			return false;
		await ApplicationService.FillSavedCredentialsAsync(diCredentials, credentials).ConfigureAwait(false);
		
		lock (_autoLogoOnCredentials)
		{
			_autoLogoOnCredentials.Remove(Service.Application.Id);
		}
		
		return true;
	}
	
	protected void ClearNavigationStack(bool releaseKnownPagesOutOfNavigationStack = true)
	{
		// Does nothing when the PageStateManager forbids stack changes.
		if (!PageStateManager.AllowNavigationStackManipulation)
			return;
		
		// {thread} : MainThread
		foreach (Page lastPage in new List<Page>(GlobalNavigation.NavigationStack))
		{
			if (Page != lastPage)
				GlobalNavigation.RemovePage(lastPage);
		}
		
		PageStateManager.Clear();
		
		if (releaseKnownPagesOutOfNavigationStack)
			ReleaseKnownPagesOutOfNavigationStack();
	}
	
	private void RegisterInKnownPages()
	{
		lock (KnownPages)
		{
			// The direct cast requires the page to implement IPageWithState; a null Page casts to
			// null and is skipped.
			IPageWithState pageWithState = (IPageWithState)Page;
			if (pageWithState != null && !KnownPages.Contains(pageWithState))
				KnownPages.Add(pageWithState);
		}
	}
	private void ReleaseKnownPagesOutOfNavigationStack()
	{
		lock (KnownPages)
		{
			// Returns without changes when no global navigation has been recorded yet.
			IReadOnlyList<Page> ni = GlobalNavigation?.NavigationStack;
			if (ni == null)
				return;
			
			Page thePage = Page;
			// Walks backwards so RemoveAt does not skip entries; each known page other than this
			// one that is no longer on the stack is removed and its state disposed.
			for (int i = KnownPages.Count - 1; i >= 0; i--)
			{
				IPageWithState pw = KnownPages[i];
				if (pw != thePage)
				{
					Page pg = pw as Page;
					if (pg == null || !ni.Contains(pg))
					{
						KnownPages.RemoveAt(i);
						
						pw.PageState?.Dispose();
					}
				}
			}
		}
	}
	
	#region virtual methods
	
	protected virtual Task OnReturnAsync() => Task.CompletedTask;
	protected virtual void OnLoadState()
	{
	}
	protected virtual Task OnLoadStateAsync() => Task.CompletedTask;
	protected virtual Task OnSaveStateAsync() => Task.CompletedTask;
	protected virtual Task OnReleaseStateAsync() => Task.CompletedTask;
	#endregion
	
	#region release
	
	// {thread} : WorkerThread
	internal void PlanUnregisterExtraItem(int id)
	{
		// Keeps the list free of duplicate ids.
		if (!_registeredItems.Contains(id))
			_registeredItems.Add(id);
	}
	
	protected bool IsDisposed { get; private set; }
	public void Dispose()
	{
		// Repeated calls return at once. Page is detached immediately so pending async work sees
		// null and stops, while UI teardown runs later on the dispatcher.
		if (IsDisposed) return;

		IsDisposed = true;

		UnregisterEventHandlers();
		
		DelayedTaskAggregator dtaSizeChanged = _dtaSizeChanged;
		_dtaSizeChanged = null;
		
		Page p = Page;
		Page = null;
		
		SmartDispatcher.CallLaterAsync(() =>
		{
			dtaSizeChanged?.Dispose();
			
			// Clearing content and template and unlinking the state drops references from the page
			// to its view tree and to this object.
			p.Appearing -= Page_Appearing;
			(p as ListPage)?.Release();
			if (p is ContentPage cpg)
			{
				cpg.Content         = null;
				cpg.ControlTemplate = null;
			}

			if (p is IPageWithState pw)
				pw.PageState = null;
			
			RootFrame rf = _rootFrame;
			_rootFrame = null;
			
			if (rf != null)
			{
				rf.RootMenu.Release();
				rf.Release();
			}
			
			// Copies before clearing, then detaches each toolbar from the root menu.
			List<SystemToolbar> systemToolbars = new List<SystemToolbar>(_systemToolbars);
			_systemToolbars.Clear();
			foreach(SystemToolbar st in systemToolbars)
				st.RootMenu = null;
		});
	}
	#endregion
	#region legacy stuff

	// GENERAL / TOOL THINGS ----------------------------------------------------------------------
	
	public IObservable<PageState> WhenReturned                           => _whenReturned;

	// NAVIGATION ---------------------------------------------------------------------------------
	
	public virtual bool HasPreviousItem() => false;
	public virtual bool HasNextItem()     => false;
	public virtual void PreviousItem()    { }
	public virtual void NextItem()        { }

	// DATA ---------------------------------------------------------------------------------------
	
	public static INavigation GlobalNavigation { get; set; }
	
	//----------------------------------------------------------------------------------------------
	
	/// <summary>
	/// Current PageState
	/// </summary>
	public static PageState Current { get; private set; }
	
	/// <summary>
	/// Indicates whether this PageState is the current PageState
	/// </summary>
	public bool IsCurrent
	{
		get { return Current == this; }
	}
	
	public void NavigateBack(bool fromBrokenPage = false)
	{
		// Resets AllowShowMessage so what is shown next, e.g. after a dialog, waits for the page
		// under this one; the back step itself waits for the navigation gate.
		Log.Info($"NavigateBack: {GetType().Name} '{QueryString}' fromBrokenPage:{fromBrokenPage}");
		// What is shown next (e.g. after a dialog) waits for the page under this one.
		MobileTask.AllowShowMessage.Reset();
		
		SmartDispatcher.RunDetachedTask(async () =>
		{
			await MobileTask.WhenAllowNavigateAsync().ConfigureAwait(false);
			
			bool wasNavigate   = false;
			bool loadStartPage = false;
			try
			{
				await SmartDispatcher.RunAsync(async () =>
				{
					Page p = this.Page;
					if (p == null)
						return;
					
					// A page on the stack that is not on top is removed silently; otherwise the
					// top page is popped.
					if (GlobalNavigation.NavigationStack.Contains(p) && GlobalNavigation.NavigationStack.Last() != p)
					{
						GlobalNavigation.RemovePage(p);
					}
					else
					{
						Page page = await GlobalNavigation.PopAsync().ConfigureAwait(false);
						wasNavigate = page != null;
						
						// With nothing popped and at most one page left, a broken page loads the
						// start page and, on Android, a normal back closes the application.
						if (!wasNavigate && GlobalNavigation.NavigationStack.Count <= 1)
						{
							if (fromBrokenPage)
							{
								loadStartPage = true;
							}
							else if (Device.RuntimePlatform == Device.Android)
							// Device.Runtime is to detect if this is called from the StartPage in an
							// Xamarin.Forms.MasterDetailPage because the NavigationStack has fewer
							// than two entries if the RemovePage method is not used when navigating
							// from the StartPage in PageState.Process
							{
								ApplicationService.Browser.UserExperience.CloseApplication();
							}
						}
					}
				}, false).ConfigureAwait(false);
			}
			catch
			{
			}
			finally
			{
				// The gate is re-opened only when no pop happened; a successful pop leaves it
				// closed until the next page's appearing logic re-opens it.
				if (!wasNavigate)
					MobileTask.SetAllowNavigate();
			}
			
			if (loadStartPage)
				await NavigateToStartPageAsync();
		});
	}

	// {thread} : MainThread
	protected async Task NavigateToStartPageAsync()
	{
		// Opens the start page with the stack cleared; when running from AppStudio it then waits a
		// second and reopens LastUri, or the online application when none is stored.
		Navigate<StartPage>(QueryString.Create(null).SetValue("ClearNavigationStack", ""));

		if (ApplicationService.RunFromAppStudio)
		{
			//
			// Starting via AppStudio should be executed after the start page is displayed
			await Task.Delay(1000).ConfigureAwait(false);
			
			if (string.IsNullOrEmpty(LastUri))
				NavigateToApplicationOnline();
			else
				NavigateToUri(LastUri);
		}
	}

	// {thread} : WorkerThread
	public void Navigate<T>(QueryString qs = null, int removePageCount = 0) where T: Page, IPageWithState, new()
	{
		// Queued behind the navigation gate and executed on the dispatcher; a failed push is
		// swallowed and re-opens the gate.
		Log.Info($"Navigate: {typeof(T).Name} '{qs}' removePageCount:{removePageCount}");
		
		SmartDispatcher.RunDetachedTask(async () =>
		{
			await MobileTask.WhenAllowNavigateAsync().ConfigureAwait(false);
			
			bool wasNavigate = false;
			try
			{
				await SmartDispatcher.RunAsync(async () =>
				{
					if (qs == null)
						qs = QueryString.Create(null);

					T page = new T();

					// Pages other than the start and log-on pages inherit the current non-browser
					// service in their query string unless it already names an AppId or ServiceId.
					if (!(page is StartPage) && !(page is LogonPage))
					{
						if (qs["AppId"] == null && qs["ServiceId"] == null)
						{
							if (Service?.IsBrowser == false)
								qs = qs.SetValue(Service);
						}
					}

					// delayed removing
					List<Page> lastPage = null;
					
					if (PageStateManager.AllowNavigationStackManipulation && removePageCount > 0)
					{
						lastPage = new List<Page>();
						
						// Collects the top pages to remove after the push, so the user sees no
						// gap. Example: stack of 4 with removePageCount 2 gives index 2 and
						// removes the pages at 2 and 3.
						int index = Math.Max(0, PageState.GlobalNavigation.NavigationStack.Count - removePageCount);
						for (int i = 0; i < removePageCount; i++)
						{
							lastPage.Add(PageState.GlobalNavigation.NavigationStack[index + i]);
						}
					}
					
					// Only a ReloadPage can be pushed without animation, and only when
					// PageStateManager allows non-animated transitions.
					bool wasAnimated = typeof(T) != typeof(ReloadPage) || PageStateManager.AllowNotAnimatedTransition==false;

					// The query string is handed to the new state before the push so its Appearing
					// handler reads it.
					if (page.PageState != null)
						page.PageState.QueryString = qs;

					// {thread} : MainThread
					await GlobalNavigation.PushAsync(page, wasAnimated);
					wasNavigate = true;

					if (lastPage != null && PageStateManager.AllowNavigationStackManipulation)
					{
						foreach (Page page2 in lastPage)
						{
							PageState.GlobalNavigation.RemovePage(page2);
						}
					}
				}, false).ConfigureAwait(false);
			}
			catch
			{
			}
			finally
			{
				if (!wasNavigate)
					MobileTask.SetAllowNavigate();
			}
		});
	}
	public void NavigateToHome(ApplicationSettings app)
	{
		Evdanex.AppStudio.Model.Activities.Navigate.Home(Service.MobileHost, app, ApplicationManager.IsAppStudio);
	}
	public void NavigateToApplicationOnline()
	{
		NavigateToCreateApplicationLogOn(ApplicationManager.DefaultForcedApplicationId ?? Guid.Empty, false);
	}
	public void NavigateToCreateApplicationLogOn(Guid applicationId, bool clearNavigationStack = false, Uri controllerAddress = null)
	{
		// Builds the log-on query with the application Id, optionally the clear-stack flag and a
		// controller address.
		QueryString qs = 
			     QueryString.Create(null)
				.SetValue("LogOnApplicationId", applicationId);
		
		if (clearNavigationStack) qs.SetValue("ClearNavigationStack", "");
		if (controllerAddress != null) qs.SetValue(QueryStringExtensions.ApplicationServiceControllerAddress, controllerAddress.ToString());
		
		Navigate<LogonPage>(qs);
	}
	
	// static UWP ---------------------------------------------------------------
	
	public static string LastUri { get; private set; }
	public static async void NavigateToUri(string uri)
	{
		// Records LastUri first, then polls every 100 ms until a current state has a service, and
		// dispatches by the URI prefix: run URIs open log-on with the given controller, home URIs
		// navigate home, and DataItem or List URIs open those pages. Errors are swallowed.
		Log.Info("NavigateToUri: " + uri);
		
		try
		{
			LastUri = uri;
			while (Current?.Service == null)
				await Task.Delay(100).ConfigureAwait(false);
			
			QueryString qs = QueryString.CreateFromUri(uri);
			if (uri.StartsWith("evdanex-app-studio://run/"))
			{
				Current.NavigateToCreateApplicationLogOn(new Guid(qs["appId"]), true, new Uri(qs["controller"]));
			}
			if (uri.StartsWith("evdanex-app-studio://home/"))
			{
				QueryString qsApp = QueryString.Create(null).SetApplicationService(
					new Uri(qs["controller"]),
					new Guid(qs["appId"]),
					qs["username"]);
				
				Current.Service.MobileHost.Task.NavigateToHome(qsApp);
			}
			else if (uri.StartsWith("DataItem?"))
			{
				Current.Navigate<DataItemPage>(qs);
			}
			else if (uri.StartsWith("List?"))
			{
				Current.Navigate<ListPage>(qs);
			}
		}
		catch
		{
		}
	}

	public bool SendBackButtonPressed() 
	{
		// Clears the root frame's current view, then lets the root frame and OnBackButtonPressed
		// handle the press; true means handled. Otherwise BackButtonPressed is set and false lets
		// the platform proceed.
		if (RootFrame != null)
			RootFrame.CurrentView    = null;
		
		// BackButtonPressed := true: NavigateBack/OnSizedChanged/...
		if ((RootFrame?.OnBackButtonPressed() ?? false) || OnBackButtonPressed())
			return true;
		
		BackButtonPressed        = true;
		return false;
	}
	
	/// <summary>
	/// Used in PageState.OnBackButtonPressed and in the derived classes like
	/// DocumentPageState.OnBackButtonPressed and OrganizerState.OnBackButtonPressed.
	/// </summary>
	public bool IsFirstPageOfService { get; set; }
	
	public int    Id { get; set; }
	
	protected virtual bool OnBackButtonPressed()
	{
		// While the frame is invalid, back presses are swallowed.
		if (!IsValidFrame) return true;
		
		// On the first page of a designer service that allows saving, back saves changes once,
		// checks the file pool, then navigates back; _wasSaveInvoked absorbs repeated presses
		// during the save.
		if (IsFirstPageOfService && Service is Designer.DesignerService designerService && designerService.IsSaveAllowed)
		{
			if (_wasSaveInvoked)
				return true;
			
			_wasSaveInvoked = true;
			
			SmartDispatcher.RunDetachedTask(async () =>
			{
				await designerService.SaveChangesAsync().ConfigureAwait(false);
				
				designerService.ParentService.MobileHost.Data.File.PoolManager.Check();
				
				IsFirstPageOfService = false;
				NavigateBack();
			});
			
			return true;
		}
		
		return false;
	}
	
	public static bool  IsValidFrame { get; set; } = true;
	public int          CurrentDataItemId { get; set; }

	public DataItem CurrentDataItem
	{
		get
		{
			// Falls back to the print manager's item when the service host has none, and returns
			// null when neither exists.
			DataItem result = _service?.MobileHost.CurrentDataItem;
			if (result == null)
			{
				IPrintManager printManager = DependencyInjection.ServiceProvider.Instance.GetServices<IPrintManager>(false);
				if (printManager == null)
					return null;

				result = printManager.DataItem;
			}

			return result;
		}
		set
		{
			// The value goes to the service host and the print manager, and its id is kept (0 for
			// null) so the return path can reload a fresh copy.
			if (_service != null)
				_service.MobileHost.CurrentDataItem = value;

			IPrintManager pm = DependencyInjection.ServiceProvider.Instance.GetServices<IPrintManager>(false);
			if (pm != null)
			{
				pm.DataItem = value;
				pm.IsListPage = Page is ListPage;
			}

			CurrentDataItemId = value?.Id ?? 0;
		}
	}
	#endregion
	#region DesignerService
	
	public ApplicationService Service
	{
		get { return _service; }
		protected set
		{
			// Besides storing the service, this updates the style fallback, the global color mode
			// and the root menu; RootFrame must already be assigned, which is why appearing awaits
			// WhenRootFrameIsReady.
			ApplicationService service = value;
			if (_service == service)
				return;
			
			_service = service;
			_lastServiceForStyle = service;
			
			if (service != null)
				MobileHost.CurrentColorMode = service.MobileHost.ColorMode;
			
			RootFrame.RootMenu.Service = service;
		}
	}

	protected void RefreshTheme()
	{
		var ms = Service.MobileHost;
		MobileHost.CurrentColorMode = ms.ColorMode;
		RootFrame.RootMenu.RefreshView();
	}
	
	public static void RegisterService(ApplicationService service)
	{
		lock (_serviceCache)
		{
			// A later registration with the same Id replaces the earlier service.
			_serviceCache[service.Id] = service;
		}
	}
	private async Task<ApplicationService> GetServiceFromCacheAsync(string serviceId)
	{
		await Task.CompletedTask;
		ApplicationService service;
		
		lock (_serviceCache)
		{
			_serviceCache.TryGetValue(serviceId, out service);
		}
		
		return service;
	}
	#endregion
	
	public Color BackgroundColor => Page.BackgroundColor;
	#region Styles
	
	// {thread} : MainThread
	public void   SetRoot(View root, View header = null, View[] separators = null)
	{
		// Stored so InitStyles, which derived classes may override, can restyle the same views
		// later.
		_root       = root;
		_header     = header;
		_separators = separators;
		
		InitStyles();
	}
	
	public virtual void InitStyles()
	{
		ApplyRootStyle(_root);
		if (_header   != null) ApplyDefaultHeaderStyle (_header);
	}
	
	private void ApplyRootStyle(View root)
	{
		// Falls back to the last service assigned to any state so pages can be styled before their
		// own service is set.
		ApplicationService service = Service ?? _lastServiceForStyle;
		if (service == null)
			return;
		
		var style = root.ApplyRootStyle(service);
		if (style != null)
		{
			MobileStyleCode code = style.Prepare(service.MobileHost);
			
			if (_separators != null)
			{
				foreach (View separator in _separators)
				{
					code.StaticStyle.UseForeground(
						c => separator.BackgroundColor = c,
						null, service.MobileHost);
				}
			}
			
			// Walks up the parents and paints the first NavigationPage's background, then stops.
			for (Element parent = root.Parent; parent != null; parent = parent.Parent)
			{
				if (parent is NavigationPage np)
				{
					code.StaticStyle.UseBackground(
						c => np.BackgroundColor = c,
						null, service.MobileHost);
					return;
				}
			}
		}
	}
	
	public void ApplyDefaultHeaderStyle(View header, string styleName = "ViewHeader")
	{
		ApplicationService service = Service ?? _lastServiceForStyle;
		if (service == null)
			return;
		
		// The style is looked up by name in the service's current theme.
		MobileStyle style = service.CurrentTheme.Styles[styleName];
		header.ApplyStyle(style, service.MobileHost);
	}

	internal static void ApplyHeaderStyle(View header, DataItem di, MobileObjectView mov)
	{
		if (mov != null)
			header.ApplyStyle(mov.HeaderStyle.WithDesigner(null, di.MobileHost, "ViewHeader"), di);
	}

	internal void SetDataItemHeader(MobileObjectView mov, Views.Label pageTitle, DynamicView viewHeader, DataItem di, DataBox.LookupData lookup = null)
	{
		// A named header view on the object view replaces the title label; otherwise the label is
		// styled and gets the lookup header, the application title for the navigator object, or
		// the translated display name.
		if (mov?.HeaderViewName != null)
		{
			pageTitle.IsVisible = false;
			
			viewHeader.ViewName     = mov.HeaderViewName;
			viewHeader.ViewSettings = new ViewSettings { Tailor = Tailor };
			viewHeader.DataItem     = di;
			viewHeader.IsVisible    = true;
		}
		else
		{
			viewHeader.IsVisible = false;
			
			ApplyHeaderStyle(pageTitle, di, mov);

			if (lookup != null)
				pageTitle.Text = lookup.Header;
			else
			{
				pageTitle.Text = di.ObjectName == "System.Navigator" ? Service.ApplicationTitle : Service.Translator[mov?.tidDisplayName ?? di.MobileObject?.tidDisplayName];
			}
		}
	}
	#endregion

	#region RootFrame
	private Task WhenRootFrameIsReady    => _tcsWhenRootFrameIsReady.Task;
	public RootFrame RootFrame
	{
		get { return _rootFrame; }
		set
		{
			// Null and the current value are ignored; the readiness task completes on the first
			// assignment, and later ones swap the frame without signalling again.
			if (_rootFrame == value || value == null)
				return;
			
			_rootFrame = value;
			_tcsWhenRootFrameIsReady.TrySetResult(0);
		}
	}
	
	#endregion
	#region System.Toolbars
	
	private void Connect(RootFrame rf, SystemToolbar st)
	{
		_systemToolbars.Add(st);
		// The toolbar's menu button follows the root frame's visibility changes.
		rf.WhenIsMenuButtonVisibleChanged.Subscribe(v => st.IsMenuButtonVisible = v).Stick(this, false);
		st.RootMenu = rf.RootMenu;
	}
	
	// called by App
	public async Task RegisterSystemToolbarAsync(SystemToolbar st)
	{
		// Toolbars registered before the root frame exists wait for it.
		await WhenRootFrameIsReady;
		Connect(RootFrame, st);
	}

	protected void TrySetFocusOnEditor(View dv)
	{
		// Waits 500 ms, then makes up to five attempts 100 ms apart to focus a visible editor
		// child, stopping at the first success; the worst case is about one second.
		SmartDispatcher.CallLaterAsync(async () =>
		{
			await Task.Delay(500);
			for(int i = 0; i < 5; i++)
			{
				View editor = dv.TryFindVisibleEditorChild() as View;

				if (editor?.Focus() == true) 
					break;
				await Task.Delay(100);
			}
		});
	}

	#endregion
}
}
