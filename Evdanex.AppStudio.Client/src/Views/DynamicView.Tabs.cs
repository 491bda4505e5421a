/*
 * Builds the tab layer of a dynamic view: a tab strip whose items create their content lazily, and
 * a tab body that stacks the tab's sections as rows of a one-column grid. TabbedView walks the
 * object view's tabs, advancing the sequencer and cloning the settings for each tab, and each
 * item's content factory builds a Tab, optionally wrapped in a ScrollView. In designer design
 * view, tab headers are wrapped in designer action boxes, and TabbedView keeps the header designer
 * items by index so that selecting a tab selects that item and shows its settings. Once all items
 * are added, the first selection comes from the visual state manager's registrations, or is tab 0.
 */
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Threading;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Xamarin.Essentials.Platform;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Dynamic View
    /// </summary>
    public partial class DynamicView : ContentView, IBackgroundView, IView
    {
        /// <summary>
        /// Dynamic Section
        /// </summary>
        public partial class Section : SmartContentView, IViewSection
        {
        }

        /// <summary>
        /// Dynamic Tab
        /// </summary>
        public class Tab : ContentView, IViewTab
        {
            /// <summary>
            /// The tab definition whose sections this control lays out.
            /// </summary>
            public ViewTab ViewTab { get; }

            internal DynamicView DynamicView { get; }

            /// <summary>
            /// Explicit interface mapping: the tab's view is the DynamicView that owns it.
            /// </summary>
            IView IViewTab.View => DynamicView;

            private readonly DataItem _di;
            private readonly MobileObjectView _mov;
            private readonly bool _showHeader;
            private readonly ViewSettings _viewSettings;

            /// <summary>
            /// C'tor
            /// </summary>
            /// <param name="di">DataItem</param>
            /// <param name="viewTab">ViewTab</param>
            /// <param name="mov">MobileObjectView</param>
            /// <param name="showHeader">Indicator for header part</param>
            /// <param name="vs">ViewSettings</param>
            /// <param name="dynamicView">Dynamic view</param>
            public Tab(DataItem di, ViewTab viewTab, MobileObjectView mov, bool showHeader, ViewSettings vs, DynamicView dynamicView)
            {
                _di = di;
                ViewTab = viewTab;
                _mov = mov;
                _showHeader = showHeader;
                _viewSettings = vs;
                DynamicView = dynamicView;
                // BuildView reads every field, so all assignments above must come before this
                // call.
                BuildView();
            }

            private void BuildView()
            {
                // Action and Map views never get a designer box around the tab header, even in
                // design view.
                bool ok = _mov.ViewType != MobileObjectViewType.Action && _mov.ViewType != MobileObjectViewType.Map;
                View tabPart;
                if (_viewSettings.IsDesignerInDesignView && _showHeader && ok)
                {
                    // The designer label is translated with the application service's host.
                    MobileHost mh = _di.MobileHost.ApplicationService.MobileHost;
                    var item = new DesignerItem { Header = mh.Translator["ViewItem.Tab"], ViewTab = ViewTab, ViewDesigner = _viewSettings.ViewDesigner };
                    // The box gets an async factory that builds the bordered header, the arguments
                    // 40 and false as used for headers in TabbedView, and a menu factory for this
                    // tab.
                    tabPart = item.CreateDesignerActionBox(async () =>
                    {
                        await Task.CompletedTask; // DON'T REMOVE IT!
                        View child = GetHeaderedTabPart();
                        return _viewSettings.ViewDesigner.CreateDesignerBorder(item, child);
                    }, 40, false, () => item.ViewDesigner.CreateDesignerMenu(vt: ViewTab));
                }
                else
                {
                    tabPart = GetHeaderedTabPart();
                }
                // The header part is built before BuildTab runs, and HeaderedView.Create places it
                // at Position1 above the section grid.
                Content = HeaderedView.Create(BuildTab(), tabPart, HeaderLocation.Position1);
            }

            private View GetHeaderedTabPart()
            {
                // TabbedView always passes showHeader false, so tabs inside a tab strip get a null
                // title and no designer box.
                string titleText = _showHeader ? _di.MobileHost.Translator[ViewTab.tidDisplayName] : null;
                MobileStyle style = ViewTab.Style.WithDesigner(_viewSettings.ViewDesigner, _di.MobileHost, "TabHeader");
                var sc = new StyleContext { DataItem = _di, Style = style, IsDesigner = _viewSettings.IsDesigner };
                return HeaderedView.CreateHeaderPart(titleText, "TabHeader", sc);
            }

            private View BuildTab()
            {
                var tabContent = new SmartGrid();
                // The developer color is applied only when set; otherwise the grid keeps its
                // default background.
                Color bc = DeveloperTools.Configuration.TabViewBackgroundColor;
                if (!bc.IsDefault)
                {
                    tabContent.BackgroundColor = bc;
                }

                // A single column, so sections stack vertically, one per row.
                tabContent.ColumnDefinitions.Add(new ColumnDefinition { Width = _viewSettings.Layout.ColumnWidth });
                int i = 0;
                foreach (ViewSection vsn in ViewTab.ViewSections)
                {
                    // The sequencer advances before each section is created, so positions follow
                    // the order of ViewSections.
                    _viewSettings.Sequencer.NextSection();

                    // Starting height from the layout; replaced once the section reports its
                    // layout.
                    var rd = new RowDefinition { Height = _viewSettings.Layout.RowHeight };
                    tabContent.RowDefinitions.Add(rd);

                    var viewSection = new Section(_di, vsn, _mov, _viewSettings, this);
                    SmartGrid.SetRow(viewSection, i);
                    tabContent.Children.Add(viewSection);

                    // rd is the row created in this iteration, so each section resizes only its
                    // own row; with three sections, rows 0, 1 and 2 each track one section.
                    viewSection.WhenLayoutCalculated.Subscribe(ls => rd.Height = ls.RowHeight).Stick(viewSection);
                    i++;
                }

                return tabContent;
            }
        }

        /// <summary>
        /// Dynamic Tabbed View
        /// </summary>
        public class TabbedView : TabControl
        {
            private readonly DataItem _di;
            private readonly MobileObjectView _mov;
            private readonly DynamicView _dv;
            private readonly ViewSettings _vs;
            /// <summary>
            /// Created only in design view and null otherwise; indexed by tab position and filled
            /// by OnCreateTabHeader.
            /// </summary>
            private readonly DesignerItem[] _designerItems;

            /// <summary>
            /// C'tor
            /// </summary>
            /// <param name="di">DataItem</param>
            /// <param name="mov">MobileObjectView</param>
            /// <param name="vs">ViewSettings</param>
            /// <param name="dv">Dynamic view</param>
            public TabbedView(DataItem di, MobileObjectView mov, ViewSettings vs, DynamicView dv) : base(di.MobileHost, vs.Layout.GetDefaultScrollOrientation(mov.Style), vs.IsDesigner,
                                       mov.TabPanelLocation == ItemLocation.Center && vs.IsDesignerInDesignView
                                       ? ItemLocation.Top /* overriding center for designer */ : mov.TabPanelLocation,
                                       vs.IsDesignerInDesignView
                                       ? MobileStyleText.TextAlignmentEnum.Center  /* centered for designer */
                                       : mov.TabPanelAlignment)
            {
                // The base call maps a Center panel location to Top in design view and forces
                // centered tab alignment there.
                _di = di;
                _mov = mov;
                _vs = vs;
                _dv = dv;

                DataItemForStyle = di;
                SelectedTabStyle = mov.SelectedTabStyle;
                TabStyle = mov.TabStyle;

                if (_vs.IsDesignerInDesignView)
                {
                    // One slot per view tab, filled as headers are created.
                    _designerItems = new DesignerItem[_mov.ViewTabs.Count];
                    WhenSelectedIndexChanged.Subscribe(i =>
                    {
                        // If a header for index i has not been created yet, its slot is null, and
                        // the resulting exception is swallowed by the catch below.
                        try
                        {
                            // A negative index means no tab is selected, which AllowNoTabSelected
                            // permits while the view is being built.
                            if (i < 0)
                            {
                                return;
                            }

                            DesignerItem designerItem = _designerItems[i];
                            designerItem.SetIsSelected(true);
                            designerItem.ShowSettings();
                        }
                        catch
                        {
                            // avoid crash here
                        }
                    }).Stick(this);
                }

                // Runs after the subscription, so the first selection reaches the designer items.
                BuildView(vs);
            }

            protected override View OnCreateTabHeader(int i, TabItem ti)
            {
                if (_vs.IsDesignerInDesignView)
                {
                    MobileHost mh = _di.MobileHost.ApplicationService.MobileHost;
                    ViewTab vt = _mov.ViewTabs[i];
                    var item = new DesignerItem { Header = mh.Translator["ViewItem.Tab"], ViewTab = vt, ViewDesigner = _vs.ViewDesigner };
                    // Stored so the selection handler can find this tab's designer item by index.
                    _designerItems[i] = item;

                    // The base header is created right away and wrapped later, when the box builds
                    // its content.
                    View newView = base.OnCreateTabHeader(i, ti);

                    return item.CreateDesignerActionBox(async () =>
                    {
                        await Task.CompletedTask; // DON'T REMOVE IT!
                        // The header text is translated again when the box content is built.
                        ti.Header = _di.MobileHost.Translator[vt.tidDisplayName];
                        return _vs.ViewDesigner.CreateDesignerBorder(item, newView);
                    }, 40, false, () => item.ViewDesigner.CreateDesignerMenu(vt: vt));
                }

                return base.OnCreateTabHeader(i, ti);
            }

            private void BuildView(ViewSettings vs)
            {
                MobileHost mh = _di.MobileHost;

                // Lets items be added without a tab being selected before the saved index is
                // known; both branches below reset it to false.
                AllowNoTabSelected = true;
                // The ids are read before the loop because NextTab advances the sequencer.
                string sharedId = vs.Sequencer.SharedId;
                string id = vs.Sequencer.Id;
                string sharedId4di = vs.Sequencer.SharedIdForDataItem;

                // Item additions are grouped between BeginBatchItemsUpdate and
                // EndBatchItemsUpdate.
                BeginBatchItemsUpdate();
                foreach (ViewTab vt in _mov.ViewTabs)
                {
                    vs.Sequencer.NextTab();
                    // The per-tab clone is taken after NextTab and captured by the content lambda,
                    // so content built later still uses this tab's settings.
                    ViewSettings vsTab = vs.Clone(true);
                    MobileStyle tabStyle = vt.Style;

                    // The tab style is prepared against the host before being assigned to the
                    // item.
                    tabStyle.Prepare(mh);

                    var tab = new TabItem
                    {
                        Header = mh.Translator[vt.tidDisplayName],
                        ImageLocation = vt.ImageLocation,
                        ImageSpacing = vt.Spacing,
                        ImageWidth = vt.ImageWidth,
                        ImageHeight = vt.ImageHeight,
                        Image = mh.Application.GetImage(vt.ImageName),
                        TabStyle = tabStyle,
                        Content = () =>
                        {
                            // showHeader is false: the tab strip already shows the tab title.
                            View newContent = new Tab(_di, vt, _mov, false, vsTab, _dv);
                            ScrollOrientation? so = ScrollSettings.GetScrollOrientation(vt);
                            // With no orientation or Neither, the tab content is not wrapped in a
                            // ScrollView.
                            if (so.HasValue && so.Value != ScrollOrientation.Neither)
                            {
                                newContent = new ScrollView { Orientation = so.Value, Content = newContent, Padding = ScrollSettings.GetPadding(so.Value) };
                            }

                            // The content fades in over 250.
                            newContent.FadeInSafe(250);

                            return newContent;
                        }
                    };

                    Items.Add(tab);
                }

                EndBatchItemsUpdate();

                var vsm = _di.MobileHost.ApplicationService.VisualStateManager;

                //  Shared by DataItem has precedence over id, then shared id
                int newIndeks;
                // A later registration wins when it returns an index of at least zero; for example
                // shared 2, id -1 and data-item shared 1 give index 1.
                newIndeks = vsm.RegisterToSharedControlState(sharedId, this);
                int i = vsm.RegisterToControlState(id, this);
                if (i >= 0) newIndeks = i;
                i = vsm.RegisterToSharedControlState(sharedId4di, this, _mov);
                if (i >= 0) newIndeks = i;

                if (newIndeks >= 0)
                {
                    TabItem tiWait = null;
                    // An index past the last item leaves tiWait null, so the index is set without
                    // waiting.
                    if (newIndeks < Items.Count)
                    {
                        tiWait = Items[newIndeks];
                    }

                    // Dispatched so that waiting for the tab to be ready does not block the
                    // constructor.
                    SmartDispatcher.BeginInvoke(async () =>
                    {
                        // wait till the tab is ready
                        if (tiWait != null)
                        {
                            await tiWait.WhenReadyAsync();
                        }

                        AllowNoTabSelected = false;
                        SelectedIndex = newIndeks;
                    });
                }
                else
                {
                    // No registration returned an index, so the first tab is selected.
                    AllowNoTabSelected = false;
                    SelectedIndex = 0;
                }
            }
        }
    }
}
