/*
 * Builds and edits the design-time view of a grid-layout section in Xamarin.Forms. The grid gets a
 * leading Auto row and Auto column that hold ruler items, so model row or column n sits at grid
 * index n+1. BuildDesignGrid must run first: it stores the grid, the manipulation helper and the
 * section's GridLayout, which all later calls share, and outside preview it creates the ruler
 * items and a toolbar whose button shows or hides them. InsertNewRulerItem and RemoveRulerItem
 * keep three things in step: the layout's index-keyed definition dictionaries, each child's grid
 * position, span and GridLayoutHint, and the grid's own definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using static Evdanex.AppStudio.Client.Views.DynamicView;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Extensions;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Acts as the binding context of the design grid, so bindings inside the grid resolve against
    /// this object, including IsLinijkaVisible.
    /// </summary>
    class ViewBuilderForGridDesigner : ViewModelBase
    {
        /// <summary>
        /// Smallest absolute width or height given to a design row or column, and also the size
        /// passed to each ruler item's action box.
        /// </summary>
        private const double minRulerItemSize = 40;

        private readonly ViewDesigner _viewDesigner;
        private readonly ViewTab _viewTab;
        private readonly ViewSection _viewSection;
        private readonly Section _dvSection;

        /// <summary>
        /// These three are only set by BuildDesignGrid, so every other member needs that call to
        /// have happened first.
        /// </summary>
        private SmartGrid _grid;
        private GridManipulation _gm;
        private GridLayout _gridLayout;

        private bool _isLinijkaVisible = false;
        /// <summary>
        /// Holds the preview view of every ruler item created, so the toolbar toggle can show or
        /// hide all of them together.
        /// </summary>
        private List<View> _listaLinijka;

        public ViewBuilderForGridDesigner(ViewDesigner viewDesigner, ViewTab viewTab, Section dvSection)
        {
            _viewDesigner = viewDesigner;
            _viewTab = viewTab;
            _dvSection = dvSection;
            // The ViewSection is taken from the section here, so the section passed in must
            // already have one.
            _viewSection = dvSection.ViewSection;
        }

        /// <summary>
        /// maxRow and maxColumn count model rows and columns; the grid receives one more of each
        /// for the ruler header. Ruler items are appended to listaChildren rather than added to the
        /// grid directly.
        /// </summary>
        internal void BuildDesignGrid(SmartGrid grid, GridManipulation gm, int maxRow, int maxColumn, List<View> listaChildren, out View sectionToolbar, ViewSettings vs)
        {
            _grid = grid;
            _gm = gm;
            _gridLayout = _viewSection.GetLayout<GridLayout>();

            // In preview no ruler or toolbar is built, so sectionToolbar is null and _listaLinijka
            // stays unset.
            if (vs.IsPreview)
            {
                sectionToolbar = null;
            }
            else
            {
                BuildDesignGridRuler(maxRow, maxColumn, listaChildren, out sectionToolbar, vs);
            }

            // Index 0 is the Auto header row for column ruler items; model row i is added after it
            // at index i+1.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < maxRow; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = PilnujMinimalnyRozmar(_gridLayout.GetRowDefinition(i).ToGridLength()) });
            }

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < maxColumn; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = PilnujMinimalnyRozmar(_gridLayout.GetColumnDefinition(i).ToGridLength()) });
            }

            grid.BindingContext = this;
        }

        /// <summary>
        /// Raises an absolute size below the minimum to 40 and returns Auto and star sizes
        /// unchanged; for example, 25 becomes 40 and 60 stays 60.
        /// </summary>
        internal static GridLength PilnujMinimalnyRozmar(GridLength gl)
        {
            if (gl.IsAbsolute && gl.Value < minRulerItemSize)
            {
                return new GridLength(minRulerItemSize);
            }

            return gl;
        }

        internal bool IsLinijkaVisible
        {
            get => _isLinijkaVisible;
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value twice
                // notifies once.
                if (_isLinijkaVisible != value)
                {
                    _isLinijkaVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Creates one ruler item per model column, then one per model row. It returns a toolbar
        /// grid with the visibility toggle in column 0 and, when the designer is not read-only, a
        /// design box in column 1.
        /// </summary>
        private void BuildDesignGridRuler(int maxRow, int maxColumn, List<View> listaChildren, out View sectionToolbar, ViewSettings vs)
        {
            _listaLinijka = new List<View>();

            for (int i = 0; i < maxColumn; i++)
            {
                var vgri = BuildDesignGridRulerItem(i, false);
                listaChildren.Add(vgri);
            }

            for (int i = 0; i < maxRow; i++)
            {
                var vgri = BuildDesignGridRulerItem(i, true);
                listaChildren.Add(vgri);
            }

            // Copies the current flag onto every ruler view; the toggle command flips the flag
            // before calling this.
            var aShowLinijka = new Action(() =>
            {
                var ilv = IsLinijkaVisible;
                foreach (var l in _listaLinijka)
                {
                    l.IsVisible = ilv;
                }
            });

            var buttonToggleLinjka = new MobileButton
            {
                IsSquare = true,
                SystemImage = SystemImage.Square,
                Command = DelegateCommand.CreateWeak((_) =>
                {
                    IsLinijkaVisible = !IsLinijkaVisible;
                    aShowLinijka();
                }, false, _viewDesigner.MobileHost)
            };
            // Runs once at build time so the ruler views match the flag, which starts false and so
            // starts them hidden.
            aShowLinijka();

            var sLinijka = new SmartGrid();
            sLinijka.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            sLinijka.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sLinijka.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sLinijka.Children.Add(buttonToggleLinjka);

            if (!vs.ViewDesigner.IsReadOnly)
            {
                var vidb = new Views.ViewItemDesignBox
                {
                    BindingContext = _viewDesigner.GetViewItemDesignViewModel(),
                    ViewItemLocation = new ViewModels.ViewItemDesignViewModel.ViewItemLocation
                    {
                        ViewTab = _viewTab,
                        Section = _dvSection,
                        Grid = _grid
                    }
                };
                Grid.SetColumn(vidb, 1);
                sLinijka.Children.Add(vidb);
            }

            sectionToolbar = sLinijka;
        }

        /// <summary>
        /// Column items stay in grid row 0 at column i+1, and row items stay in grid column 0 at
        /// row i+1. Each border leaves open the side facing the content: row items have no right
        /// edge and column items no bottom edge.
        /// </summary>
        private View BuildDesignGridRulerItem(int i, bool isRow)
        {
            var dei = new DesignerItem()
            {
                Color = Color.Blue,
                BorderThickness = isRow ? new Thickness(2, 2, 0, 2) : new Thickness(2, 2, 2, 0),
                ViewDesigner = _viewDesigner
            };
            dei.CreateDesignerActionBox(async () =>
            {
                await Task.CompletedTask; // bez ostrzezenie i async
                // The settings view is built for index i as captured when the item was created.
                return _viewDesigner.BuildDesignerSettings(_gridLayout, i, isRow);
            }, minRulerItemSize, false, () =>
             {
                 return _viewDesigner.CreateDesignerMenuForRulerItem(dei.Preview);
             });
            dei.ShowSettings = () => _viewDesigner.ShowDesignerSettings(_gridLayout, dei);

            // New items follow the current toggle state, so items added later by insert or
            // EnsureGridIndexes match those already shown.
            if (!IsLinijkaVisible)
            {
                dei.Preview.IsVisible = false;
            }

            if (isRow)
            {
                Grid.SetRow(dei.Preview, i + 1);
            }
            else
            {
                Grid.SetColumn(dei.Preview, i + 1);
            }
            _listaLinijka.Add(dei.Preview);

            return dei.Preview;
        }

        /// <summary>
        /// column and row are grid indexes, header included. Each pass appends the definition for
        /// model index Count-1 plus its ruler item; for example, with Count 3 and column 3, model
        /// column 2 is added at grid column 3.
        /// </summary>
        internal void EnsureGridIndexes(int column, int row)
        {
            while (_grid.ColumnDefinitions.Count <= column)
            {
                int i = _grid.ColumnDefinitions.Count - 1;
                _grid.ColumnDefinitions.Insert(i + 1, new ColumnDefinition { Width = PilnujMinimalnyRozmar(_gridLayout.GetColumnDefinition(i).ToGridLength()) });
                var vgri = BuildDesignGridRulerItem(i, false);
                _grid.Children.Add(vgri);
            }

            while (_grid.RowDefinitions.Count <= row)
            {
                int i = _grid.RowDefinitions.Count - 1;
                _grid.RowDefinitions.Insert(i + 1, new RowDefinition { Height = PilnujMinimalnyRozmar(_gridLayout.GetRowDefinition(i).ToGridLength()) });
                var vgri = BuildDesignGridRulerItem(i, true);
                _grid.Children.Add(vgri);
            }
        }

        /// <summary>
        /// Removes model row or column index. Stored definitions above it shift down by one,
        /// children after it move back, children spanning it shrink, and children left with a span
        /// below 1 are deleted from both the grid and the section's view items.
        /// </summary>
        internal void RemoveRulerItem(int index, bool isRow)
        {
            // remove row in grid layout model
            var rowDefinitions = isRow ? _gridLayout.RowDefinitions : _gridLayout.ColumnDefinitions;


            List<int> indexList = new List<int>();
            foreach (var ix in rowDefinitions.Keys)
            {
                if (ix > index)
                {
                    indexList.Add(ix);
                }
            }
            // Keys are shifted in ascending order so that each target key ix-1 is already free;
            // for example, removing 2 from keys 3 and 5 gives 2 and 4.
            indexList.Sort();

            rowDefinitions.Remove(index);

            for (int i = 0; i < indexList.Count; i++)
            {
                int ix = indexList[i];
                rowDefinitions[ix - 1] = rowDefinitions[ix];
                rowDefinitions.Remove(ix);
            }

            // iterate over items
            var toRemove = new List<View>();

            foreach (var tfe in _grid.Children)
            {
                int ix = isRow ? Grid.GetRow(tfe) : Grid.GetColumn(tfe);
                // Converts the grid position to a model index; header children get -1.
                ix -= 1;
                if (ix > index)
                {
                    MoveItem(tfe, ix - 1, isRow);
                }
                else if (!ResizeItem(tfe, index, isRow, -1))
                {
                    toRemove.Add(tfe);
                }
            }
            foreach (var tfe in toRemove)
            {
                if (tfe.BindingContext is ViewItem vi)
                {
                    _viewSection.ViewItems.Remove(vi);
                    _viewDesigner.SaveChanges();
                }

                _grid.Children.Remove(tfe);
            }

            // The grid definition is removed last, at index+1 because of the header.
            if (isRow)
            {
                _grid.RowDefinitions.RemoveAt(index + 1);
            }
            else
            {
                _grid.ColumnDefinitions.RemoveAt(index + 1);
            }
        }

        /// <summary>
        /// Opens a new model row or column at index. Stored definitions at index or above shift up
        /// by one, children at or after it move forward, children spanning it widen by one, and a
        /// new definition and ruler item are added.
        /// </summary>
        internal void InsertNewRulerItem(int index, bool isRow)
        {
            // update of grid layout model
            var rowDefinitions = isRow ? _gridLayout.RowDefinitions : _gridLayout.ColumnDefinitions;

            var changedIndex = new List<int>();
            foreach (var ix in rowDefinitions.Keys)
            {
                if (ix >= index)
                {
                    changedIndex.Add(ix);
                }
            }
            changedIndex.Sort();
            // Keys are shifted in descending order so that ix+1 is free before it is written; for
            // example, inserting at 2 with keys 2 and 3 moves 3 to 4 first, then 2 to 3.
            changedIndex.Reverse();

            for (int i = 0; i < changedIndex.Count; i++)
            {
                int ix = changedIndex[i];
                rowDefinitions[ix + 1] = rowDefinitions[ix];
                rowDefinitions.Remove(ix);
            }

            // iterate over items
            foreach (var tfe in _grid.Children)
            {
                int ix = isRow ? Grid.GetRow(tfe) : Grid.GetColumn(tfe);
                ix -= 1;
                // Children at index itself move forward, so the new slot starts empty.
                if (ix >= index)
                {
                    MoveItem(tfe, ix + 1, isRow);
                }
                else
                {
                    ResizeItem(tfe, index, isRow, 1);
                }
            }

            if (isRow)
            {
                _grid.RowDefinitions.Insert(index + 1, new RowDefinition
                {
                    Height = PilnujMinimalnyRozmar(_gridLayout.GetRowDefinition(index).ToGridLength())
                });
            }
            else
            {
                _grid.ColumnDefinitions.Insert(index + 1, new ColumnDefinition
                {
                    Width = PilnujMinimalnyRozmar(_gridLayout.GetColumnDefinition(index).ToGridLength())
                });
            }
            _grid.Children.Add(BuildDesignGridRulerItem(index, isRow));
        }

        /// <summary>
        /// Adds change to the span only when the child reaches index, that is ix+len &gt; index. It
        /// returns false, leaving the child untouched, when the span would fall below 1. The new
        /// span is also written to the child's hint and saved.
        /// </summary>
        private bool ResizeItem(View tfe, int index, bool isRow, int change)
        {
            int ix = isRow ? Grid.GetRow(tfe) : Grid.GetColumn(tfe);
            ix -= 1;
            var len = isRow ? Grid.GetRowSpan(tfe) : Grid.GetColumnSpan(tfe);
            if ((ix + len) > index)
            {
                len += change;
                if (len < 1)
                {
                    return false;
                }

                if (isRow)
                {
                    Grid.SetRowSpan(tfe, len);
                }
                else
                {
                    Grid.SetColumnSpan(tfe, len);
                }
                var viewItemHint = GridLayoutHint(tfe);
                if (viewItemHint != null)
                {
                    if (isRow)
                    {
                        viewItemHint.RowSpan = len;
                    }
                    else
                    {
                        viewItemHint.ColumnSpan = len;
                    }
                    _viewDesigner.SaveChanges();
                }
            }
            return true;
        }

        /// <summary>
        /// index is a model index, so the grid position becomes index+1 while the hint stores
        /// index.
        /// </summary>
        private void MoveItem(View tfe, int index, bool isRow)
        {
            if (isRow)
            {
                Grid.SetRow(tfe, index + 1);
            }
            else
            {
                Grid.SetColumn(tfe, index + 1);
            }
            var viewItemHint = GridLayoutHint(tfe);
            if (viewItemHint != null)
            {
                if (isRow)
                {
                    viewItemHint.Row = index;
                }
                else
                {
                    viewItemHint.Column = index;
                }
                _viewDesigner.SaveChanges();
            }
            else if (tfe is Border viewBorder)
            {
                if (index >= 0)
                {
                    int ix = isRow ? Grid.GetColumn(tfe) : Grid.GetRow(tfe);
                    if (ix == 0)
                    {
                        viewBorder.Content = _viewDesigner.BuildDesignerSettings(_gridLayout, index, isRow);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the grid hint only when the view's BindingContext is a ViewItem; otherwise it
        /// returns null.
        /// </summary>
        private static GridLayoutHint GridLayoutHint(View fe)
        {
            ViewItem vi = fe.BindingContext as ViewItem;
            return vi?.GetViewHint<GridLayoutHint>();
        }

        internal void RegisterForGridManipulation(View feNew, ViewItem vi)
        {
            _gm?.AddElement(feNew, vi);
        }

        /// <summary>
        /// A row or column is removable only when its size is Auto or the layout default and no
        /// view item's hint covers it. Items without a hint count as occupying row 0 and column 0.
        /// Rows or columns with an explicit non-default size are kept even when empty.
        /// </summary>
        internal void RemoveEmptyRulerItems()
        {
            var removeAllColumns = RemoveEmptyRulerItems_AllRulerItems(_grid.ColumnDefinitions, false);
            var removeAllRows = RemoveEmptyRulerItems_AllRulerItems(_grid.RowDefinitions, true);

            foreach (var vi in _viewSection.ViewItems)
            {
                var hint = vi.GetViewHint<GridLayoutHint>();
                if (hint != null)
                {
                    for (int i = 0; i < hint.ColumnSpan; i++)
                    {
                        removeAllColumns.Remove(hint.Column + i);
                    }
                    for (int i = 0; i < hint.RowSpan; i++)
                    {
                        removeAllRows.Remove(hint.Row + i);
                    }
                }
                else
                {
                    removeAllColumns.Remove(0);
                    removeAllRows.Remove(0);
                }
            }

            RemoveEmptyRulerItems_RemoveEmpty(removeAllColumns, false);
            RemoveEmptyRulerItems_RemoveEmpty(removeAllRows, true);
        }

        /// <summary>
        /// Removes the collected indexes from highest to lowest, so each removal leaves the lower
        /// indexes still waiting to be removed unchanged.
        /// </summary>
        private void RemoveEmptyRulerItems_RemoveEmpty<T>(Dictionary<int, T> rows, bool isRow) where T : class
        {
            if (rows.Count > 0)
            {
                var list = rows.Keys.ToList();
                list.Sort();
                list.Reverse();
                foreach (var i in list)
                {
                    RemoveRulerItem(i, isRow);
                }
            }
        }

        /// <summary>
        /// Skips grid definition 0, the header, and keys each candidate by its model index i-1, so
        /// the keys match hint Row and Column values.
        /// </summary>
        private Dictionary<int, T> RemoveEmptyRulerItems_AllRulerItems<T>(IList<T> defs, bool isRow) where  T : class
        {
            var layout = _viewSection.GetLayout<GridLayout>();
            var dict = new Dictionary<int, T>();

            var defSize = isRow ? layout.DefaultRowDefinition : layout.DefaultColumnDefinition;
            for (int i = 1, iMax = defs.Count; i < iMax; i++)
            {
                var rowDef = isRow ? layout.GetRowDefinition(i - 1) : layout.GetColumnDefinition(i - 1);
                if (rowDef.IsAuto || rowDef.EqualsSafe(defSize))
                {
                    dict[i - 1] = defs[i];
                }
            }

            return dict;
        }
    }
}
