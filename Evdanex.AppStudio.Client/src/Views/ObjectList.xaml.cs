/*
 * Shows the records of an ObjectListViewModel as a Xamarin.Forms list, tile grid, tree, data grid
 * or schedule, and turns taps and keyboard modifiers into selection. When the binding context
 * changes, the control subscribes to the new view model; its data-loading event binds the model,
 * and BuildScrollView picks a layout and hands the items to a ListVirtualizer or a
 * LayoutViewSynchronization, with BuildViewItemAsync or BuildViewItemForDataGrid as item builders.
 * Taps go through OnTapAction into OnInverseItemSelected, which marks the item and collects it in
 * _eCache; a 250 ms aggregator then passes it to the view model and to WhenDataItemSelected.
 * Scroll and size changes page in more data through LoadMoreInScrollView, and item view models are
 * cached per item until the next rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Tailor = Evdanex.AppStudio.Runtime.Tailor;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ObjectList : ContentView, IViewItem
	{
		/// <summary>
		/// Payload published through WhenDataItemSelected. DataItem is null when subscribers are
		/// told to drop the current record, as ViewModelDataLoading does before rebinding.
		/// </summary>
		public class DataItemSelectedArgs
		{
			public DataItem DataItem { get; set; }

			/// <summary>
			/// Set only by OnWhenDataItemTapped, from the user-action flag of the latest selection;
			/// OnWhenDataItemSelected leaves it false.
			/// </summary>
			public bool IsInteractive { get; set; }

			/// <summary>Multiple when the list selects several records at once.</summary>
			public DataItemSelectionMode DesignationType { get; set; }
		}

		/// <summary>
		/// Default view type for item views that BuildViewItemAsync builds when no
		/// DataTemplateSelector result applies; applyDataTemplate overwrites it when the view
		/// model's ViewItem is a ViewItemData.
		/// </summary>
		public MobileObjectViewType ViewType { get; set; } = MobileObjectViewType.List;

		/// <summary>
		/// When set, rows are built by BuildViewItemForDataGrid inside a horizontally scrolling
		/// grid with a header row, and BuildViewItemAsync refuses to run.
		/// </summary>
		public DataGrid DataGrid { get; set; }

		/// <summary>
		/// Shift and Ctrl multi-selection in OnTapAction is honoured only for the main list.
		/// </summary>
		public bool IsMainList { get; set; }

		// Cache koji pamti da ne moramo praviti nove ItemViewModel pri svakom rebuildu liste
		private readonly Dictionary<object, ItemViewModel> _cacheItemViewModel = new Dictionary<object, ItemViewModel>();

		/// <summary>
		/// Receives the root's size on every size change and reports whether the frame counts as
		/// small; a flip of that flag rebuilds the schedule.
		/// </summary>
		private readonly Tailor _tailor = new Tailor();

		/// <summary>
		/// Holds every subscription on the current view model, so clearing it on a binding context
		/// change stops the old model from calling back.
		/// </summary>
		private readonly CompositeDisposable _cdDataContextChangedHandler = new CompositeDisposable();

		/// <summary>
		/// Guards _treeFlattened, which collection-changed handlers, expand callbacks and tree
		/// selection all read and rewrite.
		/// </summary>
		private readonly object _treeFlattenedLock = new object();

		/// <summary>
		/// Rows of the tree in display order, that is roots followed by the children of expanded
		/// nodes; used as ItemsSource in tree mode.
		/// </summary>
		private ObservableCollection<ItemViewModel> _treeFlattened;

		/// <summary>
		/// Rebuilds _treeFlattened from its roots; it is assigned only in tree mode with an
		/// ObservableCollection&lt;DataItem&gt; source, and stays null otherwise.
		/// </summary>
		private Action _onTreeChildrenLoaded;

		private ObjectListViewModel _vm;

		private ObjectListHeader _objectHeader;

		private ScheduleBox _scheduleBox;

		private IList _currentItemsSource;

		private Layout<View> _mainStackLayout;

		private Layout<View> _mainHeaderLayout;

		private LayoutViewSynchronization _lvs;

		private ScrollView _scrollViewDataLoading;

		private ListVirtualizer _listVirtualizer;

		/// <summary>
		/// Coalesces size-change events, then records the stack and scroll heights and re-checks
		/// whether more data must be loaded.
		/// </summary>
		private readonly DelayedTaskAggregator _dtaContentSizeChanged;

		private readonly DelayedTaskAggregator _dtaMultipleItemsChanged;

		/// <summary>
		/// Created lazily under the _eCache lock on the first selection, then reused for all later
		/// ones.
		/// </summary>
		private DelayedTaskAggregator _dtaSelectionChanged;

		/// <summary>
		/// Flag of the most recent OnInverseItemSelected call; the delayed flush passes it on, so a
		/// burst of selections reports only the last value.
		/// </summary>
		private bool _lastIsUserAction;

		private bool _alwaysSelectItem;

		private bool _isSmallScreen;

		/// <summary>
		/// True while the list still has to select its first record after loading;
		/// ViewModelDataLoading sets it and SelectFirstSelectableItem clears it once it selects.
		/// </summary>
		private bool _setFirst;

		/// <summary>
		/// Anchor for the advance-selector subscription; while it is non-null the subscription
		/// exists, so ViewModelDataLoading subscribes at most once per control.
		/// </summary>
		private object _sticker;

		/// <summary>
		/// Called by BuildScrollView before items are rebound, so the rebuilt views get fresh
		/// ItemViewModels.
		/// </summary>
		private void ClearItemViewModelCache()
		{
			_cacheItemViewModel.Clear();
		}

		/// <summary>
		/// Returns the cached ItemViewModel for an item or creates and caches one; a null item
		/// yields null. Because the same item maps to the same instance, the tap handler, the
		/// background binding and the selection code all share one IsSelected state. Items are
		/// matched by their own equality.
		/// </summary>
		private ItemViewModel GetItemViewModel(object item)
		{
			if (item == null)
			{
				return null;
			}

			if(_cacheItemViewModel.TryGetValue(item, out var ivm))
            {
				return ivm;
            }

			ivm = ItemViewModel.Create(item, null, null, _vm, null);

			_cacheItemViewModel[item] = ivm;

			return ivm;
		}

		/// <summary>
		/// Tap entry point for rows. Simple lists only run the TapAction workflow; non-selectable
		/// lists may run TapAction or navigate instead of selecting; everything else becomes a
		/// selection change, with Shift and Ctrl handled on the main list. Being async void, it
		/// routes any exception to ShowException.
		/// </summary>
		private async void OnTapAction(object item)
		{
			try
			{
				var ivm = this.GetItemViewModel(item);

				var di = ivm.Item as DataItem;

				//
				// SimpleList
				//
				if (IsSimpleList)
				{
					// In a simple list a tap does nothing unless the row holds a DataItem and
					// TapAction is set.
					if(di != null && TapAction != null)
					{
						_ = await di.ExecuteWorkflowAsync(TapAction);
					}
					return;
				}

				//
				// ObjectList
				//
				var vm = _vm;

				//
				// Prebacivanje view-a
				//
				if (di != null)
				{
					// For a non-selectable list, a TapAction workflow replaces selection. Tile
					// lists without a DataGrid navigate to the drilldown view's
					// TapActionNavigationPath when it has one and stop for External collection
					// types; otherwise control falls through to selection.
					if(vm?.IsSelectable == false)
					{
						if (TapAction != null)
						{
							await di.ExecuteWorkflowAsync(TapAction);
							return;
						}

						if (DataGrid == null)
						{
							if (vm?.IsTileList ?? false)
							{
								var v = await di.GetViewAsync(MobileObjectViewType.Drilldown, this.ViewName);
								if (v?.TapActionNavigationPath != null)
								{
									di.MobileHost.Task.NavigateToList(v.TapActionNavigationPath, di);
									return;
								}
								if (di.MobileObject?.GetActualCollectionViewType() == MobileObjectCollectionViewType.External)
                                {
									// do nothing for external types
									return;
                                }
							}
						}
					}
				}

				//
				// Selektovanje
				//

				// Jednostavna selekcija jednog podatka
				bool isSelect = true;

				// Keyboard modifiers are read only when the selection button is hidden, this is
				// the main list and a view model exists; otherwise the tap is a plain single
				// selection.
				if (!DeveloperTools.Configuration.IsSelectionButtonVisible &&
					IsMainList &&
					vm != null)
				{
					bool isShiftKeyDown = MobileHost.Configuration.IsShiftKeyDown;
					bool isControlKeyDown = MobileHost.Configuration.IsControlKeyDown;

					bool isContinue = isControlKeyDown;

					// Shift selects the range between the anchor and the tapped item. Example:
					// items A..E, anchor B (1), tap D (3) gives range 1..3; without Ctrl, selected
					// rows outside 1..3 are toggled off and unselected rows inside are toggled on.
					if (isShiftKeyDown)
                    {
						// Shift je pritisnut, uvek se selektuje nov opseg
						var lastTapItem = _lastTapItem;
						var items = this.CurrentItemsSource;
						// A tapped item missing from the source gives -1, so nothing is selected,
						// yet isSelect is still cleared below.
						var iFrom = items.IndexOf(item);

						if (iFrom >= 0)
						{
							// The anchor falls back to the current SelectedItem when the last
							// tapped item is gone from the source, and is dropped when that is
							// missing too.
							if (lastTapItem != null)
                            {
								// Mozda je lastTapItem obrisan, nema ga ili je null
								if (!items.Contains(lastTapItem))
                                {
									lastTapItem = null;
                                }
                            }

							if(lastTapItem == null)
                            {
								// Sledece pokusavamo sa trenutnom selekcijom
								lastTapItem = this.SelectedItem;
                            }
							if(lastTapItem != null && !items.Contains(lastTapItem))
                            {
								// Mozda je lastTapItem obrisan, nema ga ili je null
								lastTapItem = null;
							}

							if (lastTapItem != null)
							{
								var iTo = items.IndexOf(lastTapItem);
								// After the swap iTo is the lower bound and iFrom the upper one,
								// whichever side was tapped first.
								if(iTo > iFrom)
                                {
									var temp = iFrom;
									iFrom = iTo;
									iTo = temp;
                                }

								// Without Ctrl the list enters multi-select only if the range
								// spans more than one row; with Ctrl isContinue stays true from
								// the key state.
								if (!isControlKeyDown)
                                {
									// Samo obavezno selektovanje - multi je false
									isContinue = iTo != iFrom;
								}

								// Multi mode is switched on before toggling so that
								// OnInverseItemSelected flips each row's IsSelected instead of
								// doing a single selection.
								if (isContinue)
                                {
									vm.IsMultiSelect = true;
                                }
								// Selektovanje
								int i = 0;
								var iMax = items.Count;
								while (i < iMax)
                                {
									var ivmX = this.GetItemViewModel(items[i]);
									if (ivmX != null)
									{
										if (!isControlKeyDown)
										{
											if (ivmX.IsSelected)
											{
												if (i < iTo || i > iFrom)
												{
													OnInverseItemSelected(ivmX, true);
												}
											}
										}
										// Only unselected rows inside the range are toggled, since
										// toggling an already selected row would clear it.
										if (iTo <= i && i <= iFrom && !ivmX.IsSelected)
										{
											OnInverseItemSelected(ivmX, true);
										}
									}
									i++;
								}

								if (!isContinue)
                                {
									vm.IsMultiSelect = false;
								}
							}
						}

						// The Shift branch has already done all selecting, so the tapped row is
						// not toggled a second time.
						isSelect = false;
					}
					else if (isControlKeyDown)
					{
						// Ctrl je pritisnut

						// Proveravamo ostale selekcije
						var count = vm.SelectedItems.Count;
						// Ctrl on a row that is already selected, with at most two rows selected,
						// leaves multi mode. Example: A and B selected, Ctrl-tap B gives count 2,
						// so isContinue is false and the tap acts as a single selection of B.
						if (ivm.IsSelected && count <= 2)
						{
							// Deselektuje se tako da ipak se samo
							// jedan element selektuje
							isContinue = false;
						}
					}
					// Also applied to a plain tap: with no modifier isContinue is false, so a
					// simple click ends multi-select.
					vm.IsMultiSelect = isContinue;

					// Shift taps keep the anchor; any other tap moves it to the tapped item.
					if(!isShiftKeyDown)
                    {
						_lastTapItem = item;
					}
				}

				if (isSelect)
				{
					OnInverseItemSelected(ivm, true);
				}
			}
			catch (Exception ex)
			{
				ApplicationService.Browser.MobileHost.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Item template used by ListVirtualizer in data grid mode. The loading placeholder row
		/// becomes a load-more view; every other item becomes a grid row with tap handling and a
		/// background bound to IsSelected.
		/// </summary>
		private VirtualListItem BuildViewItemForDataGrid(object item)
		{
			if (this.DataGrid == null)
			{
				throw new InvalidOperationException("Valid only on DataGrid");
			}

			// Loading more data
			if (item is DataItem di &&
				di.ObjectName == "System.Item.Loading")
			{
				return new VirtualListItem(DynamicView.BuildSystemItemViewForLoading(di, LoadMoreInSystemObjectLoading));
			}

			var ivm = this.GetItemViewModel(item);
			var did = ivm.Item as DataItem;
			var vli = DataGrid.BuildGridItem(ivm);
			BuildViewItem_Configure(vli, item);
			BuildViewItem_Background(vli, ivm);

			// A row whose record is being edited, for example from the object inspector or an
			// inline add, is selected as soon as it is built, flagged as not a user action.
			if (ivm.IsSelected == false && did != null && did.IsEditing)
            {
				// obj inspetor or add edit
				OnInverseItemSelected(ivm, false);
            }

			return vli;
		}

		/// <summary>
		/// Returns the largest of curSize, the positive minSize and a finite size. Example: curSize
		/// -1, minSize 120, infinite size gives 120; curSize -1, minSize NaN, size 200 gives 200.
		/// If neither applies, -1 comes back and the caller uses its defaults.
		/// </summary>
		private static double GetMinSize(double curSize, double minSize, double size)
		{
			var min = ClassExtensions.ToFiniteNumber(minSize, 0);
			if (min > 0 && curSize < min)
			{
				curSize = min;
			}
			if (!ClassExtensions.IsFiniteNumber(size))
			{
				return curSize;
			}
			var sizeValue = ClassExtensions.ToFiniteNumber(size, 0);
			if (curSize < sizeValue)
			{
				curSize = sizeValue;
			}
			return curSize;
		}

		/// <summary>
		/// Item template for every mode except the data grid. Tile lists stack a header view over a
		/// drilldown body; other lists build one DynamicView chosen by the hidden flag, the
		/// template selector or the list's own view, wrapped in commit and cancel buttons for
		/// inline add and edit. Tree mode then indents the result and adds an expand toggle, and
		/// every row gets the selection background.
		/// </summary>
		private async Task<VirtualListItem> BuildViewItemAsync(object item)
		{
			if (DataGrid != null)
			{
				throw new InvalidOperationException("Not valid on DataGrid");
			}

			// Loading more data
			if (item is DataItem diLoading)
			{
				if (diLoading.ObjectName == "System.Item.Loading")
				{
					return new VirtualListItem(DynamicView.BuildSystemItemViewForLoading(diLoading, LoadMoreInSystemObjectLoading));
				}
			}

			var ivm = this.GetItemViewModel(item);
			var di = ivm.Item as DataItem;

			VirtualListItem vli;

			if (_vm?.IsTileList == true)
			{
				var dvHeader = new DynamicView()
				{
					ViewSettings = this.ViewSettings,
					ViewType = MobileObjectViewType.MobileObjectView,
					ViewName = this.ViewName,
					Item = ivm,
					ParentViewItem = this
				};

				var dv = new DynamicView()
				{
					ViewSettings = this.ViewSettings,
					ViewType = MobileObjectViewType.Drilldown,
					ViewName = this.ViewName,
					Item = ivm,
					ParentViewItem = this
				};

				// -1 means no size was found in either style layout; the defaults below are then
				// 300 wide, 150 for the body and 32 for the header row.
				double minWidth = -1.0;
				double minHeight = -1.0;
				double minHeightHeader = -1.0;

				if (di != null)
				{
					var styleLayout = (await di.GetViewAsync(MobileObjectViewType.Drilldown, this.ViewName))?.Style.Layout;
					if (styleLayout != null)
					{
						minWidth = GetMinSize(minWidth, styleLayout.MinWidth, styleLayout.Width);
						minHeight = GetMinSize(minHeight, styleLayout.MinHeight, styleLayout.Height);
					}

					styleLayout = (await di.GetViewAsync(MobileObjectViewType.MobileObjectView, this.ViewName))?.Style.Layout;
					if (styleLayout != null)
					{
						minHeightHeader = GetMinSize(minHeightHeader, styleLayout.MinHeight, styleLayout.Height);
					}
				}

				// Uzmemo default ako se ne nadje
				if (minWidth < 0)
				{
					minWidth = 300;
				}
				if (minHeight < 0)
				{
					minHeight = 150;
				}
				if (minHeightHeader < 0)
				{
					minHeightHeader = 32;
				}

				var g = new SmartGrid() { Margin = 2 };
				g.WidthRequest = minWidth;
				g.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();
				g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
				g.RowDefinitions.Add(new RowDefinition() { Height = minHeightHeader });
				g.RowDefinitions.Add(new RowDefinition() { Height = minHeight });

				g.Children.Add(dvHeader);
				Grid.SetRow(dv, 1);
				g.Children.Add(dv);

				vli = new VirtualListItem(g);
			}
			else
			{
				var dv = new DynamicView()
				{
					ViewSettings = this.ViewSettings,
					ParentViewItem = this,
				};

				View view = dv;

				// A hidden list still builds one slot per item but gives it view type Unknown and
				// the fixed view name below, so none of the record's own view shows.
				if (IsListHidden)
				{
					dv.ViewType = MobileObjectViewType.Unknown;
					dv.ViewName = "System.Dynamic:Name=Empty";
				}
				else
				{
					// The selector is keyed by object name, taken from the record or from a
					// DataItemReference's key. Without a selector or when it returns null, the
					// list's ViewType is used with its ViewName, falling back to the selected
					// object's ViewName.
					ViewItemData.DataTemplateSettings dtSettings = null;
					if (this.DataTemplateSelector != null)
					{
						if (di != null)
						{
							dtSettings = this.DataTemplateSelector(di.ObjectName);
						}
						else if (item is DataItemReference diRef)
						{
							dtSettings = this.DataTemplateSelector(diRef.Key.ObjectName);
						}
					}

					if (dtSettings != null)
					{
						dv.ViewType = dtSettings.ViewType;
						dv.ViewName = dtSettings.ViewName;
					}
					else
					{
						dv.ViewType = this.ViewType;
						dv.ViewName = this.ViewName ?? _vm?.SelectedObject?.ViewName;
					}

					// Inline Add & Edit
					if(_vm != null && di != null)
					{
						// The wrapper is used for the record being created inline, or for every
						// record while inline editing is on.
						if ((_vm.IsInlineCreating && di == _vm.InlineCreatingItem) ||
							_vm.IsInlineEditing
							)
						{
							var vAddEdit = new SmartGrid()
							{
								DefaultColumnWidth = GridLength.Star,
								DefaultRowHeight = GridLength.Auto
							};
							var originalViewType = dv.ViewType;
							var mh = _vm.MobileHost;
							var vm = _vm;

							// Runs once now and again on every IsEditing change, through the
							// dispatcher. Row 0 shows the item view with a view type derived from
							// the editing state; while editing, row 1 adds a menu with commit and
							// cancel. isAdd covers the unsaved record being created, isEdit a
							// saved record in inline edit mode; any other editing shows no
							// buttons.
							Action onEditingChanged = () =>
							{
								SmartDispatcher.BeginInvoke(() =>
								{
									dv.ViewType = di.GetViewTypeFromState(originalViewType, dv.ViewName);
									vAddEdit.Children.Clear();
									vAddEdit.Add(dv, 0, 0);

									if (di.IsEditing)
                                    {
										var isAdd = _vm.IsInlineCreating && di == _vm.InlineCreatingItem && !di.IsPersistent;
										var isEdit = _vm.IsInlineEditing && di.IsPersistent;

                                        if (!isAdd && !isEdit)
                                        {
											return;
                                        }

										var dvAddEdit = new DynamicView()
										{
											RibbonSettings =
											{
												CommitCommand = DelegateCommand.CreateWeak(async _ =>
												{
													// Commit finishes an inline add through the view
													// model, or ends the record's edit, showing any
													// error.
													if (isAdd)
													{
														vm.InlineCreatingCommit();
													}
													else if (isEdit)
                                                    {
														try
														{
															await di.EndEditAsync().ConfigureAwait(false);
														}
														catch (Exception ex)
														{
															mh.Task.ShowException(ex);
														}
                                                    }
												}, true, mh, null),
												CancelCommand = DelegateCommand.CreateWeak(async _ =>
												{
													// Cancel discards the inline-created record through
													// the view model, or cancels the record's edit.
													if (isAdd)
													{
														await vm.InlineCreatingCancelAsync().ConfigureAwait(false);
													}
													else if (isEdit)
                                                    {
														await di.CancelEditAsync().ConfigureAwait(false);
                                                    }
                                                }, true, mh, null),
												IsCancelVisible = true
											},
											ViewType = MobileObjectViewType.Menu,
											ViewName = dv.ViewName,
											DataItem = di,
										};

										dvAddEdit.FadeInSafe(250);

										vAddEdit.Add(dvAddEdit, 1, 0);
									}
								});
							};

							// The subscription is tied to the wrapper view, and the immediate call
							// builds its first content.
							Sticker.Stick(di.SubscribeToPropertyChanged(nameof(DataItem.IsEditing), onEditingChanged), vAddEdit, false);
							onEditingChanged();

							view = vAddEdit;
						}

					}
				}

				dv.Item = ivm;

				vli = new VirtualListItem(view);
			}

			// Tap and context menu go on the inner view before any tree wrapping.
			BuildViewItem_Configure(vli, item);

			// Rucni expand & collapse
			if (_vm?.IsTreeView == true)
			{
				// Tree rows use three columns: indentation of level * 32 (level 2 gives 64), a
				// 32-wide toggle, then the content.
				var level = ivm.TreeLevel;
				var v = vli.GetSingleView();

				var drillDownMode = _vm.SelectedObject.NavigationPath.DrillDownMode;

				var g = new SmartGrid();
				g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(level * 32) });	// 32 = 16 * 2
				g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(32) });			// 32 = 16 * 2
				g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
				g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

				// The checkbox mirrors ivm.IsExpanded both ways: its state change sets IsExpanded
				// and an IsExpanded change sets IsChecked. A faded static image takes its place
				// when the node cannot be expanded.
				var dd = new CheckBox()
				{
					IsSquare = true,
					IsThreeState = false,
					UncheckedImage = _vm.MobileHost.GetSystemImage(SystemImage.TreeViewChildCollapsed),
					CheckedImage = _vm.MobileHost.GetSystemImage(SystemImage.TreeViewChildExpanded),
					VerticalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(dd, 1);
				g.Children.Add(dd);

				var ddDisabled = new Image()
				{
					Source = _vm.MobileHost.GetSystemImage(SystemImage.TreeViewStatic),
					Opacity = 0.2,
					WidthRequest = 24,
					HeightRequest = 24,
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(ddDisabled, 1);
				g.Children.Add(ddDisabled);

				Sticker.Stick(dd.WhenStateChanged.Subscribe(bbState =>
				{
					ivm.IsExpanded = bbState == true;
				}),
				dd, false);

				Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ItemViewModel.IsExpanded), () =>
				{
					dd.IsChecked = ivm.IsExpanded;
				}),
				dd, false);
				dd.IsChecked = ivm.IsExpanded;

				Action updateExpandable = () =>
				{
					dd.IsVisible = ivm.IsExpandable;
					ddDisabled.IsVisible = !ivm.IsExpandable;
				};
				Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ItemViewModel.IsExpandable), updateExpandable), dd, false);
				updateExpandable();

				// Postavljanje Checked property-a, ako se objekat doda ili brise
				if (_onTreeChildrenLoaded != null)
				{
					Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ItemViewModel.Children), _onTreeChildrenLoaded), dd, false);
					Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ItemViewModel.IsExpanded), _onTreeChildrenLoaded), dd, false);

					if(ivm.Children != null)
                    {
						_onTreeChildrenLoaded();
					}
				}

				// U expand predhodno prodjemo kroz sva deca i ulancamo,
				// tako da se ne proverava posle svakih 100m pomeranja
				if (drillDownMode == DrillDownMode.ExpandableWithCheck)
				{
					// With ExpandableWithCheck, expandability is worked out on a detached task
					// instead of while building the view.
					SmartDispatcher.RunDetachedTask(() => ivm.CheckIsExpandable());
				}

				Grid.SetColumn(v, 2);
				g.Children.Add(v);

				// The whole tree row follows ivm.IsVisible.
				Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ItemViewModel.IsVisible), () =>
				{
					g.IsVisible = ivm.IsVisible;
				}),
				g, false);
				g.IsVisible = ivm.IsVisible;

				vli = new VirtualListItem((View)g);
			}

			{
				BuildViewItem_Background(vli, ivm);
			}

			// Return
			return vli;
		}

		/// <summary>
		/// Binds the row background to IsSelected and applies the current state. The subscription
		/// is tied to the ItemViewModel, not to the view.
		/// </summary>
		private static void BuildViewItem_Background(VirtualListItem vli, ItemViewModel ivm)
		{
			Sticker.Stick(ivm.SubscribeToPropertyChanged(nameof(ivm.IsSelected), () =>
			{
				vli.OnBackgroundSelected(ivm.IsSelected);
			}),
			ivm, false);

			vli.OnBackgroundSelected(ivm.IsSelected);
		}

		/// <summary>
		/// Adds tap handling and a context menu to a row. Tap is skipped when printing, for pivot
		/// tables, and when the virtualizer handles touches itself. Data grid rows use fixed size
		/// settings, and simple lists get a tap only when TapAction is set. Because the menu is
		/// fetched asynchronously, it can appear after the row is already shown.
		/// </summary>
		private async void BuildViewItem_Configure(VirtualListItem vli, object item)
		{
			if (!ViewSettings.IsPrinting)
            {
				// Not when PivotGrid
				if (DataGrid?.PivotTable == null)
				{
					// ListVirtualizer has its own TapAction
					if (!( _listVirtualizer?.HasTouchHandler ?? false ))
					{
						// Size settings
						var layoutSettings = this.ViewSettings.Layout;
						if (DataGrid != null)
						{
							layoutSettings = new LayoutSettings
							{
								IsAutoHeight = false,
								IsAutoWidth = false
							};
						}

						if (IsSimpleList)
						{
							if (TapAction != null)
							{
								vli.SetTapAction(DelegateCommand.CreateWeak(OnTapAction), item, true, layoutSettings);
							}
						}
						else
						{
							vli.SetTapAction(DelegateCommand.CreateWeak(OnTapAction), item, false, layoutSettings);
						}
					}
				}
			}

			// ContextMenu
			var di = item as DataItem;
			if (di != null)
			{
				var contextMenu = await CreateContextMenuViewAsync(_vm, di, ViewSettings);
				if (contextMenu != null)
                {
					vli.AddContextButton(contextMenu);
				}
            }
		}

		/// <summary>
		/// Returns null when there is no record, the view model's ViewItem has no ContextMenuName,
		/// or no menu view is found; the name "System.Default" falls back to the object's default
		/// menu view. Width is capped at 48 per allowed item, so a limit of 3 gives 144. The menu
		/// is hidden while the list is in multi-select or the record is being edited.
		/// </summary>
		private static async Task<SmartGrid> CreateContextMenuViewAsync(ObjectListViewModel vm, DataItem di, ViewSettings vs)
        {
			if (di == null)
			{
				return null;
			}

			var vmView = vm?.ViewItem;
			var contextMenuName = vmView?.ContextMenuName;
			if (contextMenuName == null)
            {
				return null;
            }

			var contextMenuMaximumItemsCount = vmView.ContextMenuLimit;

			var vObj = await di.GetViewAsync(MobileObjectViewType.Menu, contextMenuName);
			if (vObj == null && contextMenuName == "System.Default")
            {
				vObj = await di.GetViewAsync(MobileObjectViewType.Menu);
			}
			if (vObj == null)
            {
				return null;
			}

			var dv = new DynamicView()
			{
				VerticalOptions = LayoutOptions.Center,
				ViewType = MobileObjectViewType.Menu,
				ViewName = vObj.Name,
				DataItem = di,
			};
			dv.FadeInSafe(250);

			var gContextMenu = new SmartGrid()
			{
				Content = dv,
				Margin = new Thickness(0, 0, 12, 0),
				MaximumWidthRequest = 48 * contextMenuMaximumItemsCount
			};
			gContextMenu.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
			gContextMenu.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

			Action updateVisibility = () =>
			{
				gContextMenu.IsVisible = !vm.IsMultiSelect && !di.IsEditing;
			};

			Sticker.Stick(vm.SubscribeToPropertyChanged(nameof(vm.IsMultiSelect), updateVisibility),
			gContextMenu, false);

			Sticker.Stick(di.SubscribeToPropertyChanged(nameof(di.IsEditing), updateVisibility),
			gContextMenu, false);

			updateVisibility();

			return gContextMenu;
		}

		public bool SelectFirstItemAfterLoad { get; set; }

		// Broj selektovanih podataka
		private bool _isMultipleItemsButtonVisible = false;

		/// <summary>
		/// A change starts the 250 ms aggregator, which runs OnMultipleItemsChangedAsync.
		/// </summary>
		public bool IsMultipleItemsButtonVisible
		{
			get => _isMultipleItemsButtonVisible;
			set
			{
				if (_isMultipleItemsButtonVisible == value)
				{
					return;
				}
				_isMultipleItemsButtonVisible = value;
				_dtaMultipleItemsChanged.Execute();
			}
		}

		private readonly DelegateCommand _commandSelectPrevious;
		private readonly DelegateCommand _commandSelectNext;

		public ICommand CommandSelectPrevious { get; }

		public ICommand CommandSelectNext { get; }

		private readonly DelegateCommand _commandAdd;
		private ICommand _vmCommandAdd;

		public ICommand CommandAdd
		{
			get => _commandAdd;
		}

		/// <summary>
		/// CommandAdd forwards to the current view model's CommandAdd; this stores that command and
		/// re-raises its CanExecuteChanged on CommandAdd. Called at the end of each binding context
		/// change.
		/// </summary>
		private void UpdateCommandAdd()
		{
			_vmCommandAdd = _vm?.CommandAdd;
			if (_vmCommandAdd != null)
			{
				_vmCommandAdd.CanExecuteChanged += (s, e) =>
				{
					_commandAdd.OnCanExecuteChanged();
				};
			}
		}

		private object _selectedItem;
		/// <summary>
		/// The raw item of the latest single selection; each change refreshes CanExecute of the
		/// previous and next commands.
		/// </summary>
		private object SelectedItem
		{
			get => _selectedItem;
			set
			{
				if (_selectedItem == value)
				{
					return;
				}
				_selectedItem = value;
				this.InvalidateCommandSelect();
			}
		}

		/// <summary>
		/// Queues the CanExecuteChanged notifications through SmartDispatcher.BeginInvoke instead
		/// of raising them inline.
		/// </summary>
		private void InvalidateCommandSelect()
		{
			SmartDispatcher.BeginInvoke(() =>
			{
				_commandSelectPrevious.OnCanExecuteChanged();
				_commandSelectNext.OnCanExecuteChanged();
			});
		}

		private object _lastTapItem = null;

		/// <summary>
		/// Central selection step. In multi-select it toggles IsSelected and reports the new state
		/// through the "System.Selected" action, and stops there. Otherwise the data grid may veto
		/// the change, tree mode selects exactly this row among the flattened rows, and
		/// non-selectable lists only notify; a failing notification stops the selection. Finally
		/// the item is recorded everywhere and queued for the delayed flush.
		/// </summary>
		private async void OnInverseItemSelected(ItemViewModel ivm, bool isUserAction = false)
		{
			try
			{
				_lastIsUserAction = isUserAction;

				var di = ivm.Item as DataItem;

				bool wasSelected;

				if (_vm?.IsMultiSelect == true)
				{
					ivm.IsSelected = wasSelected = !ivm.IsSelected;

					if (di != null && _vm != null)
					{
						var propSelected = new Dictionary<string, object>
						{
							["di"] = di,
							["diParent"] = _vm.Parent,
							["np"] = _vm.SelectedObject.NavigationPath,
							["isSelected"] = wasSelected,
							["isUserAction"] = isUserAction
						};

						try
						{
							_ = await di.InvokeInteractiveActionAsync("System.Selected", propSelected);
						}
						catch (Exception ex)
						{
							di.MobileHost.Task.ShowException(ex);
						}
					}
					return;
				}

				// Selectable lists that are neither grid nor tree skip the notification but are
				// still recorded below.
				bool canSelect = false;

				if (DataGrid != null)
				{
					if (!await DataGrid.OnDeselectItemAsync(di))
					{
						return;
					}
					if (di != null && _vm != null)
					{
						canSelect = true;
					}
				}
				else
				{
					if (_vm?.IsTreeView == true)
                    {
						if (di != null && _treeFlattened != null)
                        {
							canSelect = true;
							List<ItemViewModel> list;
							lock (_treeFlattenedLock)
                            {
								list = new List<ItemViewModel>(_treeFlattened);
                            }
							foreach(var itm in list)
                            {
								itm.IsSelected = (itm == ivm);
							}
						}
					}
					else
					if (_vm != null && _vm.IsSelectable == false)
                    {
						// Samo ce se info o selektu poslati
						if (di != null)
						{
							canSelect = true;
						}
					}
				}

				if (canSelect)
				{
					var propSelected = new Dictionary<string, object>
					{
						["di"] = di,
						["diParent"] = _vm.Parent,
						["np"] = _vm.SelectedObject.NavigationPath,
						["isSelected"] = true,
						["isUserAction"] = isUserAction
					};

					try
					{
						_ = await di.InvokeInteractiveActionAsync("System.Selected", propSelected);
					}
					catch (Exception ex)
					{
						di.MobileHost.Task.ShowException(ex);
						return;
					}
				}

				// Selektuj
				lock (_eCache)
				{
					SelectedItem = ivm.Item;
					if(_lvs != null)
                    {
						_lvs.SelectedItem = ivm.Item;
					}
					if(_listVirtualizer != null)
                    {
						_listVirtualizer.SelectedItem = ivm.Item;
                    }

					_eCache.AddedItems.Add(SelectedItem);
					// An item that is in both lists cancels out, so selecting and deselecting
					// within one burst reports nothing for it.
					foreach (var a in _eCache.AddedItems.Intersect(_eCache.RemovedItems).ToList())
					{
						_eCache.AddedItems.Remove(a);
						_eCache.RemovedItems.Remove(a);
					}
					if (_dtaSelectionChanged == null)
					{
						// Umesto da se poziva N puta
						_dtaSelectionChanged = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250),
							OnSelectionChangedDelayedAsync,
							"SelectionChanged",
							true);
					}
				}

				// Triggered outside the lock; selections within 250 ms of each other produce a
				// single flush.
				_dtaSelectionChanged.Execute();
			}
			catch (Exception ex)
			{
				_vm?.MobileHost.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Takes a snapshot of the pending changes under the lock and clears them, then processes
		/// the snapshot outside it; with nothing pending it does nothing.
		/// </summary>
		private async Task OnSelectionChangedDelayedAsync()
		{
			SelectionChangedEventArgs eTemp = null;
			lock (_eCache)
			{
				if (_eCache.AddedItems.Count + _eCache.RemovedItems.Count > 0)
				{
					eTemp = new SelectionChangedEventArgs();
					eTemp.AddedItems.AddRange(_eCache.AddedItems);
					eTemp.RemovedItems.AddRange(_eCache.RemovedItems);
					_eCache.RemovedItems.Clear();
					_eCache.AddedItems.Clear();
				}
			}

			if (eTemp != null)
			{
				await this.ListItems_SelectionChanged_InternalAsync(
					eTemp,
					_lastIsUserAction);
			}
		}

		/// <summary>
		/// Pending selection changes between flushes, also used as the lock object.
		/// </summary>
		private readonly SelectionChangedEventArgs _eCache = new SelectionChangedEventArgs();

		private class SelectionChangedEventArgs
		{
			public List<object> AddedItems { get; } = new List<object>();

			public List<object> RemovedItems { get; } = new List<object>();
		}

		/// <summary>
		/// Keeps only items still present in the current source, when there is one, and passes them
		/// to the view model. For non-selectable lists the selected record is then published as a
		/// tap, unwrapped from an ItemViewModel if needed.
		/// </summary>
		private async Task ListItems_SelectionChanged_InternalAsync(SelectionChangedEventArgs e,
			bool isInteractive)
		{
			var items = this.CurrentItemsSource;
			var obecne = items?.Cast<object>().ToList();

			var vm = _vm;
			if (vm == null)
			{
				return;
			}

			try
			{
				var plAdded = e.AddedItems;
				var plRemoved = e.RemovedItems;

				var newAdded = CastItems(plAdded, obecne);
				var newRemoved = CastItems(plRemoved, obecne);

				await vm.ProcessSelectionChangedAsync(newAdded, newRemoved);

				// Ako je obican kontejner (ili nije u select modu), moramo prikazati
				// odmah taj jedan slog
				if (vm.IsSelectable == false)
				{
					var sel = this.SelectedItem;
					DataItem diSel = null;

					if (sel is DataItem)
					{
						diSel = sel as DataItem;
					}
					else if (sel is ItemViewModel)
					{
						diSel = (sel as ItemViewModel).Item as DataItem;
					}

					this.OnWhenDataItemTapped(diSel, isInteractive);
				}
			}
			catch (Exception ex)
			{
				vm.MobileHost.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// In multi-select, either the record count or the multiple-items button is shown, and the
		/// selection's action menu is computed; outside it the count is shown and the button
		/// hidden.
		/// </summary>
		private async Task OnMultipleItemsChangedAsync()
		{
			var vm = _vm;
			if (vm == null)
			{
				return;
			}

			if (vm.IsMultiSelect)
			{
				var isMultipleItemsButtonVisible = IsMultipleItemsButtonVisible;
				RecordCountContainer.IsVisible = !isMultipleItemsButtonVisible;
				await vm.CalcSelectedItemsActionsAsync(isMultipleItemsButtonVisible);
				MultipleItemsButton.IsVisible = isMultipleItemsButtonVisible;
			}
			else
			{
				RecordCountContainer.IsVisible = true;
				MultipleItemsButton.IsVisible = false;
			}
		}

		public bool IsHeaderVisible { get; set; }

		public ListLayout Layout { get; set; }

		public string ViewName { get; set; }

		public bool IsListHidden { get; set; }

		public IViewSection Section { get; set; }

		/// <summary>
		/// Selects the first loaded record only when SelectFirstItemAfterLoad is set and the list
		/// is neither selectable nor a tile list. A first record whose name starts with
		/// "System.Item." is skipped, leaving _setFirst set for a later try.
		/// </summary>
		private void SelectFirstSelectableItem()
		{
			if (!this.SelectFirstItemAfterLoad)
			{
				return;
			}

			if (_vm == null || _vm.IsSelectable || _vm.IsTileList)
			{
				return;
			}

			var a = _vm.CurrentDataLoader?.Items.FirstOrDefault();
			if (a == null)
			{
				return;
			}

			if (a.ObjectName.StartsWith("System.Item."))
			{
				return;
			}

			var vi = this.GetItemViewModel(a);
			if (vi == null)
			{
				return;
			}
			this.OnInverseItemSelected(vi);

			_setFirst = false;
		}

		/// <summary>
		/// Default control scrolls on its own instead of sizing to its content.
		/// </summary>
		public ObjectList() : this(false)
		{
		}

		/// <summary>
		/// Fixed at construction; when true the items layout sizes to its content without its own
		/// vertical scroll view, and BuildScrollView drops the scroll view and virtualizer.
		/// </summary>
		private readonly bool _isAutoHeight;

		/// <summary>
		/// Heights recorded by the size aggregator and compared by LoadMoreInScrollView.
		/// </summary>
		private double _stackSize = 0.0;
		private double _scrollSize = 0.0;

		/// <summary>
		/// Passed to every DynamicView the list builds; rows default to automatic height and fixed
		/// width.
		/// </summary>
		public ViewSettings ViewSettings { get; } = new ViewSettings
		{
			Layout = new LayoutSettings
			{
				IsAutoWidth = false,
				IsAutoHeight = true
			}
		};

		private void SetupSelectedItems()
		{

		}

		/// <summary>
		/// Sets up the add, previous and next commands, the size and frame subscriptions and the
		/// multiple-items button; the view model wiring happens on BindingContextChanged.
		/// </summary>
		public ObjectList(bool isAutoHeight)
		{
			InitializeComponent();

			_isAutoHeight = isAutoHeight;
			if (_isAutoHeight)
			{
				this.ItemsContainer.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
				this.RootContentRowDefinition.Height = GridLength.Auto;
			}

			// CanExecute is false while the view model has no add command.
			_commandAdd = DelegateCommand.Create(p =>
			{
				_vmCommandAdd?.Execute(p);
			},
			true,
			null,
			p => _vmCommandAdd?.CanExecute(p) == true);

			this.BindingContextChanged += ObjectList_BindingContextChanged;

			// Selects the item before SelectedItem. Index 0 gives -1, and an item missing from the
			// source gives -2, so both leave the command disabled. The ItemViewModel comes
			// straight from ItemViewModel.Create, not from the cache.
			_commandSelectPrevious = DelegateCommand.Create((_) =>
			{
				var items = this.CurrentItemsSource;

				var i = items.IndexOf(this.SelectedItem) - 1;
				if(i >= 0)
                {
					var ivm = ItemViewModel.Create(items[i], null, null, _vm, null);

					this.OnInverseItemSelected(ivm, true);
				}
			},
			true,
			null,
			_ =>
			{
				var items = this.CurrentItemsSource;
				return items != null && (items.IndexOf(this.SelectedItem) - 1) >= 0;
			}
			);

			CommandSelectPrevious = _commandSelectPrevious.ToWeakCommand();

			// A selection missing from the source gives index 0, so Next selects the first item.
			// Landing on the loading placeholder loads more data instead of selecting.
			_commandSelectNext = DelegateCommand.Create((_) =>
			{
				var items = this.CurrentItemsSource;

				var i = items.IndexOf(this.SelectedItem) + 1;
				if (i < items.Count)
				{
					var item = items[i];
					if (item is DataItem diLoaded && diLoaded.ObjectName == "System.Item.Loading")
					{
						_vm.LoadMore();
					}
					else
					{
						var ivm = ItemViewModel.Create(item, null, null, _vm, null);
						this.OnInverseItemSelected(ivm, true);
					}
				}
			},
			true,
			null,
			_ =>
			{
				var items = this.CurrentItemsSource;
				if (items == null)
				{
					return false;
				}
				var i = items.IndexOf(this.SelectedItem) + 1;

				return i < items.Count;
			}
			);

			CommandSelectNext = _commandSelectNext.ToWeakCommand();

			_dtaContentSizeChanged = DelayedTaskAggregator.CreateSizeChanged(() =>
			{
				_stackSize = _mainStackLayout?.Height ?? 0;
				_scrollSize = _scrollViewDataLoading?.Height ?? 0;

				LoadMoreInScrollView();
			});
			_dtaMultipleItemsChanged = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250), async () =>
			{
				await OnMultipleItemsChangedAsync();
			},
			true);

			// SIzeChanged
			Sticker.Stick(this.Root.SubscribeToSizeChangedEvent(() =>
			{
				var sz = this.Root.Bounds;
				_tailor.OnSizeChanged(sz.Width, sz.Height);
			}),
			this.Root, false);

			// Sa Stickerom da se odsubskrajbuje
			_isSmallScreen = _tailor.IsFramePropertySizeSmall;
			Sticker.Stick(_tailor.WhenFramePropertiesChanged.Subscribe(s =>
			{
				SmartDispatcher.BeginInvoke(() =>
				{
					var isSmallScreen = _tailor.IsFramePropertySizeSmall;
					if (_isSmallScreen == isSmallScreen)
					{
						// nista ne menjamo
						return;
					}

					// Promenjena je privremena resolucija
					_isSmallScreen = isSmallScreen;

					if (_scheduleBox == null)
					{
						return;
					}

					DisposeSchedule();
					BuildSchedule();
				});
			}),
			this, false);

			// Shows a message when no actions were computed or the menu is empty, otherwise a menu
			// of the selection's actions.
			MultipleItemsButton.Command = DelegateCommand.CreateWeak(async _ =>
			{
				var vm = _vm;
				var mh = vm?.MobileHost;
				if (mh == null)
				{
					return;
				}
				try
				{
					var menu = vm.SelectedItemsActions;

					if (menu == null)
					{
						await mh.Task.ShowMessageAsync(mh.Translator["!SelectAnyObjectFromList"]).ConfigureAwait(false);
					}
					else
					{
						if (menu.Count == 0)
						{
							await mh.Task.ShowMessageAsync(mh.Translator["!Selection.Menu.Empty"]).ConfigureAwait(false);
						}
						else
						{
							var list = menu.Select(i => i.ActionItem).ToList();
							mh.Task.ShowMenu(list, false);
						}
					}
				}
				catch (Exception ex)
				{
					mh.Task.ShowException(ex);
				}
			});
		}

		/// <summary>
		/// Size changes go through the aggregator, while scrolling checks for paging directly; one
		/// check is queued right away.
		/// </summary>
		private void ConfigureScrollViewDataLoading(ScrollView sv)
		{
			Sticker.Stick(sv.SubscribeToSizeChangedEvent(() =>
			{
				_dtaContentSizeChanged.Execute();
			}),
			sv, false);

			sv.Scrolled += (s, e) =>
			{
				this.LoadMoreInScrollView();
			};

			_dtaContentSizeChanged.Execute();
		}

		private bool _duringLoadMore;

		/// <summary>
		/// Loads the next page when the user nears the end. It stops without a loader, with static
		/// items or manual loading. curPos is the distance from the start edge, ScrollY for Top and
		/// content height minus ScrollY otherwise, and int.MaxValue when unknown, which loads at
		/// once. Example: viewport 600, stack 3000: ScrollY 1700 gives 2900 &lt; 3000, no load;
		/// ScrollY 1900 gives 3100, load.
		/// </summary>
		private async void LoadMoreInScrollView()
		{
			try
			{
				var dl = _vm?.CurrentDataLoader;
				if (dl == null || dl.StaticItems != null || dl.IsManualLoading)
				{
					return;
				}

				var curPos = 2147483647.0;

				var svDL = this._scrollViewDataLoading;
				if (svDL != null)
				{
					var y = svDL.ScrollY;
					if(y >= 0)
                    {
						if (this.StartLocation == ListItemLocation.Top)
						{
							curPos = y;
						}
						else
						{
							var size = svDL.ContentSize.Height;
							if (size >= 0)
							{
								curPos = size - y;
							}
						}
					}
				}

				// With a known position but an unmeasured viewport nothing loads, and
				// _duringLoadMore stops overlapping loads.
				if (_duringLoadMore || (curPos < 2147483647.0 &&
					(_scrollSize <= 0 || curPos + _scrollSize * 2 < _stackSize)))
				{
					return;
				}

				_duringLoadMore = true;
				try
				{
					await SmartDispatcher.RunBackgroundAsync(() => dl.Items.LoadMoreAsync());
				}
				finally
				{
					// Reset in finally so a failed load does not block later ones.
					_duringLoadMore = false;
				}
			}
			catch (Exception ex)
			{
				_vm?.MobileHost.Task.ShowException(ex);
			}
		}

		public IObservable<ObjectList.DataItemSelectedArgs> WhenDataItemSelected
		{
			get => _whenDataItemSelected;
		}

		private readonly Subject<DataItemSelectedArgs> _whenDataItemSelected = new Subject<DataItemSelectedArgs>();

		/// <summary>
		/// Clearing BindingContext detaches the view model through BindingContextChanged before the
		/// static list is shown.
		/// </summary>
		public void SetStaticSource(IList e)
		{
			this.BindingContext = null;
			this.CurrentItemsSource = e;
		}

		/// <summary>
		/// Assigning the same reference does nothing; any other value drops the virtualizer, and a
		/// non-null one rebuilds the view. Changes to an ObservableCollection&lt;DataItem&gt;
		/// source refresh the previous and next commands.
		/// </summary>
		public IList CurrentItemsSource
		{
			get => _currentItemsSource;
			set
			{
				if (_currentItemsSource == value)
				{
					return;
				}
				_currentItemsSource = value;
				_listVirtualizer = null;
				if (value != null)
				{
					BuildScrollView();
					if (_currentItemsSource is ObservableCollection<DataItem> oc)
					{
						Sticker.Stick(oc.SubscribeToCollectionChanged(InvalidateCommandSelect), oc, false);
					}
					InvalidateCommandSelect();
				}
			}
		}

		/// <summary>
		/// Handles the view model's data-loading event and is also called directly when data is
		/// already loaded. A missing object or view throws and is shown. It clears the binding,
		/// picks the setup callback used after rebinding, resets subscribers with a null record,
		/// rebinds and marks the event handled.
		/// </summary>
		private void ViewModelDataLoading(object sender, ObjectListViewModel.HandledEventArgs e)
		{
			try
			{
				var obj = _vm.SelectedObject;
				if (obj == null)
				{
					throw new InvalidOperationException("Object is missing");
				}
				if (obj.SelectedView == null)
				{
					throw new InvalidOperationException("View is missing");
				}

				var minSize = _vm.SelectedObject.MobileObject?.GetView(MobileObjectViewType.Drilldown)?.Style.Layout;

				if (minSize != null)
				{
					double minWidth = 0;
					double minHeight = 0;
					if (ClassExtensions.IsFiniteNumber(minSize.MinWidth))
					{
						minWidth = ViewBuilder.GetScaledValue(minSize.MinWidth, minSize.IsSizeFixed);
					}
					if (ClassExtensions.IsFiniteNumber(minSize.MinHeight))
					{
						minHeight = ViewBuilder.GetScaledValue(minSize.MinHeight, minSize.IsSizeFixed);
					}
					if (ClassExtensions.IsFiniteNumber(minSize.Width))
					{
						minWidth = Math.Max(minWidth, ViewBuilder.GetScaledValue(minSize.Width, minSize.IsSizeFixed));
					}
					if (ClassExtensions.IsFiniteNumber(minSize.Height))
					{
						minHeight = Math.Max(minHeight, ViewBuilder.GetScaledValue(minSize.Height, minSize.IsSizeFixed));
					}
				}

				_vm.ClearBinding();

				Action onSetup;
				if (this.SelectFirstItemAfterLoad)
				{
					if (!_vm.IsTileList)
					{
						// Selektuje, ali sa vremenskim razmakom, da se stigne
						// izvrsiti animacija
						ObjectListViewModel vmAction = _vm;
						// Waits 500 ms after setup, then selects the first record only if
						// auto-selection is still pending and nothing is selected yet.
						onSetup = () =>
						{
							SmartDispatcher.CallLaterAsync(async () =>
							{
								await Task.Delay(500);

								if (_setFirst && vmAction.SelectedItems.Count == 0)
								{
									this.SelectFirstSelectableItem();
								}
								else
								if (_setFirst || vmAction.IsSelectable)
								{
									this.SetupSelectedItems();
								}
							});
						};

						// Auto-selection is pending only for non-selectable lists.
						_setFirst = !_vm.IsSelectable;

						if (_setFirst)
						{
							_alwaysSelectItem = true;
						}
					}
					else
					{
						onSetup = () => this.SetupSelectedItems();
					}
				}
				else
				{
					onSetup = () => this.SetupSelectedItems();
				}

				if (!_vm.IsSelectable && _sticker == null)
				{
					this.WhenAdvanceSelectorSubscribe();
				}

				OnWhenDataItemTapped(null, false);

				_vm.SetBinding(this, onSetup);
				e.Handled = true;
			}
			catch (Exception ex)
			{
				_vm.MobileHost.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Holds the control through a WeakReference so the subscription does not keep it alive,
		/// and ties the subscription to _sticker.
		/// </summary>
		private void WhenAdvanceSelectorSubscribe()
		{
			var thisWeak = new WeakReference<ObjectList>(this);
			_sticker = new object();
			Sticker.Stick(_vm.MobileHost.ApplicationService.WhenAdvanceSelector.Subscribe(id =>
			{
				SmartDispatcher.BeginInvoke(() =>
				{
					if (!thisWeak.TryGetTarget(out var target))
					{
						// Ovog viewa nema vise
						return;
					}

					if (target.SelectedItem is DataItem di)
					{
						var diThisId = di.Id;
						var diFocusId = id;
						var isThis = diFocusId == diThisId;
					}
				});
			}),
			_sticker, false);
		}

		/// <summary>
		/// After every reload waits 500 ms, then lets SelectFirstSelectableItem decide whether to
		/// select.
		/// </summary>
		private void OnReloaded()
		{
			SmartDispatcher.CallLaterAsync(async () =>
			{
				await Task.Delay(500);
				this.SelectFirstSelectableItem();
			});
		}

		public void OnReturn()
		{
			_scheduleBox?.FillData();
		}

		/// <summary>
		/// Swaps view models: a repeat of the same model does nothing. Old subscriptions are
		/// disposed and _vm is cleared before the old model's binding is removed. The new model
		/// gets event subscriptions, label bindings and the header, then is loaded or bound at
		/// once. A null model hides the list and its status labels.
		/// </summary>
		private void ObjectList_BindingContextChanged(object sender, EventArgs e)
		{
			var vmNew = this.BindingContext as ObjectListViewModel;
			if (_vm == vmNew)
			{
				return;
			}

			// Sve u okviru _vm-a
			_cdDataContextChangedHandler.Clear();

			var vmOld = _vm;
			if (vmOld != null)
			{
				_vm = null;
				vmOld.ClearBinding();
			}
			_vm = vmNew;

			if (vmNew != null)
			{
				_cdDataContextChangedHandler.Add(vmNew.SubscribeToDataLoading(ViewModelDataLoading));
				_cdDataContextChangedHandler.Add(vmNew.SubscribeToDataLoaded(OnReloaded));
				// A change of IsListView rebuilds the scroll view on the dispatcher.
				_cdDataContextChangedHandler.Add(vmNew.SubscribeToPropertyChanged(nameof(vmNew.IsListView), () =>
				{
					SmartDispatcher.BeginInvoke(() =>
					{
						this.BuildScrollView();
					});
				}));

				_cdDataContextChangedHandler.Add(vmNew.SubscribeToPropertyChanged(nameof(vmNew.SelectedItemsMessage), () =>
				{
					SmartDispatcher.BeginInvoke(() =>
					{
						this.MultipleItemsButton.Text = vmNew.SelectedItemsMessage;
					});
				}));
				this.MultipleItemsButton.Text = vmNew.SelectedItemsMessage;

				// Multi-select mode, the selected items and the data loader all trigger the same
				// aggregator, so button and count refresh once per burst.
				_cdDataContextChangedHandler.Add(vmNew.SubscribeToPropertyChanged(nameof(vmNew.IsMultiSelect), () =>
				{
					_dtaMultipleItemsChanged.Execute();
				}));

				_cdDataContextChangedHandler.Add(vmNew.SelectedItems.SubscribeToCollectionChanged(() =>
				{
					_dtaMultipleItemsChanged.Execute();
				}));

				_cdDataContextChangedHandler.Add(vmNew.SubscribeToPropertyChanged(nameof(vmNew.CurrentDataLoader), () =>
				{
					_dtaMultipleItemsChanged.Execute();
				}));

				_dtaMultipleItemsChanged.Execute();

				// For ViewItemData the view comes from the model's data template, reapplied on
				// each SelectedObject change; no template gives Unknown with no name.
				if (vmNew.ViewItem is ViewItemData)
				{
					Action applyDataTemplate = () =>
					{
						var viewSettings = vmNew.GetDataTemplate();
						if (viewSettings != null)
						{
							this.ViewType = viewSettings.ViewType;
							this.ViewName = viewSettings.ViewName;
						} else
                        {
							this.ViewType = MobileObjectViewType.Unknown;
							this.ViewName = null;
						}
					};
					_cdDataContextChangedHandler.Add(vmNew.SubscribeToPropertyChanged(nameof(vmNew.SelectedObject), applyDataTemplate));
					applyDataTemplate();
				}

				// Simple lists and data grids never show the empty or find-required labels; other
				// lists bind them to the model.
				if (IsSimpleList || DataGrid != null)
				{
					this.TextBlockListIsEmpty.SetValue(IsVisibleProperty, false);
					this.TextBlockListIsFindRequired.SetValue(IsVisibleProperty, false);
				}
				else
				{
					this.TextBlockListIsEmpty.Text = vmNew.MobileHost.Translator["!Navigator.ObjectList.Empty"];
					this.TextBlockListIsEmpty.SetBinding(IsVisibleProperty, new Binding()
					{
						Path = nameof(vmNew.IsEmpty),
						Source = vmNew
					});

					this.TextBlockListIsFindRequired.Text = vmNew.MobileHost.Translator["!Navigator.ObjectList.FindRequired"];
					this.TextBlockListIsFindRequired.SetBinding(IsVisibleProperty, new Binding()
					{
						Path = nameof(vmNew.IsFindRequired),
						Source = vmNew
					});
				}

				this.TextBlockRecordCount.SetBinding(IsVisibleProperty, new Binding()
				{
					Path = $"{nameof(vmNew.SelectedObject)}.SelectedView.IsRecordCountVisible",
					Source = vmNew
				});
				this.TextBlockRecordCount.SetBinding(Label.TextProperty, new Binding()
				{
					Path = nameof(vmNew.RecordCountText),
					Source = vmNew
				});

				this.IsBusy.SetBinding(IsVisibleProperty, new Binding
				{
					Path = nameof(vmNew.IsBusy),
					Source = vmNew
				});

				// The header is created on first need and inserted at the top of Root; later view
				// models only toggle its visibility.
				if (this.IsHeaderVisible)
				{
					if (_objectHeader == null)
					{
						_objectHeader = new ObjectListHeader();
						this.Root.Children.Insert(0, _objectHeader);
					}
				}

				if (_objectHeader != null)
				{
					_objectHeader.IsVisible = this.IsHeaderVisible;
				}

				ShowItemsContainer(true);

				// An already loaded model will not raise the loading event, so the handler runs at
				// once; otherwise LoadData(false) starts loading.
				if (vmNew.IsDataLoaded)
				{
					this.ViewModelDataLoading(this, new ObjectListViewModel.HandledEventArgs());
				}
				else
				{
					vmNew.LoadData(false);
				}

			}
			else
			{
				this.TextBlockListIsEmpty.SetValue(IsVisibleProperty, false);
				this.IsBusy.SetValue(IsVisibleProperty, false);

				if (_objectHeader != null)
				{
					_objectHeader.IsVisible = false;
				}

				ShowItemsContainer(false);
			}

			UpdateCommandAdd();
		}

		/// <summary>
		/// Hiding, or having no view model, sets IsVisible directly and replaces any binding;
		/// showing with a model binds it to ItemsVisible.
		/// </summary>
		private void ShowItemsContainer(bool isVisible = true)
		{
			if (_vm == null || !isVisible)
			{
				this.ItemsContainer.IsVisible = isVisible;
				return;
			}

			// Za show/hide na osnovu flag-a u view modelu, nevazno da li je init-ovan ili nije
			this.ItemsContainer.SetBinding(IsVisibleProperty, new Binding
			{
				Path = nameof(_vm.ItemsVisible),
				Source = _vm
			});
		}

		public Func<string, ViewItemData.DataTemplateSettings> DataTemplateSelector { get; set; }
		public bool IsSimpleList { get; set; }

		public ListItemLocation StartLocation { get; set; } = ListItemLocation.Top;

		/// <summary>
		/// Depth-first, parent before children, descending only into expanded nodes. Example: R
		/// expanded with children C1 (collapsed, child G) and C2 gives R, C1, C2.
		/// </summary>
		private static void AddItemTreeView(ItemViewModel ivm, List<ItemViewModel> flatList)
		{
			flatList.Add(ivm);
			if (ivm.Children != null && ivm.IsExpanded)
			{
				foreach (var child in ivm.Children)
				{
					AddItemTreeView(child, flatList);
				}
			}
		}

		/// <summary>
		/// Picks the presentation and binds the items. Schedules build a ScheduleBox once and no
		/// list; simple and tile lists use a wrapping grid or Layout; other lists are vertical with
		/// Layout overrides. It then builds the scroll containers, tree flattening and toolbar
		/// button, and hands the items to the virtualizer or a LayoutViewSynchronization.
		/// </summary>
		private void BuildScrollView()
		{
			_lvs = null;

			// Cleared only when the schedule is built here; UnfreezeLoadData at the end is then
			// skipped.
			var disableResettingSelection = true;

			ListLayout listLayout;

			if (DataGrid == null &&
				(IsSimpleList ||
				_vm?.IsTileList == true ||
				_vm?.IsSchedule == true)
			)
			{
				if (_vm?.IsSchedule == true)
				{
					listLayout = null;
					if (_scheduleBox == null)
					{
						BuildSchedule();

						disableResettingSelection = false;
					}
				}
				else
				{
					listLayout = this.Layout ?? new ListLayout()
					{
						Orientation = MobileObjectViewOrientation.Grid,
						IsWrapping = true
					};
				}
			}
			else
			{
				listLayout = new ListLayout()
				{
					Orientation = MobileObjectViewOrientation.Vertical,
					IsWrapping = false
				};
				if (Layout != null)
				{
					listLayout.DrillDownExpandedLevel = Layout.DrillDownExpandedLevel;
					if (Layout.Orientation != MobileObjectViewOrientation.Default)
					{
						listLayout.Orientation = this.Layout.Orientation;
						if (Layout.Orientation == MobileObjectViewOrientation.Grid)
						{
							listLayout.IsWrapping = Layout.IsWrapping;
						}
					}
				}
			}

			// Any list layout replaces an existing schedule.
			if (listLayout != null)
			{
				this.DisposeSchedule();

				// Data grid rows sit in a vertical scroll view inside a horizontal one, so header
				// and rows scroll sideways together while only rows scroll vertically. With auto
				// height the rows go straight into the grid and the virtualizer gets whatever
				// scroll view field is left.
				if (DataGrid != null)
				{
					_mainStackLayout = listLayout.ToLayoutView();
					var g = new SmartGrid() { Margin = new Thickness(0, 0, 0, 14) };
					g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
					g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
					_mainHeaderLayout = listLayout.ToLayoutView();
					g.Children.Add(_mainHeaderLayout);

					if (_isAutoHeight)
					{
						this.ResetVerticalScroll();
						g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
						Grid.SetRow(_mainStackLayout, 1);
						g.Children.Add(_mainStackLayout);
					}
					else
					{
						g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
						var sv = new ScrollView()
						{
							Orientation = ScrollOrientation.Vertical,
							Content = _mainStackLayout
						};
						_scrollViewDataLoading = sv;
						ConfigureScrollViewDataLoading(sv);
						Grid.SetRow(sv, 1);
						g.Children.Add(sv);
					}

					_listVirtualizer = new ListVirtualizer(_scrollViewDataLoading, _mainStackLayout, listLayout.Spacing)
					{
						ItemTemplate = BuildViewItemForDataGrid
					};

					var sh = new ScrollView()
					{
						Orientation = ScrollOrientation.Horizontal,
						Content = g
					};
					this.ItemsContainer.Content = sh;

					// The grid header is built only while the header layout is empty.
					if (_mainHeaderLayout != null)
					{
						// Ako je vec bio init-ovan nema potrebe
						if (_mainHeaderLayout.Children.Count == 0)
						{
							_mainHeaderLayout.Children.Add(
								DataGrid.BuildGridHeader((object)_mainStackLayout as SmartGrid));
						}
					}
				}
				else
				{
					_mainStackLayout = listLayout.ToLayoutView();

					if (_isAutoHeight)
					{
						this.ResetVerticalScroll();
						this.ItemsContainer.Content = _mainStackLayout;
					}
					else
					{
						var sv = this.CreateVerticalScrollView();
						this.ItemsContainer.Content = sv;
					}
				}

				_mainStackLayout.BindingContext = null;

				Sticker.Stick(_mainStackLayout.SubscribeToSizeChangedEvent(() =>
				{
					_dtaContentSizeChanged.Execute();
				}),
				_mainStackLayout, false);

				// For non-simple, non-selectable lists the layout's item-selected callback routes
				// to OnInverseItemSelected, or publishes a null record when there is no item view
				// model.
				Action<object> oIis = null;

				if (!IsSimpleList)
				{
					if (_vm?.IsSelectable == false)
					{
						oIis = new Action<object>((obj) =>
						{
							var ivm = GetItemViewModel(obj);
							if (ivm != null)
							{
								this.OnInverseItemSelected(ivm);
							}
							else
							{
								this.OnWhenDataItemTapped(null, false);
							}
						});
					}
				}

				// Gap between rows is the divider height, zero for wrapping grids and for trees.
				var spacing = listLayout.DividerHeight;
				if (listLayout.IsWrapping)
				{
					spacing = 0;
				}

				var items = _currentItemsSource;

				if (_vm?.IsTreeView == true)
                {
					// comp treeview
					spacing = 0;

					// Tree flattening applies only to an ObservableCollection<DataItem> source;
					// any other source is shown as is.
					if (_currentItemsSource is ObservableCollection<DataItem> oc)
					{
						// Linear search of the flattened rows by wrapped item; -1 when absent.
						int GetIndexOf(DataItem item)
						{
							var found = _treeFlattened.FirstOrDefault(selector => selector.Item == (object)item);
							if (found == null)
							{
								return -1;
							}
							return _treeFlattened.IndexOf(found);
						}

						void AddItemFlatTreeView(DataItem item)
						{
							// New root rows are created with the layout's DrillDownExpandedLevel,
							// bypassing the item cache.
							var ivm = ItemViewModel.Create(item, null, null, _vm, null, listLayout.DrillDownExpandedLevel, false);
							_treeFlattened.Add(ivm);
						}

						lock (_treeFlattenedLock)
						{
							_treeFlattened = new ObservableCollection<ItemViewModel>();
						}
						_onTreeChildrenLoaded = () =>
						{
							List<ItemViewModel> flatList = new List<ItemViewModel>();
							lock (_treeFlattenedLock)
                            {
								foreach (var ivm in _treeFlattened)
								{
									if (ivm.Parent == null)
									{
										// add recursive
										AddItemTreeView(ivm, flatList);
									}
								}

								_treeFlattened.Clear();
								foreach (var ivm in flatList)
								{
									_treeFlattened.Add(ivm);
								}
							}
						};

						// comp treeview
						Sticker.Stick(oc.SubscribeToCollectionChanged(() =>
						{
							var constList = new List<DataItem>(oc);
							int lastIndex = -1;
							var newOnes = new List<DataItem>();

							bool isFlushRequired = false;

							lock (_treeFlattenedLock)
                            {
								foreach (var item in constList)
								{
									var index = GetIndexOf(item);
									if (index < 0)
									{
										newOnes.Add(item);
									}
									else if (lastIndex < index)
									{
										if (newOnes.Count == 0)
										{
											lastIndex = index;
										}
										else
										{
											// Flush required
											isFlushRequired = true;
											break;
										}
									}
								}
								if (isFlushRequired)
								{
									_treeFlattened.Clear();
									foreach (var item in constList)
									{
										AddItemFlatTreeView(item);
									}
									// Returning here skips the incremental removal and appending,
									// which the full rebuild has replaced.
									return;
								}

								foreach (var ivm in _treeFlattened.Where(item =>
								{
									var di = item.Item as DataItem;
									return di != null && !constList.Contains(di);
								}).ToList())
								{
									var index = _treeFlattened.IndexOf(ivm);
									_treeFlattened.RemoveAt(index);
									while (index < _treeFlattened.Count &&
										_treeFlattened[index].TreeLevel > 0)
									{
										_treeFlattened.RemoveAt(index);
									}
								}
								foreach (var item in newOnes)
								{
									AddItemFlatTreeView(item);
								}
							}
						}),
						oc, false);

						lock (_treeFlattenedLock)
						{
							items = _treeFlattened;
						}
					}
				}
				else
				{
					// Outside tree mode leftover flattened rows are cleared.
					if (_treeFlattened != null)
					{
						// comp treeview
						lock (_treeFlattenedLock)
						{
							_treeFlattened.Clear();
						}
					}
				}

				View[] nearViews = null;
				View[] farViews = null;

				// Simple lists whose navigation path allows creation get an Add button bound to
				// CommandAdd, after the items by default and before them when ToolbarLocation is
				// Top.
				if (_vm != null && IsSimpleList)
				{
					// Dugme Edit - Add
					if (_vm.ViewItem is ViewItemNavigationPath vip &&
						vip.IsCreateAllowed)
					{
						var odType = _vm.SelectedObject?.MobileObject;

						farViews = new View[]
						{
							new MobileButton() {SystemImage = SystemImage.Add,
								Text = _vm.MobileHost.Translator[odType?.tidMenuAdd ?? "!Menu.Add"],
								Command = this.CommandAdd, VerticalOptions = LayoutOptions.Center,
								HorizontalOptions = LayoutOptions.Center}
						};
					}
				}

				if (ToolbarLocation == ListItemLocation.Top)
				{
					nearViews = farViews;
					farViews = null;
				}

				// Da se cache isprazni i osvezi
				ClearItemViewModelCache();

				//
				// PivotGrid
				//
				var pt = this.DataGrid?.PivotTable;
				// Pivot tables show converted data in place of the raw items.
				if (pt != null)
				{
					items = pt.ConvertDataList(items);
				}

				// Checks paging once before binding, so a short first page can pull in more.
				LoadMoreInScrollView();

				// The virtualizer path keeps its own tap handling when it has a touch handler;
				// otherwise a LayoutViewSynchronization fills the layout directly.
				if (_listVirtualizer != null)
				{
					_listVirtualizer.DividerHeight = spacing;
					if (DataGrid == null)
                    {
						_listVirtualizer.ItemAsyncTemplate = BuildViewItemAsync;
					}
					if (_listVirtualizer.HasTouchHandler)
                    {
						_listVirtualizer.OnTapAction = OnTapAction;
					}
					_listVirtualizer.NearViews = nearViews;
					_listVirtualizer.FarViews = farViews;
					_listVirtualizer.OnItemSelectedAction = oIis;
					_listVirtualizer.ItemsSource = items;
				} else
				{
					_lvs = new LayoutViewSynchronization(_mainStackLayout, items, BuildViewItemAsync, oIis, nearViews, farViews, spacing);
				}

				ShowItemsContainer(true);
				// Filled while the calendar hid it, at the size it had before: lays out its new content.
				this.ItemsContainer.ForceLayout();
			}
			else
			{
				_mainStackLayout = null;
			}

			if (disableResettingSelection && _vm != null)
			{
				_vm.UnfreezeLoadData();
			}
		}

		/// <summary>
		/// Tap target of the loading placeholder; pivot tables do not page.
		/// </summary>
		private void LoadMoreInSystemObjectLoading()
		{
			if (DataGrid?.PivotTable != null)
			{
				return;
			}

			_vm?.LoadMore();
		}

		private void ResetVerticalScroll()
		{
			this._scrollViewDataLoading = null;
			this._listVirtualizer = null;
		}

		/// <summary>
		/// A Center start location uses an AutoScrollView; the virtualizer is created only when the
		/// layout is a Layouts.StackLayout, else it stays null.
		/// </summary>
		private ScrollView CreateVerticalScrollView()
		{
			var sv = StartLocation == ListItemLocation.Center
				? new AutoScrollView()
				: new ScrollView();
			sv.Orientation = ScrollOrientation.Vertical;
			sv.Content = _mainStackLayout;
			_scrollViewDataLoading = sv;
			if (_mainStackLayout is Layouts.StackLayout sl)
			{
				var lv = new ListVirtualizer(sv, sl, sl.Spacing);
				_listVirtualizer = lv;
			}

			ConfigureScrollViewDataLoading(sv);

			return sv;
		}

		/// <summary>
		/// Hides the items container and adds a ScheduleBox in row 1 of Root, using the model's
		/// host or the designer's. Without a host no schedule is built. Outside the designer it
		/// registers with the root menu when that menu shows this view model.
		/// </summary>
		private void BuildSchedule()
		{
			// Sakrivamo scroll view za sve, da bi se scheduler videli
			this.ItemsContainer.Content = null;
			this.ShowItemsContainer(false);

			var mh = _vm?.MobileHost;
			if (mh == null)
			{
				mh = this.ViewSettings.ViewDesigner?.DesignedHost;
			}
			if (mh == null)
			{
				return;
			}
			_scheduleBox = new ScheduleBox(mh, _isSmallScreen, _vm, ViewSettings.Clone(false));

			if (!ViewSettings.IsDesigner)
			{
				var curPage = PageState.Current;
				var rootFrame = curPage.RootFrame;
				var rootMenu = rootFrame.RootMenu;

				if (rootMenu.ObjectListViewModel == _vm)
				{
					rootMenu.Schedule = _scheduleBox;
				}
			}
			Grid.SetRow(_scheduleBox, 1);
			this.Root.Children.Add(_scheduleBox);
		}

		/// <summary>
		/// Returns whether a schedule existed; the field is cleared before removal, so a second
		/// call returns false.
		/// </summary>
		private bool DisposeSchedule()
		{
			var sb = _scheduleBox;
			if (sb == null)
			{
				return false;
			}
			_scheduleBox = null;

			this.Root.Children.Remove(sb);
			sb.Dispose();
			return true;
		}

		public string TapAction { get; set; }

		public ListItemLocation ToolbarLocation { get; set; }

		/// <summary>
		/// Keeps the order and duplicates of the list, dropping items absent from obecne when it is
		/// given. Example: [A,X] against [A,B] gives [A].
		/// </summary>
		private List<object> CastItems(IList<object> list, IList<object> obecne)
		{
			var newList = list.Cast<object>();
			if (obecne != null)
			{
				newList = newList.Where(item => obecne.Contains(item));
			}
			newList = newList.Select(i => i);
			return newList.ToList();
		}

		internal void OnWhenDataItemSelected(DataItem di)
		{
			_whenDataItemSelected.OnNext(new DataItemSelectedArgs()
			{
				DesignationType = _vm?.IsMultiSelect == true ? DataItemSelectionMode.Multiple : DataItemSelectionMode.Single,
				DataItem = di
			});
		}

		/// <summary>
		/// A record with its own "Tap" command runs that command and suppresses the event.
		/// </summary>
		internal void OnWhenDataItemTapped(DataItem di, bool isInteractive)
		{
			if (di != null && di.Command.Contains("Tap"))
			{
				di.Command["Tap"].Execute(null);
				return;
			}

			_whenDataItemSelected.OnNext(new DataItemSelectedArgs()
			{
				DesignationType = _vm?.IsMultiSelect == true ? DataItemSelectionMode.Multiple : DataItemSelectionMode.Single,
				DataItem = di,
				IsInteractive = isInteractive
			});
		}
	}
}
