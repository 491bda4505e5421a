#nullable enable
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner: CommonDesigner
    {
        private void ShowDesignerSettings_PartialView(StackLayout p, ViewItemFile vi)
        {
            AppendDesignerSettings_Style(p, vi, nameof(ViewItemFile.StyleName), null, null, null, null, false);
            AppendDesignerSettings_StylePanel(p, vi.Style);
            AppendLeaveOnEditView(p, vi);
            AppendBooleanEditor(p, vi, nameof(vi.IsAddingAllowed), "File.IsAddingAllowed", false);
            AppendBooleanEditor(p, vi, nameof(vi.IsStateVisible), "File.IsStateVisible", false);
            AppendTidEditor(p, vi, nameof(vi.tidDisplayName), "Property.ViewItem.tidDisplayName");
            // Creating the optional partial view assigns a fresh ViewItemPartialView to vi, and
            // removing it sets vi.PartialView to null. The last callback builds its editor panel.
            ShowDesignerSettings_AppendOptionalItem<ViewItemPartialView>(p, vi.PartialView, MobileHost.Translator["ViewItem.PartialView"], () =>
            {
                return new ViewItemPartialView();
            }, (item) =>
             {
                 vi.PartialView = item;
             }, (item) =>
             {
                 vi.PartialView = null;
             }, pv =>
             {
                 var pTest = new StackLayout() { Orientation = StackOrientation.Vertical };
                 var pViewNameEditor = new StackLayout { Orientation = StackOrientation.Vertical };
                 // The view name choices depend on ViewType, so the editor is cleared and rebuilt
                 // whenever the type changes.
                 Action showViewNameEditor = () =>
                 {
                     pViewNameEditor.Children.Clear();
                     AppendViewNameEditor(pViewNameEditor, pv, nameof(ViewItemPartialView.ViewName), MobileObject, pv.ViewType, "Property.ViewItem.ViewName");
                 };
                 showViewNameEditor();
                 AppendEnumEditor(pTest, pv, nameof(ViewItemPartialView.ViewType), "Property.ViewItem.ViewType", "MobileObjectViewType.", actionChanged: showViewNameEditor);
                 pTest.Children.Add(pViewNameEditor);
                 return pTest;
             });
            AppendTextEditor(p, vi, nameof(ViewItemFile.BindingName), "BindingName", false);
        }

#if OTHER_VERSION // MobileObject.GetFinalMobileObject, MobileObjectViewType.Detail_NoQuery; nothing calls it (ShowDesignerSettings(ViewItemNavigationPath) in ViewDesigner.ItemDialogs runs)
        //ViewItemNavigationPath
        private void ShowDesignerSettings_NavigationPath(StackLayout p, ViewItemNavigationPath vi)
        {
            // Resolved once, from the PathName at build time, so it can be null. A path change
            // made in this panel is not reflected in fObj until the panel is built again.
            var fObj = MobileObject.GetFinalMobileObject(vi.PathName);
            // Created with no parent panel, so showOther can wrap it in a headered view with a go
            // button. The chart branch reads its selection and subscribes to its changes.
            var cb = AppendPickerEditor(null, vi, nameof(ViewItemNavigationPath.PathName), MobileObject.NavigationPaths.Select(item => item.Name), null, false);

            var pViewName = new StackLayout { Orientation = StackOrientation.Vertical };
            Action showViewName = () =>
            {
                pViewName.Children.Clear();
                AppendViewNameEditor(pViewName, vi, nameof(ViewItemNavigationPath.ViewName), fObj, vi.ActualStyleName == "SimpleView" ? MobileObjectViewType.Detail : MobileObjectViewType.Detail_NoQuery, "Property.ViewItem.ViewName");
            };
            showViewName();

            Action<StackLayout> showChart = (pChart) =>
              {
                  var pEmbedded = new StackLayout() { Orientation = StackOrientation.Vertical };
                  View? feImageName = null;
                  View? feShortName = null;
                  View? feDescription = null;
                  Action setDisplayName = null;
                  List<string> externalStyles = new List<string>();
                  bool allowConvert = false;

                  Action actionStyleSet = () =>
                  {
                      // When the chosen style is one of externalStyles, which
                      // AppendDesignerSettings_Style fills, the item is swapped for its navigation
                      // counterpart and the design view is redrawn. Failures are shown to the user
                      // instead of propagating, and the old item stays in place.
                      if (allowConvert && externalStyles.Contains(vi.ActualStyleName))
                      {
                          try
                          {
                              var vii = vi.GetViewItemNavigation();
                              MobileObjectView.ReplaceViewItem(vi, vii);
                              OnDesignViewChanged(true);
                          }
                          catch (Exception ex)
                          {
                              MobileHost.Task.ShowException(ex);
                          }
                      }
                      else
                          OnStyleChangedCalcVisibility(vi, feImageName, feDescription, feShortName);
                      // The default view type for the view name depends on the style: SimpleView
                      // uses Detail, every other style uses Detail_NoQuery. The editor is rebuilt
                      // after every style change for this reason.
                      showViewName();
                  };

                  //Embedded
                  Action addEmbedded = () =>
                  {
                      ShowDesignerSettings_EmbeddedList(vi, pEmbedded);
                      actionStyleSet();
                  };
                  AppendDesignerSettings_Style(pChart, vi, nameof(ViewItemNavigationPath.ActualStyleName), "ViewItem.NavigationPath.", addEmbedded, null, externalStyles);
                  pChart.Children.Add(pEmbedded);

                  feImageName = this.AppendImageNameEditor(pChart, vi, nameof(ViewItemNavigationPath.ImageName), "Property.ViewItem.Image");
                  var pDisplayName2 = new StackLayout { Orientation = StackOrientation.Vertical };
                  pChart.Children.Add(pDisplayName2);

                  setDisplayName = () =>
                  {
                      pDisplayName2.Children.Clear();
                      // Follows the path currently selected in the picker, not vi.PathName. With
                      // no selection, or a name that matches no navigation path, the panel stays
                      // empty.
                      var item = cb.GetSelectedValue<string>();
                      if (item != null)
                      {
                          var np = MobileObject.GetNavigationPath(item);
                          if (np == null)
                              return;
                          AppendTidEditor(pDisplayName2, np, nameof(np.tidDisplayName), "Property.ViewItem.NavigationPath.tidDisplayName");
                      }
                  };

                  // Rebuilds the display name editor each time the picker selection changes, so it
                  // always edits the selected path's tidDisplayName.
                  cb.SelectedIndexChanged += (s, e) =>
                  {
                      setDisplayName();
                  };
                  setDisplayName();


                  AppendTidEditor(pChart, vi, nameof(vi.tidDisplayName), "Property.ViewItem.tidDisplayName");
                  feShortName = AppendTidEditor(pChart, vi, nameof(vi.tidShortDisplayName), "Property.ViewItem.tidShortDisplayName");
                  feDescription = AppendTidEditor(pChart, vi, nameof(vi.tidDescription), "Property.ViewItem.tidDescription");

                  actionStyleSet();
                  // Enabled only after the first actionStyleSet call, so building the panel never
                  // converts the item. Only a later style change by the designer can trigger the
                  // conversion below.
                  allowConvert = true;
              };

            Action<StackLayout> showList = (p) =>
              {
                  AppendDesignerSettings_StylePanel(p, vi.Style);
                  AppendLeaveOnEditView(p, vi);
                  if (fObj != null)
                      AppendDesignerSettings_ContextMenu(p, vi, fObj);

              };


            Action<StackLayout> showOther = (p) =>
              {
                  // Once the item has been converted, its navigation path can no longer be changed
                  // here.
                  if (vi.ConvertedViewItemNavigation != null)
                      cb.IsEnabled = false;

                  var cbHeadered = HeaderedView.Create(cb, MobileHost.Translator["Object.NavigationPath"]);
                  p.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToNavigationPath(cbHeadered, MobileObject.Name, vi.PathName));

                  if (fObj != null)
                      p.Children.Add(ShowDesignerSettings_CreateViewWithGoButton(HeaderedView.Create(new Label() { Text = fObj.Name, TextStyle = "Data" }, MobileHost.Translator["Property.ViewItemNavigation.Object"]), fObj));
                  p.Children.Add(pViewName);
                  showViewName();
                  AppendViewNameEditor(p, vi, nameof(ViewItemNavigationPath.ViewNameForCreating), fObj, MobileObjectViewType.New, "Property.ViewItem.ViewNameForCreating");
                  AppendViewNameEditor(p, vi, nameof(ViewItemNavigationPath.ViewNameForEditing), fObj, MobileObjectViewType.Edit, "Property.ViewItem.ViewNameForEditing");

              };
            // Chart styles get the chart panel, the listed list-like styles get the list panel,
            // and every other style gets the path and view name editors.
            void ShowSimpleView()
            {
                switch (vi.ActualStyleName)
                {
                    case MobileObjectView.ViewStyleNames.Chart:
                        showChart(p);
                        break;
                    case MobileObjectView.ViewStyleNames.List:
                    case MobileObjectView.ViewStyleNames.InlineList:
                    case MobileObjectView.ViewStyleNames.Lookup:
                    case MobileObjectView.ViewStyleNames.PaneSlider:
                    case MobileObjectView.ViewStyleNames.PopupList:
                    case MobileObjectView.ViewStyleNames.FileList:
                    case MobileObjectView.ViewStyleNames.DropDown:
                    case MobileObjectView.ViewStyleNames.PageList:
                        showList(p);
                        break;
                    default:
                        showOther(p);
                        break;
                }
            }


            ShowSimpleView();
        }
