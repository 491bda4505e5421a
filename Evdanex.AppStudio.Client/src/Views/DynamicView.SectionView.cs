/*
 * Builds the Xamarin.Forms view for one section of a dynamic view, picking a grid path when the
 * section's first layout is a GridLayout and a flowing list path otherwise. The grid path makes
 * two passes: it first works out the column and row definitions the items reach and whether each
 * item is auto-sized, then builds each item and places it. In design view the grid is handed to
 * the designer helpers instead of receiving plain definitions. The list path builds the items into
 * a collection and refills the layout's children from it, refilling again whenever the designer
 * edits that collection. Both paths feed the built views into the section visibility update, and
 * BuildViewItemAsync builds every single item for either path.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView : ContentView, IBackgroundView, Runtime.View.IView
    {
        public partial class Section : SmartContentView, IViewSection
        {
            /// <summary>
            /// Returns the grid itself, a StackLayout with the designer toolbar above the grid, or
            /// the list layout view.
            /// </summary>
            public async Task<View> BuildSectionViewAsync()
            {
                var sectionVisibilitySource = new List<View>();

                // The cast yields null both when the section has no layouts and when the first one
                // is not a grid, and either case takes the list path.
                var gLayout = ViewSection.Layouts.FirstOrDefault() as GridLayout;
                if (gLayout != null)
                {
                    var gGrid = new Layouts.SmartGrid();

                    // The configured colour is applied only when it is set to something other than
                    // the default.
                    var grBackgroundColor = DeveloperTools.Configuration.SectionViewBackgroundColor;
                    if (grBackgroundColor.IsDefault == false)
                        gGrid.BackgroundColor = grBackgroundColor;

                    // **********

                    Designer.GridManipulation gridManipulation = null;

                    // gridManipulation is non-null exactly when the designer is in design view, so
                    // later code uses it as the design-mode flag.
                    if (_viewSettings.IsDesignerInDesignView)
                        gridManipulation = new Designer.GridManipulation(gGrid, ViewSection, _viewSettings.ViewDesigner);
                    else
                        gGrid.IgnoreUnusedStarSize = true;

                    // **********

                    var list = new List<GridItem>();
                    // Columns and rows grow on demand, and entry i always comes from
                    // GetColumnDefinition(i) or GetRowDefinition(i); an item at Column 2 with
                    // ColumnSpan 2 fills indices 0 to 3 if it meets no non-auto column first.
                    var columns = new List<MobileGridLength>();
                    var rows = new List<MobileGridLength>();

                    foreach (var vi in ViewSection.ViewItems)
                    {
                        var vbc = vi.GetViewBuilderCache(_viewSettings, false);
                        // A missing hint is replaced by a default one stored back in the cache, so
                        // the second pass reads the same object.
                        if (vbc.GridLayoutHint == null)
                            vbc.GridLayoutHint = new GridLayoutHint();

                        var l = vbc.GridLayoutHint;

                        var ls = new Common.LayoutSettings { IsAutoWidth = true, IsAutoHeight = true };

                        // IsAutoWidth stays true only if every column the item spans is auto; the
                        // first non-auto column clears it and stops the scan.
                        for (int c = l.Column; c < (l.Column + l.ColumnSpan); c++)
                        {
                            while (columns.Count <= c)
                                columns.Add(gLayout.GetColumnDefinition(columns.Count));

                            if (columns[c].IsAuto == false)
                            {
                                ls.IsAutoWidth = false;
                                break;
                            }
                        }

                        // Rows follow the same rule for IsAutoHeight.
                        for (int r = l.Row; r < (l.Row + l.RowSpan); r++)
                        {
                            while (rows.Count <= r)
                                rows.Add(gLayout.GetRowDefinition(rows.Count));

                            if (rows[r].IsAuto == false)
                            {
                                ls.IsAutoHeight = false;
                                break;
                            }
                        }

                        var viewItemSet = new GridItem { ViewItem = vi, ViewBuilderCache = vbc, LayoutSettings = ls };
                        list.Add(viewItemSet);
                    }

                    // Items are built one after another in ViewItems order, so each
                    // BuildViewItemAsync call advances the sequencer in that order.
                    foreach (var viewItemSet in list)
                    {
                        var vbc = viewItemSet.ViewBuilderCache;
                        var l = vbc.GridLayoutHint;

                        // With allowNull set, an item may produce no view, and it is then left out
                        // of the grid and of the visibility sources.
                        var v = await BuildViewItemAsync(viewItemSet.ViewItem, viewItemSet.LayoutSettings, null, true);
                        if (v != null)
                        {
                            AddSectionVisibilitySource(sectionVisibilitySource, viewItemSet.ViewItem, v);
                            SetupGridItem(v, l, gridManipulation != null);
                            gGrid.Children.Add(v);

                            if (gridManipulation != null)
                                gridManipulation.AddElement(v, viewItemSet.ViewItem);
                        }
                    }
                    // Visibility is worked out once, after every item has been built.
                    UpdateSectionVisibility(sectionVisibilitySource);

                    // **********

                    if (_viewSettings.IsDesignerInDesignView)
                    {
                        var vbfg = new Designer.ViewBuilderForGridDesigner(_viewSettings.ViewDesigner, _dvt.ViewTab, this);
                        var elements = new List<View>();

                        View toolbar;
                        // The designer receives the row and column counts and fills elements and
                        // the toolbar itself; this branch adds no definitions to the grid.
                        vbfg.BuildDesignGrid(gGrid, gridManipulation, rows.Count, columns.Count, elements, out toolbar, _viewSettings);

                        // The toolbar is kept in the _gSectionToolbar field, which decides the
                        // shape of the returned view.
                        if (toolbar != null)
                            (_gSectionToolbar = new Layouts.SmartGrid()).Children.Add(toolbar);

                        foreach (var element in elements)
                            gGrid.Children.Add(element);
                    }
                    else
                    {
                        foreach (var i in columns)
                            gGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = i.ToGridLength() });

                        foreach (var i in rows)
                            gGrid.RowDefinitions.Add(new RowDefinition { Height = i.ToGridLength() });
                    }

                    // The section is auto-width only when no column is star-sized, and auto-height
                    // only when no row is; these settings are published through
                    // _whenLayoutCalculated.
                    var layoutSettings = new Common.LayoutSettings
                    {
                        IsAutoWidth = (columns.Any(i => i.IsStar) == false),
                        IsAutoHeight = (rows.Any(i => i.IsStar) == false),
                    };

                    _whenLayoutCalculated.OnNext(layoutSettings);

                    // In design view the designer's toolbar (the ruler toggle and the add box)
                    // stands above the grid.
                    return _gSectionToolbar == null ? gGrid : new StackLayout { Spacing = 0, Children = { _gSectionToolbar, gGrid } };
                }
                else
                {
                    // This may be null or a non-list layout; both cases fall back to the default
                    // list further down.
                    var lLayout = ViewSection.Layouts.FirstOrDefault();

                    if (_viewSettings.IsDesigner)
                    {
                        // In the grid-view row designer modes, any configured layout is replaced
                        // by a horizontal wrapping list with spacing 4.
                        if (_viewType == MobileObjectViewType.GridViewRowDesigner || _viewType== MobileObjectViewType.GridViewRowDesignerInEdit)
                        {
                            lLayout = new ListLayout
                            {
                                Orientation = MobileObjectViewOrientation.Horizontal,
                                IsWrapping = true,
                                Spacing = 4,
                            };
                        }
                    }

                    // In design view this same collection becomes location.DesignerItems, so
                    // designer edits to it trigger updateContent.
                    var items = new ObservableCollection<View>();
                    Designer.ViewModels.ViewItemDesignViewModel.ViewItemLocation location = null;
                    View addPlaceholder = null;

                    // location and the add placeholder exist only in an editable design view;
                    // otherwise both stay null and items are built without a location.
                    if (_viewSettings.IsDesignerInDesignView && _viewSettings.ViewDesigner.IsReadOnly == false)
                    {
                        location = new Designer.ViewModels.ViewItemDesignViewModel.ViewItemLocation
                        {
                            ViewTab = _dvt.ViewTab,
                            Section = this,
                            DesignerItems = items,
                        };

                        addPlaceholder = new Designer.Views.ViewItemDesignBox
                        {
                            BindingContext = _viewSettings.ViewDesigner.GetViewItemDesignViewModel(),
                            ViewItemLocation = location,
                        };
                    }

                    // Anything that is not a ListLayout gets a horizontal wrapping list with
                    // spacing 4.
                    var list = (lLayout as ListLayout) ?? new ListLayout
                    {
                        Orientation = MobileObjectViewOrientation.Horizontal,
                        IsWrapping = true,
                        Spacing = 4,
                    };

                    var gSectionContent = list.ToLayoutView();

                    var grBackgroundColor = DeveloperTools.Configuration.SectionViewBackgroundColor;
                    if (grBackgroundColor.IsDefault == false)
                        gSectionContent.BackgroundColor = grBackgroundColor;

                    // One shared settings object marks every list item as auto-sized in both
                    // directions.
                    var ls = new Common.LayoutSettings { IsAutoWidth = true, IsAutoHeight = true };

                    foreach (var vi in ViewSection.ViewItems)
                    {
                        var v = await BuildViewItemAsync(vi, ls, location, true);
                        if (v != null)
                        {
                            AddSectionVisibilitySource(sectionVisibilitySource, vi, v);
                            items.Add(v);
                        }
                    }
                    UpdateSectionVisibility(sectionVisibilitySource);

                    // Children are rebuilt from scratch each time, with the placeholder first and
                    // then the items in collection order.
                    void updateContent()
                    {
                        gSectionContent.Children.Clear();

                        if (addPlaceholder != null)
                            gSectionContent.Children.Add(addPlaceholder);

                        foreach (var i in items)
                            gSectionContent.Children.Add(i);
                    }

                    updateContent();

                    // The change subscription is made only in design view and is passed to
                    // Sticker.Stick together with gSectionContent.
                    if (location != null)
                        Sticker.Stick(location.DesignerItems.SubscribeToCollectionChanged(updateContent), gSectionContent, false);

                    return gSectionContent;
                }
            }

            /// <summary>
            /// Builds one view item, either wrapped in a designer action box or built and styled
            /// for normal display.
            /// </summary>
            public async Task<View> BuildViewItemAsync(ViewItem vi, Common.LayoutSettings ls,
                Designer.ViewModels.ViewItemDesignViewModel.ViewItemLocation loc, bool allowNull = false)
            {
                // ***

                var vs = _viewSettings;

                // The sequencer advances on every call, even when no view results.
                vs.Sequencer.NextItem();

                // Settings are cloned only when the requested layout differs, so the shared
                // _viewSettings keep their own Layout; a grid item spanning a star column gets its
                // own clone.
                if (ls.Equals(vs.Layout) == false)
                {
                    vs = vs.Clone(false);
                    vs.Layout = ls;
                }

                // ***

                View v;

                if (vs.IsDesignerInDesignView)
                {
                    // special/Designer
                    var dei = CreateDesignerItem(vi);
                    dei.ViewDesigner = vs.ViewDesigner;
                    dei.ViewItemLocation = loc;

                    // Content is built inside the callback with allowNull false, and any exception
                    // becomes a red label showing its message inside the designer border.
                    v = dei.CreateDesignerActionBox(async () =>
                    {
                        View content;
                        try { content = await BuildViewItemInternalAsync(dei.ViewItem, vs, false); }
                        catch (Exception ex) { content = new Label { Text = ex.Message, TextColor = Color.Red }; }
                        return vs.ViewDesigner.CreateDesignerBorder(dei, content);
                    }, 40, false, () => dei.ViewDesigner.CreateDesignerMenu(vi));
                }
                else
                {
                    // regular

                    var mobileHost = _di.MobileHost.ApplicationService.MobileHost;

                    // Style layout is applied only when a view was actually produced.
                    v = await BuildViewItemInternalAsync(vi, vs, allowNull);
                    if (v != null)
                        v.ApplyLayout(vi.Style, mobileHost, _di, false);
                }

                return v;
            }

            // ****************************************************************************

            sealed class GridItem
            {
                /// <summary>
                /// Carries an item, its builder cache and its computed layout settings from the
                /// first grid pass to the second.
                /// </summary>
                public ViewItem ViewItem;
                public ViewBuilderCache ViewBuilderCache;
                public Common.LayoutSettings LayoutSettings;
            }
        }
    }
}
