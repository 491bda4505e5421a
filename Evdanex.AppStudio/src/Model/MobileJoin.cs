/*
 * Models one node in a tree of joins: a right-hand object linked to a left-hand object by pairs of
 * properties, optionally narrowed by a Criteria filter and carrying nested child joins. Most
 * operations recurse the same way, handling this node first, then delegating to Criteria, then
 * walking Joins in list order. GenerateAliases should run before GetAliases or Validate, because a
 * join whose Alias is still null contributes no alias to the chain its descendants validate
 * against. The list properties are created lazily, so their getters never return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileJoin
    {
        /// <summary>
        /// True if this join's own criteria qualifies or any descendant join does. It stops at the
        /// first hit and is false for a join with neither criteria nor children.
        /// </summary>
        public bool IsValidForQuickFind
        {
            get
            {
                if (Criteria?.IsValidForQuickFind ?? false)
                    return true;
                foreach (var mj in Joins)
                {
                    if (mj.IsValidForQuickFind)
                        return true;
                }
                return false;
            }
        }



        [DataMember]
        public string Alias { get; set; }
        [DataMember]
        public MobileJoinType Type { get; set; }
        [DataMember]
        public string LeftObjectName { get; set; }
        [DataMember]
        public string RightObjectName { get; set; }
        [DataMember]
        public string RightObjectNameParameterName { get; set; }

        /// <summary>
        /// Stays null until first read. EnsureInitialized replaces a null field with an empty list,
        /// so even after setting null the getter returns an empty list.
        /// </summary>
        private List<PropertyJoin> _propertyJoins = null;
        [DataMember]
        public List<PropertyJoin> PropertyJoins
        {
            get { return LazyInitializer.EnsureInitialized(ref _propertyJoins, () => { return new List<PropertyJoin>(); }); }
            set { _propertyJoins = value; }
        }

        private List<PropertyJoin> _propertyPropagation = null;
        [DataMember]
        public List<PropertyJoin> PropertyPropagation
        {
            get { return LazyInitializer.EnsureInitialized(ref _propertyPropagation, () => { return new List<PropertyJoin>(); }); }
            set { _propertyPropagation = value; }
        }
        [DataMember]
        public Filter Criteria { get; set; }
        private List<MobileJoin> _joins = null;
        [DataMember]
        public List<MobileJoin> Joins
        {
            get { return LazyInitializer.EnsureInitialized(ref _joins, () => { return new List<MobileJoin>(); }); }
            set { _joins = value; }
        }

        public MobileJoin Clone()
        {
            // Criteria, PropertyJoins and Joins are cloned item by item below, so editing the copy
            // leaves this join's nested objects untouched.
            var joinClone = new MobileJoin()
            {
                Type = Type,
                Alias = Alias,
                Criteria = Criteria?.Clone(),
                LeftObjectName = LeftObjectName,
                RightObjectName = RightObjectName,
                RightObjectNameParameterName = RightObjectNameParameterName,
            };
            foreach (var item in PropertyJoins)
                joinClone.PropertyJoins.Add(item.Clone());
            foreach (var item in Joins)
                joinClone.Joins.Add(item.Clone());
            return joinClone;
        }

        /// <summary>
        /// Swaps the left and right object names and inverts each property pair. Alias, Criteria,
        /// the parameter name and child joins are not carried over, so the result is a single flat
        /// join.
        /// </summary>
        public MobileJoin CloneInverted()
        {
            var joinClone = new MobileJoin()
            {
                Type = Type,
                LeftObjectName = RightObjectName,
                RightObjectName = LeftObjectName,
            };
            foreach (var item in PropertyJoins)
                joinClone.PropertyJoins.Add(item.CloneInverted());

            return joinClone;
        }

        /// <summary>
        /// Gives this join and all its descendants unique aliases. Each child is checked against
        /// the aliases of its ancestors and this join, not against its siblings.
        /// </summary>
        public void GenerateAliases(IReadOnlyList<string> knownAliases = null, bool autoRepair = false)
        {
            // A clashing preset alias is cleared with autoRepair, so the block below regenerates
            // it; otherwise it throws.
            if (this.Alias != null && knownAliases != null && knownAliases.Contains(this.Alias))
            {
                if (autoRepair)
                    this.Alias = null;
                else
                    throw new InvalidOperationException($"Alias {Alias} already used");
            }

            if (this.Alias == null)
            {
                var proposedAlias = "a/" + this.RightObjectName;
                var newAlias = proposedAlias;
                if (knownAliases != null)
                {
                    // Numbering starts at 2: if "a/Order" is taken the next try is "a/Order2",
                    // then "a/Order3", so no alias ever ends in 1.
                    int i = 1;
                    while (knownAliases.Contains(newAlias))
                    {
                        newAlias = $"{proposedAlias}{++i}";
                    }
                }
                this.Alias = newAlias;
            }
            
            // Built as a new list so the caller's knownAliases is not modified while children add
            // to the chain.
            var aliasesForChild = new List<string>((knownAliases?.Count ?? 0) + 1);
            if (knownAliases != null)
                aliasesForChild.AddRange(knownAliases);
            aliasesForChild.Add(this.Alias);
            Criteria?.GenerateAliases(aliasesForChild, autoRepair);
            foreach (var join in Joins)
                join.GenerateAliases(aliasesForChild, autoRepair);
        }

        /// <summary>
        /// Parent aliases are cloned with IsDefault cleared, and this join's alias is appended as
        /// the default. The innermost join therefore becomes the default without changing the
        /// parent's objects. If Alias is null, only the parent aliases are returned.
        /// </summary>
        public Runtime.ObjectAlias[] GetAliases(Runtime.ObjectAlias[] parentAliases)
        {
            var aliases = new List<Runtime.ObjectAlias>((parentAliases?.Length ?? 0) + 1);
            if (parentAliases != null)
                aliases.AddRange(parentAliases.Select(a => { var c = a.Clone(); c.IsDefault = false; return c; }));
            var myAlias = GetObjectAlias(true);
            if (myAlias != null)
                aliases.Add(myAlias);
            return aliases.ToArray();
        }

        public Runtime.ObjectAlias GetObjectAlias(bool isDefault)
        {
            if (this.Alias == null)
                return null;
            return new Runtime.ObjectAlias
            {
                Alias = this.Alias,
                ObjectName = this.RightObjectName,
                IsDefault = isDefault,
            };
        }

        internal void ApplyParameters(string search, Dictionary<string, string> parameters = null)
        {
            Criteria?.ApplyParameters(search, parameters);
            foreach (var join in Joins)
                join.ApplyParameters(search, parameters);
        }

        /// <summary>
        /// Gathers this join's right-object parameter, then the criteria's, then every
        /// descendant's, and removes entries that repeat a name.
        /// </summary>
        public List<MobileParameter> GetParameters()
        {
            var list = new List<MobileParameter>();
            if (RightObjectNameParameterName != null)
            {
                list.Add(
                    new MobileParameter()
                    {
                        Name = RightObjectNameParameterName,
                        Value = RightObjectName,
                    });
            }
            if (Criteria != null)
                list.AddRange(Criteria.GetParameters());
            foreach (var item in Joins)
                list.AddRange(item.GetParameters());
            return list.DistinctBy(item => item.Name).ToList();
        }

        /// <summary>
        /// Drops property pairs that lack either side. It reads the backing field, so a list that
        /// was never touched is not created.
        /// </summary>
        internal void Optimize()
        {
            _propertyJoins?.RemoveAll(pj => pj.LeftPropertyName == null || pj.RightPropertyName == null);
        }

        /// <summary>
        /// Collects child-join properties first, then the properties named on both sides of each
        /// pair, then the criteria's properties resolved against the right object. Objects or
        /// properties that come back null are skipped, and repeats are removed at the end.
        /// </summary>
        internal List<MobileObjectProperty> GetProperties(MobileApplication app)
        {
            var list = new List<MobileObjectProperty>();
            foreach (var join in Joins)
                list.AddRange(join.GetProperties(app));
            var leftObject = app.GetObject(LeftObjectName, false);
            var rightObject = app.GetObject(RightObjectName, false);
            foreach (var item in PropertyJoins)
            {
                var left = leftObject?.GetProperty(item.LeftPropertyName, false);
                if (left != null)
                    list.Add(left);
                var right = rightObject?.GetProperty(item.RightPropertyName, false);
                if (right != null)
                    list.Add(right);
            }
            if (Criteria != null && rightObject != null)
                list.AddRange(Criteria.GetProperties(rightObject, app));
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Runs one after another: the criteria first, then each child in order, each awaited
        /// before the next starts.
        /// </summary>
        public async Task ApplySettingsAsync(InApplySettings par)
        {
            if (Criteria != null)
                await Criteria.ApplySettingsAsync(par).ConfigureAwait(false);
            foreach (var join in Joins)
                await join.ApplySettingsAsync(par).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the right object is named here, not the left one. The criteria's names and every
        /// descendant's names are added, and duplicates are removed.
        /// </summary>
        public string[] GetDependentObjectNames()
        {
            var list = new List<string>() { RightObjectName };
            if (this.Criteria != null)
                list.AddRange(this.Criteria.GetDependentObjectNames());
            foreach (var item in Joins)
                list.AddRange(item.GetDependentObjectNames());
            return list.Distinct().ToArray();
        }

        /// <summary>
        /// newName is called for both sides of this join and of every descendant, including names
        /// that are null.
        /// </summary>
        public void ChangeObjectNames(Func<string, string> newName)
        {
            LeftObjectName = newName(LeftObjectName);
            RightObjectName = newName(RightObjectName);
            Criteria?.ChangeObjectNames(newName);
            foreach (var item in Joins)
                item.ChangeObjectNames(newName);
        }

        /// <summary>
        /// Yields lazily: the criteria's names first, then each child's names depth-first.
        /// </summary>
        public IEnumerable<string> GetParentPropertyNames()
        {
            if (Criteria != null)
            {
                foreach (var item in Criteria.GetParentPropertyNames())
                    yield return item;
            }
            foreach (var item in Joins)
            {
                foreach (var cr in item.GetParentPropertyNames())
                    yield return cr;
            }
        }

        /// <summary>
        /// Property pairs are checked only when both objects resolve. This join's aliases are then
        /// built on top of the parent's and passed to the criteria, with the right object as
        /// context, and to every child.
        /// </summary>
        public void Validate(MobileApplication app, Runtime.ObjectAlias[] aliases, Action<MobileApplicationValidationResultItem> action)
        {
            var left = app.GetObjectForValidate(LeftObjectName, action);
            var right = app.GetObjectForValidate(RightObjectName, action);
            if (left != null && right != null)
            {
                foreach (var item in PropertyJoins)
                {
                    var leftProperty = left.GetPropertyForValidate(item.LeftPropertyName, action, false);
                    var rightProperty = right.GetPropertyForValidate(item.RightPropertyName, action, false);

                    MobileApplication.Validate(LeftObjectName, leftProperty, RightObjectName, rightProperty, action);
                }
            }
            var myAliases = GetAliases(aliases);
            Criteria?.Validate(app, myAliases, RightObjectName, action);
            foreach (var join in Joins)
                join.Validate(app, myAliases, action);
        }

        /// <summary>
        /// Yields in pre-order: joins nested in the criteria first, then each child followed by its
        /// descendants. This join itself is not included.
        /// </summary>
        public IEnumerable<MobileJoin> GetAllJoins()
        {
            if (Criteria != null)
            {
                foreach (var item in Criteria.GetAllJoins())
                    yield return item;
            }
            foreach (var join in Joins)
            {
                yield return join;
                foreach (var item in join.GetAllJoins())
                    yield return item;
            }
        }

        /// <summary>
        /// ANDs f into the existing criteria through Filter.Combine rather than replacing it.
        /// </summary>
        public void AddCriteria(Filter f)
        {
            this.Criteria = Filter.Combine(FilterType.And, this.Criteria, f);
        }
    }
}
