/*
 * Runs the sign-in screen and reuses the same form for registration, password recovery and
 * password change, with the mode taken from the "Mode" query string value. When state is loaded,
 * the nested state class places the ribbon by device form factor and decides whether to navigate
 * back, restore saved credentials, reuse the current service or create a new application service.
 * It then prepares the credentials data item, applies language and styles, binds the dynamic view
 * and builds the ribbon buttons. OnDefaultBehavior submits the item for the current mode and
 * navigates, or writes an access-denied message into the form. SaveAsync stores the item as
 * protected XML, which ConfigureDataItemAsync can read back.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XForms = Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogonPage : PageWithState
    {
        /// <summary>
        /// Assigned in OnLoadStateAsync to either the top or the bottom ribbon container;
        /// ConfigureButtons adds to it, so that assignment must come first.
        /// </summary>
        private Layouts.StackLayout RibbonContainer;

        public LogonPage()
        {
            // Created before InitializeComponent, with first-run help flagged as visible.
            PageState = new LogonPageState(this, true);
            InitializeComponent();
            // Must follow InitializeComponent, because Root, PageTitle and the separators are
            // XAML-generated fields that are not yet set before it.
            PageState.SetRoot(Root, PageTitle, new XForms.View[] { RootSeparator, RootSeparator2 });
            // On macOS the main view is not marked as the main view.
            if (XForms.Device.RuntimePlatform == "macOS")
            {
                MainView.IsMainView = false;
            }
        }

        #region Subtypes

        /// <summary>
        /// Holds the page's logic and persisted state; Page and Service are read on every step, and
        /// Service is replaced when a new application service is created.
        /// </summary>
        public class LogonPageState : PageState<LogonPage>
        {
            // Context... (n)ot saved
            bool _isFirstHelpVisible;
            /// <summary>
            /// Set from the query string in ConfigureModeAsync; it chooses which data item is
            /// created, which buttons appear and which service call a submit makes.
            /// </summary>
            PageMode _mode;

            // Persist
            const string stateCredentials = "Credentials";
            /// <summary>
            /// Null until ConfigureDataItemAsync runs; SaveAsync, Next, ConfigureButtons and
            /// OnDefaultBehavior each check it for null first.
            /// </summary>
            private DataItem DataItem { get; set; }

            // Public interface -------------------------

            public enum PageMode
            {
                LogOn,
                Registration,
                PasswordRecovery,
                PasswordChange,
            }

            /// <summary>
            /// isFirstHelpVisible feeds the NewService decision in ConfigureModeAsync and is
            /// cleared after a new service in any mode other than LogOn.
            /// </summary>
            public LogonPageState(LogonPage page, bool isFirstHelpVisible) : base(page)
            {
                _isFirstHelpVisible = isFirstHelpVisible;
            }
            /// <summary>
            /// Result of ConfigureModeAsync; it selects the branch taken in OnLoadStateAsync.
            /// </summary>
            private enum State
            {
                None,
                GoBack,
                RestoreCredentials,
                NewService,
            }
            protected override async Task OnLoadStateAsync()
            {
                // Display/Create UI
                var page = Page;
                InitStyles();
                page.RibbonContainerTop.Children.Clear();
                page.RibbonContainerBottom.Children.Clear();
                // Handheld frames show the footer and put the buttons at the bottom; other frames
                // hide the footer and use the top container.
                if (page.PageState.Tailor.IsFramePropertyHandheld)
                {
                    page.Footer.IsVisible = true;
                    page.RibbonContainer = page.RibbonContainerBottom;
                }
                else
                {
                    page.Footer.IsVisible = false;
                    page.RibbonContainer = page.RibbonContainerTop;
                }

                // Configure
                var state = await ConfigureModeAsync().ConfigureAwait(false);
                // Captured before the NewService branch replaces Service, so the earlier service's
                // language can still act as a fallback.
                var lastLanguage = Service.Translator.Language;
                switch (state)
                {
                    // Navigation back is queued through the dispatcher and not awaited, and no
                    // data item is configured on this path.
                    case State.GoBack:
                        //NB: For this to work, need to refactor to allow setting Global settings from URL (not per MobileHost)
                        SmartDispatcher.CallLaterAsync(() =>
                        {
                            Service.MobileHost.Task.NavigateBack();
                        });
                        break;
                    case State.NewService:
                        await SwitchToNewApplicationServiceAsync().ConfigureAwait(false);
                        // Passing "NewService" here presumably tags the reason for the online
                        // change.
                        Service.SetIsOnline(true, "NewService");
                        // Outside LogOn mode a fresh service is created every time, so first-run
                        // help is turned off for the rest of the load.
                        if (_mode != PageMode.LogOn)
                            _isFirstHelpVisible = false;
                        // Falls into the shared configuration path with state still NewService, so
                        // ConfigureDataItemAsync receives restoreCredentials false.
                        goto case State.None;
                    case State.None:
                    case State.RestoreCredentials:
                        // Language precedence: the "LogOnLanguage" query value, then the language
                        // captured before loading, then the current translator language, then
                        // "en". For example, with no query value and a null translator language
                        // throughout, "en" is used.
                        var language = QueryString["LogOnLanguage"] ?? lastLanguage;
                        // The query value overrides the stored controller address and is written
                        // back to Service; a malformed value makes the Uri constructor throw.
                        var controllerAddress = new Uri(QueryString["ControllerAddress"] ?? Service.ControllerAddress.ToString());
                        Service.ControllerAddress = controllerAddress;
                        var applicationIdStr = QueryString["LogOnApplicationId"];
                        // A missing id becomes Guid.Empty; a malformed id makes Guid.Parse throw a
                        // FormatException.
                        var applicationId = applicationIdStr == null ? Guid.Empty : Guid.Parse(applicationIdStr);
                        var adapterId = QueryString["LogOnAdapterId"] ?? ApplicationManager.DefaultLogOnAdapterId;
                        var logonWorkerAddress = QueryString["LogOnWorkerAddress"] ?? ApplicationManager.DefaultLogOnWorkerAddress;
                        if (language == null)
                            language = Service.Translator.Language;
                        if (language == null)
                            language = "en";
                        // The connection gets the application id and language before
                        // PrepareLogOnAsync uses them to build the credentials item.
                        Service.Connection.Configure(applicationId, language);
                        DataItem diCredentials = await Service.PrepareLogOnAsync(applicationId, adapterId, logonWorkerAddress, language).ConfigureAwait(false);
                        ConfigureLanguage(language);
                        // Queued on the UI thread and not awaited, so styles and theme are
                        // refreshed after the language change without blocking the rest of the
                        // load.
                        SmartDispatcher.BeginInvoke(() =>
                        {
                            InitStyles();
                            RefreshTheme();
                        });
                        // Saved credentials are applied only in the RestoreCredentials state.
                        await ConfigureDataItemAsync(diCredentials, state == State.RestoreCredentials).ConfigureAwait(false);
                        // Appearance setup touches controls, so it is run on the UI thread and
                        // awaited.
                        await SmartDispatcher.RunAsync(ConfigureAppearanceAsync).ConfigureAwait(false);
                        // Automatic logon is tried only in LogOn mode; when it reports true, Next
                        // is queued on the UI thread, which runs the item's "Next" command.
                        if (_mode == PageMode.LogOn && await ConfigureAutomaticLogOnAsync(DataItem).ConfigureAwait(false))
                            SmartDispatcher.BeginInvoke(Next);
                        break;
                    default:
                        throw new Exception($"Unknown state: {state}");
                }
            }

            private async Task<State> ConfigureModeAsync()
            {
                // A missing "Mode" means LogOn; Enum.Parse is case-sensitive here and throws
                // ArgumentException for an unknown name.
                _mode = (PageMode)Enum.Parse(typeof(PageMode), QueryString["Mode"] ?? "LogOn");
                State state = State.None;
                if (_mode == PageMode.LogOn)
                {
                    // LogOn mode starts clean: the navigation stack is cleared on the UI thread
                    // and the service's memory cache is emptied.
                    await SmartDispatcher.RunAsync(() => ClearNavigationStack(true)).ConfigureAwait(false);
                    await Service.ClearMemoryCacheAsync().ConfigureAwait(false);
                    // Saved page data outside a browser means a restore: with no application
                    // settings the credentials are restored, otherwise the page navigates back. In
                    // a browser, or while first-run help is visible, a new service is created;
                    // otherwise the state stays None and the current service is reused.
                    if (Data != null && !Service.IsBrowser)
                    {
                        // If page has same original creator, restore and navigate to it
                        var appSettings = Service.GetApplicationSettings();
                        state = appSettings == null ? State.RestoreCredentials : State.GoBack;
                    }
                    else if (Service.IsBrowser || _isFirstHelpVisible)
                    {
                        state = State.NewService;
                    }
                }
                else
                {
                    // NB: Always create a new service, since the last LogOn service may not support these options
                    state = State.NewService;
                }
                return state;
            }

            /// <summary>
            /// Leaves DataItem set and in editing state; the credentials item from
            /// PrepareLogOnAsync is used only in LogOn and PasswordChange modes.
            /// </summary>
            private async Task ConfigureDataItemAsync(DataItem diCredentials, bool restoreCredentials)
            {
                var mh = Service.MobileHost;
                var app = mh.Application;
                string dataString = null;
                // Read only when restoring and the key exists; it is unprotected with the same
                // salt that SaveAsync uses.
                if (restoreCredentials && Data.ContainsKey(stateCredentials))
                {
                    dataString = (Data[stateCredentials] as string).Unprotect(salt);
                }
                if (_mode == PageMode.Registration)
                {
                    // Registration and password recovery both build a fresh item from the
                    // Registration object and differ only in the flag set, which is written only
                    // if that property exists.
                    DataItem = await app.GetObject(MobileSystemObjectName.Registration).CreateDataItemAsync(true, mh).ConfigureAwait(false);
                    var isRegistrationProp = DataItem.GetProperty("System.IsRegistration");
                    if (isRegistrationProp != null) await isRegistrationProp.SetValueAsync(true).ConfigureAwait(false);
                }
                else if (_mode == PageMode.PasswordRecovery)
                {
                    DataItem = await app.GetObject(MobileSystemObjectName.Registration).CreateDataItemAsync(true, mh).ConfigureAwait(false);
                    var isPasswordRecoveryProp = DataItem.GetProperty("System.IsPasswordRecovery");
                    if (isPasswordRecoveryProp != null) await isPasswordRecoveryProp.SetValueAsync(true).ConfigureAwait(false);
                }
                else
                {
                    // Restored XML, when present, overwrites the freshly prepared credential
                    // values.
                    DataItem = diCredentials;
                    if (dataString != null)
                    {
                        await DataItem.SetPropertiesFromXmlAsync(dataString).ConfigureAwait(false);
                    }
                }
                // OnDefaultBehavior later ends and restarts this edit, so the item must already be
                // editing.
                if (!DataItem.IsEditing)
                    await DataItem.BeginEditAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Applies only when no saved page data exists; the application's default user
            /// localization language then wins over the passed value. For example, "fr" from the
            /// query is replaced by "de" if the default localization says "de".
            /// </summary>
            private void ConfigureLanguage(string language)
            {
                var app = Service.MobileHost.Application;
                if (Data == null)
                {
                    if (app.Localization.DefaultMobileUserLocalization.Language != null)
                        language = app.Localization.DefaultMobileUserLocalization.Language;
                    SetLanguage(language);
                }
            }

            /// <summary>
            /// In a separate method because this must run on UI thread
            /// </summary>
            private async Task ConfigureAppearanceAsync()
            {
                var page = Page;
                // The page may already be gone by the time this runs on the UI thread.
                if (page == null) return;

                var mh = Service.MobileHost;
                // A missing application throws here rather than failing later on a null member
                // access.
                var app = mh.Application ?? throw new NullReferenceException("Application not set");
                page.PageTitle.Text = Service.ApplicationTitle;
                if (_isFirstHelpVisible)
                {
                    var firstRunHelp = app.FirstRunHelp;
                }
                if (page.MainView != null)
                {
                    page.MainView.ViewSettings = new ViewSettings
                    {
                        Tailor = Tailor,
                    };
                    // Committing from the view runs the same Next as the ribbon button.
                    page.MainView.RibbonSettings.CommitCommand = DelegateCommand.CreateWeak(_ => Next(), false);
                    // While the host is busy, the form is hidden and the progress view shows the
                    // host's progress data; the container toggling is dispatched to the UI thread
                    // and re-reads Page in case it has gone. The subscription is handed to Stick
                    // with the page.
                    mh.Progress.WhenIsBusyChanged
                        .Subscribe(isBusy =>
                        {
                            SmartDispatcher.BeginInvoke(() =>
                            {
                                var lp = Page;
                                if (lp == null)
                                    return;
                                if (isBusy)
                                {
                                    lp.MainViewContainer.IsVisible = false;
                                    lp.ProgressView.DataItem = mh.Progress.Data;
                                    lp.ProgressViewContainer.IsVisible = true;
                                }
                                else
                                {
                                    lp.ProgressViewContainer.IsVisible = false;
                                    lp.MainViewContainer.IsVisible = true;
                                }
                            });
                        })
                        .Stick(page);
                    // Progress is hidden and the form shown only after binding, so the form is not
                    // visible while unbound.
                    page.ProgressViewContainer.IsVisible = false;
                    await SetupLogOnBindingAsync(page.MainView, DataItem);
                    page.MainViewContainer.IsVisible = true;
                    TrySetFocusOnEditor(page.MainView);
                    // Runs after binding, when DataItem and the ribbon container are both set.
                    ConfigureButtons(app);
                }
            }

            private void ConfigureButtons(MobileApplication app)
            {
                LogonPage page = Page;
                if (page == null)
                    return;
                DataItem di = DataItem;
                if (di == null)
                    return;
                // When the object defines a "System.Edit" layout view, the ribbon is cleared and
                // no default buttons are added.
                MobileObjectView inputView = di.MobileObject.GetView(MobileObjectViewType.Layout, "System.Edit");
                if (inputView != null)
                {
                    // Remove all views in RibbonContainer
                    page.RibbonContainer.Children.Clear();
                    foreach (ViewItemButton item in inputView.GetAllViewItems().OfType<ViewItemButton>())
                    {
                        throw new NotSupportedException("Custom buttons not supported");
                    }
                    return;
                }
                // Default action button; its text is set below according to the mode.
                var mbNext = new MobileButton
                {
                    Image = Service.UserExperience.GetSystemImage(SystemImage.Accept),
                    Command = DelegateCommand.CreateWeak(_ => Next(), false),
                };
                page.RibbonContainer.Children.Add(mbNext);
                // The button is hidden while the service is busy, through a subscription handed to
                // Stick with the page.
                ViewBuilder.SubscribeHiddenWhenBusy(Service, mbNext)
                    .Stick(page);
                // In LogOn mode, sign-up and password-recovery entries are offered only as the
                // application's logon configuration allows, and the menu button is added only when
                // at least one entry exists.
                if (_mode == PageMode.LogOn)
                {
                    var actions = new List<ActionItem>();
                    if (app.LogOnConfiguration.IsRegistrationAllowed)
                    {
                        actions.Add(new ActionItem
                        {
                            Image = Service.UserExperience.GetSystemImage(SystemImage.Adduser22),
                            Text = Service.Translator["!SignUp"],
                            Command = DelegateCommand.CreateWeak(async _ =>
                            {
                                // Reads the DataItem property when the command runs, not when the
                                // button is built.
                                await DataItem.InvokeMenuAsync("Registration").ConfigureAwait(false);
                            }, true),
                        });
                    }
                    if (app.LogOnConfiguration.IsPasswordRecoveryAllowed)
                    {
                        actions.Add(new ActionItem
                        {
                            Image = Service.UserExperience.GetSystemImage(SystemImage.Adduser32),
                            Text = Service.Translator["!PasswordRecovery"],
                            Command = DelegateCommand.CreateWeak(async _ =>
                            {
                                await DataItem.InvokeMenuAsync("PasswordRecovery").ConfigureAwait(false);
                            }, true),
                        });
                    }
                    if (actions.Count > 0)
                    {
                        var mbMenu = new MobileButton
                        {
                            Image = Service.UserExperience.GetSystemImage(SystemImage.Menu),
                            IsSquare = true,
                            Command = DelegateCommand.CreateWeak(_ => RootFrame.ShowMenu(actions), false),
                        };
                        page.RibbonContainer.Children.Add(mbMenu);
                        ViewBuilder.SubscribeHiddenWhenBusy(Service, mbMenu)
                            .Stick(page);
                    }
                    // PasswordChange mode matches none of these branches, so its button has no
                    // text set here.
                    mbNext.Text = Service.Translator["!Menu.Next"];
                }
                else if (_mode == PageMode.Registration)
                {
                    mbNext.Text = Service.Translator["!SignUp"];
                }
                else if (_mode == PageMode.PasswordRecovery)
                {
                    mbNext.Text = Service.Translator["!PasswordRecovery"];
                }
            }

            /// <summary>
            /// Chooses the view type and view name for the credentials item and rebinds it; with
            /// setIsChange the form is switched to the plain Input view after System.IsChange is
            /// set.
            /// </summary>
            private static async Task SetupLogOnBindingAsync(DynamicView mobileView, DataItem credentials, bool setIsChange = false)
            {
                // The view is detached while its type is changed and reattached to the item
                // afterwards.
                mobileView.DataItem = null;
                // A non-persistent item whose object defines a LogOnChange view uses that view;
                // anything else uses Input.
                var isLogOn = !credentials.IsPersistent && credentials.MobileObject.GetView(MobileObjectViewType.LogOnChange) != null;
                if (setIsChange)
                {
                    await SetLogOn_IsChangeAsync(credentials);
                    isLogOn = false;
                }
                mobileView.ViewType = isLogOn ? MobileObjectViewType.LogOnChange : MobileObjectViewType.Input;
                mobileView.DataItem = credentials;
                var isPasswordRecovery = false;
                var isPasswordRecoveryProp = credentials.GetProperty("System.IsPasswordRecovery");
                if (isPasswordRecoveryProp != null)
                    isPasswordRecovery = (await isPasswordRecoveryProp.GetNullableBooleanAsync()).GetValueOrDefault();
                // Only a true value of System.IsPasswordRecovery selects the "PasswordRecovery"
                // view name; false, null or a missing property clears it.
                mobileView.ViewName = isPasswordRecovery ? "PasswordRecovery" : null;
            }

            /// <summary>
            /// Does nothing when the item has no System.IsChange property.
            /// </summary>
            internal static async Task SetLogOn_IsChangeAsync(DataItem di)
            {
                var prop = di.GetProperty("System.IsChange");
                if (prop != null)
                {
                    await di.SetValueAsync("System.IsChange", true).ConfigureAwait(false);
                }
            }

            // Save user authentication until app is killed
            static byte[] salt = System.Text.Encoding.UTF8.GetBytes("Credentials-Mobile@Connector");
            /// <summary>
            /// Stores nothing when there is no data item; the key matches the one
            /// ConfigureDataItemAsync reads when restoring credentials.
            /// </summary>
            public async Task SaveAsync(IDictionary<string, object> pageState)
            {
                if (DataItem != null)
                {
                    // NB: Don't Save Password (for now?!)
                    string dataString = await DataItem.ToXmlAsync(false).ConfigureAwait(false);
                    pageState[stateCredentials] = dataString.Protect(salt);
                }
            }

            private void Next()
            {
                // Runs the data item's "Next" command; without a data item nothing happens.
                DataItem?.Command["Next"].Execute(null);
            }

            /// <summary>
            /// async void, so every failure in the submit path is caught below rather than passed
            /// to the caller.
            /// </summary>
            public async void OnDefaultBehavior()
            {
                var page = Page;
                if (page == null)
                    return;
                var di = DataItem;
                if (di == null)
                    return;
                var view = page.MainView;
                try
                {
                    // Pending view values are pushed to the source, the edit is committed, and a
                    // new edit is opened at once so the form stays editable if submission fails.
                    await ViewBuilder.UpdateSourceAsync().ConfigureAwait(false);
                    await di.EndEditAsync().ConfigureAwait(false);
                    await di.BeginEditAsync().ConfigureAwait(false);
                    if (_mode == PageMode.LogOn)
                    {
                        // A failed logon throws and goes to the catch block below; success
                        // navigates home with the navigation stack cleared.
                        await Service.LogOnAsync(di).ConfigureAwait(false);

                        //HACK: Can't host as child until ElementExtensions.FindMainDynamicViewParent works on closed tree
                        void NavigateToHome() => Service.MobileHost.Task.NavigateToHome(QueryString.Create()
                                                                    .SetValue("ClearNavigationStack", ""));
                        NavigateToHome();
                    }
                    else
                    {
                        if (_mode == PageMode.Registration)
                        {
                            // A false result leaves the form in place; on success, the
                            // application's AutoLogonAfterRegistration setting chooses between
                            // going home and going back.
                            if (await Service.RegisterNewUserAsync(Service.Application.Id, di).ConfigureAwait(false))
                            {
                                if (Service.Application.LogOnConfiguration.AutoLogonAfterRegistration)
                                {
                                    // HACK: Can't host as child until ElementExtensions.FindMainDynamicViewParent works on closed tree
                                    void NavigateToHome() => Service.MobileHost.Task.NavigateToHome(QueryString.Create()
                                            .SetValue("ClearNavigationStack", ""));
                                    NavigateToHome();
                                }
                                else
                                {
                                    Service.MobileHost.Task.NavigateBack();
                                }
                            }
                        }
                        else if (_mode == PageMode.PasswordRecovery)
                        {
                            // Only a successful recovery navigates back; otherwise the form stays
                            // open.
                            if (await Service.RecoverPasswordAsync(Service.Application.Id, di).ConfigureAwait(false))
                            {
                                Service.MobileHost.Task.NavigateBack();
                            }
                        }
                        else throw new NotSupportedException();
                    }
                }
                catch (Exception ex)
                {
                    // Errors while reporting the failure are swallowed so they cannot escape this
                    // async void method.
                    try
                    {
                        // NOTE: Show error diagnostics in credential interface with support for change
                        await Fill_LogOn_MessageAsync(ex, di).ConfigureAwait(false);
                        // When the failure asks for changed credentials, the form is rebound on
                        // the UI thread with System.IsChange set, so the user can enter new
                        // values.
                        if (ex is MobileException mex && mex.IsAccessDeniedChangeCredentials)
                        {
                            // Show credentials UI again for new input
                            SmartDispatcher.BeginInvoke(async () =>
                            {
                                await SetupLogOnBindingAsync(view, DataItem, true);
                            }, false);
                        }

                        Service.MobileHost.Task.ShowException(ex);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Returns true for any access-denied MobileException, even when the item has no
            /// System.Message property to receive the translated text; other exceptions return
            /// false.
            /// </summary>
            internal async Task<bool> Fill_LogOn_MessageAsync(Exception ex, DataItem credentials)
            {
                if (ex is MobileException mex && mex.IsAccessDenied)
                {
                    var messageProp = credentials.GetProperty("System.Message");
                    if (messageProp != null)
                    {
                        await messageProp.SetValueAsync(mex.GetTranslatedMessage(credentials.MobileHost)).ConfigureAwait(false);
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Service and LastLogonService are assigned even when creation returns null; settings
            /// are loaded only for a non-null service.
            /// </summary>
            private async Task SwitchToNewApplicationServiceAsync()
            {
                var appService = await ApplicationService.CreateAndInitializeAsync().ConfigureAwait(false);
                if (appService != null)
                    await appService.MobileHost.GetSettingsAsync().ConfigureAwait(false);
                Service = appService;
                ApplicationService.LastLogonService = appService;
            }
        }

        #endregion
    }
}
