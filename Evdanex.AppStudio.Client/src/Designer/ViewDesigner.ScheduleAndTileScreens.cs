/*
 * Builds the designer settings pane for the application display name, and the static previews of
 * the full screen, schedule, tile view and tile list layouts that appear in the Views category.
 * The settings handler fills a DesignerSettingsViewFragment with property sections and event
 * editors, then shows it with a DesignerItem. That item's refresh action redraws the preview into
 * the same border. Each layout builder puts together a SmartGrid from preview pieces made by other
 * builders on the class, awaiting the asynchronous ones one after another. It then wraps the grid
 * with BuildDesignerForObject_ViewList_Border, passing a layout name and the header collection.
 * The tile view and tile list builders share the panel and tile-with-header helpers defined here.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Class ViewDesigner.
    /// Current designer control pane creator
    /// in pane category 'Views'
    /// </summary>
    /// <seealso cref="Evdanex.AppStudio.Client.Designer.CommonDesigner" />
    public partial class ViewDesigner : CommonDesigner
    {
        #region DesignerSettings

        /// <summary>
        /// Handles the ShowDesignerSettings event, ApplicationDisplayName
        /// </summary>
        /// <param name="app">MobileApplication object reference</param>
        /// <param name="fe">FrameworkElement get method</param>
        /// <param name="mov">MobileObjectView object reference</param>
        /// <param name="obj">Parent MobileObject object reference</param>
        private async void ShowDesignerSettings_ApplicationDisplayName(
            MobileApplication app, Client.Views.Border fe, 
            MobileObjectView mov, MobileObject obj)
        {  try
            {
                // The fragment is bound to this designer, and the sections added below make up the
                // settings pane in the order they are added.
                var dsvf = new DesignerSettingsViewFragment(this);

                // The Appearance section gets two delegates: one for the display name text editor
                // on app, and one for the header view name and style panel on mov.
                dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance",
                    p => AppendTidEditor(p, app, "tidDisplayName", "Property.ViewItem.tidDisplayName"),
                    p => {
                        // The header view name is edited relative to obj, with
                        // MobileObjectViewType.Unknown passed as the view type argument.
                        AppendViewNameEditor(p, mov, "HeaderViewName", obj, MobileObjectViewType.Unknown,
                            "Property.HeaderViewName");
                        // The style panel edits mov.HeaderStyle, the same style object that the
                        // Layout section below edits, so both sections change one shared instance.
                        AppendDesignerSettings_StylePanel(p, mov.HeaderStyle);
                    });

                // The Layout section passes no second delegate and false as its last argument,
                // unlike the Appearance section.
                dsvf.AddPropertySection("!DesignerSettings.Properties.Layout", 
                    p => AppendStyleLayoutEditor(p, mov.HeaderStyle), null, false);

                // Event editors come in two groups, and each AppendActionEditorAsync call is
                // awaited before the next, so the editors appear in the order listed.
                await dsvf.AddEventsAsync(async p => {
                        await AppendActionEditorAsync(p, "System.Startup");
                        await AppendActionEditorAsync(p, "System.Data.Init");
                        await AppendActionEditorAsync(p, "System.PhoneCall");
                        await AppendActionEditorAsync(p, "System.EmailCompose");
                    }, async p => {
                        // The second group holds the repair and file events, then six print slots,
                        // one each for left, center and right in the header and the footer.
                        await AppendActionEditorAsync(p, "System.Repair.Automatic");
                        await AppendActionEditorAsync(p, "System.Repair.Interactive");
                        await AppendActionEditorAsync(p, "System.FileUploading");
                        await AppendActionEditorAsync(p, "System.FileOpening");

                        await AppendActionEditorAsync(p, "System.Print.Header.Left");
                        await AppendActionEditorAsync(p, "System.Print.Header.Center");
                        await AppendActionEditorAsync(p, "System.Print.Header.Right");
                        await AppendActionEditorAsync(p, "System.Print.Footer.Left");
                        await AppendActionEditorAsync(p, "System.Print.Footer.Center");
                        await AppendActionEditorAsync(p, "System.Print.Footer.Right");

                        // The custom script editor is appended synchronously, only after every
                        // awaited action editor in this group has finished.
                        AppendDesignerSettings_CustomScript(p);
                    }
                );

                // The refresh action calls AppendDesignViewFromApplicationName with the same fe,
                // mov and obj, so a refresh rebuilds the preview inside the border already shown.
                var did = new DesignerItem
                {
                    Header = MobileHost.Translator["Object.Application"],
                    Preview = fe,
                    RefreshAction = () => { AppendDesignViewFromApplicationName(fe, mov, obj); }
                };

                // Runs only once every section and both event groups are built; an exception
                // thrown during building skips it and goes to the catch.
                ShowDesignerSettings(dsvf, did);
            }
            catch (System.Exception exc)
            {
                // The method is async void, so no caller can observe its exceptions; any failure,
                // including one from an awaited editor, is reported here instead.
                MobileHost.Task.ShowException(exc);
            }
        }

        #endregion DesignerSettings

        #region Views

        /// <summary>
        /// Builds a designer pane for object - view, full screen, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <param name="dhc">DesignHeaderCollection reference type DesignHeaderCollection</param>
        /// <returns>Full screen pane, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewFullScreenAsync(
            MobileObject moDesigner, DesignerHeaderCollection dhc)
        {
            // Layout: row 0 is auto height for the ribbon and menu, and row 1 takes the rest for
            // the view. Column 0 stretches and column 1 sizes to the menu.
            var g = new SmartGrid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

            // The ribbon sits in row 0, column 0, and gets whatever width the menu leaves over.
            var v = BuildDesignerForObject_ViewList_Ribbon(moDesigner);
            Grid.SetColumn(v, 0);
            g.Children.Add(v);

            v = BuildDesignerForObject_ViewList_Menu(moDesigner, dhc);
            Grid.SetColumn(v, 1); /// column auto-size
            g.Children.Add(v);

            // The view preview fills row 1 across both columns, under the ribbon and menu.
            v = await BuildDesignerForObject_ViewList_ViewAsync(moDesigner);
            Grid.SetRow(v, 1);
            Grid.SetColumnSpan(v, 2);
            g.Children.Add(v);

            // The wrapped grid is labelled "FullScreen".
            return BuildDesignerForObject_ViewList_Border(g, moDesigner, "FullScreen", dhc);
        }

        /// <summary>
        /// Builds a designer pane for object - view, schedule, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <param name="dhc">DesignHeaderCollection reference type DesignHeaderCollection</param>
        /// <returns>Schedule pane, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewScheduleAsync(
            MobileObject moDesigner, DesignerHeaderCollection dhc)
        {
            // Row 0 gets no child, so rows 1 and 2 carry all the content. Row 2 is the stretching
            // row for the schedule.
            var g = new SmartGrid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The filter and the list view share row 1 as two equal halves, with the filter on the
            // left.
            var v1 = await BuildDesignerForObject_ViewList_FilterAsync(moDesigner);
            Grid.SetRow(v1, 1);
            Grid.SetColumn(v1, 0);
            g.Children.Add(v1);

            v1 = BuildDesignerForObject_ViewList_ListView(moDesigner, dhc);
            Grid.SetRow(v1, 1);
            Grid.SetColumn(v1, 1);
            g.Children.Add(v1);

            // A week-view ScheduleBox fills row 2 across both columns. Its size flag comes from
            // the current page tailor, and its third argument is null.
            var vsb = new ScheduleBox(MobileHost, PageState.Current.Tailor.IsFramePropertySizeSmall, null)
            {
                ViewType = ScheduleViewType.Week,
                VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetRow(vsb, 2);
            Grid.SetColumn(vsb, 0);
            Grid.SetColumnSpan(vsb, 2);
            g.Children.Add(vsb);
            vsb.Stick(g);


            // This grid goes into the same cell as the ScheduleBox and is added after it, so it
            // draws above it. The 40-unit left and top margin offsets the sample items from the
            // box's edges.
            var gScheduleItems = new SmartGrid
            {
                Margin = new Thickness(40, 40, 0, 0)
            };

            Grid.SetRow(gScheduleItems, 2);
            Grid.SetColumn(gScheduleItems, 0);
            Grid.SetColumnSpan(gScheduleItems, 2);
            g.Children.Add(gScheduleItems);

            // Seven equal columns and sixteen rows of 40 units each (640 units of height) form the
            // cell raster used to place the sample items.
            for (int c = 0; c < 7; c++)
                gScheduleItems.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int c = 0; c < 16; c++)
                gScheduleItems.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) });

            // The day-header sample sits in row 1, column 2, with a 25-unit left margin.
            var vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment.DayHeader");
            vli.Margin = new Thickness(25, 2, 2, 2);
            Grid.SetRow(vli, 1);
            Grid.SetColumn(vli, 2);
            gScheduleItems.Children.Add(vli);

            // The appointment, month and week samples each cover rows 3 and 4 (two 40-unit rows,
            // 80 units tall), in columns 0, 2 and 3.
            vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment");
            vli.Margin = new Thickness(2);
            Grid.SetRow(vli, 3);
            Grid.SetRowSpan(vli, 2);
            Grid.SetColumn(vli, 0);
            gScheduleItems.Children.Add(vli);

            vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment.Month");
            vli.Margin = new Thickness(2);
            Grid.SetRow(vli, 3);
            Grid.SetRowSpan(vli, 2);
            Grid.SetColumn(vli, 2);
            gScheduleItems.Children.Add(vli);

            vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment.Week");
            vli.Margin = new Thickness(2);
            Grid.SetRow(vli, 3);
            Grid.SetRowSpan(vli, 2);
            Grid.SetColumn(vli, 3);
            gScheduleItems.Children.Add(vli);

            // The day sample spans all seven columns in rows 5 and 6, and the Gantt sample spans
            // columns 0 to 3 in rows 7 and 8. Rows 9 to 15 stay empty.
            vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment.Day");
            vli.Margin = new Thickness(2);
            Grid.SetRow(vli, 5);
            Grid.SetRowSpan(vli, 2);
            Grid.SetColumn(vli, 0);
            Grid.SetColumnSpan(vli, 7);
            gScheduleItems.Children.Add(vli);

            vli = await BuildDesignerForObject_ViewList_ListItemAsync(moDesigner, "System.ScheduleAppointment.Gantt");
            vli.Margin = new Thickness(2);
            Grid.SetRow(vli, 7);
            Grid.SetRowSpan(vli, 2);
            Grid.SetColumn(vli, 0);
            Grid.SetColumnSpan(vli, 4);
            gScheduleItems.Children.Add(vli);

            // The grid is wrapped with the label "Schedule".
            return BuildDesignerForObject_ViewList_Border(g, moDesigner, "Schedule", dhc);
        }

        /// <summary>
        /// Builds a designer pane for object - view, tile, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <param name="dhc">DesignHeaderCollection reference type DesignHeaderCollection</param>
        /// <returns>TileView pane, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewTileViewAsync(
            MobileObject moDesigner, DesignerHeaderCollection dhc)
        {
            // Two columns: a stretching main area and a fixed 200-unit sidebar on the right. Row 0
            // holds the panel, row 1 the header strip and row 2 the maximized tile.
            var g = new SmartGrid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

            // The panel of object, list view, filter, search and sort controls spans the full
            // width of row 0.
            var v1 = await BuildDesignerForObject_ViewTile_PanelAsync(moDesigner, dhc);
            Grid.SetColumnSpan(v1, 2);
            g.Children.Add(v1);

            // Nine minimized tiles, each with a header, are stacked vertically, each awaited in
            // turn, and placed in a vertical scroll view.
            var sp = new Layouts.StackLayout { Orientation = StackOrientation.Vertical };
            for (int i = 0; i < 9; i++)
                sp.Children.Add(await BuildDesignerForObject_ViewList_TileMinimizedWithHeaderAsync(moDesigner));

            var sv = new ScrollView
            {
                Content = sp,
                Orientation = ScrollOrientation.Vertical
            };

            // The scrolling sidebar goes in column 1, starting from row 1 below the panel.
            Grid.SetRow(sv, 1);
            Grid.SetRowSpan(sv, 3);
            Grid.SetColumn(sv, 1);
            g.Children.Add(sv);

            // The header strip divides width 2:1 between the tile header and the ribbon after the
            // auto-sized menu. For example, with 300 units left over, the header gets 200 and the
            // ribbon 100.
            var gRM = new SmartGrid();
            gRM.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            gRM.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gRM.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetRow(gRM, 1);
            Grid.SetColumn(gRM, 0);
            g.Children.Add(gRM);

            v1 = await BuildDesignerForObject_ViewList_TileHeaderAsync(moDesigner);
            gRM.Children.Add(v1);

            v1 = BuildDesignerForObject_ViewList_Ribbon(moDesigner);
            Grid.SetColumn(v1, 1);
            gRM.Children.Add(v1);

            // This menu call passes true as an extra argument, which the full screen layout's call
            // does not.
            v1 = BuildDesignerForObject_ViewList_Menu(moDesigner, dhc, true);
            Grid.SetColumn(v1, 2);
            gRM.Children.Add(v1);

            // The maximized tile fills the stretching row 2 in the main column.
            v1 = await BuildDesignerForObject_ViewList_TileMaximizedAsync(moDesigner);
            Grid.SetRow(v1, 2);
            Grid.SetColumn(v1, 0);
            g.Children.Add(v1);

            // The grid is wrapped with the label "TileView".
            return BuildDesignerForObject_ViewList_Border(g, moDesigner, "TileView", dhc);
        }

        /// <summary>
        /// Builds a designer pane for object - view, TileList with header, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <returns>TileList pane, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewList_TileWithHeaderAsync(MobileObject moDesigner)
        {
            // The header takes an auto-height row, and the tile below it takes the remaining
            // height.
            var sp = new SmartGrid();
            sp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sp.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            sp.Children.Add(await BuildDesignerForObject_ViewList_TileHeaderAsync(moDesigner));

            var v = await BuildDesignerForObject_ViewList_TileAsync(moDesigner);
            Grid.SetRow(v, 1);
            sp.Children.Add(v);

            return sp;
        }

        /// <summary>
        /// Builds a designer pane for object - view, TileList set for minimized with header, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <returns>TileList minimized with header pane, asynchronous Task overload</returns>
        private async Task<Layouts.StackLayout> BuildDesignerForObject_ViewList_TileMinimizedWithHeaderAsync(
            MobileObject moDesigner)
        {
            // Stacks a header above a minimized tile; the tile view calls this nine times for its
            // sidebar.
            var sp = new Layouts.StackLayout { Orientation = StackOrientation.Vertical };
            sp.Children.Add(await BuildDesignerForObject_ViewList_TileHeaderAsync(moDesigner));
            sp.Children.Add(await BuildDesignerForObject_ViewList_TileMinimizedAsync(moDesigner));
            return sp;
        }

        /// <summary>
        /// Builds a designer pane for object - view, TileList, panel, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <param name="dhc">DesignHeaderCollection reference type DesignHeaderCollection</param>
        /// <returns>TileList panel, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewTile_PanelAsync(
            MobileObject moDesigner, DesignerHeaderCollection dhc)
        {
            // One auto row with six columns: four equal stretching columns for object, list view,
            // filter and search, then two auto columns for advanced search and sort.
            var gPanel = new SmartGrid();
            gPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            /// object, list-view, filter, search, advanced search, sort
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            /// column 0
            var v = BuildDesignerForObject_ViewList_Object(moDesigner, dhc);
            // The object, search, advanced filter and sort pieces are centered vertically, while
            // the list view and filter keep their default vertical options.
            v.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(v, 0);
            gPanel.Children.Add(v);

            /// column 1
            v = BuildDesignerForObject_ViewList_ListView(moDesigner, dhc);
            Grid.SetColumn(v, 1);
            gPanel.Children.Add(v);

            /// column 2
            v = await BuildDesignerForObject_ViewList_FilterAsync(moDesigner);
            Grid.SetColumn(v, 2);
            gPanel.Children.Add(v);

            /// column 3
            v = BuildDesignerForObject_ViewList_Search(moDesigner);
            v.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(v, 3);
            gPanel.Children.Add(v);

            /// column 4
            v = BuildDesignerForObject_ViewList_AdvancedFilter(moDesigner);
            v.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(v, 4);
            gPanel.Children.Add(v);

            /// column 5
            v = BuildDesignerForObject_ViewList_Order(moDesigner);
            v.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(v, 5);
            gPanel.Children.Add(v);

            return gPanel;
        }

        /// <summary>
        /// Builds a designer pane for object - view, TileList, asynchronously
        /// </summary>
        /// <param name="moDesigner">MobileDesigner type MobileObject</param>
        /// <param name="dhc">DesignHeaderCollection reference type DesignHeaderCollection</param>
        /// <returns>TileList pane, asynchronous Task overload</returns>
        private async Task<View> BuildDesignerForObject_ViewTileListAsync(
            MobileObject moDesigner, DesignerHeaderCollection dhc)
        {
            // The shared panel occupies the auto row 0, and the tile raster fills the stretching
            // row 1.
            var g = new SmartGrid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var v = await BuildDesignerForObject_ViewTile_PanelAsync(moDesigner, dhc);
            g.Children.Add(v);

            var gData = new SmartGrid();
            Grid.SetRow(gData, 1);
            g.Children.Add(gData);

            // count = 5 * 3 - 5 / 2 = 15 - 2 = 13, because 5 / 2 is integer division giving 2. So
            // 13 of the 15 cells get a tile.
            int max_c = 5, max_r = 3;
            int count = max_c * max_r - (max_c / 2);

            for (int r = 0; r < max_r; r++)
                gData.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            for (int c = 0; c < max_c; c++)
                gData.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Tiles are placed row by row. Rows 0 and 1 fill all five columns (10 tiles), and row
            // 2 gets three tiles in columns 0 to 2, leaving columns 3 and 4 empty.
            for (int r = 0; r < max_r; r++)
            {
                for (int c = 0; c < max_c; c++)
                {
                    // Once count reaches zero the loops keep running over the remaining cells but
                    // add nothing more.
                    if (count > 0)
                    {
                        var v2 = await BuildDesignerForObject_ViewList_TileWithHeaderAsync(moDesigner);
                        Grid.SetColumn(v2, c);
                        Grid.SetRow(v2, r);
                        gData.Children.Add(v2);
                        count--;
                    }
                }
            }

            // The grid is wrapped with the label "TileList".
            return BuildDesignerForObject_ViewList_Border(g, moDesigner, "TileList", dhc);
        }

        #endregion Views
    }
}
