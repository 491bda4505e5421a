/*
 * Builds a tabular Xamarin.Forms view of data items from a MobileObjectView definition, or hands
 * header and row building to a PivotTable when the view is a pivot table. The constructor turns
 * view items into Column objects: header-tab items come first as row headers, then all others,
 * with duplicates skipped. It also decides which columns are read-only and whether the grid has
 * any editable column. BuildGridHeader and BuildGridRow then create one header row and one row per
 * item, drawing borders with thin BoxViews. Each Column shares one width across all its live cells
 * through weak references and a delayed size action. BeginEditAsync, OnDeselectItemAsync,
 * EndEditAsync and CancelEditAsync keep at most one item in edit, and the view model's
 * inline-creation item takes precedence over it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Views.Common
{
    public partial class DataGrid
    {
        internal static readonly Thickness DefaultCellPadding = new Thickness(4, 0, 4, 0);

        /// <summary>
        /// Thickness of every border bar made by CreateVerticalBar and CreateHorizontalBar;
        /// DefaultBorderColor below sets their color.
        /// </summary>
        internal static readonly double DefaultBorderSize = 1;

        internal static readonly Color DefaultBorderColor = Color.Gray;

        /// <summary>
        /// Set once in the constructor; supplies MobileHost, the current data loader and the
        /// inline-creation state used by the edit methods.
        /// </summary>
        private readonly ObjectListViewModel _vm;
        /// <summary>
        /// Used to look up property metadata for read-only detection and column header texts.
        /// </summary>
        private readonly MobileObject _mob;
        /// <summary>
        /// IsPrinting forces every cell to be read-only and skips edit subscriptions.
        /// </summary>
        private readonly ViewSettings _vs;

        public partial class Column : ViewModelBase
        {
            /// <summary>
            /// Null for button and headered columns, which makes AllowTap false so OnTap does
            /// nothing for them.
            /// </summary>
            private readonly DataGrid _grid;

            public double MaxWidth { get; set; } = double.PositiveInfinity;

            /// <summary>
            /// Read by BuildGridHeader: one column with a non-absolute height makes the header row
            /// height Auto.
            /// </summary>
            public GridLength Height { get; set; } = GridLength.Auto;

            /// <summary>
            /// Largest measured width of any cell in the column, margins included; it only grows,
            /// except when RestoreGridSplitter resets it to MinWidth.
            /// </summary>
            private double _globalMinWidth;
            /// <summary>
            /// Fixed column width including margins, or -1 while the column is auto-sized.
            /// </summary>
            private double _globalWidth;

            /// <summary>
            /// Weak references, so the column does not keep discarded row cells alive; dead entries
            /// are pruned by GetColumnCells.
            /// </summary>
            private readonly List<WeakReference<View>> _cells = new List<WeakReference<View>>();

            /// <summary>
            /// Created on the first RegisterSizeChange call, so it stays null until then and is
            /// called with ?. elsewhere.
            /// </summary>
            private DelayedTaskAggregator _dtaSetSize;

            private GridLength _width = GridLength.Auto;

            /// <summary>
            /// Follows Width.IsAuto through OnWidthChanged, and becomes false for good once
            /// UpdateSize is called.
            /// </summary>
            public bool IsAutoSize { get; private set; } = true;

            public Column(DataGrid grid = null)
            {
                _grid = grid;
            }

            /// <summary>
            /// Property name of the binding
            /// </summary>
            public string ColumnName { get; set; }

            /// <summary>
            /// Column's header
            /// </summary>
            public string Header { get; set; }

            public double MinWidth { get; set; }

            /// <summary>
            /// The ViewItem definition used in this Column
            /// </summary>
            public ViewItem ViewItem { get; set; }

            public GridLength Width
            {
                get { return _width; }
                set
                {
                    _width = value;
                    // Recomputes IsAutoSize and _globalWidth, which overrides any width earlier
                    // set through UpdateSize.
                    OnWidthChanged();
                }
            }

            /// <summary>
            /// True if it's always read only, even if DataItem is editable
            /// </summary>
            public bool IsAlwaysReadOnly { get; set; }

            /// <summary>
            /// Calculated value.
            /// True if read only at cell level.
            /// </summary>
            public bool IsReadOnly
            {
                // A column is editable only when its ViewItem is a ViewItemData with a non-null
                // style that is not always read-only; button, file and partial-view columns always
                // count as read-only.
                get
                {
                    if (IsAlwaysReadOnly)
                    {
                        return true;
                    }

                    var vid = ViewItem as ViewItemData;
                    var style = vid?.Style;

                    return style == null || style.GetIsAlwaysReadOnly();
                }
            }

            /// <summary>
            /// Optional layout of the cell and column header.
            /// </summary>
            public MobileStyleLayout Layout { get; set; }

            /// <summary>
            /// Resets the column to its declared Width, pushes that width to each live cell, and
            /// recomputes the auto minimum starting from MinWidth. In auto mode _globalWidth is -1,
            /// so each cell's WidthRequest is cleared.
            /// </summary>
            internal void RestoreGridSplitter()
            {
                OnWidthChanged();

                _globalMinWidth = this.MinWidth;

                foreach (var cell in GetColumnCells())
                {
                    cell.WidthRequest = _globalWidth;
                    cell.MinimumWidthRequest = _globalMinWidth;

                    if (IsAutoSize)
                    {
                        // Measured with margins included, matching how RegisterSizeChange
                        // measures, so the minimum covers the widest cell.
                        var measuredCell = cell.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins);
                        if (_globalMinWidth < measuredCell.Request.Width)
                        {
                            _globalMinWidth = measuredCell.Request.Width;
                        }
                    }
                }

                if (IsAutoSize)
                {
                    // Only auto mode needs the delayed pass; in fixed mode the loop above already
                    // set the widths.
                    _dtaSetSize?.Execute();
                }
            }

            /// <summary>
            /// Switches the column to a fixed width and adds delta to it. The first call starts
            /// from the auto minimum: with _globalMinWidth 80 and delta 15 the width becomes 95; a
            /// later delta of -200 gives -105, clamped to 0.
            /// </summary>
            public void UpdateSize(double delta)
            {
                if (IsAutoSize)
                {
                    _globalWidth = _globalMinWidth;
                }

                IsAutoSize = false;

                _globalWidth += delta;

                if (_globalWidth < 0)
                {
                    _globalWidth = 0;
                }

                // Scheduled so every live cell takes the new width, not only the one being
                // resized.
                _dtaSetSize?.Execute();
            }

            /// <summary>
            /// Auto maps to -1, the same value Xamarin.Forms uses for an unset WidthRequest. Any
            /// other length is taken by its Value, so a star length of 2 becomes a width of 2.
            /// </summary>
            private void OnWidthChanged()
            {
                var width = Width;
                IsAutoSize = width.IsAuto;
                if (IsAutoSize)
                {
                    _globalWidth = -1;
                    return;
                }
                _globalWidth = width.Value;
            }

            /// <summary>
            /// Registers a newly built cell with the column. It widens the shared minimum if this
            /// cell is wider. In auto mode it also watches the cell for later growth; in fixed mode
            /// it gives the cell the fixed width. Finally it schedules a pass over all cells.
            /// </summary>
            internal void RegisterSizeChange(View cell)
            {
                _cells.Add(new WeakReference<View>(cell));

                // The action is created once per column, with a 500 ms interval, and reapplies the
                // current shared size to every live cell each time it runs.
                _dtaSetSize = _dtaSetSize ?? DelayedTaskAggregator.CreateSizeChanged(
                    () =>
                    {
                        foreach (var view in GetColumnCells())
                        {
                            var currentWidthRequest = view.WidthRequest;
                            var currentMinimumWidthRequest = view.MinimumWidthRequest;
                            var measuredThickness = view.Margin.HorizontalThickness;

                            // The shared sizes include margins, but requests exclude them: a
                            // minimum of 120 with margins of 4 and 4 gives a request of 112.
                            double globalMinWidth = _globalMinWidth - measuredThickness;
                            double globalWidth = _globalWidth - measuredThickness;

                            if (IsAutoSize)
                            {
                                // The 0.5 tolerance keeps small rounding differences from
                                // reassigning the request again.
                                if (currentMinimumWidthRequest < 0 || Math.Abs(currentMinimumWidthRequest - globalMinWidth) > 0.5)
                                {
                                    view.MinimumWidthRequest = globalMinWidth;
                                }
                                if (currentWidthRequest >= 0)
                                {
                                    // Auto mode must not keep an earlier fixed width, so the
                                    // request is reset to unset.
                                    view.WidthRequest = -1;
                                }
                            }
                            else
                            {
                                if (currentWidthRequest < 0 || Math.Abs(currentWidthRequest - globalWidth) > 0.5)
                                {
                                    view.WidthRequest = globalWidth;
                                }
                                // In fixed mode the minimum is dropped so the cell can be narrower
                                // than its content.
                                if (currentMinimumWidthRequest > 0)
                                {
                                    view.MinimumWidthRequest = 0;
                                }
                            }
                        }
                    }, TimeSpan.FromMilliseconds(500));

                var thickness = cell.Margin.HorizontalThickness;

                var measuredCell = cell.MeasureSafe(double.PositiveInfinity, double.PositiveInfinity, true);

                // Any cell wider than the current minimum raises it for the whole column.
                if (_globalMinWidth < measuredCell.Width)
                {
                    _globalMinWidth = measuredCell.Width;
                }

                if (IsAutoSize)
                {
                    cell.MinimumWidthRequest = _globalMinWidth - thickness;

                    // Re-measures the cell after a size change. Only growth past the shared
                    // minimum raises it and schedules the pass, so other cells widen to match;
                    // shrinking never lowers it here.
                    void OnCellSizeChanged()
                    {
                        var measuredCell2 = cell.MeasureSafe(double.PositiveInfinity, double.PositiveInfinity, true);
                        double totalWidthNeeded = measuredCell2.Width;
                        if (_globalMinWidth < totalWidthNeeded)
                        {
                            _globalMinWidth = totalWidthNeeded;
                            _dtaSetSize.Execute();
                        }
                    }

                    cell.SubscribeToSizeChangedEvent(ep => OnCellSizeChanged()).Stick(cell);

                    // Called once now so the current size counts even if no size change event
                    // follows.
                    OnCellSizeChanged();
                }
                else
                {
                    cell.WidthRequest = _globalWidth - thickness;
                }

                // Scheduled in both modes so earlier cells pick up any change this cell caused.
                _dtaSetSize.Execute();
            }

            /// <summary>
            /// Walks the list backwards so RemoveAt does not shift entries not yet visited; the
            /// returned list is in reverse order of registration and holds strong references only
            /// for the caller's loop.
            /// </summary>
            private IEnumerable<View> GetColumnCells()
            {
                var cells = new List<View>();

                for (int i = _cells.Count - 1; i >= 0; i--)
                {
                    var r = _cells[i];
                    if (r.TryGetTarget(out var cell))
                    {
                        cells.Add(cell);
                    }
                    else
                    {
                        _cells.RemoveAt(i);
                    }
                }

                return cells;
            }

            /// <summary>
            /// Tap sorting needs the owning grid to reach the data loader, and a data column to
            /// give the property name.
            /// </summary>
            public bool AllowTap { get { return _grid != null && ViewItem is ViewItemData; } }

            /// <summary>
            /// Null means the rows are not sorted by this column; only OnTap changes it, and
            /// PropertyChanged is raised only on a real change.
            /// </summary>
            bool? _orderAscending;
            public bool? OrderAscending
            {
                get => _orderAscending;
                private set
                {
                    if (_orderAscending == value)
                    {
                        return;
                    }

                    _orderAscending = value;

                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// Sorts the loaded items by this column's property. Other columns lose their sort
            /// flag, and this one toggles: null or false becomes ascending, true becomes
            /// descending. Exceptions are caught here, and the flags set before the await stay as
            /// set.
            /// </summary>
            public async void OnTap()
            {
                try
                {
                    if (!AllowTap)
                    {
                        return;
                    }

                    if (!(ViewItem is ViewItemData vid))
                    {
                        return;
                    }

                    var dl = _grid._vm?.CurrentDataLoader;

                    // Sorting is done in memory, so it runs only when the loader has no more items
                    // to fetch.
                    if (dl == null || dl.Items.HasMoreItems)
                    {
                        return;
                    }

                    foreach (var c in _grid.Columns)
                    {
                        if (c != this)
                        {
                            c.OrderAscending = null;
                        }
                    }

                    // Example: OrderAscending null gives true, true gives false, false gives true.
                    bool ascending = !(OrderAscending == true);

                    OrderAscending = ascending;

                    await dl.Items.SortInMemoryAsync(vid.PropertyName, ascending);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Number of columns built from the header tab; they are the first columns, are never
        /// editable in rows, and get an extra right border and bottom line in each row.
        /// </summary>
        public int RowHeadersCount { get; internal set; }

        public ObservableCollection<Column> Columns { get; internal set; } = new ObservableCollection<Column>();

        /// <summary>
        /// Set only in the constructor; stays false when printing, for pivot tables, and when every
        /// non-header column is read-only.
        /// </summary>
        public bool HasEditableColumns { get; }

        /// <summary>
        /// The only item this grid put into edit; EndEditAsync and CancelEditAsync clear it after
        /// finishing that item's edit.
        /// </summary>
        private DataItem _editingDataItem;

        private bool _isAutoEdit;

        /// <summary>
        /// The edit change is dispatched and reads IsAutoEdit when it runs, so quick toggles act on
        /// the latest value. Turning it on starts editing the last selected item; turning it off
        /// cancels the current edit.
        /// </summary>
        public bool IsAutoEdit
        {
            get { return _isAutoEdit; }
            set
            {
                if (_isAutoEdit == value)
                {
                    return;
                }

                _isAutoEdit = value;

                SmartDispatcher.BeginInvoke(async () =>
                {
                    if (IsAutoEdit)
                    {
                        if (_selectedItem != null)
                        {
                            await BeginEditAsync(_selectedItem);
                        }
                    }
                    else
                    {
                        await CancelEditAsync();
                    }
                });
            }
        }

        public PivotTable PivotTable { get; }

        /// <summary>
        /// Last item passed to BeginEditAsync, remembered even when it was not put into edit.
        /// </summary>
        private ItemViewModel _selectedItem;

        /// <summary>
        /// A pivot view returns early, leaving Columns empty, RowHeadersCount at 0 and
        /// HasEditableColumns false.
        /// </summary>
        public DataGrid(ObjectListViewModel vm, MobileObject mob, MobileObjectView mov, ViewSettings vs)
        {
            _vm = vm;
            _vs = vs;
            _mob = mob;

            if (mov.IsPivotTable)
            {
                PivotTable = new PivotTable(this, mov);
                return;
            }

            /// Build links
            var gridProperties = new List<ViewItem>();

            foreach (var i in mov.GetViewItemsFromTab(MobileObjectView.TAB_Header))
            {
                BuildViewItemNavigationPathEmbeddedList_ProcessColumn(gridProperties, i);
            }

            // Taken after the header tab is processed, so header columns occupy indexes 0 to
            // RowHeadersCount-1; hidden items add no column and are not counted.
            RowHeadersCount = Columns.Count;

            // Items already handled from the header tab are skipped by the gridProperties check,
            // so they do not get a second column.
            foreach (var vid in mov.GetAllViewItems())
            {
                BuildViewItemNavigationPathEmbeddedList_ProcessColumn(gridProperties, vid);
            }

            /// Detect editable columns and read only columns
            for (var i = 0; i < Columns.Count; i++)
            {
                var c = Columns[i];

                var vid = c.ViewItem as ViewItemData;

                if (vid != null)
                {
                    // A property that is read-only in the model makes the column read-only even
                    // when its style allows editing.
                    var vidProp = mob.GetProperty(vid.PropertyName, false);
                    if ((vidProp != null) && vidProp.IsReadOnly)
                    {
                        c.IsAlwaysReadOnly = true;
                    }
                }

                // Row header columns and printed grids never make the grid editable.
                if (!_vs.IsPrinting && i >= RowHeadersCount)
                {
                    if (!c.IsReadOnly)
                    {
                        HasEditableColumns = true;
                    }
                }
            }
        }

        /// <summary>
        /// This builds the grid header
        /// </summary>
        public View BuildGridHeader(SmartGrid dataView)
        {
            var gHeader = new SmartGrid
            {
                BackgroundColor = Color.Transparent,
                MinimumHeightRequest = 10,
                MinimumWidthRequest = 20,
                DefaultRowHeight = GridLength.Auto,
                DefaultColumnWidth = GridLength.Auto
            };

            // Pivot tables fill the header grid themselves.
            if (PivotTable != null)
            {
                PivotTable.RegisterHeader(gHeader);
                return gHeader;
            }

            if (Columns.Count > 0)
            {
                var firstRowHeight = new GridLength(0);

                // Left line
                gHeader.Children.Add(CreateVerticalBar(LayoutOptions.Start));

                for (var i = 0; i < Columns.Count; i++)
                {
                    var column = Columns[i];

                    if (column.Height.IsAbsolute)
                    {
                        if (firstRowHeight.IsAbsolute)
                        {
                            if (firstRowHeight.Value < column.Height.Value)
                            {
                                firstRowHeight = column.Height;
                            }
                        }
                    }
                    else
                    {
                        firstRowHeight = GridLength.Auto;
                    }

                    // No wrapping and an empty text when no header is set.
                    var localView = new Label
                                        {
                                            Text = column.Header ?? "",
                                            LineBreakMode = LineBreakMode.NoWrap
                                        };

                    // Headered items style the label with their header style, resolved for the
                    // designer in use.
                    if (column.ViewItem is HeaderedViewItem hvi)
                    {
                        localView.ApplyStyle(hvi.HeaderStyle.WithDesigner(_vs?.ViewDesigner, _vm.MobileHost, MobileObjectView.TAB_Header), _vm.MobileHost, (View) null);
                    }

                    var cell = BuildCellContainer(column, localView, true, true);

                    Grid.SetColumn(cell, i);

                    gHeader.Children.Add(cell);

                    // Each column gets a right border in its own grid column; the single left
                    // border above has no column set, so it sits in column 0.
                    var cbar = CreateVerticalBar(LayoutOptions.End);
                    Grid.SetColumn(cbar, i);
                    gHeader.Children.Add(cbar);
                }

                // Top line
                var hbar = CreateHorizontalBar(LayoutOptions.Start);
                // Top and bottom lines span all columns.
                Grid.SetColumnSpan(hbar, Columns.Count);
                gHeader.Children.Add(hbar);

                // Bottom line
                hbar = CreateHorizontalBar(LayoutOptions.End);
                Grid.SetColumnSpan(hbar, Columns.Count);
                gHeader.Children.Add(hbar);
            }

            return gHeader;
        }

        private static BoxView CreateVerticalBar(LayoutOptions opt)
        {
            // Height request 0 with the default vertical fill, so the bar stretches to the row
            // height; opt puts it at the left or right edge.
            return new BoxView { WidthRequest = DefaultBorderSize, HeightRequest = 0, Color = DefaultBorderColor, HorizontalOptions = opt };
        }

        private static BoxView CreateHorizontalBar(LayoutOptions opt)
        {
            // Width request 0 with the default horizontal fill, so the bar spans the columns it is
            // placed in; opt puts it at the top or bottom.
            return new BoxView { HeightRequest = DefaultBorderSize, WidthRequest = 0, Color = DefaultBorderColor, VerticalOptions = opt };
        }

        /// <summary>
        /// Pivot tables build their own rows; all other grids use BuildGridRow.
        /// </summary>
        public VirtualListItem BuildGridItem(ItemViewModel ivm)
        {
            if (PivotTable != null)
            {
                return new VirtualListItem(PivotTable.BuildGridItem(ivm));
            }

            return BuildGridRow(ivm);
        }
        
        public VirtualListItem BuildGridRow(ItemViewModel ivm)
        {
            // Items that are not DataItems produce an empty row.
            if (!(ivm.Item is DataItem di))
            {
                return new VirtualListItem((View)null);
            }

            var row = new VirtualListItem(this, ivm);

            var dynamicCellActions = new List<Action>();

            /// Add each item per column
            for (var j = 0; j < Columns.Count; j++)
            {
                var c = Columns[j];
                var isROColumn = j < RowHeadersCount;

                var vi = c.ViewItem;

                var layout = c.Layout;

                var isAlwaysEditable = false;

                // Property metadata can make a cell editable even in a column that is otherwise
                // read-only.
                if (vi is ViewItemData vid)
                {
                    isAlwaysEditable = di.GetProperty(vid.PropertyName, false)?.Metadata.IsAlwaysEditable ?? false;
                }

                BuildViewResult r;

                // Cell mode is chosen in order: printing gives read-only; a grid with no editable
                // columns, or a read-only column whose property is not always editable, gives
                // read-only; an always-editable property gives a permanently editable cell; any
                // other cell switches with the item's IsEditing.
                if (_vs.IsPrinting)
                {
                    r = BuildCell(di, vi, true, _vs, layout);
                }
                else if (!HasEditableColumns || (!isAlwaysEditable && c.IsReadOnly))
                {
                    r = BuildCell(di, vi, true, _vs, layout);
                }
                else if (isAlwaysEditable)
                {
                    r = BuildCell(di, vi, false, _vs, layout);
                }
                else
                {
                    var cpData = new ContentView();
                    // The placeholder's content is rebuilt read-only when the item is not editing
                    // and editable when it is, e.g. after BeginEditAsync starts editing the row.
                    dynamicCellActions.Add(() => cpData.Content = BuildCell(di, vi, !di.IsEditing, _vs, layout).View);
                    r = new BuildViewResult { View = cpData, IsSimple = true };
                }

                var cell = BuildCellContainer(c, r.View, isROColumn, false, r.IsSimple);

                Grid.SetColumn(cell, j);

                row.Items.Add(cell);

                // Row header columns get a right border in each row, so they are set apart from
                // the data columns.
                if (j < RowHeadersCount)
                {
                    var cbar = CreateVerticalBar(LayoutOptions.End);
                    Grid.SetColumn(cbar, j);
                    row.Items.Add(cbar);
                }
            }

            // The bottom line spans only the row header columns.
            if (RowHeadersCount > 0)
            {
                var hbar = CreateHorizontalBar(LayoutOptions.End);
                Grid.SetColumnSpan(hbar, RowHeadersCount);
                row.Items.Add(hbar);
            }

            // Printed rows never contain switching cells, so there is nothing to subscribe to.
            if (_vs.IsPrinting)
            {
                return row;
            }

            if (dynamicCellActions.Count > 0)
            {
                void InvalidateCells()
                {
                    foreach (var a in dynamicCellActions)
                    {
                        a.Invoke();
                    }
                };

                // Rebuilds all switching cells whenever IsEditing changes on this item.
                di.SubscribeToPropertyChanged("IsEditing", InvalidateCells).Stick(row);

                // Fills the placeholders for the current editing state.
                InvalidateCells();
            }

            return row;
        }

        /// <summary>
        /// IsSimple is true when the cell view is not a DataBox, and for the switching
        /// placeholders.
        /// </summary>
        private class BuildViewResult
        {
            public View View { get; set; }
            public bool IsSimple { get; set; }
        }

        /// <summary>
        /// Builds a cell with the column's layout and returns only its view.
        /// </summary>
        internal View BuildCell(DataItem di, ViewItem vi, Column c, bool isReadOnly = true)
        {
            return BuildCell(di, vi, isReadOnly, _vs, c.Layout).View;
        }

        /// <summary>
        /// Chooses the builder from the view item type; the checks are not exclusive, so when more
        /// than one matches, the last one wins.
        /// </summary>
        private BuildViewResult BuildCell(DataItem di, ViewItem vi, bool isReadOnly, ViewSettings vs, MobileStyleLayout layout)
        {
            View child = null;
            bool isSimple = false;

            if (vi is ViewItemData vid)
            {
                child = DataBox.Create(this, vid, di, MobileObjectViewType.GRIDCELL, vs, null, isReadOnly);
                if (child != null && !(child is DataBox))
                {
                    isSimple = true;
                }
            }

            if (vi is ViewItemFile vif)
            {
                child = DynamicView.Section.BuildFile(vif, di, vs);
            }

            if (vi is ViewItemButton vib)
            {
                child = DynamicView.Section.BuildButton(vib, di, vs);
            }

            if (vi is ViewItemPartialView vipv)
            {
                MobileObjectViewType? viewType = null;
                // A workflow partial view is shown with the Edit view type when the cell is
                // editable.
                if (vipv.ViewType == MobileObjectViewType.WORKFLOW && !isReadOnly)
                {
                    viewType = MobileObjectViewType.Edit;
                }
                child = DynamicView.Section.BuildPartialView(vipv, di, vs, false, viewType);
            }

            // The column layout, with its stretch alignment already replaced, is applied with the
            // item's style.
            child.ApplyLayout(layout, vi.Style, di, false);

            return new BuildViewResult { View = child, IsSimple = isSimple };
        }

        /// <summary>
        /// Adds at most one column per view item. It skips duplicates and items always hidden by
        /// style, except in the designer host. It replaces stretch alignment, then creates a column
        /// according to the item's type. Items of any other type are recorded as seen but get no
        /// column.
        /// </summary>
        private void BuildViewItemNavigationPathEmbeddedList_ProcessColumn(List<ViewItem> gridProperties, ViewItem vi)
        {
            if (gridProperties.Contains(vi))
            {
                return;
            }

            gridProperties.Add(vi);

            var host = _vm.MobileHost;

            var sAlways = vi.Style;
            if (sAlways != null && sAlways.GetIsAlwaysHidden() && !(host is Designer.DesignedHost))
            {
                return;
            }

            var layout = vi.Style?.Layout;

            if (layout != null)
            {
                var changed = false;

                // Stretch alignment is turned into Left/Top inside grid cells. The layout is cloned
                // before the change so the shared style's layout is not modified, and it is cloned
                // only once even when both axes change.
                if (layout.VerticalAlignment == MobileStyleLayout.VerticalAlignmentEnum.Stretch)
                {
                    layout = layout.Clone();
                    changed = true;
                    layout.VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Top;
                }
                if (layout.HorizontalAlignment == MobileStyleLayout.HorizontalAlignmentEnum.Stretch)
                {
                    if (!changed)
                    {
                        layout = layout.Clone();
                    }
                    layout.HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Left;
                }
            }
            else
            {
                // Items without a layout get the same Top and Left alignment that replaces
                // stretch.
                layout = new MobileStyleLayout
                {
                    VerticalAlignment = MobileStyleLayout.VerticalAlignmentEnum.Top,
                    HorizontalAlignment = MobileStyleLayout.HorizontalAlignmentEnum.Left,
                };
            }

            Column c = null;

            if (vi is ViewItemData vid)
            {
                var tidHeader = vid.GetPropertyTidHeader(_mob);
                // Only data columns get the grid reference, so only they can be tapped to sort.
                c = new Column(this)
                {
                    Header = host.Translator[tidHeader],
                    ColumnName = vid.PropertyName,
                    ViewItem = vi,
                    Layout = layout,
                };
            }
            else if (vi is ViewItemButton vib)
            {
                var tidHeader = vib.tidDisplayName;
                c = new Column()
                {
                    Header = host.Translator[tidHeader],
                    ViewItem = vi,
                    Layout = layout,
                };
            }
            else if (vi is HeaderedViewItem vihv)
            {
                var tidHeader = vihv.tidHeader;
                c = new Column()
                {
                    Header = host.Translator[tidHeader],
                    ViewItem = vi,
                    Layout = layout,
                };
            }

            if (c != null)
            {
                c.ApplyStyle(vi.Style);

                Columns.Add(c);
            }
        }

        /// <summary>
        /// Cancels the edit of a different item before starting a new one. In auto-edit mode it
        /// asks the application service for permission and begins editing only if the item is not
        /// already editing. The item becomes _editingDataItem even when permission is denied. The
        /// item is always remembered as selected for later auto-edit.
        /// </summary>
        public async Task BeginEditAsync(ItemViewModel ivm)
        {
            var ivmItem = ivm.Item;

            if (ivmItem is DataItem di && HasEditableColumns)
            {
                if (_editingDataItem != di)
                {
                    await CancelEditAsync();
                }

                if (IsAutoEdit)
                {
                    if (!di.IsEditing)
                    {
                        if (await _vm.MobileHost.ApplicationService.AllowEditDataItemAsync(di, false, _vm.Parent, _vm.SelectedObject?.NavigationPath).ConfigureAwait(false))
                        {
                            await di.BeginEditAsync(false).ConfigureAwait(false);
                        }
                    }
                    _editingDataItem = di;
                }
            }

            _selectedItem = ivm;
        }

        /// <summary>
        /// Returns true when selection may move to newItem. Reselecting the active item is allowed.
        /// It refuses while a non-persistent item is still editing. Otherwise it ends the current
        /// edit first. A failure is shown to the user and returns false.
        /// </summary>
        public async Task<bool> OnDeselectItemAsync(DataItem newItem = null)
        {
            try
            {
                // While inline creation is active, its item is the one that counts, not
                // _editingDataItem.
                var activeEditingDataItem = _vm.IsInlineCreatingActive ? _vm.InlineCreatingItem : _editingDataItem;
                if (newItem == activeEditingDataItem)
                {
                    return true;
                }

                if (activeEditingDataItem != null && activeEditingDataItem.IsEditing && !activeEditingDataItem.IsPersistent)
                {
                    return false;
                }

                await EndEditAsync().ConfigureAwait(false);

                return true;
            }
            catch (Exception e)
            {
                _vm.MobileHost.Task.ShowException(e);
            }

            return false;
        }

        public async Task EndEditAsync()
        {
            // Inline creation takes precedence and is committed; otherwise only an item still
            // editing is ended and forgotten.
            if (_vm.IsInlineCreatingActive)
            {
                _vm.InlineCreatingCommit();
            }
            else if (_editingDataItem != null && _editingDataItem.IsEditing)
            {
                await _editingDataItem.EndEditAsync();
                _editingDataItem = null;
            }
        }

        /// <summary>
        /// Mirrors EndEditAsync but discards changes: inline creation is cancelled, or the editing
        /// item's edit is cancelled and forgotten.
        /// </summary>
        public async Task CancelEditAsync()
        {
            if (_vm.IsInlineCreatingActive)
            {
                await _vm.InlineCreatingCancelAsync();
            }
            else if (_editingDataItem != null && _editingDataItem.IsEditing)
            {
                await _editingDataItem.CancelEditAsync();
                _editingDataItem = null;
            }
        }
    }
}
