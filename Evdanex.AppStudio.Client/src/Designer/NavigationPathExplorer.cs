/*
 * Enumerates candidate navigation paths between two objects of the designed application and
 * returns them in pages with a resumable continuation token. BuildCache first turns the
 * application's navigation paths and single-property references into a join graph. It registers
 * each new join together with its inverted clone and any joins derived from joins that share a
 * left side, keyed by MobileJoinEx.Key. FindAsync then walks that graph depth by depth, stepping
 * an odometer-style PathItem array through IncrementPath and filtering each combination with
 * IsValid. Each accepted path is also stored by name so GetItem can return it later, and
 * ClearCache forces the graph to be rebuilt on the next search.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer
{
    public class NavigationPathExplorer
    {
        /// <summary>
        /// Supplies DesignedApplication, whose objects are read while BuildCache builds the graph.
        /// </summary>
        private readonly DesignerService _service;
        /// <summary>
        /// Non-null once BuildCache has finished, and ClearCache resets it to null to force a
        /// rebuild. Holds the sorted names of objects that have outgoing joins.
        /// </summary>
        private List<string> _relObjects;

        /// <summary>
        /// Every registered join by its MobileJoinEx.Key, so a join with the same sides and
        /// property pairs is registered only once.
        /// </summary>
        private Dictionary<string, MobileJoin> _knownRelations;
        /// <summary>
        /// Joins grouped by MobileJoinEx.KeyLeft, that is by left object plus left properties.
        /// Joins in one group share a left side and are combined into derived joins.
        /// </summary>
        private Dictionary<string, List<MobileJoin>> _knownPartialRelations;
        /// <summary>
        /// Outgoing joins per left object name; these lists are the choices a PathItem iterates
        /// over. A list is created only when a join is added to it, so none is empty.
        /// </summary>
        private Dictionary<string, List<MobileJoin>> _relations;

        /// <summary>
        /// Paths returned by FindAsync, keyed by DiscoveredNavigationPath.Name, for later lookup
        /// through GetItem; access is guarded by locking on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, DiscoveredNavigationPath> _results = new Dictionary<string, DiscoveredNavigationPath>();
        private readonly object _lockCache = new object();

        /// <summary>
        /// Search criteria copied in by FindAsync and read by IncrementPath and IsValid during the
        /// enumeration.
        /// </summary>
        private string _sourceObjectName;
        private string _sourcePropertyName;
        private string[] _innerObjectNames;
        private string _destinationObjectName;

        // ---------------------------------- classes ---------------------------

        private class PathItem
        {
            /// <summary>
            /// One step of a path: the object the step starts from, and which of that object's
            /// outgoing joins (JoinList[JoinIndex]) is taken.
            /// </summary>
            public string ObjectName { get; set; }
            public int JoinIndex { get; set; }
            public List<MobileJoin> JoinList { get; set; }
        }

        /// <summary>
        /// Resume point serialized into the continuation token. Deep is the path length to continue
        /// with; ObjectNames and JoinIndexes, when present, give the path last returned at that
        /// length.
        /// </summary>
        [DataContract]
        public class State
        {
            [DataMember]
            public int Deep { get; set; }
            [DataMember]
            public string[] ObjectNames { get; set; }
            [DataMember]
            public int[] JoinIndexes { get; set; }
        }

        public class FindResult
        {
            /// <summary>
            /// When a page limit applies, Items holds at most maxPageCount paths. ContinuationToken
            /// stays null once every depth has been searched without a result.
            /// </summary>
            public List<DiscoveredNavigationPath> Items { get; set; } = new List<DiscoveredNavigationPath>();
            public string ContinuationToken { get; set; }
        }

        // ---------------------------------- ctor ------------------------------

        public NavigationPathExplorer(DesignerService service)
        {
            _service = service;
        }

        // ---------------------------------- find ------------------------------

        internal async Task<FindResult> FindAsync(string sourceObjectName, string sourcePropertyName, string[] innerObjectNames, string destinationObjectName, int maxPageCount, string continuationToken)
        {
            // Runs before the criteria are used, since the walk reads _relations; it returns at
            // once when the graph is already built.
            BuildCache();

            _sourceObjectName = sourceObjectName;
            _sourcePropertyName = sourcePropertyName;
            _innerObjectNames = innerObjectNames;
            _destinationObjectName = destinationObjectName;

            var result = new FindResult();

            // Path length to start from: 1 on a fresh search, or the depth saved in the token.
            int minDeep = 1;
            State state = null;

            if (continuationToken != null)
            {
                state = await DataCryptor.DeserializeAsync<State>(continuationToken).ConfigureAwait(false);
                minDeep = state.Deep;
            }

            // Search up to four joins, or more when needed so each inner object can have its own
            // step: five inner names give maxDeep 6.
            int maxDeep = 4;
            if ((innerObjectNames?.Length ?? 0) > 0)
            {
                maxDeep = Math.Max(maxDeep, innerObjectNames.Length + 1);
            }

            for (int deep = minDeep; deep <= maxDeep; deep++)
            {
                PathItem[] path = new PathItem[deep];

                // Rebuilds the last returned path so the following IncrementPath moves past it and
                // the next page does not repeat that item. The state is consumed once, so deeper
                // lengths start from their first combination.
                if (state?.ObjectNames != null)
                {
                    for (int i = 0; i < deep; i++)
                    {
                        string objectName = state.ObjectNames[i];
                        path[i] = new PathItem() { ObjectName = objectName, JoinIndex = state.JoinIndexes[i], JoinList = _relations[objectName] };
                    }

                    state = null;
                }

                // IncrementPath yields each combination of join choices for this length, starting
                // at the source object; false ends this length.
                while (IncrementPath(path))
                {
                    if (IsValid(path))
                    {
                        DiscoveredNavigationPath rp = Find_CreatePath(destinationObjectName, path);

                        result.Items.Add(rp);
                        lock (_results)
                        {
                            _results[rp.Name] = rp;
                        }

                        // A negative maxPageCount means no limit. When the page fills, the current
                        // path is saved so the next call resumes right after it at the same depth.
                        if (maxPageCount >= 0 && result.Items.Count >= maxPageCount)
                        {
                            state = new State() { Deep = deep, ObjectNames = path.Select(p => p.ObjectName).ToArray(), JoinIndexes = path.Select(p => p.JoinIndex).ToArray() };
                            result.ContinuationToken = await DataCryptor.SerializeToBase64Async(state, compress: true).ConfigureAwait(false);
                            return result;
                        }
                    }
                }

                // Only on a fresh, unfiltered search where no single join reaches the destination:
                // a synthetic join from source to destination with no property pairs, whose key is
                // just the two object names around '='.
                if (deep == 1 && continuationToken == null && result.Items.Count == 0 && sourcePropertyName == null && innerObjectNames == null)
                {
                    // special case, no relations found but same object, only id

                    PathItem[] samePath = new[] {
                        new PathItem()
                        {
                            JoinIndex = 0,
                            ObjectName = sourceObjectName,
                            JoinList = new List<MobileJoin>() { new MobileJoin() { LeftObjectName = sourceObjectName, RightObjectName = destinationObjectName } }
                        }
                    };

                    DiscoveredNavigationPath rp = Find_CreatePath(destinationObjectName, samePath);

                    result.Items.Add(rp);
                    lock (_results)
                    {
                        _results[rp.Name] = rp;
                    }
                }


                // A page ends at the first depth that produced any path, so shorter paths come
                // before longer ones. The token then points to the next depth with no saved path:
                // results at depth 2 give a token with Deep 3.
                if (result.Items.Count > 0)
                {
                    state = new State() { Deep = deep + 1 };
                    result.ContinuationToken = await DataCryptor.SerializeToBase64Async(state, compress: true).ConfigureAwait(false);
                    return result;
                }
            }

            // Reached when no depth up to maxDeep yielded a path; ContinuationToken stays null.
            return result;
        }

        /// <summary>
        /// Builds the result for an accepted path. Name joins each chosen join's key with " * ".
        /// RelationName starts with the destination and appends the step objects from last to
        /// first, so steps Order then Customer toward Address give Address_Customer_Order. Path
        /// holds the chosen joins in order.
        /// </summary>
        private DiscoveredNavigationPath Find_CreatePath(string destinationObjectName, PathItem[] path)
        {
            DiscoveredNavigationPath rp = new DiscoveredNavigationPath()
            {
                Name = string.Join(" * ", path.Select(p => GetJoinName(p.JoinList[p.JoinIndex]).Key))
            };

            var sb = new StringBuilder(destinationObjectName);
            for (int i = path.Length - 1; i >= 0; i--)
            {
                sb.Append('_');
                sb.Append(path[i].ObjectName);
            }
            rp.RelationName = sb.ToString();

            rp.Path = path.Select(p => p.JoinList[p.JoinIndex]).ToArray();
            return rp;
        }

        private bool IsValid(PathItem[] p)
        {
            // find only relations on destination object

            PathItem pi = p[p.Length - 1];
            if (pi.JoinList[pi.JoinIndex].RightObjectName != _destinationObjectName)
            {
                return false;
            }

            // With a source property, the first join must include a property pair whose left side
            // is that property.
            if (_sourcePropertyName != null)
            {
                var pi0 = p[0];

                if (pi0.JoinList[pi0.JoinIndex].PropertyJoins.FirstOrDefault(pj => pj.LeftPropertyName == _sourcePropertyName) == null)
                {
                    return false;
                }
            }

            // Each inner object must be the right side of some join other than the last, whose
            // right side is the destination; the order of inner objects is not checked.
            if (_innerObjectNames != null)
            {
                for (int i = 0; i < _innerObjectNames.Length; i++)
                {
                    string innObjName = _innerObjectNames[i];
                    bool found = false;

                    for (int j = 0; !found && j < p.Length - 1; j++)
                    {
                        PathItem pi2 = p[j];
                        if (pi2.JoinList[pi2.JoinIndex].RightObjectName == innObjName)
                        {
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        return false;
                    }
                }
            }

            // circular dependency
            for (int i = 0; i < p.Length; i++)
            {
                // Rejects a path that takes the same join from the same object twice, for example
                // leaving A by join index 1 at step 0 and again at step 2.
                PathItem pi1 = p[i];
                for (int j = i + 1; j < p.Length; j++)
                {
                    PathItem pi2 = p[j];
                    if (pi1.JoinIndex == pi2.JoinIndex && pi1.ObjectName == pi2.ObjectName)
                    {
                        return false;
                    }
                }
            }

            // join 1:1 adjacent nodes on the same property
            for (int i = 0; i < p.Length - 1; i++)
            {
                PathItem pi1 = p[i];
                PathItem pi2 = p[i + 1];

                MobileJoin mj1 = pi1.JoinList[pi1.JoinIndex];
                MobileJoin mj2 = pi2.JoinList[pi2.JoinIndex];

                // Always true for paths built by SetFirstItem, which starts each step at the
                // previous join's right object. Rejects a hop that leaves an object by exactly the
                // properties it entered on, e.g. A.x=B.Id followed by B.Id=C.y, which only passes
                // through B.
                if (mj1.RightObjectName == mj2.LeftObjectName)
                {
                    // Both name lists are sorted so the comparison ignores the order of the
                    // property pairs.
                    var x = mj1.PropertyJoins.Select(prop => prop.RightPropertyName).ToList();
                    x.Sort();

                    var y = mj2.PropertyJoins.Select(prop => prop.LeftPropertyName).ToList();
                    y.Sort();

                    if (ClassExtensions.ArraysEqual(x.ToArray(), y.ToArray(), null))
                    {
                        return false;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Advances the path to its next combination like an odometer whose last step changes
        /// fastest. The first call, on an empty array, fills every step with join index 0.
        /// </summary>
        private bool IncrementPath(PathItem[] p)
        {
            if (p[0] == null)
            {
                return SetFirstItem(p, 0, _sourceObjectName);
            }

            return IncrementItem(p, p.Length - 1);
        }

        private bool IncrementItem(PathItem[] p, int i)
        {
            PathItem pp = p[i];

            // Moves to the next join of this step; while it is in range, every later step is reset
            // to the first join of the object the new join leads to.
            pp.JoinIndex++;
            if (pp.JoinIndex < pp.JoinList.Count)
            {
                MobileJoin mj = pp.JoinList[pp.JoinIndex];

                return (i + 1 >= p.Length || SetFirstItem(p, i + 1, mj.RightObjectName));
            }
            else if (i > 0)
            {
                // This step is exhausted, so carry into the previous one. With two steps, (0,last)
                // becomes (1,0), with step 1 rebuilt for the newly reached object.
                return IncrementItem(p, i - 1);
            }

            // Step 0 exhausted: every combination for this length has been produced.
            return false;
        }

        /// <summary>
        /// Fills step i and, recursively, each later step with the first join of each object
        /// reached. Returns false when an object on the way has no registered joins, and the
        /// callers pass that back as the end of the enumeration.
        /// </summary>
        private bool SetFirstItem(PathItem[] p, int i, string objName)
        {
            List<MobileJoin> jl;
            if (_relations.TryGetValue(objName, out jl))
            {
                MobileJoin mj = jl[0];
                p[i] = new PathItem() { ObjectName = objName, JoinIndex = 0, JoinList = jl };

                return (i + 1 >= p.Length || SetFirstItem(p, i + 1, mj.RightObjectName));
            }

            return false;
        }

        // ---------------------------------- key -------------------------------

        private MobileJoinEx GetJoinName(MobileJoin mj)
        {
            // Wraps a join to compute its textual keys; each wrapper caches its keys, but a new
            // wrapper is built on every call.
            return new MobileJoinEx(mj);
        }

        /// <summary>
        /// Builds a key for a join as left side, '=', right side, each side being the object name
        /// followed by '&amp;' and each property name, for example
        /// Order&amp;CustomerId=Customer&amp;Id. Backslash and '&amp;' inside names are escaped so
        /// the separators stay unambiguous.
        /// </summary>
        private class MobileJoinEx
        {
            private static readonly char[] EscName = new[] { '\\', '&' };

            private MobileJoin _mj;

            public MobileJoinEx(MobileJoin mj)
            {
                _mj = mj;
            }

            private string _keyLeft;
            public string KeyLeft
            {
                get
                {
                    if (_keyLeft == null)
                    {
                        SetProperties();

                        // Without property pairs the side is the bare object name, not escaped;
                        // with one pair the property is appended even when null or empty.
                        switch (_props.Count)
                        {
                            case 0: _keyLeft = _mj.LeftObjectName; break;
                            case 1: _keyLeft = EscapeName(_mj.LeftObjectName) + "&" + EscapeName(_props[0].LeftPropertyName); break;
                            default:
                                {
                                    // Capacity estimate only: the unescaped lengths plus one
                                    // separator per non-empty property name.
                                    int capacity = _mj.LeftObjectName.Length;
                                    for (int i = 0; i < _props.Count; i++)
                                    {
                                        string s = _props[i].LeftPropertyName;
                                        if (!String.IsNullOrEmpty(s))
                                        {
                                            capacity += s.Length + 1;
                                        }
                                    }

                                    var sb = new StringBuilder(capacity);
                                    sb.Append(EscapeName(_mj.LeftObjectName));

                                    for (int i = 0; i < _props.Count; i++)
                                    {
                                        PropertyJoin pj1 = _props[i];
                                        if (!String.IsNullOrEmpty(pj1.LeftPropertyName))
                                        {
                                            sb.Append('&');
                                            sb.Append(EscapeName(pj1.LeftPropertyName));
                                        }
                                    }

                                    _keyLeft = sb.ToString();
                                }
                                break;
                        }
                    }

                    return _keyLeft;
                }
            }

            /// <summary>
            /// Built like KeyLeft from the right-side names, in the same property order so the
            /// pairs line up with the left side.
            /// </summary>
            private string _keyRight;
            private string KeyRight
            {
                get
                {
                    if (_keyRight == null)
                    {
                        SetProperties();

                        switch (_props.Count)
                        {
                            case 0: _keyRight = _mj.RightObjectName; break;
                            case 1: _keyRight = EscapeName(_mj.RightObjectName) + "&" + EscapeName(_props[0].RightPropertyName); break;
                            default:
                                {
                                    int capacity = _mj.RightObjectName.Length;
                                    for (int i = 0; i < _props.Count; i++)
                                    {
                                        string s = _props[i].RightPropertyName;
                                        if (!String.IsNullOrEmpty(s))
                                        {
                                            capacity += s.Length + 1;
                                        }
                                    }

                                    var sb = new StringBuilder(capacity);
                                    sb.Append(EscapeName(_mj.RightObjectName));

                                    for (int i = 0; i < _props.Count; i++)
                                    {
                                        PropertyJoin pj1 = _props[i];
                                        if (!String.IsNullOrEmpty(pj1.RightPropertyName))
                                        {
                                            sb.Append('&');
                                            sb.Append(EscapeName(pj1.RightPropertyName));
                                        }
                                    }

                                    _keyRight = sb.ToString();
                                }
                                break;
                        }
                    }

                    return _keyRight;
                }
            }

            /// <summary>
            /// Returns null and names without '\' or '&amp;' unchanged. Otherwise backslashes are
            /// doubled first and each '&amp;' is then prefixed, so a&amp;b becomes a\&amp;b and the
            /// added backslashes are not doubled again.
            /// </summary>
            private static string EscapeName(string name)
            {
                if (name == null || name.IndexOfAny(EscName) < 0)
                {
                    return name;
                }

                var sb = new StringBuilder(name);
                sb.Replace("\\", "\\\\");
                sb.Replace("&", "\\&");
                return sb.ToString();
            }

            public string Key
            {
                get { return KeyLeft + "=" + KeyRight; }
            }

            private List<PropertyJoin> _props;
            /// <summary>
            /// Lazily picks the property pairs both keys use. With two or more they are ordered by
            /// left property name, so the key does not depend on the order the pairs were added in;
            /// a list of zero or one pairs is used as is.
            /// </summary>
            private void SetProperties()
            {
                if (_props != null)
                {
                    return;
                }

                _props = _mj.PropertyJoins.Count <= 1
                    ? _mj.PropertyJoins
                    : _mj.PropertyJoins.OrderBy(pj => pj.LeftPropertyName).ToList();
            }
        }

        // ---------------------------------- cache -------------------------

        public void ClearCache()
        {
            // Marks the graph stale so BuildCache rebuilds it from the current application on the
            // next search. Earlier results are dropped, so GetItem returns null for them.
            _relObjects = null;

            lock (_results)
            {
                _results.Clear();
            }
        }

        /// <summary>
        /// Builds the join graph once per cache generation, under _lockCache so concurrent searches
        /// wait for a single build.
        /// </summary>
        private void BuildCache()
        {
            lock (_lockCache)
            {
                if (_relObjects != null)
                {
                    return;
                }

                _relations = new Dictionary<string, List<MobileJoin>>();

                _knownRelations = new Dictionary<string, MobileJoin>();
                _knownPartialRelations = new Dictionary<string, List<MobileJoin>>();

                // step 1: build relations

                foreach (MobileObject mo in _service.DesignedApplication.Objects)
                {
                    // Virtual objects are skipped unless they have a query configuration.
                    if (mo.IsVirtual && mo.QueryConfiguration == null)
                    {
                        continue;
                    }

                    // A navigation path's relation is a chain linked through FurtherRelation, and
                    // each join in the chain is registered.
                    foreach (NavigationPath np in mo.NavigationPaths)
                    {
                        for (var re = np.Relation; re != null; re = re.FurtherRelation)
                        {
                            RegisterRelation(re.Join);
                        }
                    }

                    foreach (MobileObjectProperty mop in mo.Properties)
                    {
                        if (!mop.IsReference)
                        {
                            continue;
                        }

                        // Only references that resolve to exactly one property on the referenced
                        // object become a join, from this property to that one; the others are
                        // ignored.
                        foreach (MobileObjectProperty.ReferenceMetadata.ReferencedObject ro in mop.ReferenceInfo.ReferencedObjects)
                        {
                            // make sure this reference only has one property

                            string propName = null;
                            var propNames = ro.GetPropertyNames(_service.DesignedApplication);
                            if (propNames.Length == 1)
                            {
                                propName = propNames[0];
                            }

                            if (propName != null)
                            {
                                var mj = new MobileJoin() { LeftObjectName = mo.Name, RightObjectName = ro.ObjectName };
                                mj.PropertyJoins.Add(new PropertyJoin() { LeftPropertyName = mop.Name, RightPropertyName = propName });
                                RegisterRelation(mj);
                            }
                        }
                    }
                }

                // step 2: create auto joins 

                var finish = false;
                // Repeats until a pass registers nothing new, since each registered join can
                // create further groups to expand.
                while (!finish)
                {
                    finish = true;

                    var added = new List<MobileJoin>();

                    // find partial relations with more than one property join
                    foreach (string master in _knownPartialRelations.Keys)
                    {
                        var mjs = _knownPartialRelations[master];
                        // Groups whose joins use more than one property pair are expanded into
                        // joins on subsets of those pairs; only the first entry of a group is
                        // checked for the pair count.
                        if (mjs.Count > 0 && mjs[0].PropertyJoins.Count > 1)
                        {
                            added.AddRange(mjs);
                        }
                    }

                    // for each partial relation, discover all permutations of property joins
                    foreach (var mj in added)
                    {
                        var max = mj.PropertyJoins.Count;
                        if (max > 3) max = 3; // limit to maximum 3 properties equality, there may be an impact on performance

                        // Each non-empty subset of the first max pairs is one value of i: with max
                        // 3, i runs from 1 to 7 and bit m selects pair j, so i = 5 (binary 101)
                        // takes pairs 0 and 2.
                        int combinations = (1 << max);
                        for (int i = 1; i < combinations; i++)
                        {
                            var mj2 = new MobileJoin() { LeftObjectName = mj.LeftObjectName, RightObjectName = mj.RightObjectName, };

                            int j = 0;
                            for (int m = 1; m <= i; m <<= 1)
                            {
                                if ((i & m) != 0)
                                {
                                    mj2.PropertyJoins.Add(mj.PropertyJoins[j]);
                                }

                                j++;
                            }

                            // A subset join is kept only when the left key of its inverted clone
                            // is already a group key. RegisterRelation returns true only when a
                            // join not seen before was added, which keeps the loop going.
                            var mj2Ex = GetJoinName(mj2.CloneInverted());

                            // new discoveries can be also partial relations, those can build new permutations...
                            if (_knownPartialRelations.ContainsKey(mj2Ex.KeyLeft) && RegisterRelation(mj2))
                            {
                                finish = false;
                            }
                        }
                    }
                }

                // Setting _relObjects last marks the cache as built; until then the early return
                // in this method is not taken.
                _relObjects = _relations.Keys.ToList();

                _relObjects.Sort();
            }
        }

        /// <summary>
        /// Registers a join and everything it leads to, breadth first. Each join that turns out new
        /// is followed by its inverted clone, and derived joins queued by RegisterRelationDirect
        /// are processed in turn. Returns true when any dequeued join was new.
        /// </summary>
        private bool RegisterRelation(MobileJoin mj)
        {
            Queue<MobileJoin> more = new Queue<MobileJoin>();
            more.Enqueue(mj);

            bool found = false;

            while (more.Count > 0)
            {
                mj = more.Dequeue();
                if (RegisterRelationDirect(mj, more))
                {
                    found = true;

                    // The inverted clone uses the same queue, so joins derived from it are
                    // processed too; its own result does not affect found.
                    RegisterRelationDirect(mj.CloneInverted(), more);
                }
            }
            return found;
        }

        /// <summary>
        /// Adds a join under its key, its left object and its left-side group. When the key is
        /// already known nothing changes and false is returned.
        /// </summary>
        private bool RegisterRelationDirect(MobileJoin mj, Queue<MobileJoin> more)
        {
            var mjn = GetJoinName(mj);
            var key = mjn.Key;

            if (_knownRelations.ContainsKey(key))
            {
                return false;
            }

            _knownRelations[key] = mj;

            _relations.GetValueOrCreateNew(mj.LeftObjectName).Add(mj);

            var kid = _knownPartialRelations.GetValueOrCreateNew(mjn.KeyLeft);
            // Only the entries present before this join are paired with it, so a join is never
            // combined with itself.
            var count = kid.Count;
            kid.Add(mj);

            // Two joins with the same left side link their right sides:
            // Order.CustomerId=Customer.Id and Order.CustomerId=Invoice.CustId yield
            // Invoice.CustId=Customer.Id. Each pair of this join maps its right property to the
            // other join's right property with the same left property; RightPropertyName stays
            // null when none matches.
            for (int i = 0; i < count; i++)
            {
                var childJoin = kid[i];

                var mj2 = new MobileJoin() { LeftObjectName = mj.RightObjectName, RightObjectName = childJoin.RightObjectName };

                var join1Count = mj.PropertyJoins.Count;
                for (int j = 0; j < join1Count; j++)
                {
                    var pj1 = mj.PropertyJoins[j];
                    var leftPropName = pj1.LeftPropertyName;

                    var pj2 = new PropertyJoin() { LeftPropertyName = pj1.RightPropertyName };

                    var join2Count = childJoin.PropertyJoins.Count;
                    for (int k = 0; k < join2Count; k++)
                    {
                        var pj3 = childJoin.PropertyJoins[k];
                        if (pj3.LeftPropertyName == leftPropName)
                        {
                            pj2.RightPropertyName = pj3.RightPropertyName;
                            break;
                        }
                    }

                    mj2.PropertyJoins.Add(pj2);
                }

                // Queued rather than registered here, so RegisterRelation also registers its
                // inverted clone and follows its derivations.
                more.Enqueue(mj2);
            }

            return true;
        }

        /// <summary>
        /// Looks up a path from an earlier FindAsync by its Name; returns null when unknown or
        /// after ClearCache.
        /// </summary>
        internal DiscoveredNavigationPath GetItem(string name)
        {
            DiscoveredNavigationPath rp;
            lock (_results)
            {
                _results.TryGetValue(name, out rp);
            }
            return rp;
        }
    }
}
