using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartPage : PageWithState
	{
		public StartPage()
		{
			// The state is created before InitializeComponent so it exists once the XAML elements
			// are built; SetRoot needs those elements, so it must come after.
			this.PageState = new StartPageState(this);
			this.InitializeComponent();

			// Root page -> map all important elements
			this.PageState.SetRoot(this.Root, null, new View[] { this.RootSeparator });
			this.PageTitle.Text = ApplicationManager.ApplicationName;
		}

		private class StartPageState : PageState<StartPage>
		{
			public StartPageState(StartPage page) : base(page) { }

			protected async override Task OnLoadStateAsync()
			{
				// When run from AppStudio nothing is loaded or styled, and the application list
				// stays empty.
				if (ApplicationService.RunFromAppStudio) { return; }
				this.InitStyles();

				// Styles
				var userExperience = this.Service.UserExperience;
				var translator = this.Service.Translator;
				var page = this.Page;

				this.ApplyDefaultHeaderStyle(page.PageTitle, "ViewHeader");

				// The settings list is refreshed before the design command or the tile list reads
				// it, so both see the same applications.
				SettingsContext.Current.RefreshApplications();

				// Implement settings action for designer
				if (ApplicationManager.IsAppStudio)
				{
					page.ButtonDesign.Image = userExperience.GetSystemImage(SystemImage.Design);
					page.ButtonDesign.Text = translator["!DesignApplication"];
					page.ButtonDesign.IsVisible = true;
					page.ButtonDesign.Command = DelegateCommand.CreateWeak(_ =>
					{
						// Start with the default offline application
						var appsOffline = SettingsContext.Current.Applications
							.Where(app => {
								// if the application is startup but is a local application (not created)
								if (app.Id == Guid.Empty && app.AllowOffline)
								{
									return true;
								}
								else
								{
									return false;
								}
							})
							.OrderBy(app => app.ControllerAddress.ToString())
							.ThenBy(app => app.UserName)
							.ToList();

						// With no offline application the online setup screen opens; with exactly
						// one it opens directly; with several the user picks from a menu.
						if (appsOffline.Count == 0)
						{
							// If should create new profile
							NavigateToApplicationOnline();
						}
						else if (appsOffline.Count == 1)
						{
							// Set variable for the application
							var app = appsOffline.First();

							// Design the offline application
							this.NavigateToHome(app);
						}
						else
						{
							// Create a list with possible actions
							var options = new List<ActionItem>();
							foreach (var appOffline in appsOffline)
							{
								// Each command gets its own copy of the settings, so every menu
								// entry opens the application it was built for.
								var daLocal = appOffline;
								var action = new ActionItem
								{
									// Set the command
									Text = $"{appOffline.ControllerAddress} ({appOffline.UserName})",
									Command = DelegateCommand.CreateWeak(o => this.NavigateToHome(daLocal))
								};

								// Add option to the list
								options.Add(action);
							}

							// Show and wait for the selection
							this.Service.MobileHost.Task.ShowMenu(options);
						}
					}, false);
				}
				else
				{
					page.ButtonDesign.IsVisible = false;
				}

				// Fill applications list
				await this.StartPageLoadStateAsync_FillApplicationsAsync();
			}

			private async Task StartPageLoadStateAsync_FillApplicationsAsync()
			{
				var page = this.Page;

				if (page == null) { return; }

				// Prepare list with application buttons
				var listApps = new List<ApplicationViewModel>();

				// Prepare list with application settings to start
				var startupApps = new List<ApplicationSettings>();
				foreach (var appSettings in SettingsContext.Current.Applications.OrderBy(app => app.DescriptionHeader)
					.ThenBy(app => app.DescriptionDetails))
				{
					// Add application not replaced by development application
					if (appSettings.Id != Guid.Empty)
					{
						var avm = await ApplicationViewModel.CreateAsync(appSettings);
						listApps.Add(avm);
					}

					// add to application to start
					if (ApplicationService.StartupApplicationId == null ||
						ApplicationService.StartupApplicationId == appSettings.Id)
					{
						startupApps.Add(appSettings);
					}
				}

				// If there no application create offline
				if (listApps.Count == 0)
				{
					page.LabelEmpty.Text = Service.Translator["!NoApplicationsInstalledLocally"];
					page.LabelEmpty.ApplyStaticStyle(Service.CurrentTheme.Styles["TabHeader"]);
					page.LabelEmpty.IsVisible = true;
					this.NavigateToApplicationOnline();
				}
				else
				{
					// No register message
					page.LabelEmpty.IsVisible = false;

					// Select and redirect to the application
					if (this.QueryString["IsFromSettings"] != "true")
					{
						// The default application wins when it is among the candidates; otherwise
						// the first candidate in header/details order is opened.
						var localId = SettingsContext.Current.System.DefaultApplicationId;
						// Try to find an start a default application
						var app = startupApps.FirstOrDefault(i => i.LocalId == localId) ??
							startupApps.FirstOrDefault();

						// If exists startup app or auto open unique...
						if (app != null)
						{
							// If is an application without logon
							if (app.Credentials == null)
							{
								// Select the logon screen to log on in the application
								this.NavigateToCreateApplicationLogOn(app.Id, false, app.ControllerAddress);
							}
							else
							{
								// If the application was default
								this.NavigateToHome(app);
							}
						}
						else
						{
							// If no applications exists
							this.NavigateToApplicationOnline();
						}
					}
				}

				// Remove existing buttons
				page.ListApplications.Children.Clear();

				// Add the button for all applications
				foreach (var avm in listApps)
				{
					View visual = avm.CreateView();
					var app = avm.ApplicationSettings;

					// Create the button
					var view = new ActionBox(null)
					{
						Content = visual,
						Command = DelegateCommand.CreateWeak(_ => this.NavigateToHome(app))
					};

					// The secondary-button click uses an empty command, so a right-click on a tile
					// does not open the application.
					var secondaryClick = new ClickGestureRecognizer
					{
						Buttons = ButtonsMask.Secondary,
						Command = DelegateCommand.CreateWeak(_ => { })
					};
					view.GestureRecognizers.Add(secondaryClick);

					// The tile and its delete button share one grid, so removing that grid removes
					// both together.
					var gApp = new SmartGrid();
					gApp.Children.Add(view);

					// Layer delete button...
					var deleteButton = new MobileButton
					{
						IsSquare = true,
						Image = Service.UserExperience.GetSystemImage(SystemImage.Delete),
						ToolTip = Service.Translator["!Menu.Delete"],
						Command = DelegateCommand.CreateWeak(async _ =>
						{
							// Confirm deletion
							var response = await Service.MobileHost.Task.ConfirmAsync(
								Service.Translator["!Confirm.Delete"],
								Service.Translator["!Menu.Delete"])
								.ConfigureAwait(false);

							// The confirmation is awaited with ConfigureAwait(false), so removing
							// the tile is sent back through the dispatcher instead of touching the
							// layout here.
							if (response)
							{
								// Delete cache
								await ApplicationService.ClearCacheAsync(avm.ApplicationSettings.LocalId);

								// Remove button from the list view
								SmartDispatcher.BeginInvoke(() =>
								{
									// Remove the button
									page.ListApplications.Children.Remove(gApp);
								});
							}
						}, true, Service.MobileHost),
						HorizontalOptions = LayoutOptions.End,
						VerticalOptions = LayoutOptions.End
					};
					gApp.Children.Add(deleteButton);

					// Add the option...
					page.ListApplications.Children.Add(gApp);
				}
			}
		}
	}
}
