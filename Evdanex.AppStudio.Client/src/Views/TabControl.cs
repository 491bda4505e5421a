/*
 * Displays a tab strip and a content area and keeps both in step with the observable Items
 * collection of TabItem objects. ItemsChanged reconciles Items into four parallel lists and the
 * header grid's columns through Insert, RemoveAt and Move, and each of these must change every
 * list at the same index. Selection passes through SelectedIndex, which GetValidIndex clamps to a
 * visible tab. A delayed aggregator then builds the tab's content on first use and shows only that
 * child of the content grid. When headers are not justified, StartTab scrolls the strip, and two
 * more aggregators show or hide the left and right arrow buttons as widths and visibility change.
 */
namespace Evdanex.AppStudio.Client.Views
{
	using Client.Extensions;
	using Client.Layouts;
	using Client.Views.Common;
	using Evdanex.AppStudio.Extensions;
	using Model;
	using Runtime;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reactive.Linq;
	using Xamarin.Forms;
	using static Model.MobileStyleText;
	using static Evdanex.AppStudio.Client.Views.Common.LayoutSettings;
	using System.Reactive.Disposables;
	using System.Collections.ObjectModel;
	using System.Reactive.Subjects;
	using Evdanex.AppStudio.Threading;

	public class TabControl : ContentView
	{
		/// <summary>
		/// Parallel to _items, _headers, _headersBoxes and _pTabs.Children: index i in each refers
		/// to the same tab.
		/// </summary>
		private readonly List<TabItem> _tabItems = new List<TabItem>();

		/// <summary>
		/// Built content per tab; null means it is not built yet or was dropped after the TabItem's
		/// Content changed.
		/// </summary>
		private readonly List<Xamarin.Forms.View> _items = new List<Xamarin.Forms.View>();

		/// <summary>
		/// The view that header styles are applied to: the Label inside an ActionBox header,
		/// otherwise the header view itself.
		/// </summary>
		private readonly List<Xamarin.Forms.View> _headers = new List<Xamarin.Forms.View>();

		/// <summary>
		/// The tappable box around each header; tapping it selects that box's current index.
		/// </summary>
		private readonly List<ActionBox> _headersBoxes = new List<ActionBox>();

		/// <summary>
		/// IsVisible subscriptions for every tab, cleared and recreated on each ItemsChanged run.
		/// </summary>
		private CompositeDisposable _tabsIsVisible = new CompositeDisposable();

		/// <summary>
		/// Holds each tab's Content-change subscription; it is disposed when the tab is removed.
		/// </summary>
		private readonly Dictionary<TabItem, SerialDisposable> _contentSubscriptions = new Dictionary<TabItem, SerialDisposable>();

		private readonly MobileHost _mh;

		/// <summary>
		/// Set between BeginBatchItemsUpdate and EndBatchItemsUpdate so that collection changes do
		/// not trigger a reconcile each time.
		/// </summary>
		private bool _duringBatchItemsUpdate;

		public MobileStyle TabStyle
		{
			get
			{
				if (_tabStyle == null)
				{
					_tabStyle = GetTabStyle("TabHeader");
				}
				return _tabStyle;
			}
			set
			{
				_tabStyle = GetTabStyle("TabHeader", value);
			}
		}
		public MobileStyle SelectedTabStyle
		{
			get {
				if (_selectedTabStyle == null)
				{
					_selectedTabStyle = GetTabStyle("SelectedTabHeader");
				} 
				return _selectedTabStyle;
			}
			set {
				_selectedTabStyle = GetTabStyle("SelectedTabHeader", value);
			}
		}

		public DataItem DataItemForStyle { get; set; }

		public ObservableCollection<TabItem> Items { get; }

