/*
 * Describes one navigation target as a serializable model, built either from a MobileObject, whose
 * list views it copies, or from a chain of Relation links. The object the path ends on comes from
 * the group settings first, then the relation chain, then the first list view's query, and default
 * list view lookup falls back to that object. CreateQueryAsync folds the relation chain and the
 * parent data items into one MobileQuery. LevelUpAsync returns a serialized clone whose last
 * relation link is replaced by criteria built from given items.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    [DebuggerDisplay("NavigationPath: {Name}")]
    [DataContract]
    public class NavigationPath : IListViewsCollection, ITemplate
    {
        /// <summary>
        /// Backing store for ListViews. The getter swaps a null value for a new empty list, so
        /// readers never see null, even after null is assigned or a serializer leaves it unset.
        /// </summary>
        private List<MobileObjectListView> _listViews;

        public NavigationPath()
        {
        }

        /// <summary>
        /// ToList makes a new list holding the same list view objects, so adding or removing views
        /// here leaves the object's collection alone. Relation stays null, so GetProperties returns
        /// an empty list and GetFinalObjectInfo falls back to the group or the list views.
        /// </summary>
        public NavigationPath(MobileObject obj)
        {
            Name = obj.Name;
            tidDisplayName = obj.tidDisplayCollectionName;
            ListViews = obj.ListViews.ToList();
        }

        /// <summary>
        /// No list views are copied, so GetDefaultListView needs an app to reach one through the
        /// relation's final object.
        /// </summary>
        public NavigationPath(Relation rel)
        {
            Name = rel.Name;
            Relation = rel;
            tidDisplayName = rel.tidDisplayName;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsFromDataSource { get; set; } //default = false

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public Relation Relation { get; set; }

        [DataMember]
        public List<MobileObjectListView> ListViews
        {
            get => LazyInitializer.EnsureInitialized(ref _listViews, () => new System.Collections.Generic.List<MobileObjectListView>());
            set => _listViews = value;
        }

        [DataMember]
        public string DefaultListViewName { get; set; }

        [DataMember]
        public GroupConfiguration Group { get; set; }

        /// <summary>
        /// When ObjectName is set, GetFinalObjectInfo reports it ahead of the relation. GroupBy and
        /// Aggregates read as empty collections rather than null, using the same lazy rule as
        /// ListViews.
        /// </summary>
        [DataContract]
        public class GroupConfiguration
        {
            private List<PropertyJoin> _groupBy;
            private Dictionary<string, List<PropertyJoin>> _aggregates;

            [DataMember]
            public string ObjectName { get; set; }

            [DataMember]
            public string ParentPropertyName { get; set; }

            [DataMember]
            public List<PropertyJoin> GroupBy
            {
                get => LazyInitializer.EnsureInitialized(ref _groupBy, () => new List<PropertyJoin>());
                set => _groupBy = value;
            }

            [DataMember]
            public Dictionary<string, List<PropertyJoin>> Aggregates
            {
                get => LazyInitializer.EnsureInitialized(ref _aggregates, () => new Dictionary<string, List<PropertyJoin>>());
                set => _aggregates = value;
            }
        }

        [DataMember]
        public string DrillDownNavigationPath { get; set; }

        /// <summary>
        /// DefaultValue is only metadata; a new instance holds the enum's zero value until it is
        /// assigned.
        /// </summary>
        [DataMember, DefaultValue(DrillDownMode.Flattened)]
        public DrillDownMode DrillDownMode { get; set; } //default = Flattened

        [DataMember, DefaultValue(false)]
        public bool IsDrillDownLevelOrder { get; set; } //default = false

        [DataMember]
        public string DrillDownLevelPropertyName { get; set; }

        /// <summary>
        /// The path's own default list view (the named one, else the first). With app, a path
        /// without list views falls back to the default list view of its final object.
        /// </summary>
        public MobileObjectListView GetDefaultListView(MobileApplication app = null)
        {
            // A view named DefaultListViewName wins, then the first view; an empty list yields
            // null.
            var lv = ListViews.FirstOrDefault(l => l.Name == DefaultListViewName) ?? ListViews.FirstOrDefault();
            if (lv != null || app == null)
                return lv;
            // Reached only with an app and no views of its own. For example, Group.ObjectName "X"
            // gives X's default list view, or null when GetObject returns null.
            var final = GetFinalObjectInfo();
            return final?.Name == null ? null : app.GetObject(final.Name, false)?.GetDefaultListView();
        }

        public List<MobileObjectProperty> GetProperties(MobileApplication app)
        {
            return Relation?.GetProperties(app) ?? new List<MobileObjectProperty>();
        }

        public Relation.ObjectInfo GetFinalObjectInfo()
        {
            // Precedence is group object, then the relation's final object, then the first list
            // view's query object. The group case carries only a name, with no parameter name.
            if (Group?.ObjectName != null) return new Relation.ObjectInfo() { Name = Group?.ObjectName };
            var obj = Relation?.GetFinalObjectInfo();
            if (obj != null) return obj;
            return ListViews.FirstOrDefault()?.Query.ObjectName != null ? new Relation.ObjectInfo() { Name = ListViews.FirstOrDefault().Query.ObjectName } : null;
        }

        [DataMember, DefaultValue(false)]
        public bool IsAggregation { get; set; } //default = false

        [DataMember]
        public string DominatedBy { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsInverted { get; set; } //default = false

        [DataContract]
        public enum DeleteRuleMode
        {
            [EnumMember]
            Block = 0,

            [EnumMember]
            CascadeDelete = 1,

            [EnumMember]
            Ask = 2,

            [EnumMember]
            AskAndCascadeDelete = 3
        }

        [DataContract]
        public class DeleteRuleConfiguration
        {
            [DataMember]
            public DeleteRuleMode Mode { get; set; }

            [DataMember]
            public string tidMessage { get; set; }

            [DataMember]
            public bool ShowItems { get; set; }
        }

        [DataMember]
        public DeleteRuleConfiguration DeleteRule { get; set; }

        [DataContract]
        public enum CreateRuleMode
        {
            [EnumMember]
            Block = 0,

            [EnumMember]
            Ask = 1
        }

        [DataContract]
        public class CreateRuleConfiguration
        {
            [DataMember]
            public CreateRuleMode Mode { get; set; }

            [DataMember]
            public string tidMessage { get; set; }

            [DataMember]
            public bool ShowItems { get; set; }
        }

        [DataMember]
        public CreateRuleConfiguration CreateRule { get; set; }

        /// <summary>
        /// Cyclic means the relation leads back to the item's own object over the same key: the
        /// left join property names must match the right ones on the target, compared with
        /// ArraysEqual. For example, Node joined Id to Id on Node is cyclic at once; otherwise the
        /// target's sub-objects are searched. Relation and its Join must be set.
        /// </summary>
        internal bool IsCyclic(Runtime.DataItem di)
        {
            var app = di.MobileHost.Application;
            var startObjectName = di.ObjectName;
            var startJoin = Relation.Join;
            var startProperties = startJoin.PropertyJoins.Select(p => p.LeftPropertyName).ToArray();
            var testProperties = startJoin.PropertyJoins.Select(p => p.RightPropertyName).ToArray();
            var testObjectName = startJoin.RightObjectName;
            if (startObjectName == testObjectName && startProperties.ArraysEqual(testProperties)) return true;
            var MobileObject = app.GetObject(testObjectName, false);
            return IsCyclic_CheckSubObjects(startObjectName, startProperties, MobileObject, testProperties);
        }

        /// <summary>
        /// Depth-first over sub-objects. Each test property name is mapped through PropertyBinding,
        /// and unbound names are dropped, so [A, B] with {A: X} becomes [X]. A sub-object matching
        /// the start name and properties returns true; otherwise its own sub-objects are tried with
        /// the mapped names.
        /// </summary>
        private static bool IsCyclic_CheckSubObjects(string startObjectName, string[] startProperties, MobileObject testObject, string[] testProperties)
        {
            for (var i = 0; i < testObject.SubObjects.Count; i++)
            {
                var sobj = testObject.SubObjects[i];
                var sobjTestProperties = testProperties.Where(p => sobj.PropertyBinding.ContainsKey(p)).Select(p => sobj.PropertyBinding[p]).ToArray();
                if (startObjectName == sobj.Object.Name && startProperties.ArraysEqual(sobjTestProperties)) return true;
                if (IsCyclic_CheckSubObjects(startObjectName, startProperties, sobj.Object, sobjTestProperties)) return true;
            }

            return false;
        }

        public List<MobileParameter> GetParameters()
        {
            List<MobileParameter> parameters = new List<MobileParameter>();
            if (Relation != null)
                parameters.AddRange(Relation.GetParameters());
            foreach (MobileObjectListView listView in ListViews)
                parameters.AddRange(listView.GetParameters());
            // DistinctBy keeps the first parameter of each name, so relation parameters win over
            // list view ones.
            return parameters.DistinctBy(item => item.Name).ToList();
        }

        public async Task<NavigationPath> LevelUpAsync(List<Runtime.DataItem> list)
        {
            // Needs at least two relation links and one item. The result is null otherwise, and
            // also when no item yields a condition. The work is done on a serialized clone, so
            // this path stays unchanged.
            if (Relation?.FurtherRelation != null && list.Count > 0)
            {
                var np = this.CloneUsingSerialization();
                var r = np.Relation;
                // For links R1, R2, R3, the loop stops with r at R2 and rel at R3.
                while (r.FurtherRelation.FurtherRelation != null)
                    r = r.FurtherRelation;
                var rel = r.FurtherRelation;
                var pjs = rel.Join.PropertyJoins;
                var condGroup = new Filter() { Type = FilterType.Or };
                foreach (var di in list)
                {
                    // Each item gets one AND group: every join's left property must equal the
                    // item's serialized value of the right property. Properties the item lacks are
                    // skipped.
                    var conds = new Filter() { Type = FilterType.And };
                    foreach (var pj in pjs)
                    {
                        var prop = di.GetProperty(pj.RightPropertyName, false);
                        if (prop != null)
                            conds.Conditions.Add(new FilterCondition(pj.LeftPropertyName, await prop.GetSerializedValueAsync(null).ConfigureAwait(false)));
                    }
                    if (conds.Conditions.Count > 0)
                        condGroup.Filters.Add(conds);
                }
                // The OR of the item groups is ANDed into R2's join criteria and R3 is dropped, so
                // the clone ends at R2.
                if (condGroup.Filters.Count > 0)
                {
                    condGroup.Compress();
                    r.FurtherRelation = null;
                    r.Join.Criteria = Filter.Combine(FilterType.And, r.Join.Criteria, condGroup);
                    return np;
                }
            }
            return null;
        }

        public string TemplateKey
        {
            // The escaped Name serves as the key and IsTemplateKeyEqual reverses the escaping: "a
            // b" becomes "a%20b" and compares equal, case-sensitively. A null Name throws.
            get => Uri.EscapeDataString(Name);
        }

        public bool IsTemplateKeyEqual(string key)
        {
            return Uri.UnescapeDataString(key) == Name;
        }

        [DataMember]
        public MobileObjectViewType? DefaultViewType { get; set; }

        [DataMember]
        public string DefaultViewName { get; set; }

        public class ObjectLinkInfo
        {
            public string PropertyName { get; set; }
            public bool IsMultiSelect { get; set; }
        }

        public ObjectLinkInfo GetRightObjectLinkPropertyName(MobileApplication app, string parentObjectName)
        {
            // Qualifies only for a one-to-many relation with exactly one property join whose right
            // property is a linkable reference listing parentObjectName. Every other case returns
            // null.
            if (Relation != null && Relation.IsOneToMany && Relation.Join != null && Relation.Join.PropertyJoins.Count == 1)
            {
                var rightProp = app.GetObject(Relation.Join.RightObjectName, false)?.GetProperty(Relation.Join.PropertyJoins[0].RightPropertyName, false);
                if (rightProp != null
                    && rightProp.IsReference
                    && rightProp.ReferenceInfo.AllowLink
                    && rightProp.ReferenceInfo.ReferencedObjects.FirstOrDefault(ro => ro.ObjectName == parentObjectName) != null)
                    return new ObjectLinkInfo() { PropertyName = rightProp.Name, IsMultiSelect = rightProp.ReferenceInfo.IsMultiSelect };
            }
            return null;
        }

        public Task<MobileQuery> CreateQueryAsync(Runtime.DataItem parent, Filter criteria = null, List<MobileJoin> joins = null)
        {
            return CreateQueryAsync(new Runtime.DataItem[] { parent }, criteria, joins);
        }

        /// <summary>
        /// Builds a query over the chain's final object; Relation must be set. The first link's
        /// join becomes one filter per parent, ORed together, so the query matches rows related to
        /// any parent.
        /// </summary>
        public async Task<MobileQuery> CreateQueryAsync(Runtime.DataItem[] parents, Filter criteria = null, List<MobileJoin> joins = null)
        {
            var rel = Relation;
            var objInfo = Relation.GetFinalObjectInfo();
            var mq = new MobileQuery()
            {
                ObjectName = objInfo.Name,
                ObjectNameParameterName = objInfo.ParameterName
            };
            var relJoins = new System.Collections.Generic.List<MobileJoin>();
            // The parent join is inverted only on a single-link inverted path; longer chains use
            // NotExists below.
            var isJoinToParentInverted = IsInverted && rel.FurtherRelation == null;

            string prevAlias = null;
            Filter join = null;
            if (rel.Join != null)
            {
                prevAlias = rel.Join.Alias;
                List<Filter> joins2 = new List<Filter>();
                foreach (var item0 in parents)
                    joins2.Add(await Filter.CreateJoinAsync(item0, rel.Join, isJoinToParentInverted).ConfigureAwait(false));
                join = Filter.Combine(FilterType.Or, joins2.ToArray());
                relJoins.AddRange(rel.Join.Joins);
            }
            if (rel.FurtherRelation != null)
            {
                rel = rel.FurtherRelation;
                // Trace for R1, R2. The inverted copy of R2's join gets R1's alias, R1's inner
                // joins and the parent filter. R2's alias becomes the query alias, and R2's own
                // criteria become the remaining top-level filter.
                while (rel != null)
                {
                    var inverted = rel.Join.CloneInverted();
                    inverted.Alias = prevAlias;
                    prevAlias = rel.Join.Alias;
                    var invertedJoins = inverted.Joins.ToList();
                    inverted.Joins.Clear();
                    inverted.Joins.AddRange(relJoins);
                    inverted.Joins.AddRange(invertedJoins);
                    inverted.Criteria = join;
                    join = rel.Join.Criteria;
                    relJoins.Clear();
                    relJoins.Add(inverted);
                    relJoins.AddRange(rel.Join.Joins);
                    rel = rel.FurtherRelation;
                }
                if (IsInverted)
                    relJoins.First().Type = MobileJoinType.NotExists;
            }
            mq.Alias = prevAlias;
            mq.Joins.Clear();
            if (joins != null)
                mq.Joins.AddRange(joins);
            // Caller joins precede relation joins, and caller criteria are ANDed with the
            // remaining filter.
            mq.Joins.AddRange(relJoins);
            mq.Criteria = Filter.Combine(FilterType.And, criteria, join);
            return mq;
        }

        /// <summary>
        /// Message ids in DeleteRule and CreateRule are not passed through map.
        /// </summary>
        public void ChangeTranslationId(Func<string, string> map) {
            tidDisplayName = map(tidDisplayName);
            foreach (var listView in ListViews)
                listView.ChangeTranslationId(map);
        }
    }
}
