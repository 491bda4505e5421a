/*
 * Handles drag-to-move and drag-to-resize of ViewItem-bound views in a designer SmartGrid, and
 * also in every other visible grid registered in the ViewDesigner's shared cache. When a move
 * starts, each visible grid takes a snapshot of its column widths and row heights. It also builds
 * a map from doubled cell coordinates to the elements whose span touches each position. During the
 * drag, the drop point is matched to the nearest grid and its map entry, and nearby items are
 * tilted or highlighted. On completion, the element's GridLayoutHint and Grid attached properties
 * are rewritten, rows or columns may be inserted, empty ones are removed, and the designer saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using TouchTracking;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    public class GridManipulation : TouchManipulation
    {
        /// <summary>
        /// Opacity given to every non-dragged child while a manipulation runs; ResetTransform
        /// restores it between drag steps.
        /// </summary>
        private const double BackItemsOpacity = 0.6;

        /// <summary>
        /// Keys are "row:column" in doubled coordinates: even values are boundary zones and odd
        /// values are cell interiors, so hint column 1 covers positions 2 (left edge), 3 (inside)
        /// and 4 (right edge).
        /// </summary>
        private readonly Dictionary<string, CellInfo> _mapa = new Dictionary<string, CellInfo>();
        private readonly ViewSection _viewSection;
        private readonly ViewDesigner _vd;
        /// <summary>
        /// Grids taking part in the current move; set to null for a resize, so that saving and
        /// resetting touch only this grid.
        /// </summary>
        private List<GridManipulation> _gmItems;
        private int _feZIndex;

        /// <summary>
        /// Snapshots of every column width and row height, grid index 0 included, taken at
        /// manipulation start and read by GetMapPosition and GetCenterPointInCell.
        /// </summary>
        double[] _gridColumnWidths;
        double[] _gridRowHeights;

        protected SmartGrid MainView { get; }

        /// <summary>
        /// Children of this grid that the last move step tilted or highlighted, so the next step
        /// can undo exactly those.
        /// </summary>
        private List<View> DeltaTransformed { get; } = new List<View>();

        /// <summary>
        /// ViewItem-bound children other than the dragged view; these are the candidates for drag
        /// feedback.
        /// </summary>
        private List<View> Children { get; } = new List<View>();

        public GridManipulation(SmartGrid mainView, ViewSection viewSection, ViewDesigner vd)
            : base(vd.MobileHost, TouchActionButton.Left)
        {
            MainView = mainView;
            MainView.Effects.Add(TouchEffect);
            
            IsReadOnly = vd.IsReadOnly;
            AllowResize = true;
            _viewSection = viewSection;
            _vd = vd;
            if (IsReadOnly) 
                return;

            // Read-only designers are not registered, so they are never offered as drop targets.
            // Each access to the cache takes this lock because all grids of the designer share the
            // cache.
            lock (_vd.GridManipulationCache)
            {
                _vd.GridManipulationCache.Add(this);
            }
        }

        public void AddElement(View element, ViewItem vi)
        {
            element.BindingContext = vi;
        }

        /// <summary>
        /// Offset of this grid relative to the grid where the move started, as given by
        /// GetScreenCoordinates, and zero for that grid itself. ConvertToLocal subtracts it to
        /// bring a point into this grid's space.
        /// </summary>
        public Point Transform { get; private set; }
        public double ActualWidth { get; private set; }
        public double ActualHeight { get; private set; }

        private string GetCellKey(int row, int column) => $"{row}:{column}";

        protected override void OnMoveStarted()
        {
            // Each visible grid, this one included, rebuilds its map against this grid as the
            // base, so all Transform values share one coordinate space.
            _gmItems = GetGridManipulationItems();

            foreach (var gm in _gmItems)
                gm.StartManipulationInternal(StartElement, MainView);
        }

        protected override void OnResizeStarted()
        {
            // A resize stays inside this grid, so no other grid is prepared.
            _gmItems = null;
            StartManipulationInternal(StartElement);
        }

        protected override bool AllowItemManipulation(View v) => v.BindingContext is ViewItem;

        /// <summary>
        /// Copies the cache under the lock and then filters outside it; grids that are not visible
        /// on the page are left out and can't receive a drop.
        /// </summary>
        private List<GridManipulation> GetGridManipulationItems()
        {
            List<GridManipulation> gms;
            lock (_vd.GridManipulationCache)
            {
                gms = new List<GridManipulation>(_vd.GridManipulationCache);
            }

            var visGms = new List<GridManipulation>();
            foreach (var gm in gms)
                if (gm.MainView.GetIsVisibleOnPage())
                    visGms.Add(gm);

            return visGms;
        }

        private void StartManipulationInternal(View fe, SmartGrid baseGrid = null)
        {
            // Drops the state left by any earlier manipulation before rebuilding.
            _mapa.Clear();

            DeltaTransformed.Clear();
            Children.Clear();
            if (baseGrid != null && baseGrid != MainView)
            {
                Transform = MainView.GetScreenCoordinates(baseGrid);
            } else
            {
                Transform = new Point();
            }

            ActualWidth = MainView.Width;
            ActualHeight = MainView.Height;
            bool forItemChange = ((ManipulationType == ManipulationTypeEnum.Move) || (baseGrid != MainView));

            // Hint indices are grid indices minus one, so the highest mappable hint index is one
            // less than the definition count.
            var rowDefsCount = MainView.RowDefinitions.Count - 1;
            var colDefsCount = MainView.ColumnDefinitions.Count - 1;
            _gridColumnWidths = new double[MainView.ColumnDefinitions.Count];
            for (var i = 0; i < MainView.ColumnDefinitions.Count; i++)
                _gridColumnWidths[i] = MainView.GetColumnWidth(i);
            _gridRowHeights = new double[MainView.RowDefinitions.Count];
            for (var i = 0; i < MainView.RowDefinitions.Count; i++)
                _gridRowHeights[i] = MainView.GetRowHeight(i);
            foreach (var c in MainView.Children)
            {
                if (c != fe)
                {
                    if (c.BindingContext is ViewItem)
                        Children.Add(c);

                    // Every other child, bound or not, is dimmed and shrunk by 10 units in each
                    // dimension; for example, a 100-wide view gets ScaleX 0.9. Views of 10 units
                    // or less are only dimmed.
                    c.Opacity = BackItemsOpacity;
                    if (c.Width > 10 && c.Height > 10)
                    {
                        c.ScaleX = (c.Width - 10) / c.Width;
                        c.ScaleY = (c.Height - 10) / c.Height;
                    }
                }

                if (!forItemChange)
                    continue;

                // Grid index 0 holds no mapped items; the map works in hint indices, which are the
                // grid indices minus one.
                var column = Grid.GetColumn(c) - 1;
                var columnSpan = Grid.GetColumnSpan(c);
                if (column < 0)
                    continue;

                var row = Grid.GetRow(c) - 1;
                var rowSpan = Grid.GetRowSpan(c);
                if (row < 0 || row >= rowDefsCount || column >= colDefsCount)
                    continue;

                // A span of n cells covers 2n+1 positions. For example, column 1 with span 2 maps
                // to positions 2..6: 2 and 6 are its edges, and 3..5 count as over the element.
                var startCol = column * 2;
                var endCol = startCol + (columnSpan - 1)*2 + 2;
                var startRow = row * 2;
                var endRow = startRow + (rowSpan-1)*2 + 2;
                var p = GetCenterPointInCell(c);
                for (var colNum = startCol; colNum <= endCol; colNum++)
                {
                    for (var rowNum = startRow; rowNum <= endRow; rowNum ++)
                    {
                        // Each position records which edges of the element it lies on; a position
                        // on no edge is IsOver.
                        var ci = new CellInfoItem
                        {
                            Element = c,
                            Center = p,
                            IsOnLeft = colNum == startCol,
                            IsOnRight = colNum == endCol,
                            IsOnTop = rowNum == startRow,
                            IsOnBottom = rowNum == endRow
                        };

                        // Several elements may share a position, such as the right edge of one and
                        // the left edge of its neighbour, so each key holds a list.
                        var key = GetCellKey(rowNum, colNum);
                        if (!_mapa.TryGetValue(key, out var val))
                            _mapa[key] = val = new CellInfo(this);

                        val.Items.Add(ci);
                    }
                }
            }
        }

        protected override void OnMoveDelta(View fe, Point translation)
        {
            // Each step first undoes the previous step's feedback in every grid, then applies new
            // feedback only in the grid that owns the destination cell. A null destination just
            // clears everything.
            var viCi = GetDestinationInfo(fe, translation);
            foreach (var gm in _gmItems)
            {
                var mv = gm.MainView;
                foreach (var c in gm.DeltaTransformed)
                    CellInfo.ResetTransform(c);

                gm.DeltaTransformed.Clear();
                if (viCi == null) 
                    continue;

                if (viCi.Grid != mv)
                    continue;

                foreach (var c in gm.Children)
                {
                    if (viCi.Transform(c))
                        gm.DeltaTransformed.Add(c);
                }
            }
        }

        private CellInfo GetDestinationInfo(View fe, Point translation)
        {
            // The probe point is the centre of the dragged view's start cell, not of its whole
            // span, shifted by the drag translation into the base grid's space.
            var p = GetCenterPointInCell(fe).Offset(translation.X, translation.Y);
            GridManipulation destGm = null;
            var gmItems = _gmItems;
            var minDistance = double.PositiveInfinity;
            // Picks the grid whose bounds are nearest. A point inside several grids is at distance
            // 0 from each, and the first of them in _gmItems wins because ties don't replace it.
            for (var i = 0; i < gmItems.Count; i++)
            {
                var gm = gmItems[i];
                var distance = gm.GetDistanceSqr(gm.ConvertToLocal(p));
                if (distance >= minDistance) 
                    continue;

                minDistance = distance;
                destGm = gm;
            }

            // Null when no grid takes part.
            return destGm?.GetDestinationInfo(destGm.ConvertToLocal(p));
        }

        private Point ConvertToLocal(Point p)
        {
            return p.Offset(-Transform.X, -Transform.Y);
        }

        /// <summary>
        /// Squared distance from p to this grid's rectangle, which is 0 inside it; for example, p =
        /// (-3, 250) against a 200-high grid gives 9 + 2500 = 2509.
        /// </summary>
        private double GetDistanceSqr(Point p)
        {
            var width = ActualWidth;
            var  height = ActualHeight;
            var sqr = 0.0;

            if (p.X < 0)
            {
                sqr += p.X * p.X;
            } else if (p.X > width)
            {
                var x = p.X - width;
                sqr += x * x;
            }

            if (p.Y < 0)
            {
                sqr += p.Y * p.Y;
            } else if (p.Y > height)
            {
                var y = p.Y - height;
                sqr += y * y;
            }

            return sqr;
        }

        private CellInfo GetDestinationInfo(Point p)
        {
            var column = GetMapPosition(p.X, _gridColumnWidths);
            var row = GetMapPosition(p.Y, _gridRowHeights);
            var key = GetCellKey(row, column);
            // Unmapped positions get a fresh, empty CellInfo that isn't stored; OnMoveCompleted
            // treats it as a drop on empty space.
            if (!_mapa.TryGetValue(key, out var cii))
                 cii = new CellInfo(this);

            // Halving turns positions into destination cells: left edge 2 and interior 3 both give
            // column 1, while right edge 4 gives column 2, so a drop near a right edge targets the
            // next column.
            cii.DestinationColumn = column / 2;
            cii.DestinationRow = row / 2;

            var items = cii.Items;
            if (items.Count <= 1) 
                return cii;

            // Moves the covered element nearest the probe to the front, because OnMoveCompleted
            // and CellInfo.Transform act on the first item. The first item is the default and is
            // never measured; among the rest, only IsOver items compete, and on equal distances
            // the later item wins.
            var best = items.First();
            var minDistance = double.PositiveInfinity;
            for (var i = 1; i < items.Count; i++)
            {
                var item = items[i];
                if (item.Element == null || !item.IsOver)
                    continue;

                var distance = GetCenterPointInCell(item.Element).Distance(p);
                if (minDistance < distance) 
                    continue;

                minDistance = distance;
                best = item;
            }

            if (best == items.First()) 
                return cii;

            items.Remove(best);
            items.Insert(0, best);

            return cii;
        }

        /// <summary>
        /// Converts a coordinate into a doubled position, with sizes[0] skipped as an offset.
        /// Inside each later slot, the outer third on each side (at most 120 units) counts as an
        /// edge. With sizes {20,100,100}, 150 gives 2, 180 gives 3 and 200 gives 4. Anything before
        /// slot 1 gives 0; anything past the last slot gives 2*(Length-1).
        /// </summary>
        private static int GetMapPosition(double posCel, double[] sizes)
        {
            if (sizes.Length == 0)
                return 0;

            var result = 0;
            var size = sizes[0];
            for (var i = 1; i < sizes.Length; i++)
            {
                var nextSize = sizes[i];
                if (i > 0 && posCel < size + nextSize)
                {
                    var w = Math.Min(120, nextSize / 3.0);
                    if (posCel <= size + w)
                        break;

                    if (posCel <= (size + nextSize) - w)
                    {
                        result += 1;
                        break;
                    }

                    result += 2;
                    break;
                }

                size += nextSize;
                result += 2;
            }

            return result;
        }

        /// <summary>
        /// Centre of the view's first cell, found by summing the cached sizes of earlier slots;
        /// indices beyond the snapshot end the sum early.
        /// </summary>
        private Point GetCenterPointInCell(View fe)
        {
            var col = Grid.GetColumn(fe);
            var x = MainView.GetColumnWidth(col) / 2.0;
            for (var i = 0; i < col; i++)
            {
                if (i >= _gridColumnWidths.Length)
                    break;

                x += _gridColumnWidths[i];
            }

            var row = Grid.GetRow(fe);
            var y = MainView.GetRowHeight(row) / 2.0;
            for (var i = 0; i < row; i++)
            {
                if (i >= _gridRowHeights.Length)
                    break;

                y += _gridRowHeights[i];
            }

            return new Point(x, y);
        }

        /// <summary>
        /// Because this is async void, every exception, including one during the confirmation
        /// dialog, is swallowed, and nothing is saved unless the end is reached.
        /// </summary>
        protected override async void OnMoveCompleted(SmartGrid mv, View fe, Point translation)
        {
            try
            {
                var ci = GetDestinationInfo(fe, translation);
                if (ci == null)
                    return;

                var wasChange = false;
                var glh = GridLayoutHint(fe);
                // The first item is either the covered element chosen in GetDestinationInfo or an
                // edge item; no item means the drop lands on empty space.
                var bestItem = ci.Items.FirstOrDefault();
                if (bestItem != null)
                {
                    if (bestItem.IsOver)
                    {
                        var a = _vd.MobileHost;
                        // Dropping a view onto itself gives false and changes nothing; covering
                        // another element needs the user's confirmation.
                        var b = bestItem.Element != fe;
                        if (b)
                            b = await a.Task.ConfirmAsync(a.Translator["Confirm.CoverOtherElement"],
                                a.Translator["Action.CoverOtherElement"]);

                        if (b)
                        {
                            MoveElementToAnotherGrid(fe, ci);
                            // On confirmation, the dragged view takes over the covered element's
                            // cell and span in both its hint and its Grid properties, and is then
                            // raised above it.
                            var glh2 = GridLayoutHint(bestItem.Element);
                            glh.Column = glh2.Column;
                            glh.ColumnSpan = glh2.ColumnSpan;
                            glh.Row = glh2.Row;
                            glh.RowSpan = glh2.RowSpan;

                            Grid.SetColumn(fe, Grid.GetColumn(bestItem.Element));
                            Grid.SetColumnSpan(fe, Grid.GetColumnSpan(bestItem.Element));
                            Grid.SetRow(fe, Grid.GetRow(bestItem.Element));
                            Grid.SetRowSpan(fe, Grid.GetRowSpan(bestItem.Element));

                            ci.GridManipulation.SetZIndexToTop(fe);
                            wasChange = true;
                        }
                    }
                    else
                    {
                        // Edge drop: a left or right edge inserts a new column at the destination
                        // column, and a top or bottom edge inserts a new row. The view is then
                        // placed there with span 1.
                        MoveElementToAnotherGrid(fe, ci);

                        var vb = (ci.Grid.BindingContext) as ViewBuilderForGridDesigner;
                        if (bestItem.IsOnLeft || bestItem.IsOnRight)
                            vb.InsertNewRulerItem(ci.DestinationColumn, false);

                        if (bestItem.IsOnTop || bestItem.IsOnBottom)
                            vb.InsertNewRulerItem(ci.DestinationRow, true);

                        // Grid indices are one past the hint indices.
                        vb.EnsureGridIndexes(ci.DestinationColumn + 1, ci.DestinationRow + 1);
                        SetMovedItem(fe, ci);
                        wasChange = true;
                    }
                }
                else
                if (ci.DestinationColumn < glh.Column || glh.Column + glh.ColumnSpan <= ci.DestinationColumn || 
                    ci.DestinationRow < glh.Row || glh.Row + glh.RowSpan <= ci.DestinationRow || ci.Grid != MainView)
                {
                    MoveElementToAnotherGrid(fe, ci);
                    ((ViewBuilderForGridDesigner)ci.Grid.BindingContext).EnsureGridIndexes(ci.DestinationColumn + 1, ci.DestinationRow + 1);
                    SetMovedItem(fe, ci);
                    wasChange = true;
                }

                if (wasChange)
                    SaveWithRuleOptimization();
            } catch
            {
            }
        }

        protected override void OnResizeCompleted(View fe, double newWidth, double newHeight)
        {
            var wasChange = false;
            var column = Grid.GetColumn(fe);
            // Spans are counted from the view's current start column and row; its position is
            // kept.
            var columnSpan = GetSpan(newWidth, column, MainView.ColumnDefinitions,
                (i) => MainView.GetColumnWidth(i));

            if (columnSpan != Grid.GetColumnSpan(fe))
            {
                Grid.SetColumnSpan(fe, columnSpan);
                wasChange = true;
            }

            var row = Grid.GetRow(fe);
            var rowSpan = GetSpan(newHeight, row, MainView.RowDefinitions, (i) => MainView.GetRowHeight(i)
            );
            if (rowSpan != Grid.GetRowSpan(fe))
            {
                Grid.SetRowSpan(fe, rowSpan);
                wasChange = true;
            }

            if (!wasChange)
                return;

            if (fe.BindingContext is ViewItem vi)
            {
                // The hint is updated only if it exists; SetZIndexToTop then raises the view over
                // anything it now overlaps.
                var glh = vi.GetViewHint<GridLayoutHint>(false);
                if (glh != null)
                {
                    glh.RowSpan = rowSpan;
                    glh.ColumnSpan = columnSpan;
                }

                SetZIndexToTop(fe);
            }

            SaveWithRuleOptimization();
        }

        private void SaveWithRuleOptimization()
        {
            // After a move, every grid that took part drops its empty rows and columns; after a
            // resize, where _gmItems is null, only this grid does. The designer saves afterwards.
            var gmItems = _gmItems;
            if (gmItems != null)
            {
                for (var i = 0; i < gmItems.Count; i++)
                    gmItems[i].RemoveEmptyRulerItems();
            }
            else
            {
                RemoveEmptyRulerItems();
            }
            _vd.SaveChanges();
        }

        internal void RemoveEmptyRulerItems() => ((ViewBuilderForGridDesigner)MainView.BindingContext).RemoveEmptyRulerItems();

        private void MoveElementToAnotherGrid(View fe, CellInfo ci)
        {
            // Moves the model item between view sections and the view between grid children
            // together, keeping the two in step; does nothing when the target is the same grid.
            if (ci.Grid == MainView)
                return;

            var vi = fe.BindingContext as ViewItem;
            _viewSection.ViewItems.Remove(vi);
            ci.GridManipulation._viewSection.ViewItems.Add(vi);

            MainView.Children.Remove(fe);
            ci.Grid.Children.Add(fe);
        }

        protected override void OnResetOtherManipulation(SmartGrid mv, View fe)
        {
            // Resets every grid of the move, or only this one after a resize, then restores full
            // opacity on mv's children other than fe.
            var gmItems = _gmItems;
            if (gmItems != null)
            {
                foreach (var gm in gmItems)
                    gm.ResetOtherManipulation(mv, fe);
            }
            else
            {
                ResetOtherManipulation(mv, fe);
            }
            ResetOpacity(mv, fe);
        }

        private static void ResetOpacity(SmartGrid mv, View fe)
        {
            foreach (var c in mv.Children)
            {
                if (c != fe)
                    c.Opacity = 1;
            }
        }

        private static void SetMovedItem(View fe, CellInfo ci)
        {
            // Places the view in a single cell; hint indices are zero-based, while the Grid
            // properties are one higher.
            var glh = GridLayoutHint(fe);
            glh.Column = ci.DestinationColumn;
            glh.ColumnSpan = 1;
            glh.Row = ci.DestinationRow;
            glh.RowSpan = 1;

            Grid.SetColumn(fe, ci.DestinationColumn + 1);
            Grid.SetColumnSpan(fe, 1);
            Grid.SetRow(fe,  ci.DestinationRow + 1);
            Grid.SetRowSpan(fe, 1);
        }

        private static GridLayoutHint GridLayoutHint(View fe)
        {
            // Null when the view isn't bound to a ViewItem.
            if (!(fe.BindingContext is ViewItem vi)) return null;
            return vi.GetViewHint<GridLayoutHint>(true);
        }

        private void SetZIndexToTop(View fe)
        {
            if (!(fe.Parent is SmartGrid sg))
                return;

            var vi = fe.BindingContext as ViewItem;
            var glh = vi?.GetViewHint<GridLayoutHint>(false);
            if (glh == null)
                return;
            // Areas are shrunk by 0.1 so that neighbours sharing only an edge, such as columns 0
            // and 1 with span 1, don't count as overlapping.
            var r1 = new Rectangle(glh.Column, glh.Row,
                glh.ColumnSpan - 0.1, glh.RowSpan - 0.1);

            // Scans siblings from the end of the list back toward fe; later children draw above
            // earlier ones. At the first overlapping sibling, fe is reinserted just after it,
            // because removing fe from ahead of it shifts that sibling down by one.
            for (var i = sg.Children.Count - 1; i >= 0; i--)
            {
                var c = sg.Children[i];
                if (c == null)
                    continue;

                if (!(c.BindingContext is ViewItem vi2))
                    continue;

                if (vi2 == vi)
                    break;

                var glh2 = vi2.GetViewHint<GridLayoutHint>(false);
                if (glh2 == null) 
                    continue;

                var r2 = new Rectangle(glh2.Column, glh2.Row,
                    glh2.ColumnSpan - 0.1, glh2.RowSpan - 0.1);
                r2.Intersect(r1);
                if (r2.IsEmpty) 
                    continue;

                if (sg.Children.Remove(fe))
                    sg.Children.Insert(i, fe);

                // The sibling's index is read before vi is removed, so with vi ahead of vi2 the
                // insert places vi just after vi2, matching the child order.
                var oi = _viewSection.ViewItems.IndexOf(vi2);
                if (oi < 0 || !_viewSection.ViewItems.Remove(vi)) 
                    break;

                _viewSection.ViewItems.Insert(oi, vi);
                break;
            }
        }

        /// <summary>
        /// Counts definitions from start while at least half of the next one still fits. With sizes
        /// 100,100,100 and newSize 160, 0+50 and 100+50 fit but 200+50 doesn't, giving 2. The
        /// result is never below 1.
        /// </summary>
        private static int GetSpan<T>(double newSize, int start, IList<T> defs, Func<int, double> getDefSize)
        {
            int result = 0;
            double sz = 0;
            for (int i = start, c = defs.Count; i < c; i++)
            {
                var dsz = getDefSize(i);
                if (sz + dsz / 2 > newSize)
                    break;
                sz += dsz;
                result++;
            }

            if (result <= 0)
                result = 1;

            return result;
        }

        /// <summary>
        /// One map position in one grid: the elements touching it and, when it is returned as a
        /// destination, the target column and row.
        /// </summary>
        private class CellInfo
        {
            public GridManipulation GridManipulation { get; }
            public SmartGrid Grid => GridManipulation.MainView;

            public CellInfo(GridManipulation gm)
            {
                GridManipulation = gm;
                Items = new List<CellInfoItem>();
            }


            public List<CellInfoItem> Items { get; private set; }

            /// <summary>
            /// Applies drag feedback to tfe if it has an item here and returns whether it did. When
            /// the first item is over an element, only that element reacts, with opacity 0.8.
            /// Otherwise, elements with an edge here are tilted about their opposite edge.
            /// </summary>
            internal bool Transform(View tfe)
            {
                CellInfoItem x = null;
                for (var i = 0; i < Items.Count; i++)
                {
                    var ci = Items[i];
                    if (ci.Element == tfe)
                    {
                        x = ci;
                        break;
                    }

                    if (i == 0 && ci.IsOver)
                    {
                        break;
                    }
                }

                if (x == null)
                    return false;

                if (x.IsOver)
                {
                    if (tfe.Opacity != 0.8)
                        tfe.Opacity = 0.8;
                }
                else
                {
                    double rx = 0, ry = 0, ax = 0.5, ay = 0.5;
                    if (x.IsOnTop)
                    {
                        rx = GetPushAngle(40, tfe.Height);
                        ay = 1;
                    } else if (x.IsOnBottom)
                    {
                        rx = -GetPushAngle(40, tfe.Height);
                        ay = 0;
                    }

                    if (x.IsOnLeft)
                    {
                        ry = -GetPushAngle(40, tfe.Width);
                        ax = 1;
                    } else if (x.IsOnRight)
                    {
                        ry = GetPushAngle(40, tfe.Width);
                        ax = 0;
                    }

                    if (tfe.AnchorX != ax)
                        tfe.AnchorX = ax;
                    if (tfe.AnchorY != ay)
                        tfe.AnchorY = ay;
                    if (tfe.RotationX != rx)
                        tfe.RotationX = rx;
                    if (tfe.RotationY != ry)
                        tfe.RotationY = ry;
                }

                return true;
            }

            /// <summary>
            /// Angle in degrees whose sine is deep/size, capped at 0.9. For example, 40 over a
            /// 100-high view gives asin(0.4) ≈ 23.6°, while a zero or small size gives asin(0.9) ≈
            /// 64.2°.
            /// </summary>
            private static double GetPushAngle(double deep, double size)
            {
                double dWs;
                if (size > 0)
                {
                    dWs = deep / size;
                    if (dWs > 0.9)
                        dWs = 0.9;
                } else
                {
                    dWs = 0.9;
                }

                return Math.Asin(dWs)*180 / Math.PI;
            }

            /// <summary>
            /// Undoes a previous step's tilt or highlight and returns the view to the dimmed state
            /// set at manipulation start.
            /// </summary>
            public static void ResetTransform(View tfe)
            {
                ClearTransformation(tfe, false);
                if (tfe.Opacity != BackItemsOpacity)
                    tfe.Opacity = BackItemsOpacity;
            }

            /// <summary>
            /// Half the map position, set by GetDestinationInfo, in zero-based hint indices.
            /// </summary>
            public int DestinationColumn { get; set; }
            public int DestinationRow { get; set; }
        }

        private class CellInfoItem
        {
            public View Element { get; set; }
            public Point Center { get; set; }

            public bool IsOnLeft { get; set; }
            public bool IsOnRight { get; set; }
            public bool IsOnTop { get; set; }
            public bool IsOnBottom { get; set; }

            /// <summary>
            /// True only for positions strictly inside the element's span in both directions.
            /// </summary>
            public bool IsOver => !(IsOnLeft || IsOnRight || IsOnTop || IsOnBottom);
        }
    }
}