		/// <summary>
		/// Collects the theme style named by defaultStyleName, or by the application style's
		/// BasedOn, then the application's Tab view style, then the theme style named by
		/// ms.BasedOn, then ms itself, and passes them to Merge in that order.
		/// </summary>
		private MobileStyle GetTabStyle(string defaultStyleName, MobileStyle ms = null)
		{
			MobileStyle styleInit = null;
			var theObject = _mh.Application.GetObject(MobileSystemObjectName.Tab);
			var viewTab = theObject?.GetView(MobileObjectViewType.View);
			if (viewTab != null)
			{
				if (defaultStyleName == "TabHeader")
				{
					styleInit = viewTab.TabStyle;
				}
				if (defaultStyleName == "SelectedTabHeader")
				{
					styleInit = viewTab.SelectedTabStyle;
				}
				styleInit?.Prepare(_mh);
			}
			// A BasedOn on the application's Tab style replaces the default theme style name that
			// is looked up below.
			if (styleInit?.BasedOn != null)
			{
				defaultStyleName = styleInit.BasedOn;
			}
			var style = _mh.CurrentTheme.Styles[defaultStyleName];
			MobileStyle styleFromTheme = null;
			if (ms?.BasedOn != null)
			{
				styleFromTheme = _mh.CurrentTheme.Styles[ms.BasedOn];
			}
			ms?.Prepare(_mh);
			ms = MobileStyle.Merge(style, styleInit, styleFromTheme, ms);
			return ms;
		}

		public TabControl(MobileHost mh, ScrollSettings scrollSettings, bool isDesigner = false,
				ItemLocation tabPaneLocation = ItemLocation.Top, TextAlignmentEnum tabPanelAlignment = TextAlignmentEnum.Center)
		{
			_mh = mh;
			ScrollSettings = scrollSettings;
			_isDesigner = isDesigner;
			_tabPanelAlignment = tabPanelAlignment;
			var gMain = new SmartGrid();
			gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = scrollSettings.ColumnWidth });
			Content = gMain;
			var container = new SmartGrid();
			var gTabs = new SmartGrid();
			gTabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// With Justify the header column is star-sized so the tabs fill the width; otherwise
			// it uses the configured column width.
			gTabs.ColumnDefinitions.Add(new ColumnDefinition { Width = tabPanelAlignment == TextAlignmentEnum.Justify ? GridLength.Star : scrollSettings.ColumnWidth});
			gTabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			gTabs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			MobileButton bTabLeft = null;
			// The arrow buttons exist only without Justify; every lambda that touches them first
			// checks the alignment, because they stay null under Justify.
			if (tabPanelAlignment != TextAlignmentEnum.Justify)
			{
				bTabLeft = new MobileButton
				{
					SystemImage = SystemImage.MoveLeft,
					IsSquare = true,
					IsVisible = false,
					ItemSize = 32,
					VerticalOptions = LayoutOptions.Center,
					Command = DelegateCommand.CreateWeak(_ =>
					{
						// Scrolls the strip back one tab; the StartTab setter schedules the
						// visibility refresh.
						var i = StartTab;
						if (i > 0)
						{
							StartTab = i - 1;
						}
					})
				};
				gTabs.Children.Add(bTabLeft);
			}
			_pTabs = new SmartGrid { IgnoreUnusedStarSize = true };
			// This condition holds only for Justify.
			if (tabPanelAlignment != TextAlignmentEnum.Center && tabPanelAlignment == TextAlignmentEnum.Justify)
			{
				_pTabs.HorizontalOptions = LayoutOptions.Fill;
			}
			else
			{
				_pTabs.HorizontalOptions = LayoutOptions.Start;
			}
			_pTabs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			_pTabs.SetColumn(1);
			gTabs.Children.Add(_pTabs);

			MobileButton bTabRight = null;
			if (tabPanelAlignment != TextAlignmentEnum.Justify)
			{
				bTabRight = new MobileButton
				{
					SystemImage = SystemImage.MoveRight,
					IsSquare = true,
					IsVisible = false,
					ItemSize = 32,
					VerticalOptions = LayoutOptions.Center,
					Command = DelegateCommand.CreateWeak(_ =>
					{
						var i = StartTab;
						// Stops scrolling once StartTab reaches the last tab.
						if (i + 1 < _items.Count)
						{
							StartTab = i + 1;
						}
					})
				};
				bTabRight.SetColumn(2);
				gTabs.Children.Add(bTabRight);
			}


			// Top puts headers in row 0 and content in row 1, and Bottom reverses them; any other
			// location adds no header strip at all.
			switch (tabPaneLocation)
			{
				case ItemLocation.Top:
					gMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					gMain.Children.Add(gTabs);
					gMain.RowDefinitions.Add(new RowDefinition { Height = scrollSettings.RowHeight });
					container.SetRow(1);
					gMain.Children.Add(container);
					break;
				case ItemLocation.Bottom:
					gMain.RowDefinitions.Add(new RowDefinition { Height = scrollSettings.RowHeight });
					gMain.Children.Add(container);
					gMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					gTabs.SetRow(1);
					gMain.Children.Add(gTabs);
					break;
				default:
					gMain.RowDefinitions.Add(new RowDefinition { Height = scrollSettings.RowHeight });
					gMain.Children.Add(container);
					break;
			}



