/*
 * Builds lookup maps from the application's object and property definitions that say which
 * calculated properties must be recomputed when a given source property or object changes, then
 * uses them to invalidate cached data items. The constructor calls Fill once.
 * InvokeTriggerAfterPropertiesChange looks up the changed property ids, and the item's object id
 * when the object count changed, and hands the matching entries to InvalidateBy. InvalidateBy
 * merges them and invalidates targets on the same item, on cached items of another object, or on
 * parent items reached through navigation paths. Persistent aggregates get a new per-property
 * invalidate timestamp, kept in memory or through the database synchronizer. Targets that need a
 * fresh query are invalidated again in a detached task once the source item is synchronized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Holds the dependency maps for one application, and triggers invalidation of cached data
    /// items when their source properties change.
    /// </summary>
    public class SchemaCache
    {
        /// <summary>
        /// Per-property invalidate counters, used only when no DatabaseSynchronizer was supplied,
        /// and guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<int, long> _invalidateTimestamps = new Dictionary<int, long>();

        /// <summary>
        /// Keys are source property ids. Each entry lists the aggregate properties that depend on
        /// that property, either on the same object or through a navigation path. Fill replaces
        /// this map as a whole.
        /// </summary>
        private Dictionary<int, InvalidateCalculatedAggregateInfo> _mapInvalidateCalculatedAggregate = new Dictionary<int, InvalidateCalculatedAggregateInfo>();
        /// <summary>
        /// Keys are object ids. Each entry lists aggregates without init parameters whose path ends
        /// at that object. It is read only when the object count changed.
        /// </summary>
        private Dictionary<int, InvalidateCalculatedAggregateInfo> _mapInvalidateCalculatedAggregateObject = new Dictionary<int, InvalidateCalculatedAggregateInfo>();
        /// <summary>
        /// Keys are object ids. Each entry lists pure-virtual reference properties with
        /// SelectFirstAsDefault that name that object. It is read only when the object count
        /// changed.
        /// </summary>
        private Dictionary<int, InvalidateCalculatedAggregateInfo> _mapInvalidateDictionaryObject = new Dictionary<int, InvalidateCalculatedAggregateInfo>();

        /// <summary>
        /// Optional: when null, invalidate timestamps come from the in-memory counters instead.
        /// </summary>
        private readonly DatabaseSynchronizer _dataSync;

        private ApplicationService Service { get; }
        private MobileApplication Application => Service.Application;

        /// <summary>
        /// Service must be assigned before Fill runs, because Application is read through Service.
        /// </summary>
        public SchemaCache(ApplicationService service, DatabaseSynchronizer dataSync = null)
        {
            _dataSync = dataSync;
            Service   = service;
            Fill(Application);
        }

        /// <summary>
        /// Scans every property of every object and fills local dictionaries, which replace the
        /// three fields only after the whole scan. Properties with id 0, and aggregates whose path
        /// or final object cannot be resolved, add no entries.
        /// </summary>
        private void Fill(MobileApplication app)
        {
            Dictionary<int, InvalidateCalculatedAggregateInfo> mapInvalidateDictionaryObject        = new Dictionary<int, InvalidateCalculatedAggregateInfo>();
            Dictionary<int, InvalidateCalculatedAggregateInfo> mapInvalidateCalculatedAggregateObject = new Dictionary<int, InvalidateCalculatedAggregateInfo>();
            Dictionary<int, InvalidateCalculatedAggregateInfo> mapInvalidateCalculatedAggregate       = new Dictionary<int, InvalidateCalculatedAggregateInfo>();

            foreach (MobileObject mo in app.Objects)
            {
                foreach (MobileObjectProperty mop in mo.Properties)
                {
                    int propDstId = mop.PropertyId;
                    // A property id of 0 is never used as a key or target, so the property is
                    // skipped entirely.
                    if (0 == propDstId)
                    {
                        continue;
                    }

                    if (mop.CalculationDefinition?.IsAggregate == true)
                    {
                        NavigationPath path = mo.GetNavigationPath(mop.CalculationDefinition.AggregatePath);
                        // The continue here also skips the pure-virtual reference check further
                        // down for this property.
                        if (null == path)
                        {
                            continue;
                        }

                        // find aggregate properties in navigation path
                        foreach (MobileObjectProperty mop2 in path.GetProperties(app))
                        {
                            int propSrcId = mop2.PropertyId;
                            if (0 == propSrcId)
                            {
                                continue;
                            }

                            InvalidateCalculatedAggregateInfo propInfo = mapInvalidateCalculatedAggregate.GetValueOrCreateNew(propSrcId);
                            // A source property declared on this object recalculates the aggregate
                            // on the changed item itself. A property reached through the path
                            // recalculates it on the parent item found via that path.
                            if (mo.Properties.Contains(mop2))
                            {
                                propInfo.AddOnObject(propDstId);
                            }
                            else
                            {
                                propInfo.AddOnRelation(propDstId, path);
                            }
                        }

                        // get last object from nav path and test for filters parameters
                        MobileObject finalObject = app.GetObject(path.GetFinalObjectInfo()?.Name, false);
                        // If the path's final object is not found, no count or init-parameter
                        // entries are added, and the reference check below is skipped too.
                        if (null == finalObject)
                        {
                            continue;
                        }
                        string[] initParams = mop.CalculationDefinition.GetAggregateInitParameters();
                        // Without init parameters, the aggregate depends only on how many
                        // final-object items exist, so it is keyed by object id. With parameters,
                        // each parameter name is resolved to a final-object property, and changing
                        // that property invalidates via the path. Names that do not resolve are
                        // ignored.
                        if (0 == initParams.Length)
                        {
                            InvalidateCalculatedAggregateInfo finalObjectInfo = mapInvalidateCalculatedAggregateObject.GetValueOrCreateNew(finalObject.ObjectId);
                            finalObjectInfo.AddOnRelation(propDstId, path);
                        }
                        else
                        {
                            foreach (string initParam in initParams)
                            {
                                int initPropSrcId = finalObject.GetProperty(initParam, false)?.PropertyId ?? 0;
                                if (0 != initPropSrcId)
                                {
                                    InvalidateCalculatedAggregateInfo propInfo = mapInvalidateCalculatedAggregate.GetValueOrCreateNew(initPropSrcId);
                                    propInfo.AddOnRelation(propDstId, path);
                                }
                            }
                        }
                    }

                    // A pure-virtual reference that selects its first item by default depends on
                    // the items of each referenced object. Each referenced object that can be
                    // found maps to this property.
                    if (mop.IsReference && mop.IsPureVirtual)
                    {
                        MobileObjectProperty.ReferenceMetadata refInfo = mop.ReferenceInfo;
                        // calculated properties
                        if (refInfo.SelectFirstAsDefault)
                        {
                            foreach (MobileObjectProperty.ReferenceMetadata.ReferencedObject objInfo in refInfo.ReferencedObjects)
                            {
                                MobileObject referencedObject = app.GetObject(objInfo.ObjectName, false);
                                if (null != referencedObject)
                                {
                                    mapInvalidateDictionaryObject.GetValueOrCreateNew(referencedObject.ObjectId).AddOnProperty(propDstId);
                                }
                            }
                        }
                    }
                }
            }

            _mapInvalidateCalculatedAggregateObject = mapInvalidateCalculatedAggregateObject;
            _mapInvalidateCalculatedAggregate       = mapInvalidateCalculatedAggregate;
            _mapInvalidateDictionaryObject          = mapInvalidateDictionaryObject;
        }

        /// <summary>
        /// Returns one more than the property's last timestamp. In memory, a first call for a
        /// property gives 1. With a synchronizer, the stored value is read and then written back
        /// plus one, so a stored 41 becomes and returns 42.
        /// </summary>
        private async Task<long> GetNextInvalidateTimestampAsync(int propId)
        {
            if (null == _dataSync)
            {
                lock (_invalidateTimestamps)
                {
                    // TryGetValue leaves ts at 0 when the property has no entry yet, so the first
                    // increment yields 1.
                    _invalidateTimestamps.TryGetValue(propId, out long ts);
                    ts++;
                    _invalidateTimestamps[propId] = ts;
                    return ts;
                }
            }

            long timeStampSrc = await _dataSync.GetInvalidateTimestampAsync(propId, 0).ConfigureAwait(false);
            long timeStamp    = timeStampSrc + 1;
            await _dataSync.SetInvalidateTimestampAsync(timeStamp, propId, 0).ConfigureAwait(false);
            return timeStamp;
        }

        /// <summary>
        /// Collects map entries for the changed properties and passes them to InvalidateBy. An
        /// empty collection returns at once. InvalidateBy is async void, so this method returns
        /// before invalidation finishes, and errors go to the host's exception display rather than
        /// to the caller.
        /// </summary>
        public void InvokeTriggerAfterPropertiesChange(IReadOnlyCollection<DataItemProperty> srcProperties, DataItem originalItem = null, bool objectCountChanged = false)
        {
            if (0 == srcProperties.Count)
            {
                return;
            }

            List<InvalidateCalculatedAggregateInfo> listInfo = new List<InvalidateCalculatedAggregateInfo>();
            DataItem                                diSource = null;

            // calculated aggregate
            foreach (DataItemProperty p in srcProperties)
            {
                // Keeps the first non-null DataItem as the source. Later properties are only
                // looked up by property id.
                if (null == diSource)
                {
                    diSource = p.DataItem;
                }

                int propId = p.Metadata.PropertyId;
                if (_mapInvalidateCalculatedAggregate.TryGetValue(propId, out InvalidateCalculatedAggregateInfo pi))
                {
                    listInfo.Add(pi);
                }
            }

            // If no property carried an item, nothing is invalidated, even when map entries were
            // found.
            if (null == diSource)
            {
                return;
            }

            // Adding or removing an item affects counts and default-first references, so object-id
            // entries are added only in this case.
            if (objectCountChanged)
            {
                if (_mapInvalidateCalculatedAggregateObject.TryGetValue(diSource.MobileObject.ObjectId, out InvalidateCalculatedAggregateInfo oi))
                {
                    listInfo.Add(oi);
                }
                if (_mapInvalidateDictionaryObject.TryGetValue(diSource.MobileObject.ObjectId, out oi))
                {
                    listInfo.Add(oi);
                }
            }

            InvalidateCalculatedAggregateInfo.InvalidateBy(this, diSource, listInfo, originalItem);
        }

        /// <summary>
        /// Collects, for one source key, the destination property ids to invalidate: on the same
        /// item, on cached items of their own object, and per navigation path on parent items.
        /// Lists are created on first use, and id 0 and duplicates are rejected.
        /// </summary>
        private class InvalidateCalculatedAggregateInfo
        {
            private          List<int>                                                _propsOnObject;
            private          List<int>                                                _props;
            private          Dictionary<NavigationPath, List<int>> _propsOnRelation;

            public void AddOnObject(int dstPropId)
            {
                if (0 == dstPropId)
                {
                    return;
                }
                _propsOnObject = _propsOnObject ?? new List<int>();
                if (!_propsOnObject.Contains(dstPropId))
                {
                    _propsOnObject.Add(dstPropId);
                }
            }

            public void AddOnProperty(int dstPropId)
            {
                if (0 == dstPropId)
                {
                    return;
                }
                _props = _props ?? new List<int>();
                if (!_props.Contains(dstPropId))
                {
                    _props.Add(dstPropId);
                }
            }

            /// <summary>
            /// Groups targets by NavigationPath, so targets sharing a path reuse one list and one
            /// parent lookup later.
            /// </summary>
            internal void AddOnRelation(int dstPropId, NavigationPath np)
            {
                if (0 == dstPropId)
                {
                    return;
                }
                _propsOnRelation = _propsOnRelation ?? new Dictionary<NavigationPath, List<int>>();
                List<int> list = _propsOnRelation.GetValueOrCreateNew(np);
                if (!list.Contains(dstPropId))
                {
                    list.Add(dstPropId);
                }
            }

            /// <summary>
            /// Merges the given entries, then invalidates same-item targets, then external
            /// properties, then relation targets. Every exception inside the try block is caught
            /// and shown through the host's task service instead of propagating.
            /// </summary>
            internal static async void InvalidateBy(SchemaCache schemaCache, DataItem di, List<InvalidateCalculatedAggregateInfo> list, DataItem originalItem = null)
            {
                MobileApplication  app     = schemaCache.Application;
                MobileHost         mh      = schemaCache.Service.MobileHost;
                DataItemCache      diCache = schemaCache.Service.DataItemCache;
                try
                {
                    if (null == di || 0 == list.Count)
                    {
                        return;
                    }

                    List<int> propsOnObject       = new List<int>();
                    List<int> invProperties       = new List<int>();
                    // The merged lists can hold duplicates across entries. They are removed with
                    // Distinct where each list is iterated.
                    Dictionary<NavigationPath, List<int>> invRelation = new Dictionary<NavigationPath, List<int>>();
                    foreach (InvalidateCalculatedAggregateInfo info in list)
                    {
                        if (null != info._propsOnObject)
                        {
                            propsOnObject.AddRange(info._propsOnObject);
                        }
                        if (null != info._props)
                        {
                            invProperties.AddRange(info._props);
                        }
                        if (null != info._propsOnRelation)
                        {
                            foreach (NavigationPath inp in info._propsOnRelation.Keys)
                            {
                                invRelation.GetValueOrCreateNew(inp).AddRange(info._propsOnRelation[inp]);
                            }
                        }
                    }

                    // An item with Id 0 is not treated as a source. That turns off every
                    // wait-for-sync return and the detached re-invalidation at the end.
                    DataItem                        diSource           = di.Id == 0 ? null : di;
                    List<DataItemProperty> listWaitInvalidate = new List<DataItemProperty>();
                    // same object
                    foreach (int propId in propsOnObject.Distinct())
                    {
                        // No source is passed here, so same-item targets are never queued for the
                        // later wait.
                        await InvalidateAsync(schemaCache, di, propId).ConfigureAwait(false);
                    }
                    // external property
                    foreach (int propId in invProperties.Distinct())
                    {
                        // External targets are invalidated on every cached item of the object that
                        // owns the property. forceWaitForSync queues each of them whenever a
                        // source is set.
                        Metadata.Property propInfo = app.Metadata.GetProperty(propId);
                        if (null != propInfo)
                        {
                            foreach (DataItem diChild in diCache.GetDataItemsByObjectName(propInfo.Object.Name))
                            {
                                DataItemProperty waitItemCount = await InvalidateAsync(schemaCache, diChild, propId, diSource, true).ConfigureAwait(false);
                                if (null != waitItemCount)
                                {
                                    listWaitInvalidate.Add(waitItemCount);
                                }
                            }
                        }
                    }
                    // relation
                    foreach (NavigationPath np in invRelation.Keys)
                    {
                        // If any target on this path is persistent, testOnline allows a second
                        // parent lookup with the default last argument when the first lookup finds
                        // nothing.
                        List<int> listRel = invRelation[np].Distinct().ToList();
                        bool      testOnline     = false;
                        foreach (int propDstId in listRel)
                        {
                            if (app.Metadata.GetProperty(propDstId)?.MobileObjectProperty.IsPersistent == true)
                            {
                                testOnline = true;
                                break;
                            }
                        }

                        // The parent object comes from the left side of the path's relation join,
                        // and is null when the path has no relation or join.
                        string parentObjectName = np.Relation?.Join?.LeftObjectName;
                        // For paths with parameters no parent lookup is done. Every cached item of
                        // the parent object is invalidated instead.
                        if (np.GetParameters().Count > 0)
                        {
                            foreach (DataItem diParent in diCache.GetDataItemsByObjectName(parentObjectName))
                            {
                                foreach (int propDstId in listRel)
                                {
                                    DataItemProperty waitItemCount = await InvalidateAsync(schemaCache, diParent, propDstId, diSource).ConfigureAwait(false);
                                    if (null != waitItemCount)
                                    {
                                        listWaitInvalidate.Add(waitItemCount);
                                    }
                                }
                            }
                        }
                        else
                        {
                            DataItem diParent = await mh.Data.GetParentAsync(di, np, false).ConfigureAwait(false);
                            if (null == diParent && testOnline)
                            {
                                diParent = await mh.Data.GetParentAsync(di, np).ConfigureAwait(false);
                            }
                            if (null != diParent)
                            {
                                foreach (int propDstId in listRel)
                                {
                                    DataItemProperty waitItemCount = await InvalidateAsync(schemaCache, diParent, propDstId, diSource).ConfigureAwait(false);
                                    if (null != waitItemCount)
                                    {
                                        listWaitInvalidate.Add(waitItemCount);
                                    }
                                }
                            }
                            else
                            {
                                // When no parent was found, cached parent items are invalidated
                                // only for virtual, singleton, or system Settings or Navigator
                                // objects.
                                MobileObject mo = app.GetObject(parentObjectName, false);
                                if (null != mo
                                    && (mo.IsVirtual || mo.IsSingleton
                                        || (mo.IsSystem
                                            && (MobileSystemObjectName.Settings == mo.SystemName
                                                || MobileSystemObjectName.Navigator == mo.SystemName))))
                                {
                                    foreach (DataItem itemParent in diCache.GetDataItemsByObjectName(parentObjectName))
                                    {
                                        foreach (int propDstId in listRel)
                                        {
                                            DataItemProperty waitItemCount = await InvalidateAsync(schemaCache, itemParent, propDstId, diSource).ConfigureAwait(false);
                                            if (null != waitItemCount)
                                            {
                                                listWaitInvalidate.Add(waitItemCount);
                                            }
                                        }
                                    }
                                }
                            }

                            // original
                            if (null != originalItem)
                            {
                                // The original item's parent is also invalidated unless it is the
                                // same instance as the new parent, so a change of parent updates
                                // both the old and the new one.
                                DataItem diOriginalParent = await mh.Data.GetParentAsync(originalItem, np, false).ConfigureAwait(false);
                                if (null == diOriginalParent && testOnline)
                                {
                                    diOriginalParent = await mh.Data.GetParentAsync(originalItem, np).ConfigureAwait(false);
                                }
                                if (null != diOriginalParent && !ReferenceEquals(diOriginalParent, diParent))
                                {
                                    foreach (int propDstId in listRel)
                                    {
                                        DataItemProperty waitItemCount = await InvalidateAsync(schemaCache, diOriginalParent, propDstId, diSource).ConfigureAwait(false);
                                        if (null != waitItemCount)
                                        {
                                            listWaitInvalidate.Add(waitItemCount);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // wait for sql update
                    if (null != diSource && 0 < listWaitInvalidate.Count)
                    {
                        // Reloads the source item from the cache by id and waits for its
                        // synchronization. It then forces a query-based aggregate on each queued
                        // property that has subscriptions, and invalidates all queued properties
                        // again.
                        SmartDispatcher.RunDetachedTask(
                            async () =>
                            {
                                DataItem diInSql = await diCache.GetDataItemAsync(diSource.Id, false).ConfigureAwait(false);
                                // If the source item is not in the cache, a completed task is
                                // awaited and the queued properties are invalidated at once.
                                await (diInSql?.WhenSynchronized(TimeSpan.FromSeconds(30)) ?? Task.CompletedTask).ConfigureAwait(false);
                                foreach (DataItemProperty waitDip in listWaitInvalidate)
                                {
                                    DataItemProperty.AggregateSubscriptionItems subscriptions = waitDip.AggregateSubscriptions;
                                    if (null != subscriptions)
                                    {
                                        subscriptions.ForceQueryAggregate = true;
                                    }
                                    waitDip.InvalidateCalculatedValue(false);
                                }
                            });
                    }
                }
                catch (Exception e)
                {
                    mh.Task.ShowException(e);
                }
            }

            /// <summary>
            /// Invalidates one property on one item and returns that property when the caller must
            /// invalidate it again after sync; otherwise it returns null. An unknown property id,
            /// or an item lacking the property, returns null without doing anything.
            /// </summary>
            private static async Task<DataItemProperty> InvalidateAsync(SchemaCache schemaCache, DataItem di, int propId, DataItem diSource = null, bool forceWaitForSync = false)
            {
                MobileApplication app        = schemaCache.Application;
                DataItemCache     diCache    = schemaCache.Service.DataItemCache;
                Metadata.Property propInfo   = app.Metadata.GetProperty(propId);
                if (null == propInfo)
                {
                    return null;
                }
                if (null != di)
                {
                    DataItemProperty prop = di.GetProperty(propInfo.Name, false);
                    if (null == prop)
                    {
                        return null;
                    }

                    // Only persistent calculated aggregates get a new timestamp, stored for this
                    // item id and property id.
                    if (prop.Metadata.IsPersistent && prop.Metadata.IsCalculated && prop.Metadata.CalculationDefinition.IsAggregate)
                    {
                        long ts = await schemaCache.GetNextInvalidateTimestampAsync(propId).ConfigureAwait(false);
                        diCache.SetInvalidateTimestamp(di.Id, prop.Metadata.PropertyId, ts);
                    }

                    prop.InvalidateCalculatedValue(false);

                    // check if item count need wait
                    if (null != diSource
                        && (forceWaitForSync
                            || (prop.Metadata.IsCount || di.MobileObject.GetUseQueryAggregate(app, prop.Metadata.CalculationDefinition)))
                    )
                    {
                        // The property is returned when a source is set and either the wait is
                        // forced, the property is a count, or its object uses a query aggregate
                        // for this calculation.
                        return prop;
                    }
                }
                else
                {
                    // Without an item, every cached value of the property is invalidated by object
                    // and property name under one new timestamp.
                    long ts = await schemaCache.GetNextInvalidateTimestampAsync(propId).ConfigureAwait(false);
                    diCache.InvalidateCalculatedValues(propInfo.Object.Name, propInfo.Name, ts);
                }

                return null;
            }
        }
    }
}
