/*
 * Builds a settings page where the user picks the interface language, one of five font sizes and,
 * when the theme follows the system, a color mode. The page hands its content to a nested state
 * object, which creates the controls when its state loads. Each new choice is written to the
 * current settings context, and the page then navigates to a reload page so the views are rebuilt
 * with the new value. Language choices go through a two-way binding to the translator, whose
 * property-changed callback saves the language and starts the reload.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsLanguageAppearancePage : PageWithState
	{
		public SettingsLanguageAppearancePage()
		{
			// The state is created before InitializeComponent, but SetRoot must come after it,
			// because the named XAML elements Root and RootSeparator are only assigned inside
			// InitializeComponent.
			PageState = new SettingsLanguageAppearancePageState(this);
			InitializeComponent();
			PageState.SetRoot(Root, null, new View[] { RootSeparator });
			// The application name is a placeholder title; OnLoadState replaces it with the
			// translated settings title.
			PageTitle.Text = ApplicationManager.ApplicationName;
		}

		private class SettingsLanguageAppearancePageState : PageState<SettingsLanguageAppearancePage>
		{
			/// <summary>
			/// The last language the callback has seen, so that notifications which leave the
			/// language unchanged are ignored.
			/// </summary>
			private string _oldLanguage;
			/// <summary>
			/// The font size options in display order, smallest first.
			/// </summary>
			private static List<Runtime.Model.SystemSettings.FontSizeEnum> fontSizes = new List<Runtime.Model.SystemSettings.FontSizeEnum>()
			{
				Runtime.Model.SystemSettings.FontSizeEnum.ExtraSmall,
				Runtime.Model.SystemSettings.FontSizeEnum.Small,
				Runtime.Model.SystemSettings.FontSizeEnum.Medium,
				Runtime.Model.SystemSettings.FontSizeEnum.Large,
				Runtime.Model.SystemSettings.FontSizeEnum.ExtraLarge
			};

			public SettingsLanguageAppearancePageState(SettingsLanguageAppearancePage page)
				: base(page)
			{
			}

			protected override void OnLoadState()
			{
				InitStyles();
				var page = Page;
				page.PageTitle.ApplyStyle(Service, "CollectionHeader");
				page.PageTitle.Text = Service.Translator["!Settings.Language+Appearance"];
				var tr = Service.Translator;
				_oldLanguage = tr.Language;
				var languageSelector = BuildLanguageSelector(tr);
				page.LayoutRoot.Children.Add(languageSelector);
				// The browser translator is synced before the duplicate check, so it is updated on
				// every notification. Saving and reloading happen only for a real change while
				// this page is current.
				tr.SubscribeToPropertyChanged(nameof(Translator.Language), () =>
				{
					if (!Service.IsBrowser)
						ApplicationService.Browser.Translator.Language = tr.Language;

					if (_oldLanguage == tr.Language)
						return;

					// This is recorded before the IsCurrent check, so a change that arrives while
					// the page is not current is dropped, not saved later.
					_oldLanguage = tr.Language;
					if (!IsCurrent)
						return;

					var settings = Service.GetApplicationSettings();
					if (settings is not null)
					{
						settings.Language = tr.Language;
						SettingsContext.Current.InsertOrReplace(settings);
					}

					DoReloadPage();
				}).Stick(languageSelector);
				// Holds one action per font size option. Each action shows that option's check
				// mark only when the stored size matches it, so running them all moves the mark to
				// the stored size.
				var visibleActions = new List<Action>();
				var fs = Service.CurrentTheme.Styles["Data"].Text.FontSize;
				var fontSizeContainer = new Layouts.StackLayout()
				{
					Orientation = StackOrientation.Vertical
				};
				var fontSizeTitle = new Views.Label()
				{
					Text = tr["!Settings.FontSize"]
				};

				fontSizeTitle.ApplyStyle(Service, "Header");
				fontSizeContainer.Children.Add(fontSizeTitle);

				var checkMark = Service.UserExperience.GetSystemImage(SystemImage.Check);

				foreach (var fsLocal in fontSizes)
				{
					var checkImage = new Views.Image()
					{
						Source = checkMark,
						WidthRequest = 24.0,
						HeightRequest = 24.0,
						HorizontalOptions = LayoutOptions.End,
						VerticalOptions = LayoutOptions.Center
					};
					visibleActions.Add(() => checkImage.IsVisible = SettingsContext.Current.System.FontSize == fsLocal);
					// The label previews its option: its font size is the option's scale times the
					// theme's Data text size. The 36 right margin leaves room for the 24-wide
					// check image at the end of the grid.
					var fontSizeContent = new Views.Label()
					{
						Text = tr[$"!Settings.FontSize.{fsLocal}"],
						Margin = new Thickness(2.0, 2.0, 36.0, 2.0),
						HorizontalOptions = LayoutOptions.Start,
						VerticalOptions = LayoutOptions.Center,
						FontSize = ViewBuilder.ToScale(fsLocal) * fs
					};
					var designGrid = new SmartGrid();
					designGrid.Children.Add(checkImage);
					designGrid.Children.Add(fontSizeContent);
					var designTile = new ActionBox(null)
					{
						Content = designGrid,
						Command = DelegateCommand.CreateWeak(
							_ => 
							{
								var settingsContex = SettingsContext.Current;
								// Tapping the size that is already selected does nothing, so no
								// reload happens.
								if (settingsContex.System.FontSize != fsLocal)
								{
									settingsContex.System.FontSize = fsLocal;
									settingsContex.SubmitSystemChanges();
									visibleActions.ForEach(a => a());
									// The global scale is taken from the stored size, so views
									// built after the reload use it.
									ViewBuilder.Scale = ViewBuilder.ToScale(settingsContex.System.FontSize);
									DoReloadPage();
								}
							})
					};
					fontSizeContainer.Children.Add(designTile);
				}

				// Runs once so the initial check mark matches the stored size.
				visibleActions.ForEach(a => a());
				// Sections go in grid rows 2 and 4. The language selector sets no row, so it stays
				// in the default row 0.
				Grid.SetRow(fontSizeContainer, 2);
				page.LayoutRoot.Children.Add(fontSizeContainer);
				// The color mode section is only built when the theme's own mode is System.
				if (Service.CurrentTheme.ColorMode == ThemeColorMode.System)
				{
					var colorSchemeTitle = new Views.Label()
					{
						Text = tr["!Theme.ColorMode"]
					};

					colorSchemeTitle.ApplyStyle(Service, "Header");
					var colorSchemeContainer = new Layouts.StackLayout()
					{
						Orientation = StackOrientation.Vertical
					};

					colorSchemeContainer.Children.Add(colorSchemeTitle);
					var colorModes = new ThemeColorMode[] { ThemeColorMode.System, ThemeColorMode.Light, ThemeColorMode.Dark };
					var cPicker = Views.Picker.Create<ThemeColorMode>(colorModes, null, null, true, cm => tr[$"!ColorMode.{cm}"], true);
					cPicker.SelectedValue = MobileHost.UserColorMode;
					cPicker.SelectedIndexChanged += delegate
					{
						// When nothing is selected, this falls back to the enum's default value.
						var colorMode = cPicker.GetSelectedNullableValue<ThemeColorMode>().GetValueOrDefault();
						var settingsContext = SettingsContext.Current;
						if (settingsContext.System.ColorMode != colorMode)
						{
							settingsContext.System.ColorMode = colorMode;
							settingsContext.SubmitSystemChanges();
							// The host's user color mode is updated as well as the stored
							// settings, before the page reloads.
							MobileHost.UserColorMode = colorMode;
							DoReloadPage();
						}
					};
					colorSchemeContainer.Children.Add(cPicker);
					Grid.SetRow(colorSchemeContainer, 4);
					page.LayoutRoot.Children.Add(colorSchemeContainer);
				}
			}

			private void DoReloadPage() => Navigate<ReloadPage>();

			private static View BuildLanguageSelector(Translator td)
			{
				var languageSelector = new Evdanex.AppStudio.Client.Views.Picker()
				{
					ItemsSource = td.AvailableLanguages,
					ItemDisplayBinding = new Binding(nameof(CultureInfo.NativeName))
				};
				// The two-way binding writes the chosen culture to the translator's LanguageItem
				// and updates the picker when that value changes.
				languageSelector.SetBinding(Xamarin.Forms.Picker.SelectedItemProperty, 
					new Binding("LanguageItem", BindingMode.TwoWay, source: td));
				return languageSelector;
			}
		}
	}
}