			// Measures the strip's unconstrained width plus the left button when it is shown. If
			// the total exceeds the header grid, tabs are cut off on the right. Example: strip
			// 500, button 32, grid 400 gives 532 > 400, so the right arrow shows.
			var dtaItemsSizeChange = DelayedTaskAggregator.CreateSizeChanged(() =>
			{
				if (_tabPanelAlignment != TextAlignmentEnum.Justify)
				{
					var showRightButton = false;
					if (StartTab + 1 < _items.Count)
					{
						var width = _pTabs.Measure(double.PositiveInfinity, double.PositiveInfinity).Request.Width;
						if (bTabLeft.IsVisible)
						{
							width += bTabLeft.Width;
						}
						showRightButton = width > gTabs.Width;
					}
					bTabRight.IsVisible = showRightButton;
				}
			}, TimeSpan.FromMilliseconds(200));

			// Applies header styles for the selection and then swaps content. An out-of-range
			// index hides every content view; otherwise content is built if missing or if the tab
			// asks to rebuild it every time.
			_dtaTapItemChange = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), () =>
			{
				int index = SelectedIndex;
				SetHeaderStyles(index);
				if (index < 0 || index >= _items.Count)
				{
					foreach (var child in container.Children)
					{
						child.IsVisible = false;
					}
				}
				else
				{
					var cv = _items[index];
					var ti = _tabItems[index];
					if (cv == null || ti.AlwaysRebuildContent)
					{
						if (cv != null)
						{
							container.Children.Remove(cv);
						}
						cv = ti.Content();
						_items[index] = cv;
						// One SerialDisposable per tab, so assigning Disposable replaces that
						// tab's previous Content subscription.
						if (!_contentSubscriptions.TryGetValue(ti, out var sd))
						{
							sd = new SerialDisposable();
							sd.Stick(ti);
							_contentSubscriptions[ti] = sd;
						}
						// When the tab's Content changes, the built view is removed and its slot
						// nulled, and the aggregator runs again so a selected tab rebuilds.
						sd.Disposable = ti.SubscribeToPropertyChanged(nameof(TabItem.Content), () =>
						{
							container.Children.Remove(cv);
							int ii = _tabItems.IndexOf(ti);
							if (ii >= 0)
								_items[ii] = null;
							_dtaTapItemChange.Execute();
						});
					}
					// Built views stay in the container and only the current one is visible; cv is
					// added only the first time it is shown.
					bool contains = false;
					foreach (var child in container.Children)
					{
						var v = (VisualElement)child;
						bool isCurrent = v == cv;
						v.IsVisible = isCurrent;
						if (isCurrent)
						{
							contains = true;
						}
					}
					if (!contains)
					{
						container.Children.Add(cv);
					}
				}
			}, true);
			// Clamps StartTab to the last index. Setting it reschedules this aggregator through
			// the setter, so this pass returns early.
			_dtaItemsVisibilityChange = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), () =>
			{
				if (_tabPanelAlignment != TextAlignmentEnum.Justify)
				{
					var start = StartTab;
					if (start >= _items.Count)
					{
						start = Math.Max(0, _items.Count - 1);
						if (StartTab != start)
						{
							StartTab = start;
							return;
						}
					}
					// The left arrow is shown only when a visible tab lies before StartTab.
					var hasHiddenTabs = false;
					for (int i = 0; i < start; i++)
					{
						if (_tabItems[i].IsVisible)
						{
							hasHiddenTabs = true;
							break;
						}
					}
					bTabLeft.IsVisible = hasHiddenTabs;
					for (int i = 0; i < _items.Count; i++)
					{
						// Headers before StartTab are hidden so the strip begins at StartTab.
						_pTabs.Children[i].IsVisible = i >= start;
					}
					dtaItemsSizeChange.Execute();
				}
			}, true);
			if (_items.Count > 0)
			{
				_dtaItemsVisibilityChange.Execute();
			}
			_pTabs.SizeChanged += (s, e) => dtaItemsSizeChange.Execute();
			gTabs.SizeChanged += (s, e) => dtaItemsSizeChange.Execute();
			// Each change reconciles at once unless a batch update is in progress.
			Items = new ObservableCollection<TabItem>();
			Items.SubscribeToCollectionChanged(e =>
			{
				if (!_duringBatchItemsUpdate)
				{
					ItemsChanged();
				}
			}).Stick(this);
			ItemsChanged();
		}

		/// <summary>
		/// Batches cannot nest: a second Begin throws, and so does End without a Begin. End
		/// performs a single reconcile.
		/// </summary>
		public void BeginBatchItemsUpdate()
		{
			if (_duringBatchItemsUpdate)
			{
				throw new InvalidOperationException();
			}
			_duringBatchItemsUpdate = true;
		}
		public void EndBatchItemsUpdate()
		{
			if (!_duringBatchItemsUpdate)
			{
				throw new InvalidOperationException();
			}
			_duringBatchItemsUpdate = false;
			ItemsChanged();
		}

		/// <summary>
		/// The selected header also gets SelectedTabStyle merged on top. Newly inserted indexes are
		/// styled with WasInit false, and a visibility set by the style goes to the TabItem except
		/// in designer mode.
		/// </summary>
		private void SetHeaderStyles(int index, List<int> inserted = null)
		{
			for (int i = 0; i < _headers.Count; i++)
			{
				var v = _headers[i];
				var ab = _headersBoxes[i];
				var ti = _tabItems[i];
				var ms = i == index ? MobileStyle.Merge(TabStyle, ti.TabStyle, SelectedTabStyle) : MobileStyle.Merge(TabStyle, ti.TabStyle);
				new Client.Extensions.StyleBinding(v) { WasInit = inserted == null || !inserted.Contains(i), SetIsVisibleAction = isVisible =>
				{
					if (_isDesigner)
						return;
					ti.IsVisibleFromStyle = isVisible;
				}, BackgroundView = ab, OnReady = () => ti.SetIsReady() }.ApplyStyle(ms, DataItemForStyle);
			}
		}

		protected ScrollSettings ScrollSettings { get; }

		/// <summary>
		/// Removal walks backward so that indexes still to be visited stay valid. The forward pass
		/// then moves or inserts each item into its target slot. Example: tabs [A,B,C] and Items
		/// [C,A]: B is removed, giving [A,C]; C is found at 1 and moved to 0, and A is already at
		/// 1.
		/// </summary>
		private void ItemsChanged()
		{
			var items = new List<TabItem>(Items);
			_tabsIsVisible.Clear();
			var reselect = false;

			var selectedIndex = SelectedIndex;
			for (int i = _tabItems.Count - 1; i >= 0; i--)
			{
				var tabItem = _tabItems[i];
				if (!items.Contains(tabItem))
				{
					RemoveAt(i);
					if (selectedIndex == i)
						reselect = true;
				}
			}
			var inserted = new List<int>();
			for (int i = 0; i < items.Count; i++)
			{
				var ti = items[i];
				// When a tab's visibility changes, its header box follows, the selection moves off
				// the tab if it is now hidden, and the strip refreshes.
				_tabsIsVisible.Add(ti.SubscribeToPropertyChanged(nameof(TabItem.IsVisible), () =>
				{
					int ii = _tabItems.IndexOf(ti);
					if (ii >= 0)
						_headersBoxes[ii].IsVisible = ti.IsVisible;
					ValidateSelectedIndex();
					_dtaItemsVisibilityChange.Execute();
				}));

				int j = _tabItems.IndexOf(ti);
				if (j != i)
				{
					if (j == selectedIndex || i == selectedIndex)
						reselect = true;
					if (j == -1)
					{
						Insert(i, ti);
						inserted.Add(i);
					}
					else
					{
						// An item found before i is already placed, so it occurs twice in Items.
						// For example, Items [A,A] finds A at 0 when i is 1 and throws.
						if (j < i)
						{
							throw new InvalidOperationException("Can't place the same TabItem");
						}
						Move(j, i);
					}
				}
			}
			// Reselection runs the old index through validation and forces a content refresh. With
			// no selection and some tabs, setting -1 lets GetValidIndex choose 0 unless
			// AllowNoTabSelected.
			if (reselect)
			{
				SelectedIndex = selectedIndex;
				_dtaTapItemChange.Execute();
			}
			else if (selectedIndex < 0 && Count > 0)
			{
				SelectedIndex = -1;
			}
			// Only newly inserted headers need their first styling here.
			if (inserted.Count > 0)
			{
				SetHeaderStyles(SelectedIndex, inserted);
			}
		}

		/// <summary>
		/// Reruns GetValidIndex so a selection on a tab that is now hidden moves to a visible
		/// neighbour.
		/// </summary>
		private void ValidateSelectedIndex()
		{
			var v = SelectedIndex;
			if (v >= 0)
			{
				var p = GetValidIndex(v);
				if (p != v)
				{
					SelectedIndex = p;
				}
			} else
			{
				var p = GetValidIndex(-1);
				if (p != v)
				{
					SelectedIndex = p;
				}
			}
		}

		/// <summary>
		/// Returns the view placed in the header cell, while _headers[i] receives the inner Label
		/// of an ActionBox for styling.
		/// </summary>
		protected virtual Xamarin.Forms.View OnCreateTabHeader(int i, TabItem ti)
		{
			var view = ti.GetHeaderView();
			var v = view;
			var ab = view as ActionBox;
			if (ab != null)
			{
				var l = ab.Content as Label;
				if (l != null)
					v = l;
			}
			_headers[i] = v;
			return view;
		}

		/// <summary>
		/// Grid columns are reassigned after every insert, remove or move so column n holds the
		/// header at list index n.
		/// </summary>
		private void RepairGridIndexes()
		{
			for (int i = 0; i< _pTabs.Children.Count; i++)
			{
				_pTabs.Children[i].SetColumn(i);
			}
		}

		/// <summary>
		/// Null placeholders go into every parallel list first so that OnCreateTabHeader can write
		/// _headers[i].
		/// </summary>
		private void Insert(int i, TabItem ti)
		{
			_tabItems.Insert(i, ti);
			_items.Insert(i, null);
			_headers.Insert(i, null);
			_headersBoxes.Insert(i, null);
			var view = OnCreateTabHeader(i, ti);
			
			var p = new SmartGrid();
			p.Margin = new Xamarin.Forms.Thickness(8, 2, 8, 2);
			var g = p;
			int row = 0, col = 0;
			var star = GridLength.Auto;
			if (_tabPanelAlignment == TextAlignmentEnum.Justify)
			{
				star = GridLength.Star;
			}
			// Without an image, or with Center, the header sits alone in a single cell. Example:
			// with Left the image goes in column 0 and the header in column 1.
			if (ti.Image != null && ti.ImageLocation != ItemLocation.Center)
			{
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var img = new Image { Source = ti.Image, HeightRequest = ti.ImageHeight.ToFiniteNumber(24), WidthRequest = ti.ImageWidth.ToFiniteNumber(24), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };

				switch (ti.ImageLocation)
				{
					case ItemLocation.Left:
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
						img.Margin = new Xamarin.Forms.Thickness(0, 0, ti.ImageSpacing, 0);
						col = 1;
						break;
					case ItemLocation.Right:
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
						img.Margin = new Xamarin.Forms.Thickness(ti.ImageSpacing, 0, 0, 0);
						img.SetColumn(1);
						break;
					case ItemLocation.Top:
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
						g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
						img.Margin = new Xamarin.Forms.Thickness(0, 0, 0, ti.ImageSpacing);
						row = 1;
						break;
					case ItemLocation.Bottom:
						g.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
						g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
						img.Margin = new Xamarin.Forms.Thickness(0, ti.ImageSpacing, 0, 0);
						img.SetRow(1);
						break;
				}
				g.Children.Add(img);
			}
			view.SetColumn(col);
			view.SetRow(row);
			g.Children.Add(view);
			var ab = new ActionBox(null)
			{
				Content = g,
				IsVisible = ti.IsVisible
			};
			// The index is looked up at tap time rather than captured, because tabs can move after
			// creation.
			ab.Command = DelegateCommand.CreateWeak(_ => 
			{
				SelectedIndex = _headersBoxes.IndexOf(ab);
			});
			_headersBoxes[i] = ab;

			if (view is ActionBox pp)
			{
				ab.ContextCommand = pp.ContextCommand;
				ab.ContextCommandParameter = pp.ContextCommandParameter;
			}
			Xamarin.Forms.View vv;
			// Without Justify each box is wrapped in a SmartGrid, and the wrapper is what StartTab
			// hides and shows.
			if (_tabPanelAlignment != TextAlignmentEnum.Justify)
			{
				vv = new SmartGrid() { Content = ab };
			}
			else
			{
				vv = ab;
			}
			_pTabs.ColumnDefinitions.Insert(i, new ColumnDefinition { Width = star });
			_pTabs.Children.Insert(i, vv);
			RepairGridIndexes();
		}

		/// <summary>
		/// The Content subscription is disposed first, and then the same index is removed from
		/// every list.
		/// </summary>
		private void RemoveAt(int i)
		{
			if (_contentSubscriptions.Remove(_tabItems[i], out var sd))
				sd.Dispose();
			_tabItems.RemoveAt(i);
			_items.RemoveAt(i);
			_headers.RemoveAt(i);
			_headersBoxes.RemoveAt(i);
			_pTabs.ColumnDefinitions.RemoveAt(i);
			_pTabs.Children.RemoveAt(i);
			RepairGridIndexes();
		}

		/// <summary>
		/// _tabItems holds TabItem rather than View, so it cannot use the generic Move helper.
		/// </summary>
		private void Move(int from, int to)
		{
			var ti = _tabItems[from];
			_tabItems.RemoveAt(from);
			_tabItems.Insert(to, ti);
			Move(_items, from, to);
			Move(_headers, from, to);
			Move(_headersBoxes, from, to);
			Move(_pTabs.Children, from, to);
			RepairGridIndexes();
		}

		private static void Move<T>(IList<T> views, int from, int to)
			where T : Xamarin.Forms.View
		{
			var v = views[from];
			views.RemoveAt(from);
			views.Insert(to, v);
		}

		/// <summary>
		/// Index of the first header shown in the strip.
		/// </summary>
		private int StartTab
		{
			get { return _startTab; }
			set
			{
				if (_startTab != value)
				{
					_startTab = value;
					_dtaItemsVisibilityChange.Execute();
				}
			}
		}

		/// <summary>
		/// An in-range value is kept. Otherwise the result is 0 when tabs exist and
		/// AllowNoTabSelected is false, and -1 if not. A hidden choice is replaced by the next
		/// visible tab, then the previous one, else -1. Example: three tabs with tab 1 hidden turns
		/// 1 into 2.
		/// </summary>
		private int GetValidIndex(int value)
		{
			int v;
			if (value >= 0 && value < _items.Count)
			{
				v = value;
			} else if (!AllowNoTabSelected && _items.Count > 0)
			{
				v = 0;
			} else
			{
				v = ValidStartIndex;
			}
			if (v >= 0)
			{
				if (!_tabItems[v].IsVisible)
				{
					for (int i = v + 1; i < _tabItems.Count; i++)
					{
						if (_tabItems[i].IsVisible)
						{
							return i;
						}
					}
					for (int i = v - 1; i >= 0; i--)
					{
						if (_tabItems[i].IsVisible)
						{
							return i;
						}
					}
					return ValidStartIndex;
				}
			}
			return v;
		}
		public int SelectedIndex
		{
			get
			{
				return _selectedIndex;
			}
			set
			{
				var index = GetValidIndex(value);

				if (SelectedIndex != index)
				{
					_selectedIndex = index;
					_dtaTapItemChange.Execute();
				}
				// Publishes on every assignment, even when the index is unchanged.
				_whenSelectedIndexChanged.OnNext(index);
			}
		}

		public bool AllowNoTabSelected { get; set; }

		public int Count
		{
			get
			{
				return _items.Count;
			}
		}

		public IObservable<int> WhenSelectedIndexChanged { get { return _whenSelectedIndexChanged; } }

		/// <summary>
		/// -1 means no tab is selected.
		/// </summary>
		private const int ValidStartIndex = -1;

		private readonly DelayedTaskAggregator _dtaItemsVisibilityChange;

		private readonly DelayedTaskAggregator _dtaTapItemChange;

		private int _startTab;

		private readonly SmartGrid _pTabs;

		private int _selectedIndex = ValidStartIndex;

		private readonly Subject<int> _whenSelectedIndexChanged = new Subject<int>();

		private readonly bool _isDesigner;

		private MobileStyle _tabStyle;

		private MobileStyle _selectedTabStyle;

		private TextAlignmentEnum _tabPanelAlignment;
	}
}
