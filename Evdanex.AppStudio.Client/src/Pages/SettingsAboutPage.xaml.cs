using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Threading;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsAboutPage : PageWithState
    {
        public SettingsAboutPage()
        {
            PageState = new SettingsAboutPageState(this);

            InitializeComponent();

            // Runs after InitializeComponent because Root and RootSeparator are XAML-named
            // elements and stay null until then.
            PageState.SetRoot(Root, null, new View[] { RootSeparator });

            // Provisional title only, because OnLoadState later restyles it and replaces it with
            // the translated "About" text.
            PageTitle.Text = ApplicationManager.ApplicationName;

            // Hides the button and shows InfoMore. Nothing shown here reverses that, so with
            // multiple executions disallowed the reveal acts once.
            ButtonMore.Command = DelegateCommand.CreateWeak((s) =>
            {
                ButtonMore.IsVisible = false;
                InfoMore.IsVisible = true;
            }, allowsMultipleExecutions: false);
        }

        class SettingsAboutPageState : PageState<SettingsAboutPage>
        {
            public SettingsAboutPageState(SettingsAboutPage page)
            : base(page)
            {
            }

            /// <summary>
            /// Runs when the page state loads. Every button, text block and subscription on the
            /// page is set up here rather than in the constructor.
            /// </summary>
            protected override void OnLoadState()
            {
                InitStyles();

                var settingsPage = Page;

                settingsPage.PageTitle.ApplyStyle(Service, "CollectionHeader");
                settingsPage.PageTitle.Text = Service.Translator["!Settings.About"];

                // Used near the end to hide the clear-cache button when running inside the
                // designer.
                bool inDesigner = Service is DesignerService;
                string product = ApplicationManager.ApplicationName;
                Version version = ApplicationManager.ApplicationVersion;
                string copyright = Service.Translator["!Copyright"];

                ApplicationSettings appSettings = Service.GetApplicationSettings();

                if (!Service.IsBrowser && appSettings != null)
                {
                    product = Service.ApplicationTitle;
                    if (String.IsNullOrEmpty(Service.Application.Copyright))
                    {
                        if (ApplicationManager.DefaultCopyright != null)
                            copyright = ApplicationManager.DefaultCopyright;
                    }
                    else
                    {
                        copyright = Service.Application.Copyright;
                    }

                    if (Service.Application.Version != null)
                        version = Service.Application.Version;
                }
                else
                {
                    if (ApplicationManager.DefaultCopyright != null)
                        copyright = ApplicationManager.DefaultCopyright;
                }

                // For example "Studio 2020" becomes "© Studio 2020". A string that already
                // contains the sign anywhere is left unchanged.
                if (!copyright.Contains("©"))
                    copyright = "© " + copyright;

                settingsPage.tbProduct.Text = Service.Translator["!Settings.Product{1}", product];
                // tbVersion may show the application's overriding version, while tbPackageVersion
                // always shows ApplicationManager's, so the two differ when the application
                // supplies its own.
                settingsPage.tbVersion.Text = Service.Translator["!Settings.Version{1}", version.Normalize()];
                settingsPage.tbPackageVersion.Text = Service.Translator["!Settings.PackageVersion{1}", ApplicationManager.ApplicationVersion.Normalize()];
                settingsPage.tbTimeZone.Text = "TimeZone: " + MobileHost.GetLocalTimeZoneDescription();

                string CoreVersionText = Service.Translator["!Settings.CoreVersion{1}", ServiceClient.Version.Normalize()];

                settingsPage.tbCoreVersion.Text = CoreVersionText;
                settingsPage.tbCopyright.Text = copyright;

                settingsPage.tbDeviceName.Text = Service.Translator["!Settings.DeviceName{1}", MobileHost.Configuration.DeviceName];

                MobileHost host = Service.MobileHost;

                settingsPage.ButtonClearCache.Image = Service.UserExperience.GetSystemImage(SystemImage.Clear);
                settingsPage.ButtonClearCache.Text = Service.Translator["!ClearCache"];
                settingsPage.ButtonClearCache.Command = DelegateCommand.CreateWeak(async (_) =>
                {
                    // AllowClearCache is checked on each tap rather than when the button is built,
                    // so a later change takes effect without reloading.
                    if (Service.AllowClearCache)
                    {
                        if (await host.Task.ConfirmAsync(
                            host.Translator["!Confirm.ClearCache"],
                            host.Translator["!Confirm.ClearCache.Remove"]).ConfigureAwait(false))
                        {
                            // The cache is cleared before navigating to the start page. Because of
                            // ConfigureAwait(false), these continuations may run off the UI
                            // thread.
                            await Service.ClearCacheAsync().ConfigureAwait(false);
                            await NavigateToStartPageAsync().ConfigureAwait(false);
                        }
                    }
                }, allowsMultipleExecutions: true, mh: host);

                settingsPage.ButtonClearLogs.Image = Service.UserExperience.GetSystemImage(SystemImage.Delete);
                settingsPage.ButtonClearLogs.Text = Service.Translator["!Logs.Clear"];
                settingsPage.ButtonClearLogs.Command = DelegateCommand.CreateWeak(async (_) =>
                {
                    if (await host.Task.ConfirmAsync(
                        host.Translator["!Confirm.Delete.File"],
                        host.Translator["!Menu.Delete"]).ConfigureAwait(false))
                    {
                        // Logs are removed only after the user confirms; a declined prompt leaves
                        // them untouched.
                        SmartLogger.ClearLogs();
                    }
                }, allowsMultipleExecutions: true);

                settingsPage.ButtonOpenLogs.Image = Service.UserExperience.GetSystemImage(SystemImage.Select);
                settingsPage.ButtonOpenLogs.Text = Service.Translator["!Logs.Open"];
                settingsPage.ButtonOpenLogs.Command = DelegateCommand.CreateWeak((_) =>
                {
                    string path = SmartLogger.GetLogs();
                    // A null path means there is no log file to open, so the tap does nothing.
                    if (path == null)
                    {
                        return;
                    }
                    else
                    {
                        Service.UserExperience.LaunchFile(path, Path.GetFileName(path), false);
                    }
                }, allowsMultipleExecutions: true);

                // The command is still assigned above; only visibility hides the button in the
                // designer.
                if (inDesigner)
                    settingsPage.ButtonClearCache.IsVisible = false;

                settingsPage.ButtonMore.Image = Service.UserExperience.GetSystemImage(SystemImage.Menu);
                settingsPage.ButtonMore.Text = Service.Translator["!Menu.More"];

                // Subscribing covers later changes, and the direct call right after shows the
                // current value before any change arrives.
                Tailor.WhenFramePropertiesChanged.Subscribe(SetFrameProperties).Stick(settingsPage.tbFrameProperties, false);
                SetFrameProperties(Tailor.FrameProperties);

                // Every size change of RootFrame rewrites the resolution text, and the call after
                // it fills the text in once at load.
                RootFrame.SubscribeToSizeChangedEvent((s) =>
                {
                    SetResolution();
                }).Stick(settingsPage.tbFrameProperties, false);
                
                SetResolution();

                string FontInfo = Service.UserExperience.GetFontsInfo();
                settingsPage.tbDefaultFont.Text = "Fonts:\n" + FontInfo;
            }

            private void SetResolution()
            {
                // The update is posted rather than run inline, and Page is read again inside, so a
                // page gone by then is skipped. With the "0.#" format, a width of 411.43 prints as
                // 411.4 and 360 prints as 360.
                SmartDispatcher.BeginInvoke(() =>
                {
                    var page = Page;
                    if (page == null)
                        return;

                    page.tbResolution.Text = $"Frame size: {RootFrame.Width:0.#}x{RootFrame.Height:0.#}, RawPixelsPerViewPixel: {MobileHost.Configuration.RawPixelsPerViewPixel:0.##}, ViewScale: {ViewBuilder.Scale:0.##}";
                });
            }

            private void SetFrameProperties(string s)
            {
                // Like SetResolution, the update is queued through the dispatcher, so subscription
                // callbacks may arrive from any thread.
                SmartDispatcher.BeginInvoke(() =>
                {
                    var page = Page;
                    if (page == null)
                        return;

                    page.tbFrameProperties.Text = "Frame properties: " + s;
                });
            }
        }
    }
}