#endif

#if OTHER_VERSION // ChartType.Pie, MobileObjectType.Object_List_SimpleList/List_Simple/Search_Object, ViewItem.IsCreateAllowed, ListItemLocation.Left/Right, MobileObjectViewOrientation.Row; nothing calls it
        private void ShowDesignerSettings_DataItemListViewHint(StackLayout pvh, DataItemListViewHint vh, ViewItemNavigationPath vi)
        {
            // Chart settings are shown only for the "Chart" style. Every other style gets the list
            // options in the else branch.
            var isChart = vi.ActualStyleName == "Chart";
            AppendTextEditor(pvh, vh, nameof(vh.Name), null, false);
            // Selection mode is offered only for the plain List style.
            if (vi.ActualStyleName == "List")
                AppendEnumEditor(pvh, vh, nameof(vh.SelectionMode), "SelectionMode", null);
            AppendNumericIntegerEditor(pvh, vh, nameof(DataItemListViewHint.PageSize), "PageSize", true);
            AppendBooleanEditor(pvh, vh, nameof(vh.IsOnDemand), null, false);
            // Manual loading is offered only for these three list styles.
            if (vi.ActualStyleName == "List" || vi.ActualStyleName == "SimpleList" || vi.ActualStyleName == "SimpleNavigableList")
                AppendBooleanEditor(pvh, vh, nameof(vh.IsManualLoading), null, false);
            if (ShowDesignerSettings_EmbeddedList_IsHiddenEnabled(vi))
                AppendBooleanEditor(pvh, vi, nameof(vi.IsHiddenWhenEmpty), "Property.ViewItem.IsHiddenWhenEmpty", false);

            #region DataItemListViewHint, isChart
            if (isChart)
            {
                // Chart editors need the object at the end of the navigation path. If it cannot be
                // resolved, no chart settings are shown at all.
                var relObject = DesignedApplication.GetObject(MobileObject.GetNavigationPath(vi.PathName)?.GetFinalObjectInfo()?.Name, false);

                if (relObject != null)
                {
                    var cc = vh.Chart;



                    // The type editor receives a filter that accepts only Bar and Pie.
                    AppendEnumEditor(pvh, cc, nameof(cc.Type), "ChartType", "ChartType.", ct => ct == ChartType.Bar || ct == ChartType.Pie, null);
                    AppendEnumEditor(pvh, cc, nameof(cc.SubType), "ChartSubType", "ChartSubType.");
                    AppendChartAxisEditor(pvh, cc.CategoryAxis, "Chart.CategoryAxis", relObject);
                    AppendChartAxisEditor(pvh, cc.SeriesAxis, "Chart.SeriesAxis", relObject);

                    var pSeries = new StackLayout();
                    pvh.Children.Add(pSeries);
                    // Declared before it is assigned so the lambda can call itself after a series
                    // is added or removed.
                    Action refreshSeriesList = null;
                    refreshSeriesList = () =>
                    {
                        pSeries.Children.Clear();

                        for (int i = 0; i < cc.Series.Count; i++)
                        {
                            AppendChartSeriesEditor(pSeries, cc.Series[i], i + 1, relObject);
                            // The first series (index 0) never gets a delete button, so the UI
                            // never removes the last remaining series. In read-only mode no add or
                            // delete buttons are shown.
                            if (!IsReadOnly && i > 0)
                                pSeries.Children.Add(new MobileButton { Text = MobileHost.Translator["!Menu.Delete"], SystemImage = SystemImage.ListItemRemove, CommandParameter = i, Command = DelegateCommand.CreateWeak(async delIndex =>
                                 {
                                     // delIndex is zero-based, and the confirmation text shows it
                                     // one-based: index 1 appears as series 2.
                                     if (await MobileHost.Task.ShowConfirmAsync(MobileHost.Translator.Translate("!Alert.DeleteEdit", ((int)delIndex+1).ToString()),MobileHost.Translator.Translate("!Alert.Delete")))
                                     {
                                         cc.Series.RemoveAt((int)delIndex);
                                         SaveChanges();
                                         // The list is rebuilt after removal so each remaining
                                         // delete button's CommandParameter again matches its
                                         // series position.
                                         refreshSeriesList();
                                     }
                                 }) });
                        }
                        if (!IsReadOnly)
                            pSeries.Children.Add(new MobileButton { Text = MobileHost.Translator["!Menu.Add"], SystemImage = SystemImage.ListItemAdd, Command = DelegateCommand.CreateWeak( a =>
                            {
                                cc.Series.Add(new ChartSeriesConfiguration());
                                SaveChanges();
                                refreshSeriesList();
                            }) });
                        return;
                    };
                    refreshSeriesList();

                    AppendParameterEditor(pvh, cc.SeriesSelector, MobileObject.Name, "Chart.SeriesSelector", null, null
                        , new[] { MobileObjectType.Object_List_SimpleList
                        , MobileObjectType.List_Simple, MobileObjectType.Search_Object},
                        relObject.Name);
                    AppendParameterEditor(pvh, cc.InvalidateTrigger, MobileObject.Name, "Chart.InvalidateTrigger", null, null, null, relObject.Name);
                }
            }
            #endregion
            #region DataItemListViewHint, else isChart
            else
            {
                AppendBooleanEditor(pvh, vi, nameof(ViewItem.IsCreateAllowed), "Permission.Create", false);
                AppendBooleanEditor(pvh, vh, nameof(DataItemListViewHint.IsInlineCreating), nameof(DataItemListViewHint.IsInlineCreating), false);
                // Grid styles get the auto-edit switch in place of the inline-editing switch.
                if (MobileObjectView.IsGridStyle(vi.ActualStyleName))
                    AppendBooleanEditor(pvh, vh, nameof(vh.IsAutoEditActivated), null, false);
                else
                    AppendBooleanEditor(pvh, vh, nameof(DataItemListViewHint.IsInlineEditing), nameof(DataItemListViewHint.IsInlineEditing), false);
                AppendBooleanEditor(pvh, vh, nameof(vh.IsRibbonVisible), null, false);
                AppendEnumEditor(pvh, vh, nameof(vh.RibbonLocation), "Property.RibbonLocation", "ListItemLocation.");
                AppendEnumEditor(pvh, vh, nameof(vh.StartLocation), "Property.StartLocation", "ListItemLocation.", lil => lil == ListItemLocation.Left || lil == ListItemLocation.Right, null, true);
                // The same property names feed both the quick find picker and the destination
                // property list.
                var propertyNames = MobileObjectView.GetAvailablePropertyNames(MobileObject, DesignedApplication);
                AppendPickerEditor(pvh, vh, nameof(vh.QuickFindPropertyName), propertyNames,nameof(vh.QuickFindPropertyName), false);
                AppendHeader(pvh, MobileHost.Translator["Calculation.DestinationPropertyNames"]);
                // The setter callback lets the editor replace the whole list on vh.
                AppendDesignerSettings_PropertyNames(pvh, vh.DestinationPropertyNames, list=> vh.DestinationPropertyNames = list, propertyNames);
                
                
                // A new layout starts as a wrapping row with spacing 4. Removing it sets vh.Layout
                // back to null.
                ShowDesignerSettings_AppendOptionalItem(pvh, vh.Layout, MobileHost.Translator["Layout.ListLayout"], () => new ListLayout() { Orientation = MobileObjectViewOrientation.Row, IsWrapping = true, Spacing = 4 }, v => vh.Layout = v, v => vh.Layout = null, v =>
                {
                    var pPanelLayout = new StackLayout() { Orientation = StackOrientation.Vertical };
                    var pWrap = new StackLayout() { Orientation = StackOrientation.Vertical };
                    Action showWrap = () =>
                    {
                        pWrap.Children.Clear();
                    };
                    showWrap();
                    AppendEnumEditor(pPanelLayout, v, nameof(v.Orientation), "Property.PanelLayout.Orientation", "MobileObjectViewOrientation.", null, showWrap);
                    pPanelLayout.Children.Add(CreateViewIndent(pWrap));
                    AppendNumericDoubleEditor(pPanelLayout, v, nameof(v.Spacing), "Property.ListLayout.Spacing", false);
                    AppendNumericDoubleEditor(pPanelLayout, v, nameof(v.DividerHeight), "Property.ListLayout.DividerHeight", false);
                    AppendNumericIntegerEditor(pPanelLayout, v, nameof(v.DrillDownExpandedLevel), "Property.ListLayout.DrillDownExpandedLevel", false, 0);
                    return pPanelLayout;
                });
            }
            #endregion



        }
#endif
    }
}
