/*
 * Evaluates a Path expression and returns a single value, a list or a count. The path is parsed
 * into parts that are walked in order. Without a Source, the first part starts from a view
 * selection, a data item id, a list view query or stored data. With a Source, or on later parts,
 * each current data item maps to property values, references, referenced items or children. Each
 * step's results are de-duplicated and replace the working set, and an empty set ends the walk
 * early. Count, PageSize and ScheduleBinding limit the queries and can turn the matched items into
 * calendar items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.Data)]
    [ActivityCategory(ActivityCategory.SimpleValue)]
    public class Selector : Activity
    {
        /// <summary>
        /// Used as pageMaxCount for both the list view queries and the child queries.
        /// </summary>
        const int DefaultPageSize = 10000;
        /// <summary>
        /// Reset at the start of every execution, before any helper reads it.
        /// </summary>
        int _pageSize = DefaultPageSize;
        /// <summary>
        /// Passed to GetQueryParametersAsync for both the list queries and the child queries.
        /// </summary>
        public const string ParameterPrefix = "$";
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings()
                .Union(new[]{
                    new ActivityBinding("Source"),
                    new ActivityBinding("Path", required:true),
                    new ActivityBinding("OfType"),
                    new ActivityBinding("Count"),
                    new ActivityBinding("IsOnline"),
                    new ActivityBinding("ScheduleBinding"),
                    new ActivityBinding("ScheduleStartTime"),
                    new ActivityBinding("ScheduleEndTime"),
                    new ActivityBinding("PageSize"),

                });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            DataItem diDef=null;
            var ofType = await GetStringArrayAsync(context, "OfType").ConfigureAwait(false);
            var source = await GetObjectSourceAsync(context, "Source", true, "Selector").ConfigureAwait(false);
            var path = (await ExecuteAsync("Path", context).ConfigureAwait(false))?.ToString();
            // A null PageSize falls back to the default, and zero or a negative value is also
            // replaced by 10000.
            _pageSize = Convert.ToInt32(await ExecuteAsync("PageSize", context).ConfigureAwait(false) ?? DefaultPageSize);
            if (_pageSize <= 0) _pageSize = DefaultPageSize;
            // The parser is told whether Source is absent. A path it rejects stops execution here.
            var path2 = new ActivityPathProperty(path, source == null);
            if (!path2.IsValid)
                throw new InvalidOperationException("Invalid Selector.Path: " + path);
            var isOnline = await ExecuteAsync("IsOnline", context).ConfigureAwait(false) as bool?;
            var items = new List<object>();
            // A Source seeds the working set, so even the first part then goes through the
            // per-item branch.
            if (source != null)
                items.Add(source);
            // Set by the parts that may yield many results. At the end it decides between
            // returning the whole list and returning its first element.
            bool isResultCollection = false;
            var mh = context.MobileHost;
            // The OfType filter and the IsCount check apply only when the part being processed is
            // this final one.
            var lastPart = path2.Parts.LastOrDefault();
            foreach (var pp in path2.Parts)
            {
                var result = new List<object>();
                // The set can be empty here only on the first part with no Source, because the
                // loop breaks as soon as a step leaves the set empty.
                if (items.Count == 0)
                {
                    switch (pp.Type)
                    {
                        case ActivityPathProperty.PartType.SelectedObject:
                        {
                                // A missing list view model throws. A list with nothing selected
                                // leaves the result empty, which ends the walk.
                                var selItem = (mh.View.GetObjectListViewModel(pp.Name) ?? throw Err(pp, null, path)).SelectedObject;
                                if (selItem != null)
                                    result.Add(selItem);
                                break;
                            }
#pragma warning disable 0618
                        case ActivityPathProperty.PartType.SelectedDataItem:
                            {
                                // Only the first selected item is used, and it is resolved to a
                                // data item. An item that does not resolve is skipped.
                                var selItem = (mh.View.GetObjectListViewModel(pp.Name) ?? throw Err(pp, null, path)).SelectedItems.FirstOrDefault();
                                if (selItem != null)
                                {
                                    var di = await selItem.GetDataItemAsync(mh).ConfigureAwait(false);
                                    if (di != null)
                                        result.Add(di);
                                }
                            }
                            break;
#pragma warning restore 0618
                        case ActivityPathProperty.PartType.DataItem:
                            {
                                // The part name is parsed as an integer id, so a name that is not
                                // a number throws from int.Parse.
                                var di=await mh.Data.GetDataItemAsync(int.Parse(pp.Name)).ConfigureAwait(false);
                                if (di != null)
                                    result.Add(di);
                                break;
                            }
                        case ActivityPathProperty.PartType.FirstObject:
                        {
                                // Asks the list view query for a single item.
                                var list = await GetDataItemListAsync(context, 1, pp, isOnline).ConfigureAwait(false);
                                if (list.Count > 0)
                                    result.Add(list.FirstOrDefault());
                                break;
                            }
                        case ActivityPathProperty.PartType.Object:
                        {
                            isResultCollection = true;
                            // The Count binding limits the query, or -1 is used when Count is
                            // unset.
                            var ct=await GetQueryCountAsync(context).ConfigureAwait(false);
                            var list= await GetDataItemListAsync(context, ct, pp, isOnline).ConfigureAwait(false);
                            result.AddRange(list);
                            break;
                        }
                        case ActivityPathProperty.PartType.Data:
                        case ActivityPathProperty.PartType.SelectedData:
                        {
                            isResultCollection = true;
                            var res = await context.MobileHost.Data.GetDataAsync(pp.Name, pp.Type == ActivityPathProperty.PartType.SelectedData).ConfigureAwait(false);
                            // When an unnamed data part finds nothing, it falls back to the
                            // context value "di" if that value is a DataItem.
                            if(res.Count==0 && pp.Name=="")
                            {
                                diDef = (await context.GetValueAsync("di").ConfigureAwait(false)) as DataItem;
                                if (diDef != null) res.Add(diDef);
                            }
                                result.AddRange(res);
                            diDef = null;
                            break;
                        }

                            default:
                            throw Err(pp, null, path);
                    }

                }
                else
                {
                    foreach (var item in items)
                    {
                        // Every item in the working set must be a DataItem at this point. Anything
                        // else, such as a property value from the previous part, throws.
                        if (item is DataItem di)
                        {
                            switch (pp.Type)
                            {
                                case ActivityPathProperty.PartType.Property:
                                    {
                                        // Null property values are dropped rather than added.
                                        var dip = GetProperty(pp, di);
                                        var val = await dip.GetValueAsync().ConfigureAwait(false);
                                        if (val != null)
                                            result.Add(val);
                                        break;
                                    }
                                case ActivityPathProperty.PartType.ReferencedDataItem:
                                case ActivityPathProperty.PartType.ReferencedDataItems:
                                case ActivityPathProperty.PartType.Reference:
                                case ActivityPathProperty.PartType.References:
                                    {
                                        var dip = GetProperty(pp, di);
                                        var lookups = await dip.GetSafeReferencesAsync().ConfigureAwait(false);
                                        if (lookups != null)
                                        {
                                            // Singular kinds stop after the first lookup they
                                            // accept. The plural kinds mark the result as a
                                            // collection.
                                            var isSingle = pp.Type == ActivityPathProperty.PartType.ReferencedDataItem || pp.Type == ActivityPathProperty.PartType.Reference;
                                            if (!isSingle)
                                                isResultCollection = true;
                                            foreach (var lookup in lookups)
                                            {
                                                // OfType is checked against the lookup's object name
                                                // on the final part only. With OfType ["Customer"]
                                                // on a last References part, only Customer lookups
                                                // are kept, while earlier parts pass every lookup.
                                                if (ofType == null || pp != lastPart || ofType.Contains(lookup.Key.ObjectName))
                                                {
                                                    if (pp.Type == ActivityPathProperty.PartType.ReferencedDataItem || pp.Type == ActivityPathProperty.PartType.ReferencedDataItems)
                                                    {
                                                        // A lookup whose data item does not resolve is
                                                        // skipped without ending a singular part, so the
                                                        // next lookup is tried.
                                                        var refDi = await lookup.GetDataItemAsync(mh, isOnline).ConfigureAwait(false);
                                                        if (refDi != null)
                                                        {
                                                            result.Add(refDi);
                                                            if (isSingle)
                                                                break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        result.Add(lookup);
                                                        if (isSingle)
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case ActivityPathProperty.PartType.ReferenceTotalCount:
                                    {
                                        var dip = GetProperty(pp, di);
                                        // Returns at once with the count for the first data item,
                                        // which ends the whole execution.
                                        return await context.MobileHost.ApplicationService.UserExperience.GetLookupTotalCountAsync(dip).ConfigureAwait(false);
                                    }
                                case ActivityPathProperty.PartType.Child:
                                case ActivityPathProperty.PartType.Children:
                                case ActivityPathProperty.PartType.ChildrenTotalCount:
                                    {
                                        // Child parts follow a named navigation path of the item's
                                        // object, and an unknown name throws. Child queries one
                                        // row, and the other kinds use the Count binding.
                                        var childPath = di.MobileObject.GetNavigationPath(pp.Name);
                                        if (childPath == null)
                                            throw MobileException.CreateError("Missing relation '" + pp.Name + "'");
                                        int queryCount;
                                        if (pp.Type == ActivityPathProperty.PartType.Child)
                                            queryCount = 1;
                                        else
                                            queryCount = await GetQueryCountAsync(context).ConfigureAwait(false);
                                        var count = queryCount;
                                        if (pp.Type == ActivityPathProperty.PartType.Children)
                                            isResultCollection = true;

                                        // The child object is found from the final object on the
                                        // navigation path, so the schedule binding is looked up on
                                        // the child type.
                                        var childObj = context.MobileHost.Application.GetObject(childPath.GetFinalObjectInfo().Name, false);
                                        var ss = await CreateScheduleStateAsync(context, childObj, count).ConfigureAwait(false);
                                        var parameters = await GetQueryParametersAsync(context, ParameterPrefix).ConfigureAwait(false);
                                        // Counting happens when this last part is marked as a
                                        // count, or for ChildrenTotalCount. With Count 5 and 12
                                        // children, 5 is returned. With Count unset (-1), 12 is
                                        // returned. It returns for the first data item only.
                                        if ((pp == lastPart && path2.IsCount) || pp.Type == ActivityPathProperty.PartType.ChildrenTotalCount)
                                        {
                                            // A schedule cannot be combined with counting.
                                            if (ss.Binding != null)
                                                throw new InvalidOperationException("Schedule not supported");
                                            var total = await context.MobileHost.Data.GetChildrenCountAsync(di, childPath, parameters, isOnline).ConfigureAwait(false);
                                            return count >= 0 ? Math.Min(count, total) : total;
                                        }
                                        var list = await context.MobileHost.Data.GetChildrenAsync(di, childPath, parameters, isOnline,
                                            ss.QueryCount, filter: ss.Filter, pageMaxCount: _pageSize).ConfigureAwait(false);
                                        var newList = await ProcessScheduleStateAsync(count, ss, list).ConfigureAwait(false);
                                        result.AddRange(newList);
                                        break;
                                    }

                                default:
                                    throw Err(pp, null, path);
                            }
                        }
                        else
                            throw Err(pp, item, path);
                    }
                }

                items.Clear();
                // Distinct uses default equality, so an item reached from two parents appears
                // once.
                items.AddRange(result.Distinct());
                // With an empty set the remaining parts are skipped, so the result is 0, an empty
                // list or null.
                if (items.Count == 0)
                    break;
            }
            // A count path that did not already return counts the final working set.
            if (path2.IsCount)
                return items.Count;
            if (isResultCollection)
                return items;
            return items.FirstOrDefault();
        }



        /// <summary>
        /// Carries the query limit, the binding, the filter and the time window from
        /// CreateScheduleStateAsync to the query and to ProcessScheduleStateAsync. Without a
        /// binding, the window stays unbounded and unused.
        /// </summary>
        class ScheduleState
        {
            public int QueryCount;
            public ScheduleBinding Binding;
            public Filter Filter
            { get; set; }
            public DateTime Start = DateTime.MinValue;
            public DateTime End = DateTime.MaxValue;
        }
        /// <summary>
        /// Resolves the object from the part name and the list view from Name2, or the default view
        /// when Name2 is absent. It runs that view's query with the schedule filter and the query
        /// parameters applied.
        /// </summary>
        private async Task<List<object>> GetDataItemListAsync(ActivityContext context, int count, ActivityPathProperty.PathPart pp, bool? isOnline)
        {
            var parameters = await GetQueryParametersAsync(context, ParameterPrefix).ConfigureAwait(false);
            var mobileObject = context.MobileHost.Application.GetObject(pp.Name, false);
            var list = pp.Name2 == null ? mobileObject.GetDefaultListView() : mobileObject.GetListView(pp.Name2);
            if (list == null)
                throw new Exception("Missing ListView");

            var ss = await CreateScheduleStateAsync(context, mobileObject, count).ConfigureAwait(false);
            var q = list.Query;
            if (ss.Filter != null)
            {
                // The query is cloned so that adding the schedule criteria does not change the
                // list view's own query.
                q = q.Clone();
                q.AddCriteria(ss.Filter);
            }
            var res = await context.MobileHost.Data.GetAllDataAsync(q, parameters, isOnline, count: ss.QueryCount, pageMaxCount: _pageSize);
            return await ProcessScheduleStateAsync(count, ss, res).ConfigureAwait(false);
        }

        /// <summary>
        /// With a binding, the data items become calendar items inside the window, capped at count,
        /// so count 3 with 5 calendar items returns the first 3. Without one, the data items pass
        /// through unchanged, since the query already applied the limit.
        /// </summary>
        private static async Task<List<object>> ProcessScheduleStateAsync(int count, ScheduleState ss, List<DataItem> res)
        {
            if (ss.Binding != null)
            {
                var list = (await ss.Binding.GetCalendarItemsAsync(res, ss.Start, ss.End).ConfigureAwait(false)).Select(item => (object)item).ToList();
                if (count >= 0 && list.Count > count)
                    return list.GetRange(0, count);
                return list;

            }

            return res.Select(item => (object)item).ToList();
        }
        private MobileException Err(ActivityPathProperty.PathPart pp, object src, string path)
        {
            // The message names the part, the full path and the type of the failing item, or
            // "(null)".
            return MobileException.CreateError($"Unknown {pp}, path={path}, type={src?.GetType().FullName ?? "(null)"}");
        }

        private static DataItemProperty GetProperty(ActivityPathProperty.PathPart pp, DataItem di)
        {
            // A missing property throws with both the property name and the object name.
            var dip = di.GetProperty(pp.Name, false);
            if (dip == null)
                throw MobileException.CreateError("Missing property '" + pp.Name + "' in '" + di.ObjectName + "'");
            return dip;
        }

        /// <summary>
        /// Without a string ScheduleBinding, only the count is kept. With one, the binding must
        /// exist on obj and both times must be set. The filter narrows the query to the window, and
        /// QueryCount becomes -1 so rows are not cut before calendar expansion.
        /// </summary>
        private async Task<ScheduleState> CreateScheduleStateAsync(ActivityContext context, MobileObject obj, int count)
        {
            var ss = new ScheduleState
            {
                QueryCount = count,
            };
            if (await ExecuteAsync("ScheduleBinding", context).ConfigureAwait(false) is string bindingName)
            {
                ss.Binding = obj.GetScheduleBinding(bindingName);
                if (ss.Binding == null) throw new Exception("ScheduleBinding='" + bindingName + "' not found");
                ss.Start = await GetQueryNullableDateTimeAsync(context, "ScheduleStartTime").ConfigureAwait(false);
                ss.End = await GetQueryNullableDateTimeAsync(context, "ScheduleEndTime").ConfigureAwait(false);
                ss.Filter = ss.Binding.BuildDynamicFilter(ss.Start, ss.End, obj);
                ss.QueryCount = -1;
            }
            return ss;
        }

        private async Task<int> GetQueryCountAsync(ActivityContext context)
        {
            var countObj = await ExecuteAsync("Count", context).ConfigureAwait(false);
            // -1 stands for an unset Count. Any other value goes through Convert.ToInt32.
            var ct = -1;
            if (countObj != null)
                ct = Convert.ToInt32(countObj);
            return ct;
        }

        private async Task<DateTime> GetQueryNullableDateTimeAsync(ActivityContext context, string name)
        {

            // A null value throws. A string is deserialized with the application's DateTime
            // format, and any other type goes through Convert.ToDateTime.
            var obj = await ExecuteAsync(name, context).ConfigureAwait(false);
            if (obj == null)
                throw new NullReferenceException($"Field '{name}' is null");
            if (obj is DateTime dt)
                return dt;
            if (obj is string str)
                return (DateTime)MobileObjectProperty.DeserializeValue(MobileObjectType.DateTime, str);
            return Convert.ToDateTime(obj);

        }
    }
}
