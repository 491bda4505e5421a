/*
 * Builds the settings page as a column of tappable tiles, each pairing a system image with a
 * translated caption and an action. The constructor attaches a nested state object and wires up
 * the XAML root. The state's OnLoadStateAsync, run after display, styles the title and adds tiles
 * in a fixed order through BuildTile. Some tiles depend on the running service: the designer and
 * the browser get fewer. The privacy-policy and support tiles fall back to built-in values when
 * the application supplies none.
 */
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
    /// <summary>
    /// Renders the page with application settings.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : Common.PageWithState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsPage" /> class.
        /// </summary>
        public SettingsPage()
        {
            // The state object is created before InitializeComponent and is handed the page, so it
            // exists before any of the page's XAML elements do.
            PageState = new SettingsPageState(this);
            InitializeComponent();

            // Registers the XAML root and the separator view with the state object; the second
            // argument is passed as null.
            PageState.SetRoot(Root, null, new View[] { RootSeparator });
            // Sets a first title from the application name; OnLoadStateAsync later replaces it
            // with the translated settings caption.
            PageTitle.Text = ApplicationManager.ApplicationName;
        }

        /// <summary>
        /// The manager for the <see cref="SettingsPage"/> class.
        /// </summary>
        private class SettingsPageState : Common.PageState<SettingsPage>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SettingsPageState" /> class.
            /// </summary>
            public SettingsPageState(SettingsPage page) : base(page)
            {
            }

            /// <summary>
            /// Actions to perform after displaying the page.
            /// </summary>
            protected override async Task OnLoadStateAsync()
            {
                InitStyles();

                var page = Page;

                page.PageTitle.ApplyStyle(Service, "CollectionHeader");
                page.PageTitle.Text = Service.Translator["!Menu.Settings"];

                // The designer is detected by the concrete type of the service and hides tiles
                // that need a real running application.
                var inDesigner = Service is Designer.DesignerService;

                if (!inDesigner)
                {
                    page.SettingsItems.Children.Add(BuildTile(SystemImage.Applications, "!Applications",
                        () => Navigate<SettingsApplicationsPage>()));
                }

                // Host settings are only queried outside the designer and outside a browser, so
                // the await runs only in that case.
                if (!inDesigner && !Service.IsBrowser)
                {
                    var diSettings = await Service.MobileHost.GetSettingsAsync();

                    // The null-conditional check drops the tile both when no settings come back
                    // and when they have no interactive edit view.
                    if (diSettings?.MobileObject.GetView(MobileObjectViewType.InteractiveEdit) != null)
                    {
                        page.SettingsItems.Children.Add(BuildTile(SystemImage.PersonalSettings, "!ApplicationSettings",
                            () => diSettings.InteractiveEdit(false)));
                    }
                }

                page.SettingsItems.Children.Add(BuildTile(SystemImage.Colors, "!Settings.Language+Appearance",
                    () => Navigate<SettingsLanguageAppearancePage>()));

                var pp = Service.Application.PrivacyPolicyUrl;

                // An empty or null policy URL falls back to a fixed address, so the Uri built on
                // tap always has a value to parse.
                if (string.IsNullOrEmpty(pp))
                {
                    pp = "https://www.vendor.example/privacy-policy";
                }

                page.SettingsItems.Children.Add(BuildTile(SystemImage.Handshake, "!PrivacyPolicy",
                    () => Service.UserExperience.OpenUri(new Uri(pp))));

                page.SettingsItems.Children.Add(BuildTile(SystemImage.SoftwareShop, "!Settings.About",
                    () => Navigate<SettingsAboutPage>()));

                var email = Service.Application.SupportEmail;

                // Same fallback rule as the privacy policy: an empty or null support address is
                // replaced by a built-in one.
                if (string.IsNullOrEmpty(email))
                {
                    email = "support@helpdesk.example";
                }

                page.SettingsItems.Children.Add(BuildTile(SystemImage.Email, "!ContactSupport",
                    () =>
                    {
                        // A missing translation gives an empty subject rather than
                        // null, so the Trim calls below never see null.
                        var s = Service.Translator["!Support.Default.Subject"] ?? "";
                        // The subject prefix uses the service title, or the application name when
                        // the title is empty.
                        var a = Service.ApplicationTitle;

                        if (String.IsNullOrEmpty(a))
                        {
                            a = Service.Application.Name;
                        }

                        // Example: with a prefix of "Shop" and a subject of " Help ", s becomes
                        // "[Shop] Help". With an empty subject it becomes "[Shop] " and is trimmed
                        // to "[Shop]". With no prefix at all, the subject is left untrimmed.
                        if (!string.IsNullOrEmpty(a))
                        {
                            s = $"[{a}] {s.Trim()}".Trim();
                        }

                        // EscapeDataString percent-encodes spaces and brackets, so the subject
                        // stays a single valid query value in the mailto URI.
                        Service.UserExperience.OpenUri(new Uri($"mailto:{email}?subject={Uri.EscapeDataString(s)}"));
                    }));
            }

            /// <summary>
            /// Builds a tile for the settings page.
            /// </summary>
            /// <param name="img">The image.</param>
            /// <param name="tid">The tid of the tile text.</param>
            /// <param name="action">The action to perform.</param>
            private View BuildTile(SystemImage img, string tid, Action action)
            {
                // The tile container
                var tile = new Layouts.SmartGrid
                {
                    WidthRequest = Builders.ViewBuilder.GetScaledValue(160),
                    HeightRequest = Builders.ViewBuilder.GetScaledValue(160),
                    BackgroundColor = MobileView.SystemBackgroundColor.GetColor()
                };

                // The two star rows split the tile height 2:1. The image sits in the top two
                // thirds and the caption in the bottom third; a 160 height gives about 106.7 and
                // 53.3.
                tile.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                tile.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                double imgSize = Builders.ViewBuilder.GetScaledValue(60);

                // The image
                var image = new Views.Image()
                {
                    Source = Service.UserExperience.GetSystemImage(img),
                    WidthRequest = imgSize,
                    HeightRequest = imgSize,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };

                tile.Children.Add(image);

                // The caption
                var caption = new Views.Label
                {
                    Text = Service.Translator[tid],
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = MobileView.SystemForegroundColor.GetColor()
                };

                // The caption goes in row 1; the image keeps the default row 0.
                Grid.SetRow(caption, 1);
                tile.Children.Add(caption);

                // The tile grid is wrapped in an ActionBox whose command runs the given action;
                // the command is created weakly and is tied to the mobile host.
                return new Views.ActionBox(null)
                {
                    Content = tile,
                    Command = DelegateCommand.CreateWeak((_) => action.Invoke(), true, Service.MobileHost)
                };
            }
        }
    }
}
