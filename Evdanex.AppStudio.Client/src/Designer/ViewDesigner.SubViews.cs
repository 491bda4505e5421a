using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Views designer.
    /// </summary>
    public partial class ViewDesigner :
        CommonDesigner
    {
        /// <summary>
        /// Builds a view from data source.
        /// </summary>
        /// <param name="di">Data source.</param>
        /// <param name="viewName">Sub-view name.</param>
        /// <param name="viewType">View type the parameter boxes are built for.</param>
        /// <returns>View.</returns>
        public async Task<View> BuildViewAsync(
            DataItem di,
            string viewName,
            MobileObjectViewType viewType)
        {
            // Try IViewBuilder.
            if (viewName == nameof(View))
            {
                // Only reached when the sub-view name is exactly "View"; a data context that
                // builds its own view wins over every type-specific branch below.
                if (di.DataContext is IViewBuilder bld)
                    return bld.GetView(di.MobileHost);
            }

            // DataSourceViewModel can provide special sub-view:
            if (di.DataContext is ViewModels.DataSourceViewModel dsvm)
            {
                // nameof(PersistentParameters):
                if (viewName == nameof(ViewModels.DataSourceViewModel.PersistentParameters))
                {
                    // Parameters belong to the adapter application when the data source has one,
                    // otherwise to the application being designed.
                    var app = dsvm.DataSource.AdapterApplication
                        ?? this.DesignedApplication;
                    // Parameters must be prepared before reading PersistentParameterNames and
                    // PersistentParameters, so this await has to stay ahead of the loop.
                    await dsvm.PreparePersistentParametersAsync(this.DesignerService);
                    var sp = new StackLayout();
                    foreach (var parameter in dsvm.DataSource.PersistentParameterNames)
                    {
                        // Names with the "System." prefix are never shown as editors.
                        if (parameter.StartsWith("System.")) continue;
                        // The object lookup does not depend on the parameter and gives the same
                        // result on each pass; a missing object or property skips the parameter
                        // instead of failing.
                        var o = app.GetObject(dsvm.DataSource.ObjectName, false);
                        var p = o?.GetProperty(parameter, false);
                        if (p == null) continue;
                        // The header is translated here and passed with a leading "=", so the box
                        // shows the text as given rather than looking it up again as a key.
                        var tidHeader = ViewItemData.GetPropertyTidHeader("!*", p);
                        var header = app.Localization.Translate(
                            tidHeader, this.MobileHost.Translator.Language);
                        // Each box edits the shared PersistentParameters item and stays read-only
                        // unless that item is in editing mode.
                        var db = new DataBox
                        {
                            ViewType = viewType,
                            ViewItemData = new ViewItemData(parameter)
                            {
                                tidHeader = "=" + header
                            },
                            DataItem = dsvm.PersistentParameters,
                            IsReadOnly = !dsvm.PersistentParameters.IsEditing,
                        };
                        sp.Children.Add(db);
                    }
                    // With no parameters, or none that resolve, an empty stack is returned rather
                    // than null.
                    return sp;
                }

                // Unknown for others.
                else
                    return null;
            }

            // MobileObject can provide special sub-views:
            if (di.DataContext is MobileObject mo)
            {
                // Every case compares against a MobileObject member name; names that match no case
                // give null, meaning no panel.
                switch (viewName)
                {
#if OTHER_VERSION // BuildContent_MobileObject_Collection: a collection-views builder found nowhere in this version
                    case nameof(MobileObject.CollectionViews):
                        return this.BuildContent_MobileObject_Collection(di, mo);
#endif

                    case "Menu":
                        var menu = new Views.MenuDesignBox
                        {
                            MobileHost = this.MobileHost,
                            DataSource = mo,
                        };
                        // The handler does nothing, so the menu box has a subscriber but changes
                        // are not forwarded from here.
                        menu.Changed += (s2, e2) => { };
                        return menu;

                    case nameof(MobileObject.Permissions):
                        return new PermissionsDesigner(this.MobileHost).BuildPermissions(mo, true);

                    case nameof(MobileObject.History):
                        return this.BuildHistory(this.MobileHost, mo, this.DesignedApplication);

                    // Two rows: the visibility checkbox sits in the auto-height top row, and the
                    // bindings control fills the star row below it.
                    case nameof(MobileObject.FileBindings):
                        {
                            var g = new SmartGrid();
                            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                            var sp = new StackLayout { Orientation = StackOrientation.Vertical };
                            this.AppendBooleanEditor(
                                parent: sp,
                                target: mo,
                                propertyName: nameof(MobileObject.IsVisibleInLocalFilesList),
                                tid: "Obj.Object."
                                    + nameof(MobileObject.IsVisibleInLocalFilesList),
                                designTime: false);
                            g.Children.Add(sp);
                            var control = new FileBindingsDesigner(
                                this.MobileHost, mo).BuildTabBindings();
                            // Setting row 1 before adding keeps the bindings control under the
                            // checkbox instead of overlapping it in row 0.
                            Grid.SetRow(control, 1);
                            g.Children.Add(control);
                            return g;
                        }

                    case nameof(MobileObject.EmailBinding):
                        return new EmailBindingDesigner(this.MobileHost).BuildBinding(mo);

                    case nameof(MobileObject.ScheduleBindings):
                        return new ScheduleBindingsDesigner(this.MobileHost, mo).BuildTabBindings();

                    case nameof(MobileObject.LogBinding):
                        return new LogBindingDesigner(this.MobileHost).BuildBinding(mo);

                    case nameof(MobileObject.MapBinding):
                        return new MapBindingDesigner(this.MobileHost).BuildBinding(mo);

                    case nameof(MobileObject.CertificateBinding):
                        return new CertificateBindingDesigner(this.MobileHost).BuildBinding(mo);

                    case nameof(MobileObject.QueryConfiguration):
                        return new QueryConfigurationDesigner(this.MobileHost).BuildBinding(mo);

                    case nameof(MobileObject.MultiTenant):
                        return new MultiTenantObjectConfigurationDesigner(
                            this.MobileHost, mo).BuildTabBindings();

#if OTHER_VERSION // MobileObject.Security and an IsPublic property, which this model's MobileObject does not have
                    // This name is the member name plus "-General", so it can only be requested as
                    // that composite string.
                    case nameof(MobileObject.Security) + "-General":
                        {
                            var sp = new StackLayout { Orientation = StackOrientation.Vertical };
                            this.AppendBooleanEditor(
                                container: sp,
                                dataContext: mo,
                                propertyName: "IsPublic",
                                localizationKey: "IsPublic",
                                isExpertMode: false);
                            return sp;
                        }
#endif

                    default:
                        return null;
                }
            }

            // MobileObjectView can provide special sub-views:
            else if (di.DataContext is MobileObjectView movDesigned)
            {
                // The object name comes from the data item, not from the view itself; if it
                // resolves to no object, designedObject is null.
                var objectName = await di.GetStringAsync("ObjectName");
                var designedObject = this.DesignedApplication.GetObject(objectName, false);
                switch (viewName)
                {
                    case nameof(View):
                        return await this.BuildDesignViewAsync(
                            movDesigned, designedObject);

                    // The object's name is passed as the object the criteria are defined against;
                    // the filter is read and written through the two delegates, so edits land
                    // directly on the view.
                    case "Condition":
                        return new FilterDesigner(this.MobileHost, true).BuildDesignCriteriaView(
                            designedObject?.Name, null,
                            () => movDesigned.ItemSubTypeCriteria,
                            f => movDesigned.ItemSubTypeCriteria = f, false);

                    default:
                        return null;
                }
            }

            // MobileObjectListView can provide special sub-views:
            else if (di.DataContext is MobileObjectListView molvDesigner)
            {
                // The list-view panel is a 3x2 grid: row 0 holds the query name and the default
                // checkbox, row 1 the filter settings, and row 2 the query designer across both
                // columns.
                if (viewName == nameof(MobileObjectListView.Query))
                {
                    // Make a SmartGrid...
                    var g = new SmartGrid();
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
#if OTHER_VERSION // MobileApplication.CollectQueryLevels, MobileQuery.Name and Translate with a host: query-level naming of another version
                    // Show query name.
                    var tb = new Client.Views.Label
                    {
                        TextStyle = "Data",
                        MinimumHeightRequest = 40,
                        MinimumWidthRequest = 40,
                    };
                    // The label text is the translated name of the first query level followed by
                    // ": " and the query name, for example "Orders: OpenOrders". It depends on
                    // CollectQueryLevels adding at least one entry.
                    Action setName = () =>
                    {
                        TupleList<MobileQuery, string> ql = new TupleList<MobileQuery, string>();
                        this.DesignedApplication.CollectQueryLevels(
                            0,
                            molvDesigner.Query,
                            null,
                            ql);
                        tb.Text = this.DesignedApplication.Localization.Translate(
                            ql[0].Item2, this.MobileHost.Translator.Language, this.MobileHost) + ": "
                            + molvDesigner.Query.Name;
                    };
                    // Run once so the label has text before it is shown; tapping the box runs it
                    // again to pick up a renamed query.
                    setName();
                    var ab = new ActionBox
                    {
                        Content = tb,
                        Command = DelegateCommand.CreateWeak(o =>
                        {
                            setName();
                        }),
                    };
                    g.Children.Add(ab);
#endif
                    var objectName = await di.GetStringAsync("ObjectName");
                    // Looked up with int.MaxValue as the level argument and cast to
                    // IListViewsCollection; a null result would fail at the DefaultListViewName
                    // reads below.
                    var i = this.DesignedApplication.GetTemplateItem(
                        objectName, int.MaxValue) as IListViewsCollection;
                    string objectNameOfListView = null;
                    // When the item is not a MobileObject, the name is looked up again at level 1
                    // to find its owning object.
                    if (!(i is MobileObject))
                    {
                        var omo = this.DesignedApplication.GetTemplateItem(objectName, 1)
                            as MobileObject;
                        if (omo != null)
                            objectNameOfListView = omo.Name;
                    }

#if OTHER_VERSION // MobileObjectListView.AddIsDefault/RemoveIsDefault: default list views kept on the list view in another version (here IListViewsCollection.DefaultListViewName)
                    // IsDefaultListView:
                    var cb = new Client.Views.CheckBox
                    {
                        Text = this.MobileHost.Translator["!Default"],
                        IsChecked = molvDesigner.GetIsDefault(i.DefaultListViewName),
                    };
                    Grid.SetColumn(cb, 1);
                    g.Children.Add(cb);
                    // The subscription is tied to the checkbox's lifetime; a checked box adds this
                    // view as default for the collection and any other state removes it.
                    cb.WhenStateChanged.Subscribe(b =>
                    {
                        if (b == true)
                            molvDesigner.AddIsDefault(i.DefaultListViewName);
                        else
                            molvDesigner.RemoveIsDefault(i.DefaultListViewName);
                    }).Stick(cb);
                    this.RegisterEditor(cb);
#endif

                    // MobileObject = Query.FinalObject itself or dominated by FinalObject:
                    var finalObject = this.DesignedApplication.GetObject(
                        molvDesigner.Query.FinalObjectName, false);
                    // Filter editors appear only when the query's final object exists in the
                    // designed application; otherwise row 1 stays empty.
                    if (finalObject != null)
                    {
                        // Filter:
                        var spFilter = new StackLayout();
                        Grid.SetRow(spFilter, 1);
                        g.Children.Add(spFilter);

                        // FilterViewName:
                        var spFilterViewName = new StackLayout();
                        Grid.SetRow(spFilterViewName, 1);
                        Grid.SetColumn(spFilterViewName, 1);
                        g.Children.Add(spFilterViewName);
                        // The filter-view pickers are visible only while IsFilterVisible is true;
                        // this runs once now and again on every change of the checkbox.
                        void show()
                        {
                            spFilterViewName.IsVisible = molvDesigner.IsFilterVisible;
                        }
                        show();
                        var checkBox = this.AppendBooleanEditor(
                            spFilter,
                            molvDesigner,
                            nameof(molvDesigner.IsFilterVisible),
                            "!Filter",
                            designTime: false);
                        checkBox.WhenStateChanged.Subscribe(b => show()).Stick(checkBox);
                        this.AppendViewNameEditor(
                            spFilterViewName,
                            molvDesigner,
                            nameof(molvDesigner.FilterViewName),
                            finalObject,
                            MobileObjectViewType.Filter, null);
                        // Both view pickers list only views of the final object, of type Filter
                        // and List respectively.
                        this.AppendViewNameEditor(
                            spFilterViewName,
                            molvDesigner,
                            nameof(molvDesigner.ViewName),
                            finalObject,
                            MobileObjectViewType.List,
                            "ViewInList");
                    }

                    // Query definition:
                    var mq = molvDesigner.Query;
                    // The query designer sits in row 2 across both columns and takes the star
                    // height.
                    var t = new MobileQueryDesigner(this.MobileHost).BuildDesignMobileQueryView(mq, molvDesigner, true);
                    Grid.SetRow(t, 2);
                    Grid.SetColumnSpan(t, 2);
                    g.Children.Add(t);

#if OTHER_VERSION // PermissionsDesigner.BuildPermissions(MobileQuery): query permissions of another version (here the roles sit on the list view)
                    // MobileQueryPermission inside t as last tab:
                    t.Items.Add(new Client.Views.TabItem
                    {
                        Header = this.MobileHost.Translator["Tab.Permissions"],
                        Content = () => new PermissionsDesigner(
                            this.MobileHost).BuildPermissions(molvDesigner.Query),
                    });
#endif
                    return g;
                }

                else
                    return null;
            }

            // MobileObjectProperty
            else if (di.DataContext is MobileObjectProperty mopDesigned)
            {
                // Get Object.Name if set.
                var objectName = await di.GetStringAsync("ObjectName");
                // Object name may be null when the data item does not set it; each designer below
                // receives it as given.
                switch (viewName)
                {
                    case "Dictionary":
                        var desImp = new DictionaryDesigner(this.MobileHost);
                        // IsFilter changes how the dictionary editor is built for the same
                        // property.
                        bool isFilter = await di.GetBooleanAsync("IsFilter");
                        return desImp.BuildDesignDictionaryView(objectName, mopDesigned, isFilter);

                    case nameof(MobileObjectProperty.DefaultValueSequence):
                        return new SequenceDesigner(
                            this.MobileHost).BuildDesignDefaultValueSequenceView(
                                objectName, mopDesigned);

                    case nameof(MobileObjectProperty.IsRequiredCriteria):
                        return new FilterDesigner(
                            this.MobileHost, false).BuildDesignCriteriaView(
                                objectName, null, () => mopDesigned.IsRequiredCriteria,
                                f => mopDesigned.IsRequiredCriteria = f, false);

#if OTHER_VERSION // DesignerService.GetTemplateItemEx/CaptureTemplateItemEx, PicklistOption.ObjectName and a BuildDesignCriteriaView(po, ...) on ViewDesigner, found nowhere
                    default:
                        {
                            // >>> PicklistOption >>>
                            View picklistOption(
                                string picklistOptionName,
                                Func<PicklistOption, Filter> getCriteria,
                                Action<PicklistOption, Filter> setCriteria)
                            {
                                // The view name carries a prefix and a template item key; only the
                                // prefix is matched here, and the whole name is used to fetch the
                                // option.
                                if (viewName.StartsWith(picklistOptionName))
                                {
                                    // The cast gives null when the template item is not a
                                    // PicklistOption.
                                    var po = this.DesignerService.GetTemplateItemEx(viewName) as PicklistOption;
                                    var objectChanged = false;
                                    // An option that already has an object name is rebound to the
                                    // current object, and the template is captured again once the
                                    // criteria view has been built.
                                    if (po.ObjectName != null)
                                    {
                                        po.ObjectName = objectName;
                                        objectChanged = true;
                                    }
                                    var criteriaView = this.BuildDesignCriteriaView(
                                        po: po,
                                        dominatedObjectName: objectName,
                                        keyName: "FilterCriteria",
                                        localizationKey: "PicklistOption." + "FilterCriteria",
                                        getCriteria: () => getCriteria(po),
                                        setCriteria: f => setCriteria(po, f));
                                    if (objectChanged)
                                    {
                                        this.DesignerService.CaptureTemplateItemEx();
                                    }
                                    return criteriaView;
                                }
                                else
                                    return null;
                            }
                            // The three criteria kinds are tried in order; the first prefix that
                            // matches wins, and null means none matched.
                            var vw2 = picklistOption(
                                "PicklistFilterCriteria:",
                                po => po.FilterCriteria,
                                (po, f) => po.FilterCriteria = f);
                            if (vw2 == null)
                                vw2 = picklistOption(
                                    "PicklistSelectableCriteria:",
                                    po => po.SelectableCriteria,
                                    (po, f) => po.SelectableCriteria = f)
                                    ?? picklistOption(
                                    "PicklistVisibilityCriteria:",
                                    po => po.VisibilityCriteria,
                                    (po, f) => po.VisibilityCriteria = f);
                            return vw2;
                        }
#endif
                }
            }

            // NavigationPath.
            else if (di.DataContext is NavigationPath npDesigned)
            {
                // Aliases must be generated before the chain is walked, so that the object-name
                // properties read later are filled.
                if (viewName == nameof(NavigationPath.Relation))
                {
                    // Copy aliases to old names, so that we can use FinalSourceObjectName etc:
                    var joins = new List<MobileJoin>();
                    var r = npDesigned.Relation;
                    if (r != null)
                        r.GenerateAliases(null, true);
                    // Joins are collected from the head of the relation chain to its end; a null
                    // relation leaves the list empty.
                    while (r != null)
                    {
                        joins.Add(r.Join);
                        r = r.FurtherRelation;
                    }

                    var g = new SmartGrid();
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Main views: Name, View.List and/or Widget:
                    var sp = new StackLayout { Orientation = StackOrientation.Vertical };
                    g.Children.Add(sp);
                    this.AppendTidEditor(sp, npDesigned, nameof(NavigationPath.tidDisplayName),
                        "Property." + nameof(ViewItem) + "." + nameof(NavigationPath.tidDisplayName));
                    sp.Children.Add(this.BuildDesignerForObject_ViewList_ListView(npDesigned, null));
                    this.AppendBooleanEditor(sp, npDesigned, nameof(NavigationPath.IsAggregation),
                        "Reference." + nameof(NavigationPath.IsAggregation), false);
                    this.AppendBooleanEditor(sp, npDesigned, nameof(NavigationPath.IsInverted),
                        nameof(NavigationPath) + "." + nameof(NavigationPath.IsInverted), false);

                    if (npDesigned.Relation != null)
                    {
                        // DominatedBy:
                        var joinLeftObjectName = npDesigned.Relation.Join.LeftObjectName;
                        var obj = this.DesignedApplication.GetObject(joinLeftObjectName, false);
                        if (obj != null)
                        {
                            // Paths whose right object equals this relation's right object are
                            // left out, so the inverted relation is not offered as its own
                            // dominator.
                            var dominatedBy = obj.NavigationPaths
                                .Where(np => np.Relation.Join.RightObjectName != npDesigned.Relation.Join.RightObjectName) // Exclude inverted relation.
                                .Select(np => np.Name)
                                .ToList();
                            this.AppendPickerEditor(sp, npDesigned, nameof(NavigationPath.DominatedBy),
                                dominatedBy, nameof(NavigationPath) + "." + nameof(NavigationPath.DominatedBy), false);
                        }

#if OTHER_VERSION // Relation.NavigationPath, View.IsEnabledLogical, GroupConfiguration.TidHeader, Condition.IgnoreConditions/MaximalCount, CaptureDesignerState, ShowDesignerSettings_AppendTestItemConfiguration and an optional-item editor that stores nothing on check: another version's navigation-path rules
                        // DrillDown:
                        var objFinal = this.DesignedApplication.GetObject(
                            npDesigned.Relation.GetFinalObjectInfo()?.Name, false);
                        if (objFinal != null)
                        {
                            var spDrillDown = new StackLayout { Orientation = StackOrientation.Vertical };
                            // Drill-down details sit in an indented block that is disabled while a
                            // drill-down navigation path is set, and editable when it is empty.
                            var gDrllDown = CommonDesigner.CreateViewIndent(spDrillDown);

                            void showDrillDown()
                            {
                                // Readonly?
                                var isReadOnly = (npDesigned.DrillDownNavigationPath != null);
                                gDrllDown.IsEnabledLogical = !isReadOnly;
                            }

                            // Aggregation paths are offered only when they are this relation's own
                            // navigation path.
                            var drillDownNames = objFinal
                                .NavigationPaths
                                .Where(np => !np.IsAggregation || np == npDesigned.Relation.NavigationPath)
                                .Select(np => np.Name)
                                .ToList();
                            this.AppendPickerEditor(sp, npDesigned, nameof(NavigationPath.DrillDownNavigationPath),
                                drillDownNames, nameof(NavigationPath) + "." + nameof(NavigationPath.DrillDownNavigationPath), false,
                                v => showDrillDown());
                            // Applies the enabled state for the current value; the picker callback
                            // keeps it updated afterwards.
                            showDrillDown();
                            sp.Children.Add(gDrllDown);

                            this.AppendEnumEditor<DrillDownMode>(spDrillDown, npDesigned, nameof(NavigationPath.DrillDownMode),
                                nameof(NavigationPath.DrillDownMode), "DrillDownMode.", null, null, false);

                            // Level properties are limited to non-persistent integer properties of
                            // the final object.
                            var drillDownLevelNames = objFinal
                                .Properties
                                .Where(p => !p.IsPersistent && p.IsIntegerNumber)
                                .Select(np => np.Name)
                                .ToList();
                            this.AppendPickerEditor(spDrillDown, npDesigned, nameof(NavigationPath.DrillDownLevelPropertyName),
                                drillDownLevelNames, nameof(NavigationPath) + "." + nameof(NavigationPath.DrillDownLevelPropertyName), false);

                            this.AppendBooleanEditor(spDrillDown, npDesigned,
                                nameof(NavigationPath.IsDrillDownLevelOrder),
                                nameof(NavigationPath) + "." + nameof(NavigationPath.IsDrillDownLevelOrder), false);

                            // Group:
                            this.ShowDesignerSettings_AppendOptionalItem(
                                sp,
                                npDesigned.Group,
                                this.MobileHost.Translator[nameof(NavigationPath) + "." + nameof(NavigationPath.Group)],
                                createItemsFunc:
                                    () => new NavigationPath.GroupConfiguration(),
                                modifyItemAction:
                                    (gc) => this.CaptureDesignerState(),
                                destroyItemAction:
                                    (gc) => npDesigned.Group = null,
                                generateItemView:
                                    (gc) =>
                                    {
                                        var spGroup = new StackLayout();
                                        this.AppendTidEditor(
                                            designTimeObject: gc,
                                            container: spGroup,
                                            propertyName: nameof(NavigationPath.GroupConfiguration.TidHeader),
                                            localizationKey: nameof(NavigationPath.GroupConfiguration) + "."
                                                + nameof(NavigationPath.GroupConfiguration.TidHeader));
                                        return spGroup;
                                    });
                        }

                        // CreateRule:
                        this.ShowDesignerSettings_AppendOptionalItem(
                            sp,
                            npDesigned.CreateRule,
                            this.MobileHost.Translator[nameof(NavigationPath.CreateRule)],
                            createItemsFunc:
                                () => new NavigationPath.CreateRuleConfiguration { ShowItems = true },
                            modifyItemAction:
                                (cr) => this.CaptureDesignerState(),
                            destroyItemAction:
                                (cr) => npDesigned.CreateRule = null,
                            generateItemView:
                                (cr) =>
                                {
                                    var spCreateRule = new StackLayout();
                                    this.AppendBooleanEditor(spCreateRule, cr, nameof(Condition.IgnoreConditions),
                                        nameof(Condition) + "." + nameof(Condition.IgnoreConditions), false);
                                    this.AppendIntegerEditor(
                                        container: spCreateRule,
                                        designTimeObject: cr,
                                        propertyName: nameof(Condition.MaximalCount),
                                        localizationKey: nameof(Condition) + "." + nameof(Condition.MaximalCount));
                                    this.ShowDesignerSettings_AppendTestItemConfiguration(
                                        cr,
                                        "ShowItems");
                                    return spCreateRule;
                                });

                        // DeleteRule:
                        this.ShowDesignerSettings_AppendOptionalItem(
                            sp,
                            npDesigned.DeleteRule,
                            this.MobileHost.Translator[nameof(NavigationPath.DeleteRule)],
                            createItemsFunc:
                                () => new NavigationPath.DeleteRuleConfiguration { ShowItems = true },
                            modifyItemAction:
                                (dr) => this.CaptureDesignerState(),
                            destroyItemAction:
                                (dr) => npDesigned.DeleteRule = null,
                            generateItemView:
                                (dr) =>
                                {
                                    var spDeleteRule = new StackLayout();
                                    this.ShowDesignerSettings_AppendTestItemConfiguration(
                                        dr,
                                        "ShowItems");
                                    return spDeleteRule;
                                });
#endif
                    }

                    // Relations of Relation:
                    var vw2 = new RelationDesigner(this.MobileHost).BuildRelationTiles(
                        this, joins, true);
                    // Relation tiles go in the second auto row, below the settings stack.
                    Grid.SetRow(vw2, 1);
                    g.Children.Add(vw2);

                    // Wrap into ScrollView...:
                    return new ScrollView { Content = g, Orientation = ScrollOrientation.Vertical };
                }
                else
                    return null;
            }

#if OTHER_VERSION // NotificationConfiguration.Configuration/tidDescription/IsUserNotFound/IsSubscribe/IsUnsubscribe/Mode: another version's e-mail notification (this model's NotificationConfiguration has none of them)
            // NotificationConfiguration:
            else if (di.DataContext is NotificationConfiguration ncDesigned)
            {
                if (viewName == nameof(NotificationConfiguration.Configuration))
                {
                    var tc = new MobileQueryDesigner(this.MobileHost).BuildDesignMobileQueryView(
                        ncDesigned.Query, null, false);
                    // Batch updates wrap the insert and the add so the tab list refreshes once;
                    // the notification tab is inserted at index 0 and then selected.
                    tc.BeginBatchItemsUpdate();
                    tc.Items.Insert(0, new Client.Views.TabItem
                    {
                        Header = this.MobileHost.Translator["!Notification"],
                        Content = () =>
                        {
                            var g = new SmartGrid();
                            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                            var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
                            g.Children.Add(sp);
                            this.AppendTidEditor(
                                container: sp,
                                designTimeObject: ncDesigned,
                                propertyName: nameof(ncDesigned.tidDescription),
                                localizationKey: nameof(ViewItem) + "." + nameof(ViewItem.tidDescription));
                            this.AppendBooleanEditor(
                                container: sp,
                                dataContext: ncDesigned,
                                propertyName: nameof(ncDesigned.IsUserNotFound),
                                localizationKey: nameof(NotificationConfiguration) + "." + nameof(ncDesigned.IsUserNotFound),
                                isExpertMode: false);
                            this.AppendBooleanEditor(
                                container: sp,
                                dataContext: ncDesigned,
                                propertyName: nameof(ncDesigned.IsSubscribe),
                                localizationKey: nameof(NotificationConfiguration) + "." + nameof(ncDesigned.IsSubscribe));
                            this.AppendBooleanEditor(
                                container: sp,
                                dataContext: ncDesigned,
                                propertyName: nameof(ncDesigned.IsUnsubscribe),
                                localizationKey: nameof(NotificationConfiguration) + "." + nameof(ncDesigned.IsUnsubscribe));
                            this.AppendPickerEditor(
                                container: sp,
                                designTimeObject: ncDesigned,
                                propertyName: nameof(NotificationConfiguration.Mode),
                                values: new[] { null, nameof(MessageMode.Default), nameof(MessageMode.Cc), nameof(MessageMode.Bcc) },
                                localizationKey: "MessageMode." + nameof(NotificationConfiguration.Mode),
                                isExpertMode: false);
                            return g;
                        },
                    });
                    tc.Items.Add(new Client.Views.TabItem
                    {
                        Header = this.MobileHost.Translator["Collection.Roles"],
                        Content = () => new PermissionsDesigner(this.MobileHost).BuildPermissions(ncDesigned),
                    });
                    tc.EndBatchItemsUpdate();
                    tc.SelectedIndex = 0;
                    return tc;
                }

                else
                    return null;
            }
#endif

            // EmailServerConfiguration:
            else if (di.DataContext is EmailServerConfiguration emailServerConfiguration)
            {
                if (viewName == "Configuration")
                {
                    return this.BuildEmailServerConfiguration(emailServerConfiguration);
                }

                else
                    return null;
            }

            // EmailServiceConfiguration:
            else if (di.DataContext is EmailServiceConfiguration emailServiceConfiguration)
            {
                if (viewName == "Configuration")
                {
                    return this.BuildEmailServiceConfiguration(emailServiceConfiguration);
                }

                else
                    return null;
            }

            // PaymentServiceConfiguration:
            else if (di.DataContext is PaymentServiceConfiguration paymentServiceConfiguration)
            {
                if (viewName == "Configuration")
                {
                    return this.BuildPaymentServiceConfiguration(paymentServiceConfiguration);
                }

                else
                    return null;
            }

            // DocumentServiceConfiguration:
            else if (di.DataContext is DocumentServiceConfiguration documentServiceConfiguration)
            {
                if (viewName == "Configuration")
                {
                    return this.BuildDocumentServiceConfiguration(documentServiceConfiguration);
                }

                else
                    return null;
            }

            // MobileApplication can provide special sub-views:
            else if (di.DataContext is MobileApplication maDesigned)
            {
#if OTHER_VERSION // Graphic, MobileHost.Graphics, CloneWithSize, DrawingToolkit, ImagePickerControl and CreateWeak(resetOtherCommands): another version's application graphics
                // The part after the 6-character "Image:" prefix is the graphic name, for example
                // "Image:!DefaultLogo" gives "!DefaultLogo".
                if (viewName.StartsWith("Image:"))
                {
                    var imageName = viewName.Substring(6);
                    // Get size:
                    var iW = double.NaN;
                    var iH = double.NaN;
                    switch (imageName)
                    {
                        case "!DefaultLogo":
                            iW = iH = 150;
                            break;
                        case "!DefaultButton":
                            iW = iH = 24;
                            break;
                        case "!DefaultTile:App.Large":
                            iW = 240;
                            iH = 105;
                            break;
                        case "!DefaultTile:App.Wide":
                            iW = 240;
                            iH = 55;
                            break;
                        case "!DefaultTile:Start.Large":
                            iW = 204;
                            iH = 204;
                            break;
                        case "!DefaultTile:Start.Wide":
                            iW = 204;
                            iH = 100;
                            break;
                        case "!DefaultTile:Start.Medium":
                            iW = 100;
                            iH = 100;
                            break;
                        case "!DefaultTile:Start.Small":
                            iW = 48;
                            iH = 48;
                            break;
                    }

                    var imgContent = new SmartGrid();
                    // The callback is set only when a graphic exists; if the picker is opened
                    // while the default placeholder is shown, it receives null.
                    Action<Graphic> actionImageChanged = null;
                    Action showImage = () =>
                    {
                        // Try to get Image from mobile host:
                        var image = this.MobileHost.Graphics.GetGraphic(imageName);

                        // Is default one?
                        if (image == null)
                        {
                            imgContent.Children.Clear();
                            imgContent.Children.Add(
                                new Client.Views.Label
                                {
                                    Text = "<" + imageName + ">",
                                    FontAttributes = FontAttributes.Italic,
                                    TextAlignment = TextAlignment.Center,
                                    VerticalOptions = LayoutOptions.CenterAndExpand,
                                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                                });
                        }

                        // Scale down to icon size:
                        else
                        {
                            var image2 = image.CloneWithSize(iW, iH);
                            var img = new Image
                            {
                                Source = ImageSource.FromStream(() => new MemoryStream(image2.Data)),
                                Aspect = Aspect.AspectFit,
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                            };
                            var border = new SmartGrid
                            {
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                                Style = new Style(typeof(SmartGrid))
                                {
                                    Setters =
                                        {
                                            new Setter
                                            {
                                                Property = SmartGrid.BackgroundColorProperty,
                                                Value = DrawingToolkit.Rgba(150, 150, 150, .6f),
                                            },
                                        },
                                },
                            };
                            // Sizes are halved until both fit within 150, for example 240x105
                            // becomes 120x52.5, and the border padding is halved by the same
                            // steps. Pictures chosen later keep the full size.
                            var dW = iW;
                            var dH = iH;
                            while (dW > 150 || dH > 150)
                            {
                                dW = dW / 2;
                                dH = dH / 2;
                                border.Padding = new Thickness(border.Padding.Left / 2, border.Padding.Top / 2,
                                    border.Padding.Right / 2, border.Padding.Bottom / 2);
                            }
                            border.Children.Add(img);
                            imgContent.Children.Clear();
                            imgContent.Children.Add(border);

                            // Provide actionImageChanged:
                            actionImageChanged = (im) =>
                            {
                                var image3 = im.CloneWithSize(iW, iH);
                                if (image3 != null)
                                {
                                    img.Source = ImageSource.FromStream(() => new MemoryStream(image3.Data));
                                    // A newly picked picture is stored under the same name at the
                                    // image's full size; removing it falls back to the placeholder
                                    // through showImage.
                                    this.MobileHost.Graphics.SetGraphic(imageName, image3.Data);
                                }
                            };
                        }
                    };
                    showImage();

                    return HeaderedView.Create(new ActionBox
                    {
                        Content = imgContent,
                        Command = DelegateCommand.CreateWeak(
                            o => ImagePickerControl.Pick(
                            imgContent.FindParent<IFrame>(false),
                            imageName,
                            actionImageChanged, () =>
                            {
                                this.MobileHost.Graphics.RemoveGraphic(imageName);
                                showImage();
                            }),
                            resetOtherCommands: true),
                    }, this.MobileHost.Translator["Image." + imageName],
                    HeaderLocation.Left);
                }

                else
#endif
                switch (viewName)
                {
                    case "HomeView":
                        {
                            // Home view is the View-type view of the home page object; if
                            // either is missing, no panel is shown.
                            var mo1 = maDesigned.GetObject(MobileSystemObjectName.HomePage, false);
                            var mov = mo1?.GetView(MobileObjectViewType.View, null, null);
                            if (mov != null)
                                return await this.BuildDesignViewAsync(mov, mo1);
                            else
                                return null;
                        }

                    case "Script":
                        return await new ActionDesigner(
                            this.MobileHost).BuildDesignScriptViewAsync(di);

                    case "Style":
                        return await new ConditionalStyleDesigner(
                            this.MobileHost).BuildDesignConditionalStyleViewAsync(di);

                    case "Authentication":
                        return await this.BuildContentAuthenticationAsync(maDesigned, di);

                    case "Data":
                        var sp = new StackLayout { Orientation = StackOrientation.Vertical };
                        this.AppendEnumEditor<SynchronizationConflictAction>(sp, maDesigned,
                            nameof(MobileApplication.SynchronizationConflictAction),
                            nameof(MobileApplication.SynchronizationConflictAction),
                            nameof(SynchronizationConflictAction) + ".", null, null, true);
                        return sp;

                    case nameof(MobileApplication.Themes):
                        {
                            // A separate designer instance builds the theme panel. A "Default"
                            // theme is created and added to the collection if missing, so opening
                            // this panel can change the application.
                            var d = new ViewDesigner(this.MobileHost);
                            var sp3 = new StackLayout { Orientation = StackOrientation.Vertical };
                            var themes = d.DesignedApplication.Themes;
                            var thm = themes.FirstOrDefault((t) => t.Name == "Default");
                            if (thm == null)
                            {
                                thm = ApplicationService.CreateDefaultTheme();
                                themes.Add(thm);
                            }
                            d.AppendBooleanEditor(sp3, d.DesignedApplication,
                                nameof(MobileApplication.UseNativePrintManager),
                                nameof(MobileApplication.UseNativePrintManager), false);
                            d.AppendDesignerSettings_ThemePanel(sp3, thm);
                            // Wrap into ScrollView...:
                            return new ScrollView { Content = sp3, Orientation = ScrollOrientation.Vertical };
                        }

                    default:
                        return null;
                }
            }

            // MobilePermission can provide special sub-views:
            else if (di.DataContext is MobilePermission mpDesigned)
            {
                // Permission actions are edited from the template path of this permission.
                if (viewName == "Main")
                {
                    var sp = new StackLayout { Orientation = StackOrientation.Vertical };
                    var objectName = await di.GetStringAsync("ObjectName");
                    var xamlPath = this.DesignedApplication.GetTemplatePath(mpDesigned);
                    await this.AppendActionEditorAsync(sp, xamlPath, objectName);
                    return sp;
                }

                else
                    return null;
            }

            // MobileUserRole can provide special sub-views:
            else if (di.DataContext is MobileUserRole uasDesigned)
            {
                if (viewName == nameof(MobileUserRole.Permissions))
                {
                    return new PermissionsDesigner(this.MobileHost).BuildPermissions(uasDesigned);
                }

                else
                    return null;
            }

            // Main view is not defined...:
            return null;
        }
    }
}
