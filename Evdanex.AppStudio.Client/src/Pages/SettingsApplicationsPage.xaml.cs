/*
 * Builds an applications settings page from code at load time. The constructor wires the
 * XAML-generated root into a nested page state. When that state loads, it styles the title and
 * adds a fixed button pair. It then adds a current-application section, shown only outside the
 * browser when settings exist for a complete application. Last comes a developer checkbox that
 * stores a "Push" option in the host configuration.
 */
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Label = Evdanex.AppStudio.Client.Views.Label;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;

namespace Evdanex.AppStudio.Client.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsApplicationsPage : PageWithState
	{
		public SettingsApplicationsPage()
		{
			PageState = new SettingsApplicationsPageState(this);
			InitializeComponent();
			// Root and RootSeparator are created by InitializeComponent, so this call must come
			// after it.
			PageState.SetRoot(Root, null, new View[] { RootSeparator });
			// Temporary title; OnLoadStateAsync replaces it with the translated "!Applications"
			// text.
			PageTitle.Text = ApplicationManager.ApplicationName;
		}

		private class SettingsApplicationsPageState : PageState<SettingsApplicationsPage>
		{
			public SettingsApplicationsPageState(SettingsApplicationsPage page) : base(page) { }

			protected async override Task OnLoadStateAsync()
			{
				InitStyles();

				// Title
				var page = Page;
				page.PageTitle.ApplyStyle(Service, "CollectionHeader");
				page.PageTitle.Text = Service.Translator["!Applications"];

				// Buttons
				var navigateInstalledApps = new MobileButton
				{
					Text = Service.Translator["!InstalledApplications"],
					Image = Service.UserExperience.GetSystemImage(SystemImage.Apps),
					Command = DelegateCommand.CreateWeak(_ => Navigate<StartPage>(QueryString.Create("IsFromSettings=true"), 0))
				};
				// Children appear in insertion order, so "installed applications" is always the
				// first button.
				page.LayoutRoot.Children.Add(navigateInstalledApps);

				var navigateOnlineApps = new MobileButton
				{
					Text = Service.Translator["!InstallApplication"],
					Image = Service.UserExperience.GetSystemImage(SystemImage.Search),
					Command = DelegateCommand.CreateWeak(_ => NavigateToApplicationOnline())
				};
				page.LayoutRoot.Children.Add(navigateOnlineApps);

				// Current app

				if (!Service.IsBrowser)
				{
					var settings = Service.GetApplicationSettings();
					// If settings are null or the application is incomplete, this whole section is
					// skipped and only the buttons and checkbox remain.
					if (settings != null && Service.IsCompleteApplication)
					{
						var currentCaption = new Label { Text = Service.Translator["!Settings.CurrentApplication"] };
						currentCaption.ApplyStyle(Service, "SectionHeader");
						page.LayoutRoot.Children.Add(currentCaption);

						// Awaited before anything else is added, so the card sits directly under
						// its caption.
						var viewModel = await ApplicationViewModel.CreateAsync(settings, isKnownControllerVisible: true);
						var current = viewModel.CreateView();

						page.LayoutRoot.Children.Add(current);

						if (await Service.GetAllowChangeCredentialsAsync())
						{
							var btnChangeCredentials = new MobileButton
							{
								Text = Service.Translator["!ChangeCredentials"],
								Image = Service.UserExperience.GetSystemImage(SystemImage.Account),
								Command = DelegateCommand.CreateWeak(async _ => await Service.Connection.ReLogOnAsync(isChangeCredentials: true).ConfigureAwait(false))
							};
							page.LayoutRoot.Children.Add(btnChangeCredentials);
						}
					}
				}

				// Runs outside both conditions, so the checkbox is always the last child.
				AppendFeatureSelector(page.LayoutRoot, "Push");
			}

			private void AppendFeatureSelector(Layouts.StackLayout layoutRoot, string name)
			{
				// Checked only for the exact string "true"; a missing or other value shows as
				// unchecked.
				var sel = new CheckBox
				{
					Text = "Dev option: " + name,
					IsThreeState = false,
					IsChecked = MobileHost.Configuration.Options[name] == "true"
				};
				sel.WhenStateChanged.Subscribe(s =>
				{
					// A null state counts as false, and unchecking stores null rather than
					// "false".
					var check = s.GetValueOrDefault();

					MobileHost.Configuration.SetOption(name, check ? "true" : null);
					Service.MobileHost.Task.ShowMessageAsync(Service.Translator["!Settings.RestartToApply"]);

				}).Stick(layoutRoot);

				layoutRoot.Children.Add(sel);
			}
		}
	}
}
