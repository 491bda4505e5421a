using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer {
	public partial class ViewDesigner: CommonDesigner {
		#region Object Designer

		/// <summary>
		/// Builds the list-screen preview as a 5-row by 3-column grid: the left two columns stack
		/// object header, list, filter, then search with the advanced-filter button side by side,
		/// then a scrollable sample list; the third column (weighted 2:1 against the first) holds
		/// the command bar on top and the tile variants below.
		/// </summary>
		private async Task<View> BuildDesignerForObject_ViewListAsync(MobileObject moDesigner, DesignerHeaderCollection dhc) {
			// main grid
			var g = new SmartGrid();
			g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			// Only the last row is star-sized, so the sample list takes whatever height the four
			// auto rows leave over.
			g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			// This auto column is sized by the advanced-filter button in row 3; the rows that span
			// columns 0 and 1 stretch across it.
			g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });

			var _el = BuildDesignerForObject_ViewList_Object(moDesigner, dhc);
			Grid.SetRow(_el, 0);
			Grid.SetColumn(_el, 0);
			Grid.SetColumnSpan(_el, 2);
			g.Children.Add(_el);

			_el = BuildDesignerForObject_ViewList_ListView(moDesigner, dhc);
			Grid.SetRow(_el, 1);
			Grid.SetColumn(_el, 0);
			Grid.SetColumnSpan(_el, 2);
			g.Children.Add(_el);

			// Awaited in sequence so each element lands in the grid in the same order as the rows
			// it occupies.
			_el = await BuildDesignerForObject_ViewList_FilterAsync(moDesigner);
			Grid.SetRow(_el, 2);
			Grid.SetColumn(_el, 0);
			Grid.SetColumnSpan(_el, 2);
			g.Children.Add(_el);

			// Search and advanced filter share row 3 without a column span, so the search box
			// takes column 0 and the button only column 1.
			_el = BuildDesignerForObject_ViewList_Search(moDesigner);
			Grid.SetRow(_el, 3);
			Grid.SetColumn(_el, 0);
			g.Children.Add(_el);

			_el = BuildDesignerForObject_ViewList_AdvancedFilter(moDesigner);
			Grid.SetRow(_el, 3);
			Grid.SetColumn(_el, 1);
			g.Children.Add(_el);

			var pv = new StackLayout() {
				Orientation = StackOrientation.Vertical
			};
			// Nine identical sample items fill the preview list so it reads as a populated,
			// scrollable list.
			var i = 0;
			while (i < 9) {
				pv.Children.Add(await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner));
				i++;
			}
			var c = new ScrollView() {
				Content = pv,
				Orientation = ScrollOrientation.Vertical
			};
			Grid.SetRow(c, 4);
			Grid.SetColumn(c, 0);
			Grid.SetColumnSpan(c, 2);
			g.Children.Add(c);

			// comands grid
			var cgrid = new SmartGrid();
			cgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			cgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
			Grid.SetRow(cgrid, 0);
			Grid.SetColumn(cgrid, 2);
			g.Children.Add(cgrid);

			_el = BuildDesignerForObject_ViewList_Ribbon(moDesigner);
			cgrid.Children.Add(_el);
			_el = BuildDesignerForObject_ViewList_Menu(moDesigner, dhc, true);
			Grid.SetColumn(_el, 1);
			cgrid.Children.Add(_el);

			// Starts at row 1 and spans 4 rows, so the tile column runs from the list row down to
			// the bottom of the main grid.
			_el = await BuildDesignerForObject_ViewList_ViewAsync(moDesigner);
			Grid.SetRow(_el, 1);
			Grid.SetRowSpan(_el, 4);
			Grid.SetColumn(_el, 2);
			g.Children.Add(_el);

			// The outer frame adds the settings button that opens the list-view settings.
			return BuildDesignerForObject_ViewList_Border(g, moDesigner, "List", dhc);
		}

		/// <summary>
		/// Wraps the assembled layout in a designer border and puts a settings button in a separate
		/// auto-width column to its right.
		/// </summary>
		private View BuildDesignerForObject_ViewList_Border(Layout<View> g, MobileObject moDesigner, string view, DesignerHeaderCollection dhc) {
			// main grid
			var c = new SmartGrid();
			c.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			c.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

			var tit = new MobileButton() {
				SystemImage = SystemImage.Designer,
				IsSquare = true,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Center
			};
			// The command ignores its parameter; moDesigner and dhc are captured from this call.
			tit.Command = DelegateCommand.CreateWeak((pv) => BuildDesignerSetting_ViewList(moDesigner, dhc), false);

			Border border = new Border {
				Content = g,
				BorderThickness = DesignBorderThickness,
				BorderColor = DesignBorderColor,
				Padding = DesignPadding
			};
			c.Children.Add(border);

			Grid.SetColumn(tit, 1);
			c.Children.Add(tit);

			Action setStyle = () => {
			};
			setStyle.Invoke();

			// adding event to refresh the data
			dhc.Invalidated += (el, pv) => setStyle();

			return c;
		}

		/// <summary>
		/// Adds a section whose item reloads the system list editor for the current object and
		/// filter when refreshed.
		/// </summary>
