/*
 * Defines a serializable description of one screen view of a mobile object: a tree of tabs,
 * sections and view items, plus styles and view metadata. SetDefaultView rebuilds that tree from a
 * MobileObject's properties according to ViewType, Name and SubName. The CreateDefault* helpers
 * name and build new tabs and sections. CreateEditView, ConvertToPivotTable and the replace and
 * translation helpers change an existing tree. Readers such as GetAllViewItems,
 * GetDisplayTextAsync and GetViewItemDataAsync walk tabs, then sections, then items, in list
 * order, and GetViewItemDataAsync also follows partial views into other views. All of these share
 * the ViewTabs list and the lazily created style objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	[DebuggerDisplay("ViewType={ViewType}, Name={Name}, SubName={SubName}")]
	public class MobileObjectView : IViewBuilderCacheable, ITemplate
	{
		#region // Ribbons
		/// <summary>
		/// Ribbon names that have the fixed "System." prefix; nothing in this class reads them.
		/// </summary>
		public const string SystemRibbonNameForNavigator = "System.Navigator";
		public const string SystemRibbonNameForDialog = "System.Dialog";
		public const string SystemRibbonNameForEdit = "System.Edit";
		public const string SystemRibbonNameForFilter = "System.Filter";
		#endregion

		#region // ViewType
		[DataMember]
		public MobileObjectViewType ViewType { get; set; }
		#endregion

		#region // Name, tidDisplayName, SubName
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }

		[DataMember]
		public string SubName { get; set; }
		#endregion

		#region // ItemSubTypeCriteria
		[DataMember]
		public Filter ItemSubTypeCriteria { get; set; }
		#endregion 

		#region // TailoringRule
		[DataMember]
		public string TailoringRule { get; set; }
		#endregion 

		#region // ViewTabs
		public const string TabNameHeader = "Header";
		// The name another version of the model gives the header tab.
		public const string TAB_Header = TabNameHeader;
		public const string TabNameColumnsSource = "ColumnsSource";

		/// <summary>
		/// Set only by the ViewTabs setter when it is given null, and never cleared here, so from
		/// then on the getter stops creating an empty list.
		/// </summary>
		private bool _ViewTabsDisabled;
		private List<ViewTab> _viewTabs;
		[DataMember]
		public List<ViewTab> ViewTabs
		{
			// Creates an empty list on first read, so a new view can be filled without setting
			// ViewTabs first. Once null has been assigned, the getter returns null until a
			// non-null list is set; RemoveEmptyViewTabs checks for that, while most other members
			// iterate ViewTabs directly.
			get
			{
				if (_viewTabs == null && !this._ViewTabsDisabled)
				{
					this._viewTabs = new List<ViewTab>();
				}
				return _viewTabs;
			}
			set
			{
				if (value == null)
				{
					_ViewTabsDisabled = true;
				}
				_viewTabs = value;
			}
		}
		#endregion

		#region // Style
		/// <summary>
		/// Prefix of a view name that describes a generated view; EmptyViewName joins it with
		/// "Name=Empty" to give "System.Dynamic:Name=Empty".
		/// </summary>
		public const string DynamicViewPrefix = "System.Dynamic:";
		public const string DynamicViewNameEmpty = "Empty";
		public const string EmptyViewName = DynamicViewPrefix + "Name=" + DynamicViewNameEmpty;

		public const string StyleName_Tab = "Tab";

		public const string StyleName_Grid = "Grid";
		public const string StyleName_GridView = "GridView";

		/// <summary>Style names of a view item that shows another view (the chart and the list-like ones the designer gives their own panels).</summary>
		public static class ViewStyleNames
		{
			public const string Chart = "Chart";
			public const string List = "List";
			public const string InlineList = "InlineList";
			public const string Lookup = "Lookup";
			public const string PaneSlider = "PaneSlider";
			public const string PopupList = "PopupList";
			public const string FileList = "FileList";
			public const string DropDown = "DropDown";
			public const string PageList = "PageList";
		}

		public string StyleName
		{
			// Style.BasedOn holds the style name, and null reads as "Grid". Reading or setting the
			// name also creates Style if it is missing.
			get { return Style.BasedOn ?? StyleName_Grid; }
			set { Style.BasedOn = value; }
		}

		private MobileStyle _style;
		[DataMember]
		public MobileStyle Style
		{
			// EnsureInitialized creates the style once and then keeps returning it. If null is
			// assigned, the next read creates a fresh empty style. The same pattern backs
			// HeaderStyle, SelectedTabStyle, TabStyle and ViewHints.
			get { return LazyInitializer.EnsureInitialized(ref _style, () => new MobileStyle()); }
			set { this._style = value; }
		}

		private MobileStyle _headerStyle;
		[DataMember]
		public MobileStyle HeaderStyle
		{
			get { return LazyInitializer.EnsureInitialized(ref _headerStyle, () => new MobileStyle()); }
			set { _headerStyle = value; }
		}

		private MobileStyle _selectedTabStyle;
		[DataMember]
		public MobileStyle SelectedTabStyle
		{
			get { return LazyInitializer.EnsureInitialized(ref _selectedTabStyle, () => new MobileStyle()); }
			set { _selectedTabStyle = value; }
		}

		private MobileStyle _tabStyle;
		[DataMember]
		public MobileStyle TabStyle
		{
			get { return LazyInitializer.EnsureInitialized(ref _tabStyle, () => new MobileStyle()); }
			set { _tabStyle = value; }
		}

		private List<ViewHint> _viewHints;
		[DataMember]
		public List<ViewHint> ViewHints
		{
			get { return LazyInitializer.EnsureInitialized(ref _viewHints, () => new List<ViewHint>()); }
			set { _viewHints = value; }
		}
		#endregion

		#region // Grid
		public const string DefaultView_GridPrefix = "Grid:";

		/// <summary>
		/// Each tab first drops its own empty sections, and a tab left with no sections is then
		/// removed. Removal happens in a second loop because removing from ViewTabs while the
		/// foreach enumerates it would throw InvalidOperationException.
		/// </summary>
		public void RemoveEmptyViewTabs()
		{
			if (this.ViewTabs != null)
			{
				List<ViewTab> emptyViewTabs = new List<ViewTab>();
				foreach (var vt in this.ViewTabs)
				{
					vt.RemoveEmptySections();
					if (vt.ViewSections.Count == 0)
					{
						emptyViewTabs.Add(vt);
					}
				}
				foreach (var vt in emptyViewTabs)
				{
					this.ViewTabs.Remove(vt);
				}
			}
		}
		#endregion 

		#region // Tile
		public const int InteractiveTileWidth = 240;
		public const int InteractiveTileImageHeight = 105;
		/// <summary>
		/// Integer arithmetic: 240 * 11 = 2640, and 2640 / 48 = 55, so the wide image height is 55
		/// with no rounding.
		/// </summary>
		public const int InteractiveTileWideImageHeight = InteractiveTileWidth * 11 / 48;

		public const string DefaultView_TilePrefix = "Tile:";

		public const string DefaultView_Tile_App_Large = "App.Large";
		public const string DefaultView_Tile_App_Wide = "App.Wide";

		public const string DefaultView_Tile_Start_Large = "Start.Large";
		public const string DefaultView_Tile_Start_Wide = "Start.Wide";
		public const string DefaultView_Tile_Start_Medium = "Start.Medium";
		public const string DefaultView_Tile_Start_Small = "Start.Small";

		public const string DefaultView_Tile_Platform_Windows_Phone = "Windows.Phone";
		public const string DefaultView_Tile_Platform_iOS_iPhone = "iOS.iPhone";
		public const string DefaultView_Tile_Platform_iOS_iPad = "iOS.iPad";
		public const string DefaultView_Tile_Platform_Android = "Android";
		#endregion

		#region // ImageName
		[DataMember]
		public string ImageName { get; set; }
		#endregion

		#region // IsWizardBegin, IsWizardEnd
		[DataMember]
		[DefaultValue(false)]
		public bool IsWizardBegin { get; set; }

		[DataMember]
		[DefaultValue(false)]
		public bool IsWizardEnd { get; set; }
		#endregion

		#region // ShowAction, RightTapAction

		[DataMember]
		public string ShowAction { get; set; }

		[DataMember]
		public string RightTapAction { get; set; }
		#endregion

		#region // TapActionNavigationPath
		[DataMember]
		public string TapActionNavigationPath { get; set; }
		#endregion

		#region // IViewBuilderCacheable
		object IViewBuilderCacheable.ViewBuilderCache { get; set; }
		#endregion


		#region // Clone
		/// <summary>
		/// Makes a deep copy by serializing and deserializing this view, so changes to the copy
		/// leave this instance untouched.
		/// </summary>
		public MobileObjectView Clone()
		{
			return this.CloneUsingSerialization();
		}
		#endregion

		#region // CreateEditView
		/// <summary>
		/// Builds an Edit view from a copy of this view. It keeps only items whose VisibilityScope
		/// is ViewOrEdit or Edit, restyles data items from the matching property of obj, and drops
		/// tabs that end up empty.
		/// </summary>
		public MobileObjectView CreateEditView(MobileObject obj)
		{
			MobileObjectView view = this.Clone();
			view.ViewType = MobileObjectViewType.Edit;

			foreach (var vt in view.ViewTabs)
			{
				foreach (var vs in vt.ViewSections)
				{
					// Walks backwards so that RemoveAt(i) does not shift items that have not been
					// visited yet. A forward loop would skip the item after each removed one.
					for (int i = vs.ViewItems.Count - 1; i >= 0; i--)
					{
						var vi = vs.ViewItems[i];
						if (vi.VisibilityScope == ViewItemVisibilityScope.ViewOrEdit || vi.VisibilityScope == ViewItemVisibilityScope.Edit)
						{
							var vid = vi as ViewItemData;
							if (vid != null)
							{
								// The property may be missing from obj, and the result goes to
								// UpdateStyleFromProperty unchecked.
								var op = obj.GetProperty(vid.PropertyName, false);
								vid.UpdateStyleFromProperty(op);
							}

							var vipv = vi as ViewItemPartialView;
							// Compares against this.ViewType, the source view's type, because the
							// copy's ViewType has already been set to Edit. A partial view that
							// showed the same type as the source is switched to Edit; any other
							// partial view keeps its type.
							if (vipv != null && vipv.ViewType == this.ViewType)
							{
								vipv.ViewType = MobileObjectViewType.Edit;
							}
						}
						else
						{
							vs.ViewItems.RemoveAt(i);
						}
					}
				}
			}

			view.RemoveEmptyViewTabs();

			return view;
		}
		#endregion

		#region // GetAllViewItems
		/// <summary>
		/// Deferred iterator: the tree is read while the caller enumerates. Adding or removing
		/// items, sections or tabs during enumeration makes the List enumerators throw.
		/// </summary>
		public IEnumerable<ViewItem> GetAllViewItems()
		{
			foreach (var vt in this.ViewTabs)
			{
				foreach (var vs in vt.ViewSections)
				{
					foreach (var vi in vs.ViewItems)
					{
						yield return vi;
					}
				}
			}
		}
		#endregion

		#region // GetViewItemsFromTab
		/// <summary>
		/// Matches tab names with ordinal equality. If several tabs share the name, the items of
		/// all of them are yielded in tab order, and an unknown name yields nothing.
		/// </summary>
		public IEnumerable<ViewItem> GetViewItemsFromTab(string tabName)
		{
			foreach (var vt in this.ViewTabs)
			{
				if (vt.Name != tabName)
				{
					continue;
				}
				
				foreach (var vs in vt.ViewSections)
				{
					foreach (var vi in vs.ViewItems)
					{
						yield return vi;
					}
				}
			}
		}
		#endregion

		#region // GetAllViewSections
		public IEnumerable<ViewSection> GetAllViewSections()
		{
			foreach (var vt in this.ViewTabs)
			{
				foreach (var vs in vt.ViewSections)
				{
					yield return vs;
				}
			}
		}
		#endregion

		#region // IsGridStyle
		public static bool IsGridStyle(string sName)
		{
			return sName != null && sName.StartsWith(DefaultView_GridPrefix);
		}
		#endregion

		#region // GetViewNameFromGridStyle
		/// <summary>
		/// Returns designer tailoring view name specified in the given style, or null if this is not tailoring style.
		/// </summary>
		public static string GetViewNameFromGridStyle(string sName)
		{
			string viewName = null;
			// Example: "Grid:Orders" gives "Orders", "Grid:" gives null because nothing follows
			// the prefix, and "Tile:Orders" gives null.
			if (sName != null && sName.StartsWith(DefaultView_GridPrefix))
			{
				viewName = sName.Substring(DefaultView_GridPrefix.Length);
				if (viewName.Length == 0)
				{
					viewName = null;
				}
			}
			
			return viewName;
		}
		#endregion

		#region // IsTileStyle
		public static bool IsTileStyle(string sName)
		{
			return sName != null && sName.StartsWith(MobileObjectView.DefaultView_TilePrefix);
		}
		#endregion

		#region // GetViewNameFromTileStyle
		/// <summary>
		/// Returns designer tailoring view name specified in the given style, or null if this is not tailoring style.
		/// </summary>
		public static string GetViewNameFromTileStyle(string sName)
		{
			string viewName = null;
			if (sName != null && sName.StartsWith(MobileObjectView.DefaultView_TilePrefix))
			{
				// Same rule as GetViewNameFromGridStyle with the "Tile:" prefix: "Tile:App.Wide"
				// gives "App.Wide".
				viewName = sName.Substring(MobileObjectView.DefaultView_TilePrefix.Length);
				if (viewName.Length == 0)
				{
					viewName = null;
				}
			}
			
			return viewName;
		}
		#endregion

		#region // SetDefaultView
		/// <summary>
		/// Replaces the whole tab tree with a generated one. What is generated depends on ViewType
		/// and, for the Navigator object, on Name and SubName. addViewItems only affects the Form,
		/// Edit, New, AdvancedFilter and GridRow branches; the other branches always add their
		/// items.
		/// </summary>
		public void SetDefaultView(MobileObject obj, bool addViewItems = true)
		{
			// Clearing first also means CreateDefaultViewTab below gets its name from an empty tab
			// list, so earlier tab names do not affect it.
			this.ViewTabs.Clear();
			this.Style.Layout = null;
			this.StyleName = StyleName_Grid;

			ViewTab tab = this.CreateDefaultViewTab();
			this.ViewTabs.Add(tab);
			ViewSection section = tab.ViewSections.First();
			int xPos = 0;
			int yPos = 0;

			// These view types get a section with no layout at all, not the GridLayout that
			// CreateDefaultViewSection adds.
			if (this.ViewType == MobileObjectViewType.GridRow || this.ViewType == MobileObjectViewType.Ribbon || this.ViewType == MobileObjectViewType.Name)
			{
				section.Layouts.Clear();
			}

			if (obj.SystemName == MobileSystemObjectName.Navigator)
			{
				if (this.ViewType == MobileObjectViewType.Icon)
				{
					this.Style.Layout = new MobileStyleLayout()
					{
						HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Center,
						VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Center
					};
				}
				else if (this.ViewType == MobileObjectViewType.Tile)
				{
					ViewItemData vid;
					// Tile layouts are chosen by Name and then SubName. A Name outside the App and
					// Start tile names leaves the section empty, with no TailoringRule and no tile
					// style.
					switch (this.Name)
					{
						case MobileObjectView.DefaultView_Tile_App_Large:
							switch (this.SubName)
							{
								case MobileObjectView.DefaultView_Tile_Platform_Windows_Phone:
									this.SetupDefaultTile(section, 100, 130);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 100, MaxWidth = 100 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:Windows;Size:Small";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_Android:
									this.SetupDefaultTile(section, 100, 144);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 72, MaxWidth = 72 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:Android";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_iOS_iPhone:
									this.SetupDefaultTile(section, 100, 90);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 60, MaxWidth = 60 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:iOS;Size:Small";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_iOS_iPad:
									this.SetupDefaultTile(section, 180, 120);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 90, MaxWidth = 90 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:iOS;Size:Medium;Size:Large";
									break;

								default:
									// Default app tile: 240 wide and 240 * 3 / 4 = 180 high,
									// showing the image, the Name and the Description in three
									// positions one below the other.
									this.SetupDefaultTile(section, MobileObjectView.InteractiveTileWidth, MobileObjectView.InteractiveTileWidth * 3 / 4);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = InteractiveTileImageHeight, MaxWidth = InteractiveTileWidth } } });
									vid = new ViewItemData("Name", 0, 1);
									SetupDefaultTileText(vid, false);
									section.ViewItems.Add(vid);
									vid = new ViewItemData("Description", 0, 2);
									SetupDefaultTileText(vid, false);
									section.ViewItems.Add(vid);
									break;
							}
							break;

						case MobileObjectView.DefaultView_Tile_App_Wide:
							switch (this.SubName)
							{
								case MobileObjectView.DefaultView_Tile_Platform_Windows_Phone:
									this.SetupDefaultTile(section, 100, 130);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 100, MaxWidth = 100 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:Windows;Size:Small";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_Android:
									this.SetupDefaultTile(section, 100, 144);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 72, MaxWidth = 72 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:Android";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_iOS_iPhone:
									this.SetupDefaultTile(section, 100, 90);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 60, MaxWidth = 60 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:iOS;Size:Small";
									break;

								case MobileObjectView.DefaultView_Tile_Platform_iOS_iPad:
									this.SetupDefaultTile(section, 180, 120);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = 90, MaxWidth = 90 } } });
									vid = new ViewItemData("ShortName", 0, 1);
									SetupDefaultTileText(vid, true);
									section.ViewItems.Add(vid);
									this.TailoringRule = "Platform:iOS;Size:Medium;Size:Large";
									break;

								default:
									// Default wide app tile: 240 wide and 88 high. The image
									// height is InteractiveTileWideImageHeight (55), and only Name
									// follows it.
									this.SetupDefaultTile(section, MobileObjectView.InteractiveTileWidth, 88);
									section.ViewItems.Add(new ViewItemData("ImageName", 0, 0) { Style = { Layout = new MobileStyleLayout() { Height = InteractiveTileWideImageHeight, MaxWidth = InteractiveTileWidth } } });
									vid = new ViewItemData("Name", 0, 1);
									SetupDefaultTileText(vid, false);
									section.ViewItems.Add(vid);
									break;
							}
							break;

						case MobileObjectView.DefaultView_Tile_Start_Large:
							this.SetupDefaultTile_Start(section, tileWidth: 204, tileHeight: 204);
							break;

						case MobileObjectView.DefaultView_Tile_Start_Wide:
							this.SetupDefaultTile_Start(section, tileWidth: 204, tileHeight: 100);
							break;

						case MobileObjectView.DefaultView_Tile_Start_Medium:
							this.SetupDefaultTile_Start(section, tileWidth: 100, tileHeight: 100);
							break;

						case MobileObjectView.DefaultView_Tile_Start_Small:
							this.SetupDefaultTile_Start(section, tileWidth: 48, tileHeight: 48);
							break;

					}
				}
			}
			else if (this.ViewType == MobileObjectViewType.List)
			{
				// xPos here counts rows. Each key property goes on its own row (Row 0, 1, 2, ...),
				// read-only and with text selection turned off.
				foreach (var op in obj.KeyProperties)
				{
					section.ViewItems.Add(new ViewItemData() {
						PropertyName = op.Name,
						Style = { IsReadOnly = true },
						ViewHints = { new GridLayoutHint() { Row = xPos++ } },
						IsHeaderTextSelectionEnabled = false,
						IsDataTextSelectionEnabled = false,
					});
				}
			}
			else if (this.ViewType == MobileObjectViewType.Form || this.ViewType == MobileObjectViewType.Edit || this.ViewType == MobileObjectViewType.New || this.ViewType == MobileObjectViewType.AdvancedFilter)
			{
				// wrap is the number of items per line before the second counter moves on; 0
				// (AdvancedFilter) means never wrap. Example with wrap 8 and ten properties:
				// positions (0,0) to (7,0), then (0,1) and (1,1).
				int wrap = 0;
				if (this.ViewType == MobileObjectViewType.Form || this.ViewType == MobileObjectViewType.Edit || this.ViewType == MobileObjectViewType.New)
				{
					wrap = 8;
				}
				// A Form that also shows navigation paths puts four properties per line and moves
				// the paths onto a second tab.
				if (this.ViewType == MobileObjectViewType.Form && obj.NavigationPaths.Count > 0)
				{
					wrap = 4;
				}

				if (addViewItems)
				{
					var properties = obj.Properties;
					if (this.ViewType == MobileObjectViewType.AdvancedFilter)
					{
						properties = obj.FilterProperties;
					}
					foreach (var op in properties)
					{
						section.ViewItems.Add(new ViewItemData(op.Name, xPos++, yPos));
						if (wrap > 0 && xPos >= wrap)
						{
							xPos = 0;
							yPos++;
						}
					}
					// The navigation path tiles start from position zero on their own new tab, two
					// per line, each shown in the "Tile:App.Wide" style.
					if (this.ViewType == MobileObjectViewType.Form && obj.NavigationPaths.Count > 0)
					{
						wrap = 2;
						xPos = 0;
						yPos = 0;

						tab = this.CreateDefaultViewTab();
						this.ViewTabs.Add(tab);
						section = tab.ViewSections.First();

						foreach (var np in obj.NavigationPaths)
						{
							var vini = new ViewItemNavigationPath() {
								PathName = np.Name,
								ViewHints = { new GridLayoutHint() { Column = xPos++, Row = yPos } },
								StyleName = MobileObjectView.DefaultView_TilePrefix + MobileObjectView.DefaultView_Tile_App_Wide,
								tidDescription = "!DefaultTileDescription",

							};
							section.ViewItems.Add(vini);
							if (wrap > 0 && xPos >= wrap)
							{
								xPos = 0;
								yPos++;
							}
						}
					}
				}
			}
			else if (this.ViewType == MobileObjectViewType.GridRow)
			{
				// The first tab becomes the "Header" tab, and the columns go on a second tab whose
				// section has no layout.
				tab.Name = TabNameHeader;
				tab.tidDisplayName = "!Tab.GridHeader";

				tab = this.CreateDefaultViewTab();
				this.ViewTabs.Add(tab);
				section = tab.ViewSections.First();
				section.Layouts.Clear();

				if (addViewItems)
				{
					foreach (var op in obj.Properties)
					{
						var vid = new ViewItemData() {
							PropertyName = op.Name,
							IsReferenceNavigable = false,
							IsReferenceDeletable = false,
							IsHeaderTextSelectionEnabled = false,
							IsDataTextSelectionEnabled = false,
						};
						vid.UpdateStyleFromProperty(op);
						section.ViewItems.Add(vid);
					}
				}
			}
			else if (this.ViewType == MobileObjectViewType.Reference)
			{
				foreach (var op in obj.KeyProperties)
				{
					// Each key property gets its own position: yPos, passed as the first
					// coordinate, counts 0, 1, 2.
					section.ViewItems.Add(new ViewItemData(op.Name, yPos++, 0) { Style = { IsReadOnly = true } });
				}
			}
			else if (this.ViewType == MobileObjectViewType.Name)
			{
				foreach (var op in obj.KeyProperties)
				{
					// Puts a "= " text item between key properties, not before the first. Keys A
					// and B give A, "= ", B.
					if (section.ViewItems.Count > 0)
					{
						section.ViewItems.Add(new ViewItemText() { tidHeader = "= " });
					}
					section.ViewItems.Add(new ViewItemData(op.Name) { Style = { IsReadOnly = true } });
				}
			}

			// Create style objects
			foreach (var tb in this.ViewTabs)
			{
				foreach (var sc in tb.ViewSections)
				{
					foreach (ViewItemData vid in sc.ViewItems.OfType<ViewItemData>())
					{
						vid.SetDefault(obj, this);
					}
				}
			}
		}

		/// <summary>
		/// A Start tile sets both grid column width and row height to the tile size. It adds the
		/// image centered and bounded by the tile, then Description aligned to the top and Name
		/// aligned to the bottom, each with a margin of 4. All three items are created without
		/// position arguments.
		/// </summary>
		private void SetupDefaultTile_Start(ViewSection vs, int tileWidth, int tileHeight)
		{
			this.SetupDefaultTile(vs, tileWidth, tileHeight);

			vs.GetLayout<GridLayout>(true).DefaultRowDefinition = MobileGridLength.Create(tileHeight);

			var vid = new ViewItemData("ImageName");
			vid.Style.Layout = new MobileStyleLayout()
			{
				MaxHeight = tileHeight,
				MaxWidth = tileWidth,
				HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Center,
				VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Center,
			};
			vs.ViewItems.Add(vid);

			vid = new ViewItemData("Description");
			SetupDefaultTileText(vid, isCenter: false);
			// Must come after SetupDefaultTileText, which replaces Style.Layout and would discard
			// these settings.
			vid.Style.Layout.VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Top;
			vid.Style.Layout.TopMargin = 4;
			vs.ViewItems.Add(vid);

			vid = new ViewItemData("Name");
			SetupDefaultTileText(vid, isCenter: false);
			vid.Style.Layout.VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Bottom;
			vid.Style.Layout.BottomMargin = 4;
			vs.ViewItems.Add(vid);
		}

		/// <summary>
		/// Replaces any existing layout with margins of 4 on the left and right and stretched
		/// alignment. isCenter also centers the text, creating the text style first if it is
		/// missing.
		/// </summary>
		private static void SetupDefaultTileText(ViewItemData vid, bool isCenter = true)
		{
			vid.Style.Layout = new MobileStyleLayout()
			{
				LeftMargin = 4,
				RightMargin = 4,
				HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Stretch
			};
			if (isCenter)
			{
				if (vid.Style.Text == null)
				{
					vid.Style.Text = new MobileStyleText();
				}
				vid.Style.Text.TextAlignment = MobileStyleText.TextAlignmentEnum.Center;
			}
		}

		/// <summary>
		/// Sets the grid column width of the section and this view's own size to the tile size with
		/// margins of 2 on every side, and clears the colors so none are set on the tile.
		/// </summary>
		private void SetupDefaultTile(ViewSection vs, int tileWidth, int tileHeight)
		{
			vs.GetLayout<GridLayout>(true).DefaultColumnDefinition = MobileGridLength.Create(tileWidth);

			this.Style.Layout = new MobileStyleLayout()
			{
				Width = tileWidth,
				Height = tileHeight,
				LeftMargin = 2,
				TopMargin = 2,
				RightMargin = 2,
				BottomMargin = 2,
				HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Stretch,
				VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Stretch,
			};
			this.Style.Foreground = null;
			this.Style.Background = null;
		}
		#endregion

		#region // GetAvailablePropertyNames
		/// <summary>
		/// Returns the sorted property names that can be placed on this view. A Navigator tile gets
		/// a fixed set of four names, and a Settings Edit view gets the app parameters for
		/// this.Name (none if app is null). Any other view gets the object's properties, or its
		/// filter properties for filter view types, and the isValidDataItemProperty predicate
		/// applies only to this last case.
		/// </summary>
		public List<string> GetAvailablePropertyNames(MobileObject obj, MobileApplication app = null, Func<MobileObjectProperty, bool> isValidDataItemProperty = null)
		{
			List<string> pNames;

			if (this.ViewType == MobileObjectViewType.Tile
				&& obj.SystemName == MobileSystemObjectName.Navigator)
			{
				pNames = new List<string>() { "ImageName", "Name", "Description", "ShortName" };
			}
			else if (this.ViewType == MobileObjectViewType.Edit
				&& obj.SystemName == MobileSystemObjectName.Settings)
			{
				pNames = new List<string>();
				if (app != null)
				{
                    foreach (var p in app.GetParameters(this.Name))
					{
						pNames.Add(p.Name);
					}
				}
			}
			else
			{
				IEnumerable<MobileObjectProperty> props = obj.Properties;
				if (this.ViewType.IsFilterType())
				{
					props = obj.FilterProperties;
				}

				pNames = props
					.Where(prop => isValidDataItemProperty == null || isValidDataItemProperty(prop))
					.Select(prop => prop.Name)
					.ToList();
			}

			// Default string sort, so the fixed Navigator set comes back as Description,
			// ImageName, Name, ShortName.
			pNames.Sort();

			return pNames;
		}
		#endregion

		#region // Template
		/// <summary>
		/// Key made of Type, Name and SubName, in that order. IsTemplateKeyEqual parses a key and
		/// compares the same three values.
		/// </summary>
		public string TemplateKey
		{
			get
			{
				return Net.QueryString.Create(null)
					.SetValue("Type", this.ViewType)
					.SetValue(@"Name", this.Name)
					.SetValue(@"SubName", this.SubName)
					.ToString();
			}
		}

		public bool IsTemplateKeyEqual(string key)
		{
			var qs = Net.QueryString.Create(key);
			// Name or SubName must match exactly, including null against a missing value as the
			// QueryString indexer reports it.
			return qs["Type"] == this.ViewType.ToString()
				&& qs["Name"] == this.Name
				&& qs["SubName"] == this.SubName;
		}
		#endregion 

		#region // GetDefaultStyleName, GetAvailableStyles
		public List<string> GetAvailableStyles()
		{
			List<string> names = new List<string>()
			{
				StyleName_Grid,
				StyleName_GridView,
				StyleName_Tab
			};
			// After sorting the result is always Grid, GridView, Tab.
			names.Sort();

			return names;
		}

		public string GetDefaultStyleName()
		{
			switch (this.ViewType)
			{
				case MobileObjectViewType.Ribbon:
				case MobileObjectViewType.Icon:
				case MobileObjectViewType.Tile:
				case MobileObjectViewType.Name:
				{
					return StyleName_GridView;
				}
			}

			return StyleName_Grid;
		}
		#endregion

		#region // GetDisplayText
		/// <summary>
		/// Builds a one-line text for a data item from the data and text items of every section.
		/// Sections are separated by a "= " text item. Within a section that has a GridLayout,
		/// items are sorted by row and column and a "= " is inserted at each change of row. If no
		/// such items exist, the item's key values joined by spaces are used instead.
		/// </summary>
		public async Task<string> GetDisplayTextAsync(DataItem di)
		{
			System.Text.StringBuilder sb = new StringBuilder();

			var items = new List<ViewItem>();

			foreach (var vs in this.GetAllSections())
			{
				// The separator goes in only once an earlier section has contributed items, so a
				// leading empty section adds nothing.
				if (items.Count > 0)
				{
					items.Add(new ViewItemText() { tidHeader = "= " });
				}

				var si = vs.ViewItems
					.Where(vi => vi is ViewItemData || vi is ViewItemText)
					.ToList();

				// Without a grid layout the items stay in list order and no row separators are
				// added.
				if (vs.GetLayout<GridLayout>(false) == null)
				{
					items.AddRange(si);
				}
				else
				{
					GridLayout.Sort(si); // sort by Row and Column
					int rowNr = -1;
					foreach (var vi in si)
					{
						// An item with no grid hint is treated as having a new default hint, so it
						// sorts and compares by that hint's Row.
						GridLayoutHint gh = vi.GetViewHint<GridLayoutHint>(false) ?? new GridLayoutHint();
						// rowNr starts at -1 so that no separator comes before the first item.
						// Rows 0, 0, 1 give item, item, "= ", item.
						if (rowNr >= 0 && rowNr != gh.Row)
						{
							items.Add(new ViewItemText() { tidHeader = "= " });
						}
						rowNr = gh.Row;
						items.Add(vi);
					}
				}
			}

			if (items.Count == 0)
			{
				foreach (var v in await di.GetKeyValuesAsync().ConfigureAwait(false))
				{
					if (sb.Length > 0)
					{
						sb.Append(" ");
					}
					sb.Append(v);
				}
			}
			else
			{
				foreach (var vi in items)
				{
					string value;
					var vid = vi as ViewItemData;
					if (vid != null)
					{
						var ip = di.GetProperty(vid.PropertyName, false);
						if (ip == null)
						{
							// A data item whose property the data item lacks is skipped, so it
							// adds neither text nor a space.
							continue;
						}
						value = await ip.GetDisplayValueAsync(vid, false).ConfigureAwait(false);
					}
					else
					{
						var vit = vi as ViewItemText;
						if (vit == null)
						{
							continue;
						}
						// Without a MobileHost the value is null, and the separator is dropped by
						// the empty check below.
						value = di.MobileHost?.Translator[vit.tidHeader];
					}

					// Only non-empty values are joined, each pair with one space, so a missing
					// value never leaves a double space.
					if (!String.IsNullOrEmpty(value))
					{
						if (sb.Length > 0)
						{
							sb.Append(" ");
						}
						sb.Append(value);
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Only a Reference view produces text, and all other types return an empty string. It
		/// reads the first section of the first tab, which must exist, and writes property names,
		/// not data values, with text items translated through mh.
		/// </summary>
		public string GetDisplayText(MobileHost mh)
		{
			System.Text.StringBuilder sb = new StringBuilder();

			if (this.ViewType == MobileObjectViewType.Reference)
			{
				foreach (var vi in this.ViewTabs[0].ViewSections[0].ViewItems)
				{
					string value = null;
					var vid = vi as ViewItemData;
					if (vid != null)
					{
						value = vid.PropertyName;
					}
					else
					{
						var vit = vi as ViewItemText;
						if (vit != null)
						{
							value = mh.Translator[vit.tidHeader];
						}
					}

					if (!String.IsNullOrEmpty(value))
					{
						if (sb.Length > 0)
						{
							sb.Append(" ");
						}
						sb.Append(value);
					}
				}
			}

			return sb.ToString();
		}
		#endregion


		#region // CreateDefaultViewSection, CreateDefaultViewTab, CreateAndAddDefaultViewTab, GetFirstSection
		/// <summary>
		/// Yields every section of every tab in order. The index loops read Count on each pass, so
		/// a section added behind the current position during enumeration is still reached.
		/// </summary>
		private IEnumerable<ViewSection> GetAllSections()
		{
			for (int i = 0; i < this.ViewTabs.Count; i++)
			{
				var vt = this.ViewTabs[i];
				for (int j = 0; j < vt.ViewSections.Count; j++)
				{
					yield return vt.ViewSections[j];
				}
			}
		}

		/// <summary>
		/// Creates a section but does not add it anywhere. Its name comes from
		/// ClassExtensions.GetNextId over all existing section names with the "Section-" prefix,
		/// and it starts with one GridLayout.
		/// </summary>
		public ViewSection CreateDefaultViewSection(string tid = null)
		{
			var sc = new ViewSection()
			{
				Name = string.Intern(ClassExtensions.GetNextId(this.GetAllSections(), s => s.Name, "Section-")),
				tidDisplayName = tid,
				Layouts = { new GridLayout() }
			};
			return sc;
		}

		/// <summary>
		/// Creates a tab holding one new default section, but does not add it to ViewTabs.
		/// GetNextId only sees the tabs already in ViewTabs, which is why SetDefaultView adds each
		/// tab before creating the next.
		/// </summary>
		public ViewTab CreateDefaultViewTab(string tid = null, string tidSection = null)
		{
			var tb = new ViewTab()
			{
				Name = string.Intern(ClassExtensions.GetNextId(this.ViewTabs, i => i.Name, "Tab-")),
				tidDisplayName = tid,
				ViewSections = { this.CreateDefaultViewSection(tidSection) }
			};
			return tb;
		}

		public ViewTab CreateAndAddDefaultViewTab(string tid = null, string tidSection = null, int index = -1)
		{
			var tb = this.CreateDefaultViewTab(tid, tidSection);
			// A negative index appends. Otherwise List.Insert is used, which accepts 0 to Count
			// and throws ArgumentOutOfRangeException above Count.
			if (index < 0)
			{
				this.ViewTabs.Add(tb);
			}
			else
			{
				this.ViewTabs.Insert(index, tb);
			}
			return tb;
		}

		/// <summary>
		/// Never returns null. It creates and adds a tab if none exists, and a section if the first
		/// tab has none, so calling it can change the view.
		/// </summary>
		public ViewSection GetFirstSection()
		{
			var vt = this.ViewTabs.FirstOrDefault() ?? this.CreateAndAddDefaultViewTab();
			var vs = vt.ViewSections.FirstOrDefault();
			if (vs == null)
			{
				vs = this.CreateDefaultViewSection();
				vt.ViewSections.Add(vs);
			}
			return vs;
		}
		#endregion

		#region // IsEmpty
		public bool IsEmpty
		{
			// True when no tab has any section with an item. An empty ViewTabs list also counts as
			// empty.
			get { return this.GetAllViewItems().FirstOrDefault() == null; }
		}
        #endregion

        #region // HeaderViewName
        [DataMember]
		public string HeaderViewName { get; set; }
        #endregion

        #region // IsPivotTable, ConvertToPivotTable
        public bool IsPivotTable
		{
			get
			{
				// A pivot table is a GridRow view with a tab named "ColumnsSource" that holds at
				// least one item in some section.
				return this.ViewType == MobileObjectViewType.GridRow
					&& this.ViewTabs.Any(vt => vt.Name == TabNameColumnsSource && vt.ViewSections.Any(vs => vs.ViewItems.Count > 0));
			}
		}
		/// <summary>
		/// Adds an empty "ColumnsSource" tab with no section layout to a GridRow view, and throws
		/// for any other view type.
		/// </summary>
		public void ConvertToPivotTable()
		{
			if (this.ViewType != MobileObjectViewType.GridRow)
			{
				throw new InvalidOperationException(string.Format("Cannot convert '{0}' to PivotTable", this.ViewType));
			}

			// The new tab starts with no items, so IsPivotTable stays false until items are added
			// to it.
			if (this.IsPivotTable)
			{
				// is already pivot table
				return;
			}

			var vt = this.CreateDefaultViewTab();
			vt.Name = TabNameColumnsSource;
			vt.tidDisplayName = "!Tab.ColumnsSource";

			// Inserts before the last tab. With the Header and column tabs from SetDefaultView
			// (Count 2) the index is 1, giving Header, ColumnsSource, columns. With no tabs the
			// index becomes 0.
			int idxInsert = this.ViewTabs.Count - 1;
			if (idxInsert < 0)
			{
				idxInsert = 0;
			}
			this.ViewTabs.Insert(idxInsert, vt);

			vt.ViewSections.First().Layouts.Clear();
		}

#endregion

		#region // SupplementRibbonWithStandardActions
		/// <summary>
		/// Appends a button for each of the four standard menu names that the list does not already
		/// hold, in the fixed order Undo, Update, Delete, More. A list that already has the Delete
		/// button gains Undo, Update and More, and calling it twice adds nothing the second time.
		/// </summary>
		public static void SupplementRibbonWithStandardActions(List<ViewItem> sectionItems)
		{
			SupplementRibbonWithStandardAction(@"@System.Undo");
			SupplementRibbonWithStandardAction(@"@System.Update");
			SupplementRibbonWithStandardAction(@"@System.Delete");
			SupplementRibbonWithStandardAction(@"@System.More");

			void SupplementRibbonWithStandardAction(string name)
			{
				if (sectionItems.OfType<ViewItemButton>().Any(vib => vib.MenuName == name))
				{
					return;
				}

				sectionItems.Add(new ViewItemButton() { MenuName = name });
			}
		}
		#endregion

		#region // ReplaceViewItem
		/// <summary>
		/// Replace ViewItem in collection ViewTab.ViewSections.ViewItems.
		/// </summary>
		/// <param name="viOld">Sample: ViewItemData</param>
		/// <param name="viNew">Sample: ViewItemButton</param>
		public void ReplaceViewItem(ViewItem viOld, ViewItem viNew)
		{
			// IndexOf finds only the first equal item in each section, but every section of every
			// tab is searched, so each section that holds viOld has that item replaced at the same
			// position.
			foreach (var vt in this.ViewTabs)
			{
				foreach (var vs in vt.ViewSections)
				{
					var idx = vs.ViewItems.IndexOf(viOld);
					if (idx >= 0)
					{
						vs.ViewItems.RemoveAt(idx);
						vs.ViewItems.Insert(idx, viNew);
					}
				}
			}
		}
        #endregion

		#region // ChangeTranslationId
		/// <summary>
		/// map is called on every tab and section display name and on the header of every headered
		/// item, including null values, and its result replaces the old one.
		/// </summary>
		public void ChangeTranslationId(Func<string, string> map)
		{
			foreach (var vt in this.ViewTabs)
			{
				vt.tidDisplayName = map(vt.tidDisplayName);
				foreach (var vs in vt.ViewSections)
				{
					vs.tidDisplayName = map(vs.tidDisplayName);

					foreach (var hvi in vs.ViewItems.OfType<HeaderedViewItem>())
					{
						hvi.tidHeader = map(hvi.tidHeader);
					}
				}
			}
		}
		#endregion

		#region // GetViewItemDataAsync
		public Task<ViewItemData> GetViewItemDataAsync(string propertyName, DataItem di = null)
		{
			return this.GetViewItemDataAsync(propertyName, di, null);
		}
		/// <summary>
		/// Looks for the first data item bound to propertyName in this view's own items. Only when
		/// none is found and di is given does it search the partial views, in order and skipping
		/// designer ones, through the views that di returns.
		/// </summary>
		private async Task<ViewItemData> GetViewItemDataAsync(string propertyName, DataItem di, List<MobileObjectView> knownViews)
		{
			ViewItemData vid = this.GetAllViewItems()
				.OfType<ViewItemData>()
				.FirstOrDefault(vi => vi.PropertyName == propertyName);

			if (vid != null || di == null)
			{
				return vid;
			}
			// knownViews is shared by the whole search, so a cycle such as A includes B includes A
			// ends with null at the second A. Any view already searched in an earlier branch is
			// also not searched again.
			if (knownViews != null && knownViews.Contains(this))
			{
				// recursive reference: partial tailoring include itself
				return null;
			}
			knownViews = knownViews ?? new List<MobileObjectView>();
			knownViews.Add(this);

			foreach (var vi in this.GetAllViewItems().OfType<ViewItemPartialView>())
			{
				if (vi.IsDesigner)
				{
					continue;
				}

				var pView = await di.GetViewAsync(vi.ViewType, vi.ViewName).ConfigureAwait(false);
				if (pView == null)
				{
					continue;
				}

				vid = await pView.GetViewItemDataAsync(propertyName, di, knownViews).ConfigureAwait(false);
				if (vid != null)
				{
					break;
				}
			}

			return vid;
		}
		#endregion
		
		/// <summary>
		/// The initializers match the DefaultValue attributes. An object created by
		/// DataContractSerializer skips initializers, so a member absent from the data keeps the
		/// default of its type; for IsNotificationVisible that is false.
		/// </summary>
		[DataMember]
		[DefaultValue(ItemLocation.Top)]
		public ItemLocation TabPanelLocation { get; set; } = ItemLocation.Top;

		[DataMember]
		[DefaultValue(MobileStyleText.TextAlignmentEnum.Left)]
		public MobileStyleText.TextAlignmentEnum TabPanelAlignment { get; set; } = MobileStyleText.TextAlignmentEnum.Left;

		[DataMember]
		[DefaultValue(true)]
		public bool IsNotificationVisible { get; set; } = true;
	}
}
