/*
 * Adds parameter handling and query building to the nested item and view types of the object list
 * view model. The item's refresh method turns a view's parameters into a dictionary. It shows a
 * parameters dialog, merges in earlier values and the current settings values, and stores the
 * result on the view. The first refresh also subscribes to changes in settings, parent-object and
 * relation properties, so those changes later update parameters and reload the list. Each view
 * item turns the view query, the item's criteria and its orders into a MobileQuery, and derives
 * its relation and record-count flags from that setup.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NLog;
using System.Reactive.Linq;
using System.ComponentModel;
using System.IO;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public partial class ObjectListViewModel : ViewModelBase, IDisposable, IObjectListViewModel
    {
        public partial class ObjectItem : ViewModelBase, IDisposable, IObjectItemViewModel
        {
            /// <summary>
            /// Returns the highest total count among the views and stops early once it passes
            /// maxLimit. With counts 10, 50 and 30 and a maxLimit of 40, it returns 50 without
            /// asking for the third view. A view whose count throws is logged and skipped, so the
            /// result is 0 when there are no views or every view fails.
            /// </summary>
            public async Task<int> GetAllViewsMaxTotalCountAsync(int maxLimit = int.MaxValue)
            {
                // Copies the view list before the loop, whose steps each await a count.
                var allViews = this.Views.ToList();
                var totalCount = 0;
                foreach (var sv in allViews)
                {
                    try
                    {
                        var svtc = await GetViewTotalCountAsync(sv).ConfigureAwait(false);
                        if (totalCount < svtc)
                            totalCount = svtc;
                        // The check runs after the running maximum is updated, so the value
                        // returned can be larger than maxLimit.
                        if (totalCount > maxLimit)
                            break;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "AllViewsMaxTotalCount error");
                    }
                }
                return totalCount;
            }

            /// <summary>
            /// NewParameters is cleared before anything else, so a null sv leaves it false. In that
            /// case only the property notifications run, and data reloads only if it was already
            /// loaded.
            /// </summary>
            public async Task RefreshParametersAsync(ObjectViewItem sv, bool useParametersCache = false)
            {
                this.NewParameters = false;
                if (sv != null)
                {
                    var parent = ObjectList.Parent;
                    var parameters = await MobileParametersSettings.ParseParametersAsync(
                        MobileHost, sv.View, null, sv.Parameters, parent).ConfigureAwait(false);
                    var appService = MobileHost.ApplicationService;
                    List<string> knownParameters = new List<string>();
                    // Collects the name and property name of each view Settings parameter tied to
                    // a settings item in the parent object view. The dialog's predicate returns
                    // false for these names.
                    if (ObjectList.ParentObjectView != null)
                        foreach (ViewItemData vid in ObjectList.ParentObjectView.GetAllViewItems().OfType<ViewItemData>())
                        {
                            if (!vid.IsSettings)
                                continue;
                            var svpar = sv.View.Parameters?.Items.FirstOrDefault(p => 
                                p.Type == MobileParameterType.Settings && p.PropertyName == vid.PropertyName);
                            if (svpar == null)
                                continue;
                            knownParameters.Add(svpar.Name);
                            knownParameters.Add(svpar.PropertyName);
                        }
                    await appService.ShowParametersDialogAsync(parameters, 
                        useParametersCache, pn => !knownParameters.Contains(pn)).ConfigureAwait(false);
                    // Brings back values from this item's _parameters that the dialog dropped or
                    // left empty. With a dialog result of {A:""} and _parameters of {A:"5",
                    // B:"x"}, A becomes "5" and B is added. A non-empty value from the dialog is
                    // kept.
                    if (parameters != null && _parameters != null)
                        foreach (var pn in _parameters.Keys)
                        {
                            var pv = _parameters[pn];
                            if (!parameters.ContainsKey(pn) || (string.IsNullOrEmpty(parameters[pn]) && !string.IsNullOrEmpty(pv))) // dialog did not contain parameter or parameter is empty string 
                                parameters[pn] = pv;
                        }
                    // Gathers the navigation-path parameters first and then the view's parameters,
                    // leaving out Content ones and skipping names already present. The navigation
                    // path's entry wins when a name appears in both.
                    List<MobileParameter> listpar = new List<MobileParameter>();
                    var navp = this.ObjectList.ViewItem as ViewItemNavigationPath;
                    if (navp?.Parameters != null)
                        foreach (var par in navp.Parameters.Items)
                            if (par.Type != MobileParameterType.Content && listpar.FirstOrDefault(p => p.Name == par.Name) == null)
                                listpar.Add(par);
                    var vpars = sv.View?.Parameters;
                    if (vpars != null)
                        foreach (var par in vpars.Items)
                            if (par.Type != MobileParameterType.Content && listpar.FirstOrDefault(p => p.Name == par.Name) == null)
                                listpar.Add(par);
                    // Settings parameters always take their current serialized value, and a null
                    // value is stored as an empty string.
                    if (parameters != null)
                         foreach (var par in listpar)
                            if (par.Type == MobileParameterType.Settings)
                                parameters[par.Name] = await par.GetSerializedValueAsync(MobileHost) ?? "";
                    // Compares against the view's previous dictionary before the setter replaces
                    // it. The setter may itself reload through DoReload.
                    this.NewParameters = !sv.Parameters.DataEquals(parameters);
                    sv.Parameters = parameters;
                    // Change subscriptions are registered only on the first call for this item, so
                    // later calls never stack duplicate handlers; the handlers write into the
                    // view's current parameters dictionary and capture this call's parent.
                    if (!this._registeredSettingsChanged)
                    {
                        this._registeredSettingsChanged = true;
                        var settings = await MobileHost.GetSettingsAsync().ConfigureAwait(false);
                        var settingsProperties = new List<Tuple<DataItemProperty, MobileParameter>>();
                        // Pairs each parameter with the property whose changes should update it:
                        // the settings property for Settings parameters, the parent's property for
                        // Object parameters. Other types get no subscription.
                        foreach (var par in listpar)
                        {
                            DataItemProperty prop = null;
                            switch (par.Type)
                            {
                                case MobileParameterType.Settings:
                                    prop = settings.GetProperty(par.PropertyName);
                                    break;
                                case MobileParameterType.Object:
                                    prop = parent?.GetProperty(par.PropertyName);
                                    break;
                            }
                            if (prop!=null)
                                settingsProperties.Add(Tuple.Create(prop, par));
                        }
                        // Adds parent properties named by the relation's join left sides and its
                        // parent property names, paired with a null parameter. Changes to them
                        // only trigger a reload and rewrite no parameter.
                        Relation rel = null;
                        if (parent != null)
                        {
                            rel = sv.ObjectData.NavigationPath?.Relation;
                            if (rel != null)
                            {
                                List<DataItemProperty> relpar = new List<DataItemProperty>();
                                var props = rel.Join?.PropertyJoins?.Select(pj => pj.LeftPropertyName);
                                if (props != null)
                                    foreach (var p in props)
                                    {
                                        var prop = parent.GetProperty(p);
                                        if (prop != null)
                                            relpar.Add(prop);

                                    }
                                foreach (var p in rel.GetParentPropertyNames())
                                {
                                    var prop = parent.GetProperty(p);
                                    if (prop != null)
                                        relpar.Add(prop);
                                }
                                foreach (var p in relpar.Distinct())
                                    settingsProperties.Add(Tuple.Create(p, (MobileParameter)null));
                            }
                        }
                        // Each subscription goes into _cd. The handler sets entries in the
                        // existing dictionary rather than assigning a new one, so the Parameters
                        // setter does not run. Its reload happens only when data is already
                        // loaded. The sv captured is the view from the first call.
                        foreach (var x in settingsProperties)
                        {
                            var p = x.Item1;
                            var par = x.Item2;
                            _cd.Add(p.SubscribeToValueChanged(async () =>
                            {
                                if (par != null)
                                    sv.Parameters[par.Name] = await par.GetSerializedValueAsync(
                                        MobileHost, di: parent);
                                if (ObjectList.IsDataLoaded)
                                    ObjectList.LoadData();
                            }));
                        }
                    }
                }
                // These notifications run on every call, including when sv is null.
                this.OnPropertyChanged("SelectedView");
                this.Invalidate_IsValidForQuickFind();
                // Reloads when the parameters changed or when data was already shown.
                if (NewParameters || ObjectList.IsDataLoaded)
                    ObjectList.LoadData();
            }

        }

        [DataContract]
        public partial class ObjectViewItem
        {
            /// <summary>
            /// Backing store for Parameters, compared by reference and by DataEquals in the setter.
            /// </summary>
            private Dictionary<string, string> _parameters;
            
            /// <summary>
            /// Translated view name, or an empty string when no view is set.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (View != null)
                        return ObjectData.MobileHost.Translator[View.tidDisplayName];
                    return "";
                }
            }

            [DataMember]
            public MobileObjectListView View { get; set; }

            [DataMember]
            public ObjectItem ObjectData { get; set; }

            /// <summary>
            /// A details query is built when the item has a navigation relation and ShowAllData is
            /// off. In that branch, item criteria, optional volatile criteria and the view's
            /// criteria are ANDed, and the view's joins are used. Otherwise the view's query is
            /// used, or a new query naming the item's object. Changes are made on a Clone rather
            /// than by setting properties on the view's query itself. In both branches, custom
            /// orders replace other orders unless useDefaultOrder is true.
            /// </summary>
            public MobileQuery GetQuery(bool useDefaultOrder = false, bool useVolatileCriteria = true)
            {
                var olvm = this.ObjectData.ObjectList;
                var viewQuery = this.View?.Query;
                if (ObjectData.NavigationPath?.Relation != null && !olvm.ShowAllData)
                {
                    Filter criteria = Filter.Combine(FilterType.And, 
                        ObjectData.Criteria, 
                        useVolatileCriteria ? ObjectData.VolatileCriteria : null);
                    List<MobileJoin> joins = null;
                    List<ViewOrder> orders = null;
                    if (viewQuery != null)
                    {
                        criteria = Filter.Combine(FilterType.And, criteria, viewQuery.Criteria);
                        joins = viewQuery.Joins;
                        if (ObjectData.NavigationPath.ListViews.Count == 0) // single view
                            orders = viewQuery.Orders; // single view only -> use view order
                    }
                    if (!useDefaultOrder && ObjectData.CustomOrders.Count > 0)
                        orders = ObjectData.CustomOrders; // view order not defined or user order column header clicked -> use custom or default order
                    return new MobileQueryForDetails(olvm.Parent, ObjectData.NavigationPath,
                        criteria, joins, orders);
                }
                else
                {
                    var result = viewQuery;
                    if (viewQuery == null)
                    {
                        result = new MobileQuery();
                        result.ObjectName = ObjectData.MobileObject.Name;
                    }
                    // Like the details branch, this branch adds VolatileCriteria only when
                    // useVolatileCriteria is true.
                    bool cloned = false;
                    // && binds tighter than ||, so cloning happens when Criteria is set or when
                    // volatile criteria are both wanted and present.
                    if (ObjectData.Criteria != null || useVolatileCriteria && ObjectData.VolatileCriteria != null)
                    {
                        result = result.Clone();
                        cloned = true;
                        result.Criteria = Filter.Combine(FilterType.And, result.Criteria, 
                           ObjectData.Criteria, 
                           useVolatileCriteria ? ObjectData.VolatileCriteria : null);
                    }
                    if (!useDefaultOrder && ObjectData.CustomOrders.Count > 0)
                    {
                        if (!cloned)
                            result = result.Clone();
                        result.Orders = ObjectData.CustomOrders;
                    }
                    if (ObjectData.Distinct != null)
                    {
                        if (!cloned)
                            result = result.Clone();
                        result.Distinct = ObjectData.Distinct;
                    }
                    return result;
                }
            }

            /// <summary>
            /// Builds a full query on each read. It is true for a details query, and also when a
            /// relation exists while ShowAllData is on, so in practice it follows whether
            /// NavigationPath.Relation is set.
            /// </summary>
            public bool IsRelation
            {
                get 
                { 
                    var query = GetQuery();
                    if (query is MobileQueryForDetails)
                        return true;
                    return ObjectData?.NavigationPath?.Relation != null && this.ObjectData.ObjectList.ShowAllData;
                }
            }

            public Dictionary<string, string> Parameters 
            { 
                get { return _parameters; } 
                set 
                { 
                    if (_parameters != value)
                    {
                        // Once the reference differs, any non-null value is stored. Null is stored
                        // only when _parameters.DataEquals(null) returns false.
                        if (_parameters == null || !_parameters.DataEquals(value) || value != null)
                        {
                            _parameters = value;
                            // Assigning parameters reloads data only when a loader is attached.
                            if (ObjectData.ObjectList.CurrentDataLoader != null)
                            {
                                ObjectData.DoReload();
                            }
                        }
                    }
                }
            }

            public bool IsDefault { get; internal set; }

            /// <summary>
            /// False for tree views, and false when a view item exists that is neither ViewItemData
            /// nor a navigation path whose ActualStyleName is "List". Otherwise it uses the
            /// object's own flag, which is false when MobileObject is null.
            /// </summary>
            public bool IsRecordCountVisible
            {
                get
                {
                    if (ObjectData.ObjectList.IsTreeView)
                        return false;
                    var vi = ObjectData.ObjectList.ViewItem;
                    if (vi != null && !(vi is ViewItemData) 
                        && (vi as ViewItemNavigationPath)?.ActualStyleName != "List")
                        return false;
                    return ObjectData.MobileObject?.IsRecordCountVisible ?? false;
                }
            }
        }
    }
}