#if OTHER_VERSION // loads the system list editor through another version's API: moDesigner.Object/CurrentContext, LoadDesignerEditorAsync, AppendPropertyItem, DesignerItem.Designer
		private void AddPropertySectionSystemToolbar(DesignerSettingsViewFragment dsvf, MobileObject moDesigner) {
			dsvf.AddPropertySection("!DesignerSettings.SystemToolbar", (p) => {
				AppendPropertyItem("!DesignerSettings.SystemToolbar.Configure", new DesignerItem() {
					Header = "@System.ViewList[" + moDesigner.Object + "]",
					RefreshAction = new Action(() => {
						LoadDesignerEditorAsync(moDesigner.Object, MobileObjectViewType.System, "List", moDesigner.CurrentContext.Filter,
							p, true);
					}),
					Designer = this
				}, null, true);
			}, null, false);
		}
#endif

		/// <summary>
		/// Shows the ribbon view's buttons, skipping the five standard commands that the menu bar
		/// already renders itself.
		/// </summary>
		private View BuildDesignerForObject_ViewList_Ribbon(MobileObject moDesigner) {
			var system = moDesigner.GetView(MobileObjectViewType.Ribbon);
			var pv = new StackLayout() {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Fill
			};

			// adding system view items
			if (system != null) {
				foreach (var el in system.GetAllViewItems().OfType<ViewItemButton>()) {
					switch (el.MenuName) {
						case "@System.More":
						case "@System.Delete":
						case "@System.Update":
						case "@System.Create":
						case "@System.Print":
							// continue inside the switch skips to the next ribbon item, so these
							// names are never added twice.
							continue;
					}
					var menu = MobileButton.Create(ActionItem.Create(DesignedHost, moDesigner, el));
					menu.IsSquare = true;
					pv.Children.Add(menu);
				}
			}

			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.Ribbon"], Color.WhiteSmoke,
				(system != null ? DesignerState.None : DesignerState.Highlight), pv, 
				() => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Ribbon), 
				false);
		}

		/// <summary>
		/// Builds the fixed menu bar Print, Create, Update, Delete, More, then an optional
		/// separator and full-screen toggle; buttons appear in insertion order.
		/// </summary>
		private View BuildDesignerForObject_ViewList_Menu(MobileObject moDesigner, DesignerHeaderCollection dhc, bool showFullScreen = false) {
			var pv = new StackLayout() {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.End
			};

			var menu = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Print"));
			menu.IsSquare = true;
			pv.Children.Add(menu);

			menu.Command = DelegateCommand.CreateWeak((_) => {
				NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Print);
			});

			menu = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Create"));
			menu.IsSquare = true;
			pv.Children.Add(menu);

			menu.Command = DelegateCommand.CreateWeak((_) => {
				// Create opens the NewForm view when the object defines one and falls back to the
				// regular Form otherwise.
				var fv = moDesigner.Views.FirstOrDefault(v => v.ViewType == MobileObjectViewType.New);

				if (fv != null)
					NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.New);
				else
					NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Form);
			});

			menu = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Update"));
			menu.IsSquare = true;
			pv.Children.Add(menu);

			menu.Command = DelegateCommand.CreateWeak((_) => {
				NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Form);
			});

			menu = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete"));
			menu.IsSquare = true;
			pv.Children.Add(menu);

			menu.Command = DelegateCommand.CreateWeak((_) => {
				MobileHost.Task.ShowMessageAsync("To be done.");
			});

			menu = MobileButton.Create(MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.More"));
			menu.IsSquare = true;
			pv.Children.Add(menu);

			menu.Command = DelegateCommand.CreateWeak((_) => {
				MobileHost.Task.ShowMessageAsync("To be done.");
			});

			// The full-screen toggle only acts on dhc, so it is shown only when the caller asks
			// for it.
			if (showFullScreen) {
				pv.Children.Add(ViewBuilder.CreateVerticalSeparator());
				var fs = new MobileButton() {
					IsSquare = true,
					SystemImage = SystemImage.FullScreen,
					Text = MobileHost.Translator["!Menu.FullScreen"]
				};
				pv.Children.Add(fs);

				fs.Command = DelegateCommand.CreateWeak((p) => dhc.SetTabFullScreen());
			}

			// A null action means clicking the menu area itself opens no designer; only the
			// individual buttons react.
			return BuildViewDesignElement("Menu", Color.White,
				DesignerState.None, pv, 
				null, 
				true);
		}

		/// <summary>
		/// Stacks the tile variants header, maximized, minimized, maximized, minimized, then the
		/// plain tile in the star row; the repeats show how alternating tiles look together.
		/// </summary>
		private async Task<View> BuildDesignerForObject_ViewList_ViewAsync(MobileObject moDesigner, string ViewName = null) {
			var _sl = new SmartGrid();
			_sl.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			_sl.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			_sl.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			_sl.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			_sl.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			// Only the last row is star-sized, so the plain tile gets the remaining height after
			// the five auto rows.
			_sl.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(5, GridUnitType.Star) });

			var _el = await BuildDesignerForObject_ViewList_TileHeaderAsync(moDesigner);
			Grid.SetRow(_el, 0);
			_sl.Children.Add(_el);

			_el = await BuildDesignerForObject_ViewList_TileMaximizedAsync(moDesigner);
			Grid.SetRow(_el, 1);
			_sl.Children.Add(_el);

			_el = await BuildDesignerForObject_ViewList_TileMinimizedAsync(moDesigner);
			Grid.SetRow(_el, 2);
			_sl.Children.Add(_el);

			_el = await BuildDesignerForObject_ViewList_TileMaximizedAsync(moDesigner);
			Grid.SetRow(_el, 3);
			_sl.Children.Add(_el);

			_el = await BuildDesignerForObject_ViewList_TileMinimizedAsync(moDesigner);
			Grid.SetRow(_el, 4);
			_sl.Children.Add(_el);

			_el = await BuildDesignerForObject_ViewList_TileAsync(moDesigner);
			Grid.SetRow(_el, 5);
			_sl.Children.Add(_el);

			var fe = new Border() { Content = _sl };
			return BuildViewDesignElement("Tile", Color.White, DesignerState.None, fe, () => {
				// Uses the "Tile" list view when present and otherwise a new list view from the
				// object, so the settings panel always has a view to edit.
				MobileObjectView mov = moDesigner.GetView(MobileObjectViewType.List, "Tile");
				if (mov == null) mov = moDesigner.GetNewView(MobileObjectViewType.List);
				HideSettings();
				ShowDesignerSettings_ObjectDisplayName(fe, mov, moDesigner);
			}, false);
		}
		
		private async Task<View> BuildDesignerForObject_ViewList_FilterAsync(MobileObject moDesigner) {
			var v = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.Filter), moDesigner);
			// Highlighted when no filter view is returned, marking a missing filter definition.
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.Filter"], Color.WhiteSmoke, 
			                              (v != null ? DesignerState.None : DesignerState.Highlight), v, 
			                              () => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.Filter), 
			                              false);
		}

		internal async Task<View> BuildDesignerForObject_ViewList_ListItemAsync(MobileObject moDesigner, string viewName = null)
		{
			// Uses the list view named viewName, else the "Tile" list view; clicking opens the
			// ListItem view designer.
			var v = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.List, viewName ?? "Tile"), moDesigner);
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.ViewList"], Color.White, DesignerState.None,
			                              v, () => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.List), false);
		}

		private async Task<View> BuildDesignerForObject_ViewList_TileHeaderAsync(MobileObject moDesigner) {
			var sl = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.TileHeader), moDesigner);
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileHeader"], Color.White, DesignerState.None, 
				sl,
				() => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileHeader), 
				false);
		}

		private async Task<View> BuildDesignerForObject_ViewList_TileMaximizedAsync(MobileObject moDesigner) {
			var _sl = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.TileMaximized), moDesigner);
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileMaximized"], Color.White, DesignerState.None, _sl, 
				() => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileMaximized), 
				false);
		}

		private async Task<View> BuildDesignerForObject_ViewList_TileAsync(MobileObject moDesigner) {
			var _a = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.List, "Tile") ?? moDesigner.GetNewView(MobileObjectViewType.List), moDesigner);
			// Asks for a 5 by 8 size for the tile preview in the last row.
			_a.HeightRequest = 5;
			_a.WidthRequest = 8;

			var _sl = new StackLayout() {
				Orientation = StackOrientation.Vertical,
				Children = { _a }
			};

			return BuildViewDesignElement("ViewList Tile", Color.White, DesignerState.None, _sl, 
			                              () => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.List), 
			                              false);
		}

		private async Task<View> BuildDesignerForObject_ViewList_TileMinimizedAsync(MobileObject moDesigner) {
			var _sl = await BuildDesignPreviewAsync(moDesigner.GetView(MobileObjectViewType.TileMinimized), moDesigner);
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.TileMinimized"], Color.White, DesignerState.None, _sl, 
				() => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.TileMinimized), 
				false);
		}

		/// <summary>
		/// Shows the object's list-view name and toolbar pages text and refreshes them whenever dhc
		/// is invalidated.
		/// </summary>
		private View BuildDesignerForObject_ViewList_Object(MobileObject moDesigner, DesignerHeaderCollection dhc) {
			var gObject = new StackLayout() {
				Orientation = StackOrientation.Vertical
			};

			var tbName = new Label() { TextStyle = "Data" };
			var tbSub = new Label() { TextStyle = "SubData" };
			Action refresh = () => {
				tbName.Text = moDesigner.GetViewName(MobileObjectViewType.List);
				tbSub.FormattedText = BuildToolbarPagesDesignerText(moDesigner, MobileObjectViewType.List);
			};
			// Run once now so the labels have content before the first invalidation.
			refresh();

			dhc.Invalidated += (sebder, pv) => refresh();

			var header = MobileHost.Translator["Object.Object"];
			gObject.Children.Add(tbName);
			gObject.Children.Add(tbSub);
			return BuildViewDesignElement(header, Color.WhiteSmoke, DesignerState.None, gObject,
				() => GrayOutComboboxDesignerSettings_ObjectDisplayName(tbName, moDesigner, header,
					new Action<Border, MobileObjectView>((fe, mov) => {
						ShowDesignerSettings_ObjectDisplayName(fe, mov, moDesigner);
					})), false);
		}

		private View BuildDesignerForObject_ViewList_Search(MobileObject moDesigner) {
			var sl = new SmartGrid();
			var sb = new LasSearchBar();
			LayoutOptions horizontalOptions = LayoutOptions.Fill;
			sb.HorizontalOptions = horizontalOptions;
			// The placeholder lists the quick-find property names, showing which fields the search
			// covers.
			sb.Placeholder = moDesigner.GetPropertyListAsText(x => x.QuickFindPropertyNames, null, null, true);
			sl.Children.Add(sb);
			// A transparent border added after the search bar occupies the same cell and is drawn
			// above it, keeping the preview box from taking input.
			sl.Children.Add(new Border() {
				BackgroundColor = Color.Transparent
			});

			var header = MobileHost.Translator["!Search"];
			// Highlighted when no quick-find properties are set, since the search would then have
			// nothing to match.
			return BuildViewDesignElement(header, Color.WhiteSmoke, (moDesigner.QuickFindPropertyNames.Count > 0 ? DesignerState.None : DesignerState.Highlight), sl,
				() => GrayOutComboboxDesignerSettings_ObjectDisplayName(sl, moDesigner, header,
					new Action<Border, MobileObjectView>((fe, mov) => {
						ShowDesignerSettings_ObjectDisplayName(fe, mov, moDesigner);
					})), false);
		}

		private View BuildDesignerForObject_ViewList_AdvancedFilter(MobileObject moDesigner) {
			var btn = new MobileButton() {
				SystemImage = SystemImage.AdvancedFilter,
				IsSquare = true
			};
			// Highlighted when the object has no advanced-filter view.
			return BuildViewDesignElement(MobileHost.Translator["MobileObjectViewType.AdvancedFilter"], Color.WhiteSmoke, 
				(moDesigner.GetView(MobileObjectViewType.AdvancedFilter) != null ? DesignerState.None : DesignerState.Highlight), 
				btn, 
				() => NavigateToDesignedObjectView(moDesigner, MobileObjectViewType.AdvancedFilter), 
				false);
		}

		private View BuildDesignerForObject_ViewList_Order(MobileObject moDesigner) {
			var btn = new MobileButton() {
				SystemImage = SystemImage.Order,
				IsSquare = true
			};
			return BuildViewDesignElement(MobileHost.Translator["!Order"], Color.WhiteSmoke, DesignerState.None, btn, null, false);
		}

		/// <summary>
		/// The settings of an object's list screen, opened by the button beside its preview: the
		/// default list view, and a button that picks the quick-find properties its search box
		/// covers. A change invalidates <paramref name="dhc"/>, which refreshes the preview.
		/// </summary>
		private void BuildDesignerSetting_ViewList(MobileObject moDesigner, DesignerHeaderCollection dhc) {
			var dsvf = new DesignerSettingsViewFragment(this);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", p => {
				p.Children.Add(BuildDesignerForObject_ViewList_ListView(moDesigner, null));
				p.Children.Add(new MobileButton() {
					Text = MobileHost.Translator["!Search"],
					SystemImage = SystemImage.Search,
					Command = DelegateCommand.CreateWeak(_ => ConfigureQuickFind(moDesigner))
				});
			});
			BuildDesignerForObject_ShowSettings(dhc, dsvf.Element, MobileHost.Translator["Object.Object"]);
		}

		/// <summary>
		/// The line under a view name in the object designer: the names of the object's views of
		/// the type (the pages its toolbar switches between), the unnamed one as "Default".
		/// </summary>
		private FormattedString BuildToolbarPagesDesignerText(MobileObject moDesigner, MobileObjectViewType vt) {
			var fs = new FormattedString();
			fs.Spans.Add(new Span() {
				Text = string.Join(", ", moDesigner.Views.Where(v => v.ViewType == vt).Select(v => v.Name ?? MobileHost.Translator["Default"]))
			});
			return fs;
		}

		/// <summary>
		/// Opens the title settings of the object's list view (a new one while the object has
		/// none) from a part of the list preview (<paramref name="element"/>, named by
		/// <paramref name="header"/>): <paramref name="show"/> gets the view and a border showing
		/// its title; every part opens the same panel.
		/// </summary>
		private void GrayOutComboboxDesignerSettings_ObjectDisplayName(View element, MobileObject moDesigner, string header, Action<Border, MobileObjectView> show) {
			var mov = moDesigner.GetView(MobileObjectViewType.List) ?? moDesigner.GetNewView(MobileObjectViewType.List);
			var fe = new Border();
			AppendDesignViewFromObjectName(fe, mov, moDesigner);
			show(fe, mov);
		}

		#endregion Object Designer

		/// <summary>
		/// Opens settings for the title: an Appearance section with the display-name text and
		/// header style, and a Layout section for the header style layout; refreshing re-renders
		/// the preview into fe.
		/// </summary>
		internal void ShowDesignerSettings_ObjectDisplayName(Border fe, MobileObjectView mov, MobileObject obj) {
			var dsvf = new DesignerSettingsViewFragment(this);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", (p) => {
				// Title
				AppendTidEditor(p, mov, "tidDisplayName", "Property.ViewItem.tidDisplayName");
			},
				(p) => {
					// Second callback of the Appearance section; the final true is passed along
					// with it to AddPropertySection.
					AppendViewNameEditor(p, mov, "HeaderViewName", obj, MobileObjectViewType.List, "Property.HeaderViewName");
					AppendDesignerSettings_StylePanel(p, mov.HeaderStyle, true, true);
				}, true);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Layout", (p) => {
				AppendStyleLayoutEditor(p, mov.HeaderStyle);
			});
			var di = new DesignerItem() {
				Header = MobileHost.Translator["Object.Object"],
				Preview = fe,
				RefreshAction = () => {
					AppendDesignViewFromObjectName(fe, mov, obj);
				}
			};
			ShowDesignerSettings(dsvf, di);
		}
	}
}
