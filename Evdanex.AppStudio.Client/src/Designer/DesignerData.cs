/*
 * Serves designer data: queries whose object name starts with "MADS:" are answered from the
 * designed application model held by the DesignerService. Each model element is turned into a
 * DataItem by the service's converter factory, and the query's criteria, ordering and total-count
 * rules are then applied. Queries for "BridgeCustomerView" are passed to the parent service's host
 * instead. The same class is the service's IDataFactory for editing. Begin, cancel and end edit
 * track unsaved new items under a temporary "System.Id" in a shared cache, and edits and deletes
 * mark the service as having changes to save.
 */
using Evdanex.AppStudio.Client.Designer.Converters;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Derives from MobileData so the runtime's data calls reach the designed model, and acts as
    /// the IDataFactory that the constructor installs on the service.
    /// </summary>
    internal class DesignerData : global::Evdanex.AppStudio.Runtime.MobileData, IDataFactory
    {
        /// <summary>
        /// Supplies the designed application, the converter factory, the parent service and save
        /// marking; every member below goes through it.
        /// </summary>
        readonly DesignerService _service;
        /// <summary>
        /// Host passed to the base class; reads short-circuit to empty results when it is a
        /// DesignedHost, and details queries are prepared against it.
        /// </summary>
        readonly MobileHost _mh;
        internal ConvFactory Factory
        {
            get { return _service.Factory; }
        }
        /// <summary>
        /// Built once in the constructor; its cache is cleared only when a discovered-path request
        /// arrives without a continuation token, so later pages of one search reuse its state.
        /// </summary>
        internal NavigationPathExplorer NavigationPathExplorer { get; }

        MobileApplication Application
        {
            get { return _service.DesignedApplication; }
        }

        List<MobileImage> _systemImages;
        /// <summary>
        /// Built on first use and then kept for the life of the instance. Each distinct SystemImage
        /// enum value is requested from the browser's user experience; a lookup that throws becomes
        /// null, and nulls are filtered out, so the list holds only images actually obtained.
        /// </summary>
        List<MobileImage> SystemImages
        {
            get
            {
                if (_systemImages != null) { return _systemImages; }
                _systemImages = (
                    from n in typeof(SystemImage).GetEnumValues().OfType<SystemImage>().Distinct()
                    select ((Func<MobileImage>)(() =>
                    {
                        try { return ApplicationService.Browser.UserExperience.GetSystemImage(n); }
                        catch { return null; }
                    }))())
                        .Where(i => i != null)
                        .ToList();
                return _systemImages;
            }
        }

        /// <summary>
        /// Keyed by object name; keeps one MissingRelatedObject per name across requests, so
        /// repeated requests return the same instance with only its Relations replaced.
        /// </summary>
        Dictionary<string, MissingRelatedObject> cacheMissingRelatedObject = new Dictionary<string, MissingRelatedObject>();

        /// <summary>
        /// Installing this instance as the service's DataFactory happens before the explorer is
        /// built, and the explorer receives the same service.
        /// </summary>
        public DesignerData(DesignerService service, MobileHost mh)
            : base(mh)
        {
            _service = service;
            _service.DataFactory = this;

            _mh = mh;
            NavigationPathExplorer = new NavigationPathExplorer(_service);
        }

        /// <summary>
        /// Chooses a branch by the prepared query's object name; each branch fills gdr.Items with
        /// converted model elements, and an unknown name throws NotImplementedException. The items
        /// are then filtered and counted as one list, and only the discovered-path branch sets a
        /// continuation token.
        /// </summary>
        protected override async Task<GetDataResult> OnGetDataAsync(GetDataRequest request, string continuationToken, bool prvOnline, bool importAll, CancellationToken ct)
        {
            // The designed application is required for every request, even those later answered
            // empty.
            if (Application == null)
            {
                throw new NullReferenceException("MobileApplicationDataSource");
            }
            var gdr = new GetDataResult();
            // A DesignedHost gets an empty result with no items and no total count.
            if (_mh is DesignedHost)
            {
                return gdr;
            }

            // Tested on the request's own query, before any preparation. Items are read one by one
            // by index from the parent host, using that host's online state, and are returned
            // without criteria processing or total count.
            if (request.Query.ObjectName == "BridgeCustomerView")
            {
                var host = _service.ParentService.MobileHost;
                var gdc = await host.Data.GetDataAsync(request, continuationToken, host.IsOnline, importAll, ct).ConfigureAwait(false);
                for (var i = 0; i < gdc.Count; i++)
                {
                    gdr.Items.Add(await gdc.GetItemAsync(i).ConfigureAwait(false));
                }
                return gdr;
            }

            MobileQuery mq;
            // A details query is first prepared against the host; the request's parameters are
            // then applied to the resulting query, whose object name picks the branch below.
            if (request.Query is MobileQueryForDetails queryForDetails)
            {
                mq = await queryForDetails.GetPreparedQueryAsync(_mh, null).ConfigureAwait(false);
            }
            else
            {
                mq = request.Query.Clone();
            }
            mq.ApplyParameters(request);
            var on = mq.ObjectName;

            if (on == "MADS:Object")
            {
                // Objects, users and roles are ordered by name; the configuration lists that
                // follow keep the model's order.
                foreach (var o in from i in Application.Objects orderby i.Name select i)
                {
                    var dio = await Factory.ConvertToDataItemAsync(o).ConfigureAwait(false);
                    gdr.Items.Add(dio);
                }
            }
            else if (on == "MADS:User")
            {
                foreach (var r in from u in Application.Users orderby u.Name select u)
                {
                    var dir = await Factory.ConvertToDataItemAsync(r, false).ConfigureAwait(false);
                    gdr.Items.Add(dir);
                }
            }
            else if (on == "MADS:Role")
            {
                foreach (var r in from r in Application.Roles orderby r.Name select r)
                {
                    var dir = await Factory.ConvertToDataItemAsync(r).ConfigureAwait(false);
                    gdr.Items.Add(dir);
                }
            }
            else if (on == "MADS:NotificationConfiguration")
            {
                foreach (var n in Application.NotificationConfigurations)
                {
                    var di = await Factory.ConvertToDataItemAsync(n).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:EmailServerConfiguration")
            {
                foreach (var se in Application.EmailServerConfigurations)
                {
                    var di = await Factory.ConvertToDataItemAsync(se).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:EmailServiceConfiguration")
            {
                foreach (var se in Application.EmailServiceConfigurations)
                {
                    var di = await Factory.ConvertToDataItemAsync(se).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:PaymentServiceConfiguration")
            {
                foreach (var se in Application.PaymentServiceConfigurations)
                {
                    var di = await Factory.ConvertToDataItemAsync(se).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:DocumentServiceConfiguration")
            {
                foreach (var ds in Application.DocumentServiceConfigurations)
                {
                    var di = await Factory.ConvertToDataItemAsync(ds).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:UserRoleInGroup")
            {
                // The user comes from an Equal condition on UserName; when no user is returned,
                // the result has no items.
                var userName = ExtractConditionValue(mq.Criteria, "UserName");
                var user = await ConvUser.GetUserAsync(Application, userName).ConfigureAwait(false);
                if (user != null)
                {
                    foreach (var r in from r in user.Roles orderby r.RoleName select r)
                    {
                        var dir = await Factory.ConvertToDataItemAsync(r, user).ConfigureAwait(false);
                        gdr.Items.Add(dir);
                    }
                }
            }
            else if (on == "MADS:Image")
            {
                // With a ParentName condition, that image's variants are listed and an unknown
                // parent is a user error. Without one, the application images and the system
                // images are listed together, ordered by name with a null name sorting as an empty
                // string.
                var criteria = mq.Criteria;
                var parentImageName = ExtractConditionValue(criteria, "ParentName");
                var parentImage = parentImageName == null ? null : Application.GetImage(parentImageName);
                if (parentImageName != null && parentImage == null)
                {
                    throw MobileException.CreateUserError($"Image '{parentImageName}' not found.");
                }
                var images = parentImage != null ? parentImage.Variants : Application.Images;
                // A null image collection adds no items.
                if (images != null)
                {
                    var imgs = new List<MobileImage>(images);
                    if (parentImage == null)
                    {
                        imgs.AddRange(SystemImages);
                    }

                    foreach (var image in from i in imgs orderby i.Name ?? "" select i)
                    {
                        var dii = await Factory.ConvertToDataItemAsync(image, parentImageName).ConfigureAwait(false);
                        gdr.Items.Add(dii);
                    }
                }

            }
            else if (on == "MADS:DataSource")
            {
                // The primary data source is always first, followed by the other data sources in
                // model order.
                gdr.Items.Add(await Factory.ConvertToDataItemAsync(Application.DataSource).ConfigureAwait(false));
                foreach (var os in Application.OtherDataSources)
                {
                    var di = await Factory.ConvertToDataItemAsync(os).ConfigureAwait(false);
                    gdr.Items.Add(di);
                }
            }
            else if (on == "MADS:ObjectView")
            {
                // The ObjectName condition selects the object whose views are listed, each
                // converted together with that object.
                var name = ExtractConditionValue(mq.Criteria, "ObjectName");
                var o = Application.GetObject(name);
                foreach (var v in o.Views)
                {
                    var dii = await Factory.ConvertToDataItemAsync(v, o).ConfigureAwait(false);
                    gdr.Items.Add(dii);
                }
            }
            else if (on == "MADS:ObjectProperty")
            {
                var criteria = mq.Criteria;
                var objectName = ExtractConditionValue(criteria, "ObjectName");
                var o = Application.GetObject(objectName);
                // Regular properties come before filter properties, and the extra true argument
                // marks the filter properties.
                foreach (var p in o.Properties)
                {
                    var dii = await Factory.ConvertToDataItemAsync(p, objectName).ConfigureAwait(false);
                    gdr.Items.Add(dii);
                }
                foreach (var p in o.FilterProperties)
                {
                    var dii = await Factory.ConvertToDataItemAsync(p, objectName, true).ConfigureAwait(false);
                    gdr.Items.Add(dii);
                }
            }
            else if (on == "MADS:Action")
            {
                var criteria = mq.Criteria?.Clone();
                var actionName = ExtractConditionValue(criteria, "Name");
                var objectName = ExtractConditionValue(criteria, "ObjectName");
                var propertyName = ExtractConditionValue(criteria, "PropertyName");
                // Each flag is true only when its condition value is exactly "1"; a missing
                // condition or any other value gives false.
                var isFilterProperty = ExtractConditionValue(criteria, "IsFilterProperty") == "1";
                var isInteractive = ExtractConditionValue(criteria, "IsInteractive") == "1";
                var isMenu = ExtractConditionValue(criteria, "IsMenu") == "1";
                var isPath = ExtractConditionValue(criteria, "IsPath") == "1";
                // A named action yields exactly one item. Otherwise, with an object name and no
                // property name, the object's interactive actions, menu items or plain actions are
                // listed; with an object and a property name but no action name, nothing is added.
                // With neither name, the application-level actions are listed.
                if (actionName != null)
                {
                    var dia = await Factory.ConvertScriptToDataItemAsync(actionName, objectName, propertyName, isInteractive, isFilterProperty, isMenu, isPath).ConfigureAwait(false);
                    gdr.Items.Add(dia);
                }
                else if (objectName != null)
                {
                    var o = Application.GetObject(objectName);
                    if (propertyName == null)
                    {
                        if (isInteractive)
                        {
                            foreach (var action in o.InteractiveActions.Keys)
                            {
                                // Actions whose name starts with "System." are left out here and
                                // for plain actions, but menu items are not filtered.
                                if (!action.StartsWith("System."))
                                {
                                    var dia = await Factory.ConvertScriptToDataItemAsync(action, objectName, null, true, false, false, false).ConfigureAwait(false);
                                    gdr.Items.Add(dia);
                                }
                            }
                        }
                        else if (isMenu)
                        {
                            foreach (var mi in o.MenuItems)
                            {
                                var dia = await Factory.ConvertScriptToDataItemAsync(mi.Name, objectName, null, false, false, true, false).ConfigureAwait(false);
                                gdr.Items.Add(dia);
                            }
                        }
                        else
                        {
                            foreach (var action in o.Actions.Keys)
                            {
                                if (!action.StartsWith("System."))
                                {
                                    var dia = await Factory.ConvertScriptToDataItemAsync(action, objectName, null, false, false, false, false).ConfigureAwait(false);
                                    gdr.Items.Add(dia);
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var action in Application.Actions.Keys)
                    {
                        if (!action.StartsWith("System."))
                        {
                            var dia = await Factory.ConvertScriptToDataItemAsync(action, null, null, false, false, false, false).ConfigureAwait(false);
                            gdr.Items.Add(dia);
                        }
                    }
                }
            }
            else if (on == "MADS:ObjectListView")
            {
                var criteria = mq.Criteria;
                var path = ExtractConditionValue(criteria, "Path");
                // The Path condition is resolved to a template item using int.MaxValue, and its
                // list views are converted together with that path.
                var co = Application.GetTemplateItem(path, int.MaxValue) as IListViewsCollection;
                foreach (var lv in co.ListViews)
                {
                    var dii = await Factory.ConvertToDataItemAsync(lv, path).ConfigureAwait(false);
                    gdr.Items.Add(dii);
                }
            }
            else if (on == "MADS:NavigationPath")
            {
                // An unknown source object gives an empty list rather than an error.
                var objectName = ExtractConditionValue(mq.Criteria, "SourceObjectName");
                var o = Application.GetObject(objectName);
                if (o != null)
                {
                    foreach (var np in o.NavigationPaths)
                    {
                        var dii = await Factory.ConvertToDataItemAsync(np).ConfigureAwait(false);
                        gdr.Items.Add(dii);
                    }
                }
            }
            else if (on == "MADS:Permission")
            {
                // Without ObjectName, permissions of every non-system object are listed; with one,
                // only that object's, and none if it is a system object.
                var objectName = ExtractConditionValue(mq.Criteria, "ObjectName");
                if (objectName == null)
                {
                    foreach (var o in Application.Objects)
                    {
                        if (!o.IsSystem)
                        {
                            foreach (var perm in o.AvailablePermissions)
                            {
                                var dip = await Factory.ConvertToDataItemAsync(perm).ConfigureAwait(false);
                                gdr.Items.Add(dip);
                            }
                        }
                    }
                }
                else
                {
                    var o = Application.GetObject(objectName);
                    if (!o.IsSystem)
                    {
                        foreach (var perm in o.AvailablePermissions)
                        {
                            var dip = await Factory.ConvertToDataItemAsync(perm).ConfigureAwait(false);
                            gdr.Items.Add(dip);
                        }
                    }
                }
            }
            else if (on == "MADS:MissingRelatedObject")
            {
                // Finds objects that the selected objects reference but which are not themselves
                // selected. Example: if Order is selected and its Customer property references
                // Customer, then Customer maps to ["Order.Customer"]; if Customer is also
                // selected, that entry is removed and no item is produced.
                var selectedObjects = new List<string>();
                var missingObjects = new Dictionary<string, List<string>>();
                // The selection is read from the Objects property of the service's application
                // data item, and each reference is resolved to a model object by its Name.
                var objectsReferences = await _service.DataItemApplication.GetProperty("Objects").GetSafeReferencesAsync(false).ConfigureAwait(false);
                foreach (var objectReference in objectsReferences)
                {
                    var testedObjectd = await objectReference.GetDataItemAsync(_service.MobileHost).ConfigureAwait(false);
                    var testedObject = Application.GetObject(await testedObjectd.GetStringAsync("Name").ConfigureAwait(false));
                    selectedObjects.Add(testedObject.Name);

                    foreach (var referenceProperty in testedObject.Properties)
                    {
                        if (referenceProperty.IsReference)
                        {
                            foreach (var ro in referenceProperty.ReferenceInfo.ReferencedObjects)
                            {
                                // Relations from several source objects build up under the same
                                // referenced object name.
                                missingObjects.GetValueOrCreateNew(ro.ObjectName).Add($"{testedObject.Name}.{referenceProperty.Name}");
                            }
                        }
                    }
                }
                // Removal runs after all references are gathered, so a selected object is dropped
                // whatever its position, self-references included.
                foreach (var selectedObject in selectedObjects)
                {
                    missingObjects.Remove(selectedObject);
                }
                foreach (var name in missingObjects.Keys)
                {
                    if (!cacheMissingRelatedObject.TryGetValue(name, out var mro))
                    {
                        mro = cacheMissingRelatedObject[name] = new MissingRelatedObject { Name = name };
                    }
                    // The cached instance's Relations are replaced on each request with this
                    // request's list.
                    mro.Relations = missingObjects[name];
                    gdr.Items.Add(await Factory.ConvertToDataItemAsync(mro).ConfigureAwait(false));
                }
            }
            else if (on == "MADS:DiscoveredNavigationPath")
            {
                var criteria = mq.Criteria;
                string sourceObjectName = ExtractConditionValue(criteria, "SourceObjectName");
                string sourcePropertyName = ExtractConditionValue(criteria, "SourcePropertyName");
                // InnerObjectNames may come from an Equal condition with one value or an In
                // condition with several.
                string[] innerObjectNames = ExtractConditionValues(criteria, "InnerObjectNames");
                string destinationObjectName = ExtractConditionValue(criteria, "DestinationObjectName");
                // Both source and destination names are required; otherwise no items are returned.
                // A request without a continuation token starts a new search, clearing the
                // explorer's cache first.
                if (sourceObjectName != null && destinationObjectName != null)
                {
                    if (continuationToken == null)
                    {
                        NavigationPathExplorer.ClearCache();
                    }
                    var found = await NavigationPathExplorer.FindAsync(sourceObjectName, sourcePropertyName, innerObjectNames, destinationObjectName, 25, continuationToken).ConfigureAwait(false);
                    foreach (var navpath in found.Items)
                    {
                        var di = await Factory.ConvertToDataItemAsync(navpath).ConfigureAwait(false);
                        gdr.Items.Add(di);
                    }
                    // The explorer's token is passed back in the result, so a later request
                    // carrying it continues the same search.
                    gdr.ContinuationToken = found.ContinuationToken;
                }
            }
            else
            {
                throw new NotImplementedException($"{nameof(DesignerData)}: object '{on}' not found");
            }
            // With criteria, parameters are applied to the query again and the items are processed
            // by it, with ordering requested only when the query has orders. Without criteria, the
            // branch's own order and items stand as built.
            if (mq.Criteria != null)
            {
                mq.ApplyParameters(request);
                var items = await mq.ProcessDataAsync(gdr.Items, mq.Orders.Count > 0).ConfigureAwait(false);
                gdr.Items = items;
            }

            // For a request of the total count it is counted after filtering. A request that is
            // only for the count returns it with no items.
            if (request.Type.HasFlag(GetDataRequestType.TotalCount))
            {
                // Example: three items left after filtering give TotalCount 3, and they are kept
                // unless the request type is exactly TotalCount.
                gdr.TotalCount = gdr.Items.Count;
                if (request.Type == GetDataRequestType.TotalCount) { gdr.Items.Clear(); }
            }

            return gdr;
        }

        /// <summary>
        /// Reads the value of an Equal condition on propName; a null filter gives null.
        /// </summary>
        static string ExtractConditionValue(global::Evdanex.AppStudio.Model.Filter cr, string propName)
        {
            return cr?.ExtractConditionValue(propName, FilterConditionOperator.Equal, true);
        }

        /// <summary>
        /// An Equal condition gives a one-element array of its first value, and an In condition
        /// gives all of its values. A missing condition, a null filter or any other operator gives
        /// null. Example: In ("A", "B") gives ["A", "B"].
        /// </summary>
        static string[] ExtractConditionValues(global::Evdanex.AppStudio.Model.Filter cr, string propName)
        {
            var condition = cr?.ExtractCondition(propName);
            if (condition == null)
            {
                return null;
            }
            string[] value = null;
            if (condition.Operator == FilterConditionOperator.Equal)
            {
                value = new[] { condition.Values[0] };
            }
            else if (condition.Operator == FilterConditionOperator.In)
            {
                value = condition.Values.ToArray();
            }
            return value;
        }

        /// <summary>
        /// By id, a DesignedHost gets null; otherwise the lookup goes to the service's registered
        /// extra items.
        /// </summary>
        protected override Task<DataItem> OnGetDataItemAsync(int id)
        {
            if (_mh is DesignedHost)
            {
                return Task.FromResult<DataItem>(null);
            }

            return _service.TryGetRegisteredExtraItemAsync(id);
        }

        /// <summary>
        /// Runs the full query path with Count 1, no continuation token, online defaulting to false
        /// and import-all off, and returns the first item or null.
        /// </summary>
        protected override async Task<DataItem> OnGetDataItemAsync(MobileQuery query, bool? online = null)
        {
            if (_mh is DesignedHost)
            {
                return null;
            }
            var data = await OnGetDataAsync(new GetDataRequest
            {
                Count = 1,
                Query = query,
            }, null,
            online ?? false,
            false,
            CancellationToken.None).ConfigureAwait(false);
            return data.Items.FirstOrDefault();
        }

        /// <summary>
        /// Returns an empty array of calls for every item.
        /// </summary>
        protected override Task<MobileCall[]> OnGetCallsAsync(bool? initial, int itemId)
        {
            return Task.FromResult(new MobileCall[0]);
        }

        ConvBase GetConverter(string objectName)
        {
            return _service.Factory.GetConverter(objectName);
        }

        /// <summary>
        /// Grows only, starting at 1 on the first BeginEditAsync of a non-persistent item, so ids
        /// in _cache are not reused within one instance.
        /// </summary>
        int SystemIdCounter { get; set; }
        private const string FieldId = "System.Id";

        /// <summary>
        /// Returns null when the id is not in the edit cache, for example after the edit was ended
        /// or cancelled.
        /// </summary>
        internal DataItem GetItem(int id)
        {
            _cache.TryGetValue(id, out var di);
            return di;
        }

        /// <summary>
        /// A key whose item still carries System.Id is an unsaved item being edited and is returned
        /// from the cache, or null if it is no longer there. Any other item is converted by the
        /// converter for its object name.
        /// </summary>
        internal async Task<DataItem> GetItemAsync(DataItemKey key)
        {
            var item = await _service.Application.GetDataItemKeyFromValueAsync(key).ConfigureAwait(false);
            if (!await item.IsDBNullAsync(FieldId).ConfigureAwait(false))
            {
                var id = await item.GetIntegerAsync(FieldId).ConfigureAwait(false);
                item = GetItem(id);
            }
            else
            {
                item = await ConvertToDataItemAsync(item).ConfigureAwait(false);
            }
            return item;
        }

        /// <summary>
        /// Holds non-persistent items from BeginEditAsync until EndEditAsync or CancelEditAsync,
        /// keyed by their System.Id.
        /// </summary>
        private readonly Dictionary<int, DataItem> _cache = new Dictionary<int, DataItem>();
        private Task<DataItem> ConvertToDataItemAsync(DataItem diKey)
        {
            return GetConverter(diKey.ObjectName).ToDataItemAsync(diKey);
        }

        /// <summary>
        /// For a non-persistent item, the id is set and cached before the converter's begin edit,
        /// so GetItemAsync can resolve the item while it is being edited. Persistent items get no
        /// id and are not cached.
        /// </summary>
        public async Task BeginEditAsync(DataItem item)
        {
            if (!item.IsPersistent)
            {
                var id = ++SystemIdCounter;
                await item[FieldId].SetValueAsync(id).ConfigureAwait(false);
                _cache[id] = item;
            }
            await GetConverter(item.ObjectName).InternalBeginEditAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the System.Id set in BeginEditAsync, so for a non-persistent item it relies on
        /// that call having run first.
        /// </summary>
        public async Task CancelEditAsync(DataItem item)
        {
            if (!item.IsPersistent)
            {
                var id = await item.GetIntegerAsync(FieldId).ConfigureAwait(false);
                _cache.Remove(id);
            }
            await GetConverter(item.ObjectName).InternalCancelEditAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the item from the cache and clears its System.Id before the converter ends the
        /// edit, so the temporary id is gone when the item is named and registered. The result is
        /// always success.
        /// </summary>
        public async Task<EndEditResult> EndEditAsync(DataItem item)
        {
            if (!item.IsPersistent)
            {
                var id = await item.GetIntegerAsync(FieldId).ConfigureAwait(false);
                _cache.Remove(id);
                await item[FieldId].SetValueAsync(null).ConfigureAwait(false);
            }
            var converter = GetConverter(item.ObjectName);
            await converter.InternalEndEditAsync(item).ConfigureAwait(false);
            // Named from its keys as a stored record is, so a list's header shows it.
            await item.GenerateNameAsync().ConfigureAwait(false);
            // Tested again after the converter's end edit, so registration and list notification
            // depend on the state the converter leaves the item in.
            if (!item.IsPersistent)
            {
                converter.Factory.Register(item);
                // The lists showing its object take it in when they are shown again.
                ListRefreshService.Instance.Notify(ListRefreshService.NotifyType.Added, item, false);
            }

            // Both new and existing items mark the service as having changes to save.
            _service.MarkSaveChanges();
            return new EndEditResult(true);
        }

        /// <summary>
        /// The converter removes the element from the model first; the item is then flagged
        /// deleted, non-persistent and synchronized. The id is read before that, and unregistering
        /// it from the service's extra items runs as a detached task with a five-second time span.
        /// </summary>
        public async Task DeleteAsync(DataItem item, string[] tokens)
        {
            await GetConverter(item.ObjectName).InternalDeleteAsync(item).ConfigureAwait(false);
            var id = item.Id;
            item.IsDeleted = true;
            item.IsPersistent = false;
            item.IsSynchronized = true;
            item.SynchronizationState = SynchronizationState.Synchronized;
            SmartDispatcher.RunDetachedTask(() => _service.UnregisterExtraItemAsync(id), TimeSpan.FromSeconds(5));

            _service.MarkSaveChanges();
        }

        public Task UndoAsync(DataItem item)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True only when the data context is a DataSourceViewModel whose persistent parameters
        /// report editing with persistent changes; any other context, null included, gives false.
        /// </summary>
        public async Task<bool> GetIsEditingAndHasPersistentChangesAsync(Object dataContext)
        {
            var ds = dataContext as DataSourceViewModel;
            if (ds != null && await ds.PersistentParameters.GetIsEditingAndHasPersistentChangesAsync().ConfigureAwait(false))
            {
                return true;
            }
            return false;
        }
    }
}
