/*
 * Builds the view for an embedded object list inside a dynamic view section. One async method
 * turns a ViewItemNavigationPath into an ObjectListViewModel, set up from the list view hint in
 * the builder cache, loads it for the navigation path and registers it by name with the host. It
 * then picks a layout: a nested DynamicView for "SimpleView", a Chart, a grid-style ObjectList
 * with DataGrid, footer buttons and ribbon, a plain simple ObjectList, or a main ObjectList when
 * data is not all loaded. In designer mode the lists are filled with preview items instead of
 * runtime parameters and registrations. Last come the hide-when-empty binding, the fade-in, the
 * style and registration with the owning DynamicView.
 */
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;
using NavigationParameters = Evdanex.AppStudio.Model.NavigationPath;
using ViewBuilderContext = Evdanex.AppStudio.Client.Builders.ViewBuilderCache;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView
    {
        public partial class Section : SmartContentView, IViewSection
        {
            /// <summary>
            /// Returns the element to place in the section, or null when the list is on demand at
            /// runtime. Visibility flags on the view model are set before and after AddAsync, and
            /// the list branches depend on those values, so the order of steps matters.
            /// </summary>
            async Task<View> BuildViewItemNavigationPathEmbeddedListAsync(ViewItemNavigationPath vi, NavigationParameters np, ViewBuilderContext vbc, string sId, bool isOnDemand, ViewSettings vs, IViewSection viewSection)
            {
                var mh = _di.MobileHost;
                // isDesigned splits the whole method into designer preview and runtime behaviour;
                // most registrations and subscriptions below are skipped when it is true.
                var isDesigned = mh.IsDesigned;

                // Create object list start item...
                var ohl = vbc.DataItemListViewHint;
                // Read once here; it drives IsSelectable and IsMultiSelect below, although the
                // all-data-loaded branch later turns selection off again.
                var selectionMode = ohl.SelectionMode;
                var vm = new ObjectListViewModel(mh)
                {
                    DestinationPropertyNames = ohl.DestinationPropertyNames,
                    ViewItem = vi,
                    IsInlineCreating = ohl.IsInlineCreating,
                    IsInlineEditing = ohl.IsInlineEditing,
                    PageSize = ohl.PageSize
                };

                // The quick-find subscription is made before the on-demand early return, so even a
                // list that gets no view still marks QuickFindCriteria as changed on the model
                // when the named property of _di changes.
                if (!isDesigned && ohl.QuickFindPropertyName != null)
                {
                    _di[ohl.QuickFindPropertyName].SubscribeToValueChanged((value) => vm.LastPropertyChanged = nameof(ObjectListViewModel.QuickFindCriteria), false).Stick(vm);
                }

                // This is an optimization to reduce long-running PV in ExecuteAction...
                if (!isDesigned && isOnDemand)
                {
                    // The caller gets null here and must handle it; the view model was created but
                    // never loaded or registered.
                    return null;
                }

                vm.IsPreview = isDesigned;
                // Any mode other than None makes the list selectable, and only Multiple turns on
                // multi-select.
                vm.IsSelectable = selectionMode != DataItemSelectionMode.None;
                vm.IsMultiSelect = selectionMode == DataItemSelectionMode.Multiple;
                vm.IsSearchVisible = true;
                vm.IsReloadVisible = true;
                // GetIsReadOnly gives a nullable result; both false and null leave Add visible,
                // and only an explicit true hides it.
                vm.IsAddVisible = vi.Style.GetIsReadOnly(_di) != true;
                vm.IsManualLoading = ohl.IsManualLoading;

                // In the designer no parameters are parsed and AddAsync receives null.
                Dictionary<string, string> viewParameters = null;
                if (!isDesigned)
                    viewParameters = await MobileParametersSettings.ParseParametersAsync(_di, vi);
                await vm.AddAsync(np, _di, viewParameters);
                // Registration uses IsNullOrEmpty, while the binder below only checks for null, so
                // an empty name is bound to the view but not registered in Data.
                if (!isDesigned && !string.IsNullOrEmpty(ohl.Name))
                    mh.Data.RegisterList(ohl.Name, vm);

                // Replaces the true set above, because IsValidForQuickFind is only meaningful once
                // AddAsync has loaded the objects.
                vm.IsSearchVisible = vm.IsValidForQuickFind;

                // Printing strips every interactive part and forces manual loading, overriding the
                // hint's IsManualLoading and the search visibility just computed.
                if (vs.IsPrinting)
                {
                    vm.IsSearchVisible = false;
                    vm.IsReloadVisible = false;
                    vm.IsAddVisible = false;
                    vm.IsHeaderVisible = false;
                    vm.IsManualLoading = true;
                }

                // Style names are compared exactly; they choose between the nested view, chart and
                // list branches below.
                bool isSimpleView = vi.ActualStyleName == "SimpleView";
                bool isChart = vi.ActualStyleName == "Chart";
                if (isDesigned)
                {
                    // Each object's items are replaced with generated previews: one item for
                    // SimpleView, three otherwise.
                    foreach (var o in vm.Objects)
                    {
                        o.Items = new List<DataItem>();
                        try
                        {
                            foreach (var item in Enumerable.Range(0, isSimpleView ? 1 : 3))
                            {
                                var preview = await _viewSettings.ViewDesigner.CreatePreviewDataItemAsync(o.MobileObject);
                                o.Items.Add(preview);
                            }
                        }
                        catch { }
                    }
                }

                // Check if data is to be loaded later (e.g. SimpleList)...
                var isAllDataLoaded = ohl.IsAllDataLoaded;
                // Some styles need all data at once whatever the hint says; for example a grid
                // style with IsAllDataLoaded false still takes the all-data-loaded branch.
                if (!isAllDataLoaded && (isSimpleView || vm.IsEmbeddedSchedule || isChart || MobileObjectView.IsGridStyle(vi.StyleName)))
                    isAllDataLoaded = true;

                // Aggregated paths and printed output read from the cache instead of loading
                // again.
                if (np.IsAggregation || vs.IsPrinting)
                    vm.SelectFromCache = true;

                // Only the all-data-loaded branch can set this; the other branch never hides the
                // element when empty.
                bool hiddenWhenEmpty = false;
                IDisposable binder = null;

                var listName = ohl.Name;
                // At runtime a named list is bound to the host view, the returned disposable being
                // kept until it is stuck to the element at the end, and the Registered interactive
                // action is invoked with the list name.
                if (listName != null && !isDesigned)
                {
                    binder = mh.View.SetObjectListViewModel(listName, vm);
                    await _di.InvokeInteractiveActionAsync("System.ObjectListViewModel.Registered", new Dictionary<string, object>() { { "listName", listName } });

                    // Every selection change triggers a host backup; the subscription is kept with
                    // Stick on vm.
                    vm.WhenSelectionChanged.Subscribe(noUsed => mh.FireBackup()).Stick(vm);
                }

                var ribbonLocation = ohl.RibbonLocation;
                var startLocation = ohl.StartLocation;
                // A hint start location of None falls back to Start, while the ribbon location
                // falls back to End only in the list branch.
                if (startLocation == ListItemLocation.None)
                    startLocation = ListItemLocation.Start;

                View element = null;
                // element is what gets returned and shown; contentView is the part that later
                // receives vi.Style, which may be an inner view rather than the headered wrapper.
                View contentView;
                if (isAllDataLoaded)
                {
                    // Lists in this branch are never selectable, even when selectionMode asked for
                    // it.
                    vm.IsSelectable = false;
                    hiddenWhenEmpty = !isDesigned && vi.IsHiddenWhenEmpty;

                    View feList;
                    if (isSimpleView)
                    {
                        if (isDesigned)
                        {
                            // When np.Relation is null no preview is built, so element, feList and
                            // contentView all stay null in the designer.
                            if(np.Relation != null) // If there is no relation don't create my preview because I will not be able to create media and inlines !
                            {
                                // The preview uses the View-type view named vi.ViewName on the
                                // final object of the path; if BuildDesignPreviewAsync returns
                                // null, a "View not found" placeholder naming the view is shown
                                // instead.
                                var mo = mh.Application.GetObject(np.GetFinalObjectInfo()?.Name);
                                var movt = mo.GetView(MobileObjectViewType.View, vi.ViewName);
                                var view = await new ViewDesigner((mh as DesignedHost).ApplicationService.MobileHost).BuildDesignPreviewAsync(movt, mo);
                                element = view ?? BuildSystem_ViewNotFound(mh, "View " + vi.ViewName);
                            }
                        }
                        else
                            element = new DynamicView() { ViewType = MobileObjectViewType.View, ViewName = vi.ViewName, ViewSettings = vs, ParentViewItem = new VirtualViewItem() { Section = viewSection } };
                                
                        feList = element;
                        contentView = element;
                    }
                    else if (isChart)
                    {
                        // The chart reads its data from vm and is wrapped in a headered view with
                        // the translated header text.
                        var ch = new Chart() { Configuration = ohl.Chart, ObjectListViewModel = vm };

                        feList = ch;
                        contentView = ch;
                        string header = vi.tidHeader ?? vi.GetActualTidDisplayName(np);
                        element = HeaderedView.Create(ch, mh.Translator[header], vbc.HeaderViewHint_Location, styleName: "Header",
                            styleContext: new StyleContext()
                            {
                                DataItem = _di,
                                Style = vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header")
                            });
                    }
                    else
                    {
                        // The list branches need SelectedObject to be set after AddAsync; its
                        // MobileObject supplies grid views and create permission.
                        var mo = vm.SelectedObject.MobileObject;
                        if (ribbonLocation == ListItemLocation.None)
                            ribbonLocation = ListItemLocation.End;

                        vm.IsHeaderVisible = false;

                        // In print mode auto height is kept as configured. Otherwise a style that
                        // limits height turns it off: IsAutoHeight true with IsHeightLimited true
                        // gives false, and a null Layout keeps true.
                        bool autoResize = vs.Layout.IsAutoHeight;
                        if (autoResize && !vs.IsPrinting)
                        {
                            // On autoresizeheight we allow to limit the height by the style
                            autoResize = !(vi.Style.Layout?.IsHeightLimited ?? false);
                        }

                        // ToolbarLocation uses the ribbon location already defaulted to End when
                        // the hint had None.
                        var lv = new ObjectList(autoResize)
                        {
                            BindingContext = null, // So it doesn't inherit the global model's binding context
                            Layout = ohl.Layout,
                            ViewType = MobileObjectViewType.List,
                            ViewName = vi.ViewName,
                            ToolbarLocation = ribbonLocation,
                            StartLocation = startLocation,
                            Section = viewSection
                        };

                        // Designer settings go onto the list's own ViewSettings, which are then
                        // passed to the DataGrid in the grid branch.
                        if (vs.IsDesigner)
                        {
                            lv.ViewSettings.ViewDesigner = vs.ViewDesigner;
                            lv.ViewSettings.IsPreview = true;
                        }

                        // Grid styles get a DataGrid plus a three-row container holding the list
                        // header, the footer and the list itself.
                        if (MobileObjectView.IsGridStyle(vi.StyleName))
                        {
                            lv.IsMainList = true;
                            lv.IsMultipleItemsButtonVisible = true;

                            // The GridRow view named inside the style must exist on the object; if
                            // it does not, building stops with an exception.
                            var gridViewName = MobileObjectView.GetViewNameFromGridStyle(vi.StyleName);
                            var view = mo.GetView(MobileObjectViewType.GridRow, gridViewName);
                            if (view == null)
                                throw new Exception($"View '{gridViewName}' not found");

                            var dg = new DataGrid(vm, mo, view, lv.ViewSettings);
                            lv.DataGrid = dg;

                            // gFS has one star column; the list takes the star row so it fills the
                            // remaining height, and header and footer stay at their own size.
                            var gFS = new SmartGrid();
                            gFS.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                            var fs = new ObjectListHeader() { IsAddVisible = false, BindingContext = vm };
                            gFS.Children.Add(fs);
                            gFS.Children.Add(lv);

                            var gFooter = new SmartGrid();
                            gFS.Children.Add(gFooter);

                            // With the ribbon at Start the order is header, footer, list;
                            // otherwise list, header, footer.
                            if (ribbonLocation == ListItemLocation.Start)
                            {
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                                Grid.SetRow(fs, 0);
                                Grid.SetRow(gFooter, 1);
                                Grid.SetRow(lv, 2);
                            }
                            else
                            {
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                                gFS.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

                                Grid.SetRow(lv, 0);
                                Grid.SetRow(fs, 1);
                                Grid.SetRow(gFooter, 2);
                            }

                            // The footer has a global button strip in column 0 at its own width
                            // and the ribbon in column 1, which stretches.
                            gFooter.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                            gFooter.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                            gFooter.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                            // Create global footer
                            var gFooterGlobal = new SmartGrid();
                            // The global strip has four auto columns: Add in 0, auto-edit in 1,
                            // expand in 2, row edit in 3.
                            gFooter.Children.Add(gFooterGlobal);
                            gFooterGlobal.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                            gFooterGlobal.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                            gFooterGlobal.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                            gFooterGlobal.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                            gFooterGlobal.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                            // The whole button strip is hidden while inline creation is active and
                            // comes back when it ends.
                            ViewBuilder.SetBinding<bool>(vm, nameof(vm.IsInlineCreatingActive), () => !vm.IsInlineCreatingActive, gFooterGlobal, value => gFooterGlobal.IsVisible = value);

                            var ae = mh.ApplicationService.UserExperience;

                            var add = new MobileButton()
                            {
                                Image = ae.GetSystemImage(SystemImage.Plus),
                                IsSquare = true,
                                Text = mh.Translator["!Menu.Add"]
                            };

                            Grid.SetColumn(add, 0);
                            gFooterGlobal.Children.Add(add);

                            // The Add button's behaviour is wired by the view model against the
                            // DataGrid.
                            vm.CreateAddBehavior(add, dg);

                            // Only a true HasEditableColumns adds the auto-edit toggle; null is
                            // treated as false.
                            if (dg.HasEditableColumns == true)
                            {
                                var autoEdit = new CheckBox(true)
                                {
                                    IsSquare = true,
                                    UncheckedImage = ae.GetSystemImage(SystemImage.EditDisabled),
                                    CheckedImage = ae.GetSystemImage(SystemImage.EditEnabled),
                                    IsChecked = ohl.IsAutoEditActivated
                                };

                                autoEdit.ResetSizeForMobileButton();

                                Grid.SetColumn(autoEdit, 1);
                                // A null checkbox state counts as off, because only true enables
                                // auto edit.
                                autoEdit.WhenStateChanged.Subscribe(state => dg.IsAutoEdit = state == true /* Don't use IsActivated*/).Stick(dg);
                                // Set directly as well, so the grid starts in the same state as
                                // the checkbox's initial IsChecked.
                                dg.IsAutoEdit = ohl.IsAutoEditActivated;

                                gFooterGlobal.Children.Add(autoEdit);
                            }

                            // IsHeaderVisible was set to false above, so this toggle always starts
                            // unchecked.
                            var expanded = new CheckBox(true)
                            {
                                ItemSize = 48,
                                CheckedImage = mh.GetSystemImage(SystemImage.ScreenMaximize),
                                UncheckedImage = mh.GetSystemImage(SystemImage.ScreenMinimize),
                                IsSquare = true,
                                IsThreeState = false,
                                IsChecked = vm.IsHeaderVisible
                            };

                            Grid.SetColumn(expanded, 2);
                            gFooterGlobal.Children.Add(expanded);

                            // Shared by the row-edit command and the selection handler; the edit
                            // button is only visible while it holds an item.
                            DataItem currentDataItem = null;
                            var gridButtonView = new MobileButton()
                            {
                                SystemImage = SystemImage.Edit,
                                IsSquare = true,
                                IsVisible = false,
                                Command = DelegateCommand.CreateWeak(obj =>
                                {
                                    // Opens the expanded editor for the current row, using the
                                    // grid's mobile object for that row's type.
                                    vm.ExpandedEdit(dg.GetMobileObject(currentDataItem.MobileObject), currentDataItem);
                                })
                            };

                            Grid.SetColumn(gridButtonView, 3);
                            gFooterGlobal.Children.Add(gridButtonView);

                            vm.IsHeaderVisible = false; // We need to refresh the LayoutIndex so we hide the global header and show the header of the list

                            // This is the M-N relation header wakeup button
                            expanded.WhenStateChanged.Subscribe((state) =>
                            {
                                // Checking the toggle shows the list header, and unchecking hides
                                // it again.
                                vm.IsHeaderVisible = state == true;
                            }).Stick(expanded);

                            // The ribbon is a DynamicView of type Ribbon named after the grid row
                            // view and bound to the same view model.
                            var vbRibbon = new DynamicView()
                            {
                                RibbonSettings =
                                {
                                    CommitCommand = DelegateCommand.CreateWeak(async obj => await dg.EndEditAsync(), true, mh),
                                    CancelCommand = DelegateCommand.CreateWeak(async obj =>
                                    {
                                        // Inline creation is cancelled before the grid edit, so a
                                        // pending new row is dropped before the edit ends.
                                        await vm.InlineCreatingCancelAsync();
                                        await dg.CancelEditAsync();
                                    }, true, mh),
                                    IsCancelVisible = true,
                                    Alignment = LayoutAlignment.Start,
                                    ObjectListViewModel = vm,
                                    ViewNameForEditing = vi.ViewNameForEditing
                                },
                                ViewType = MobileObjectViewType.Ribbon,
                                HorizontalOptions = LayoutOptions.Fill,
                                ViewName = gridViewName
                            };

                            Grid.SetColumn(vbRibbon, 1);

                            gFooter.Children.Add(vbRibbon);
                            lv.WhenDataItemSelected.Subscribe(eventArgs =>
                            {
                                // In multiple designation the current item is cleared but the
                                // button's visibility is left as it was.
                                if (eventArgs.DesignationType == DataItemSelectionMode.Multiple)
                                {
                                    currentDataItem = null;
                                    return;
                                }
                                currentDataItem = eventArgs.DataItem;
                                gridButtonView.IsVisible = currentDataItem != null;
                            }).Stick(lv);

                            // The button is hidden whenever multi-select turns on; turning it off
                            // does not show the button again, that waits for the next single
                            // selection.
                            Action multiSelectChanged = () =>
                            {
                                if (vm.IsMultiSelect)
                                {
                                    gridButtonView.IsVisible = false;
                                }
                            };
                            vm.SubscribeToPropertyChanged(nameof(vm.IsMultiSelect), multiSelectChanged).Stick(lv);
                            // Called once so the current mode applies before any property change
                            // arrives.
                            multiSelectChanged();

                            // The footer with buttons and ribbon appears only when the hint makes
                            // the ribbon visible.
                            gFooter.IsVisible = ohl.IsRibbonVisible;

                            // A visible ribbon on an object the user may create keeps the list
                            // shown even when empty, since the Add button is content; the
                            // permission check is only awaited when the first two conditions hold.
                            if (hiddenWhenEmpty && ohl.IsRibbonVisible && await mh.ApplicationService.AllowCreateDataItemAsync(mo, vm.Parent, vm.SelectedObject.NavigationPath))
                                hiddenWhenEmpty = false;

                            feList = lv;
                            lv.TapAction = vi.TapAction;

                            // A SimpleNavigableList without its own tap action navigates to the
                            // tapped item's view.
                            if (lv.TapAction == null && vi.StyleName == "SimpleNavigableList")
                                lv.TapAction = "{ \"Type\":\"Navigate\", \"Source\":\"di\", \"Path\":\"//View\" }";

                            // Here vi.Style is applied to the whole grid container, not only to
                            // the list.
                            contentView = gFS;

                            // We shouldn't call the function GetActualDisplayName
                            // because it adds more string by the fact it returns with "Singular, Plural".
                            // So we create the string directly.
                            string header = vi.tidHeader ?? vi.GetActualTidDisplayName(np);
                            element = HeaderedView.Create(gFS, mh.Translator[header], vbc.HeaderViewHint_Location, styleName: "Header",
                                styleContext: new StyleContext()
                                {
                                    DataItem = _di,
                                    Style = vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header")
                                });
                        }
                        else
                        {
                            // The non-grid list is a simple list wrapped directly in the headered
                            // view.
                            lv.IsSimpleList = true;

                            feList = lv;
                            lv.TapAction = vi.TapAction;
                            if(lv.TapAction == null && vi.StyleName == "SimpleNavigableList")
                                lv.TapAction = "{ \"Type\":\"Navigate\", \"Source\":\"di\", \"Path\":\"//View\" }";
                            contentView = lv;

                            string header = vi.tidHeader ?? vi.GetActualTidDisplayName(np);
                            element = HeaderedView.Create(feList, mh.Translator[header], vbc.HeaderViewHint_Location, styleName: "Header",
                                styleContext: new StyleContext()
                                {
                                    DataItem = _di,
                                    Style = vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header")
                                });
                        }
                    }

                    if (isDesigned)
                    {
                        // feList is an ObjectList only in the two list branches; the chart and
                        // SimpleView skip this.
                        var os = feList as ObjectList;
                        if (os != null)
                        {
                            // It seems that we need the SelectedObject to make the DesignationType work properly
                            var obj = vm.SelectedObject ?? vm.Objects.FirstOrDefault();

                            // Static preview items come from the selected object, or the first
                            // object, filled in the designer loop above.
                            if (obj != null)
                                os.SetStaticSource(obj.Items);
                        }
                    }
                    // Enable AutoHidden for the DataGrid
                    else if (feList != null)
                    {
                        // Each data loading event on vm runs the observer's action, which forces a
                        // layout when feList is a Label.
                        var observer = new VisibilityObserver(feList, () =>
                        {
                            (feList as Label)?.ForceLayout(); // To update the TidDisplayName - Label bug
                        });
                        vm.SubscribeToDataLoading((s, e) => observer.ExecuteAction()).Stick(feList);

                        observer.Stick(feList);

                        // With a HeaderTapAction the header stays tappable, so the element is
                        // never hidden.
                        if (hiddenWhenEmpty && vi.HeaderTapAction == null)
                        {
                            // A grid view with more than one object, or with a selected object
                            // that has more than one view, has its own visible controls; for
                            // example two objects keep the element shown when empty.
                            if (isSimpleView == false && vm.IsGridView)
                            {
                                // It will have a visual element if it has more than one object or one with
                                // more than one view...
                                if (vm.Objects.Count > 1 || (vm.SelectedObject?.Views.Count() ?? 0) > 1)
                                    hiddenWhenEmpty = false;
                            }
                        }
                        else
                            hiddenWhenEmpty = false; // If it has a HeaderTapAction, the container will have a visual element
                    }
                    // Ties the view model to the returned element.
                    vm.Stick(element);
                }
                else
                {
                    // In this branch the ribbon visibility from the hint decides whether the list
                    // shows its header.
                    var isRibbonVisible = ohl.IsRibbonVisible;

                    ObjectList lv = new ObjectList()
                    {
                        Layout = ohl.Layout,
                        IsHeaderVisible = isRibbonVisible,
                        ViewName = vi.ViewName,
                        IsMainList = true,
                        IsMultipleItemsButtonVisible = true,
                        StartLocation = startLocation,
                        Section = viewSection,
                        TapAction = vi.TapAction
                    };
                    // The binding sets the list's BindingContext to vm, unlike the all-data-loaded
                    // list, which gets a null BindingContext.
                    lv.SetBinding(BindableObject.BindingContextProperty, new Binding { Source = vm });

                    element = lv;
                    contentView = element;

                    // We shouldn't call the function GetActualDisplayName
                    // because it adds more string by the fact it returns with "Singular, Plural".
                    // So we create the string directly.
                    if (!string.IsNullOrEmpty(vi.tidHeader))
                    {
                        // The header label sits in the auto row 0 and the list in row 1, the star
                        // row added through the view settings.
                        var gp = new SmartGrid();
                        gp.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                        vs.AddRowDefinitionStar(gp);

                        var header = new Label() { Text = mh.Translator[vi.tidHeader] };
                        header.ApplyStyle(vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header"), _di);
                        gp.Children.Add(header);

                        Grid.SetRow(lv, 1);
                        gp.Children.Add(lv);

                        element = gp;
                    }
                }

                // The element is registered with VisibilityManager and then shown only while vm is
                // not empty.
                if (hiddenWhenEmpty)
                {
                    VisibilityManager.Register(element);
                    ViewBuilder.SetBinding<bool>(vm, nameof(vm.IsEmpty), () => !vm.IsEmpty, element, value => element.IsVisible = value);
                }

                // Every path reaches this call, including the designer SimpleView path where
                // element may still be null.
                element.FadeInSafe(750);
                // The view binder from the named-list registration is tied to the element when one
                // was created.
                binder?.Stick(element);
                if (contentView != null)
                    contentView.ApplyStyle(vi.Style.WithDesigner(_viewSettings.ViewDesigner), _di, element);

                // The owning DynamicView, when the settings have one, keeps the view model among
                // its embedded lists.
                vs.DynamicView?.RegisterEmbeddedList(vm);
                return element;
            }
        }
    }
}
