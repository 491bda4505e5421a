/*
 * Models a serializable condition tree for filtering records: each node combines field conditions,
 * self conditions that compare two properties, nested filters and joins under an And or Or rule.
 * Static builders make trees from a join definition or from quick-find settings, and Combine
 * merges trees while treating null as no filter. Preparation steps rewrite a tree in place:
 * ApplyParameters expands quick-find placeholders and fills parameters, ApplySettingsAsync fixes
 * conditions that point at settings, filter or parent records, and ReplacePropertyNames, Compress
 * and ExtractCondition reshape it. ResolveAsync then evaluates a tree against one DataItem in
 * memory, and the remaining members walk the tree recursively to collect properties, parameters,
 * joins and names.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Only members marked DataMember take part in serialization; the list properties below still
    /// return a usable empty list when a serialized form leaves them out, because their getters
    /// create the list on first read.
    /// </summary>
    [DataContract]
    public class Filter
    {
        /// <summary>
        /// Written to only when a join's left value yields no values, so such a join is reported
        /// while the filter is still built.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("Filter");

        #region Public Properties

        /// <summary>
        /// Selects how ResolveAsync joins the node's members: And needs every child filter,
        /// condition and self condition to hold, Or needs one of them. ToString also uses it to
        /// choose between " &amp;&amp; " and " || ".
        /// </summary>
        [DataMember]
        public FilterType Type { get; set; }

        /// <summary>
        /// Marks a node whose conditions still hold quick-find placeholders rather than real
        /// values; ApplyParameters expands them once and then sets this back to false, so a second
        /// call does not expand them again.
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool IsQuickFind { get; set; } = false;

        [DataMember]
        public List<FilterCondition> Conditions
        {
            get
            {
                // EnsureInitialized creates the list the first time the getter finds the field
                // null, so callers can add to Conditions without a null check; if the setter
                // assigns null, the next read again creates a fresh empty list. The three list
                // properties below follow the same pattern.
                return LazyInitializer.EnsureInitialized(ref _conditions, () => { return new List<FilterCondition>(); });
            }
            set { _conditions = value; }
        }
        private List<FilterCondition> _conditions;

        /// <summary>
        /// Conditions whose two operands are both property names, a left one and a right one;
        /// ApplySettingsAsync turns those aliased "s", "f" or "p" into ordinary conditions, and
        /// ReplacePropertyNames drops one whose left or right name has no binding.
        /// </summary>
        [DataMember]
        public List<FilterSelfCondition> SelfConditions
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _selfConditions, () => { return new List<FilterSelfCondition>(); });
            }
            set { _selfConditions = value; }
        }
        private List<FilterSelfCondition> _selfConditions;

        /// <summary>
        /// Child filters; each is evaluated with its own Type, and its result counts as one member
        /// of this node under this node's Type.
        /// </summary>
        [DataMember]
        public List<Filter> Filters
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _filters, () => { return new List<Filter>(); });
            }
            set { _filters = value; }
        }
        private List<Filter> _filters;

        /// <summary>
        /// Joins attached to this node. ResolveAsync does not read them; the tree walks
        /// (parameters, settings, aliases, validation, object names, properties) pass through them.
        /// </summary>
        [DataMember]
        public List<MobileJoin> Joins
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _joins, () => { return new List<MobileJoin>(); });
            }
            set { _joins = value; }
        }
        private List<MobileJoin> _joins;

        #endregion

        /// <summary>
        /// Null arguments are removed first. With no null arguments, a single filter comes back as
        /// the same instance, not a copy, and several are wrapped in a new node of the given type.
        /// When some were null, And ignores them, so Combine(And, a, null) returns a, and Or gives
        /// up and returns null. A params array that is itself null makes Where throw.
        /// </summary>
        public static Filter Combine(FilterType filterType, params Filter[] filterArgs)
        {
            var args = filterArgs.Where(f => f != null).ToList();
            // Every argument was null, or none were passed, so there is no filter to return.
            if (args.Count == 0)
            {
                return null;
            }
            if (filterArgs.Length == args.Count)
            {
                //Filters are all not null
                if (args.Count == 1)
                {
                    return args[0];
                }
                return new Filter { Filters = args, Type = filterType };
            }
            //Some filters are null
            if (filterType == FilterType.And)
            {
                //Only one filter left
                if (args.Count == 1)
                {
                    return args[0];
                }
                return new Filter { Filters = args, Type = filterType };
            }
            // Under And a null operand is dropped as no restriction; under Or a null operand would
            // let everything through, so the whole combination is also reported as null, that is,
            // no filter.
            return null;
        }

        /// <summary>
        /// Creira filter na podlagi podatkov o joinu
        /// </summary>
        /// <param name="parentDataItem">Tekoči parent od filtra - spremenljivka context zgoraj v programu</param>
        /// <param name="join"></param>
        /// <param name="isJoinInverted"></param>
        /// <returns></returns>
        public static Task<Filter> CreateJoinAsync(DataItem parentDataItem, MobileJoin join, bool isJoinInverted)
        {
            // This overload takes the application from the parent's host and hands the work to the
            // overload below; the two missing references are reported with different exception
            // types.
            if (parentDataItem == null)
            { throw new System.ArgumentNullException("parentDataItem"); }
            if (parentDataItem.MobileHost == null)
            { throw new System.NullReferenceException("parentDataItem.MobileHost"); }
            return CreateJoinAsync(parentDataItem.MobileHost.Application, parentDataItem, join, isJoinInverted);
        }

        /// <summary>
        /// Creira filter na podlagi podatkov o joinu
        /// </summary>
        /// <param name="ma"></param>
        /// <param name="parentDataItem">Tekoči parent od filtra - spremenljivka context zgoraj v programu</param>
        /// <param name="join"></param>
        /// <param name="isJoinInverted"></param>
        /// <returns></returns>
        public static async Task<Filter> CreateJoinAsync(MobileApplication ma, DataItem parentDataItem, MobileJoin join, bool isJoinInverted)
        {
            // A missing join gives an empty filter, which ResolveAsync treats as true under either
            // Type, so it restricts nothing.
            if (join == null)
            { return new Filter(); }
            if (ma == null)
            { throw new System.ArgumentNullException("ma"); }

            // The right object tells whether the join targets a function; a function's properties
            // whose names begin with "@" are its parameters and get a plain comparison with the
            // left value.
            var rightObject = ma.GetObject(join.RightObjectName);
            var isRightFunction = rightObject.Type == "Function";
            var conditions = new List<FilterCondition>();
            // Each property pair of the join adds exactly one condition on the right property,
            // built from the current value of the matching left property of the parent record.
            foreach (var pj in join.PropertyJoins)
            {
                var rightProp = rightObject.GetProperty(pj.RightPropertyName, true);
                var leftProp = parentDataItem.GetProperty(pj.LeftPropertyName, true);
                //Za single-tab reference primerja vrednost polja med sabo
                var isRightFunctionParameter = isRightFunction && rightProp.Name.StartsWith("@");

                // A function parameter must receive a value, so a negated (inverted) match against
                // it is rejected before any condition is built.
                if (isRightFunctionParameter && isJoinInverted)
                { throw new System.InvalidOperationException("Function " + rightObject.Name + " cannot use inverted joined"); }

                FilterCondition condition = null;
                // The left value is read as a string; a null value skips all value handling and
                // becomes a Null test, or NotNull when inverted.
                var value = await leftProp.GetStringAsync().ConfigureAwait(false);
                // A null left value becomes a Null test, or NotNull when inverted.
                if (value != null)
                {
                    // Starting operator; for references it may later be widened to In or NotIn, or
                    // to Contains or DoesNotContain.
                    var oper = isJoinInverted ? FilterConditionOperator.NotEqual : FilterConditionOperator.Equal;
                    if (isRightFunctionParameter)
                    {
                        condition = new FilterCondition(pj.RightPropertyName, oper, value);
                    }
                    else
                    {
                        // The left value is split into an array of values; every rewrite below
                        // works on this array in place, and its final length picks between a
                        // single comparison and In.
                        var values = leftProp.GetSingleReferenceTab(value);
                        if (values.Length == 0)
                        {
                            Log.Warn("Invalid value " + value + " in " + parentDataItem.ObjectName + "." + pj.LeftPropertyName);
                            // No usable value means no row can match the join, so the condition
                            // becomes a constant: False for a normal join, True for an inverted
                            // one.
                            condition = new FilterCondition(pj.RightPropertyName, isJoinInverted ? FilterConditionOperator.True : FilterConditionOperator.False);
                        }


                        // Reached only when the value produced at least one entry, because the
                        // empty case has already set a condition.
                        if (condition == null && !isRightFunctionParameter)
                        {
                            bool isMultipleValues = false;
                            if (leftProp.Metadata.IsReference)
                            {
                                var leftPropMetadataRef = leftProp.Metadata.ReferenceInfo;
                                // Left values count as multiple when the left reference is
                                // multi-select or when its first referenced object has more than
                                // one key property; this decides both the prefix format and how
                                // keys are parsed below.
                                isMultipleValues = leftPropMetadataRef.IsMultiSelect
                                    || (leftPropMetadataRef.ReferencedObjects.FirstOrDefault()?.PropertyNames?.Length > 1);
                            }
                            
                                //values = "Currencies+(AD):AD" ^ "Currencies+(AD)" & "AD" == polje tipa reference single tab  (2 values)
                                //values = "AD" != "Currencies+(AD):AD" & "AD" == polje single string tipa text (1 value)
                            if (rightProp.IsReference && rightProp.ReferenceInfo.SerializeObjectNames)
                            {
                                //primer: Customer.IncomingInvoiceInfo.Refcustomer, Customer.Refwaid == PopUp Delivery view
                                //levo polje IncomingInvoiceInfo.Refcustomer je tipa reference multi tab readonly
                                //desno polje Customer.Refwaid je tipa reference single tab

                                //Upoštevam značko za object name pri prvi prvi vrednosti
                                var serializedValueExist = false;
                                // When the left reference already stores object names in its
                                // values, they match the right side's format and stay as they are.
                                if (leftProp.Metadata.IsReference
                                    && leftProp.Metadata.ReferenceInfo.SerializeObjectNames)
                                {
                                    serializedValueExist = true;
                                }

                                if (!serializedValueExist)
                                {
                                    // Otherwise each value gets the left object name so it matches
                                    // a right property that stores object names. Example: values
                                    // ["AD"] with LeftObjectName "Currencies" and multiple values
                                    // become ["Currencies:AD"]; a single value goes through
                                    // DataItemKey serialization instead.
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        if (isMultipleValues)
                                        {
                                            values[i] = new StringBuilder().Append(join.LeftObjectName).Append(':').Append(values[i]).ToString();
                                        }
                                        else
                                        {
                                            values[i] = new DataItemKey(join.LeftObjectName, [values[i]]).GetSerializedValue(true);
                                        }
                                    }
                                }
                            }
                            else if(leftProp.Metadata.IsReference)
                            {
                                // Here the left values carry object names but the right property
                                // does not, so each is parsed and reduced to its bare key; a value
                                // naming another object than the right object can never match.
                                if (leftProp.Metadata.ReferenceInfo.SerializeObjectNames)
                                {
                                    // Zaradi konverzije geslovnikov (in tabel), ki so v Object()
                                    // se je spremenil format serializacije referenc, ki serializirajo object name.

                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        var vk = DataItemKey.Deserialize(values[i]);

                                        if (vk.ObjectName == join.RightObjectName)
                                        {
                                            if (vk.Values.Length > 1)
                                            {
                                                // A composite key keeps its parts but is serialized
                                                // without the object name; a one-part key is reduced
                                                // to that part alone.
                                                values[i] = vk.GetSerializedValue(false);
                                            }
                                            else
                                            {
                                                values[i] = vk.Values[0];
                                            }
                                        }
                                        else
                                        {
                                            // One value points to a different object, so the whole
                                            // pair becomes the constant False, or True when
                                            // inverted, and the rest of the values are not
                                            // examined.
                                            condition = new FilterCondition(pj.RightPropertyName, isJoinInverted ? FilterConditionOperator.True : FilterConditionOperator.False);
                                            break;
                                        }
                                    }

                                }
                                else if (isMultipleValues)
                                {
                                    for (int i = 0; i < values.Length; i++)
                                    {
                                        // The placeholder object name "TMP:" lets Deserialize
                                        // split a multi-part key written without one; only the
                                        // parsed Values are kept, so the placeholder name never
                                        // reaches the condition.
                                        var key = DataItemKey.Deserialize("TMP:" + values[i]);
                                        if (key.Values.Length > 1)
                                        {
                                            values[i] = key.GetSerializedValue(false);
                                        }
                                        else
                                        {
                                            values[i] = key.Values[0];
                                        }
                                    }
                                }
                            }
                        }

                        if (condition == null)
                        {
                            //moramo izvršiti tudi, če je values.Length == 0
                            if (values.Length > 1)
                            {
                                //multiple reference
                                oper = isJoinInverted ? FilterConditionOperator.NotIn : FilterConditionOperator.In;
                            }

                            // A multi-select right property stores several values in one field, so
                            // containment is tested instead of equality; this overrides the In
                            // choice above whatever the value count.
                            if (rightProp.ReferenceInfo?.IsMultiSelect == true)
                            {
                                oper = isJoinInverted ? FilterConditionOperator.DoesNotContain : FilterConditionOperator.Contains;
                            }

                            // Example: two left values ["1","2"] in a normal join give "Right In
                            // [1,2]", and in an inverted one "Right NotIn [1,2]".
                            condition = new FilterCondition(pj.RightPropertyName, oper, values);
                        }
                    }
                }
                else
                {
                    var oper = isJoinInverted ? FilterConditionOperator.NotNull : FilterConditionOperator.Null;
                    condition = new FilterCondition(pj.RightPropertyName, oper);
                }
                // Exactly one condition is added per property join, whichever branch built it.
                conditions.Add(condition);
                condition = null;
            }
            // An inverted join negates "all pairs equal", and by De Morgan's law that is "any pair
            // differs": with pairs a=x and b=y the result is a!=x || b!=y, hence Or together with
            // the negated operators.
            var result = new Filter { Type = isJoinInverted ? FilterType.Or : FilterType.And, Conditions = conditions };
            if (join.Criteria != null)
            {
                // The join's extra criteria are cloned so later in-place changes to the result do
                // not reach the join; for an inverted join they become one more alternative of the
                // Or node.
                result.Filters.Add(join.Criteria.Clone());
            }
            return result;
        }

        /// <summary>
        /// Creira filter na podlagi nastavitev objekta za hitro iskanje.
        /// </summary>
        /// <param name="obj">Objekt, za katerega se pripravi hitro iskanje</param>
        /// <param name="propertyNames">Polja, po katerih se išče</param>
        /// <param name="mainFilter">Glavni filter, kateremu se doda podfilter za hitro iskanje</param>
        /// <returns>Vrne filter</returns>
        public static Filter CreateQuickFindCondition(MobileObject obj, string[] propertyNames, Filter mainFilter = null)
        {
            // Without properties to search there is nothing to add, so the main filter comes back
            // unchanged, even when it is null.
            if (propertyNames == null || propertyNames.Length == 0)
            { return mainFilter; }
            // One placeholder condition per searched property under an Or node, so a hit in any
            // property is enough; IsQuickFind marks the node for expansion by ApplyParameters.
            var quickFindFilter = new Filter
            {
                Type = FilterType.Or,
                IsQuickFind = true,
                Conditions = propertyNames.Select(p =>
                {
                    string paramName;
                    // Integer and long integer properties get the numeric placeholder; every other
                    // type, and a name the object does not know (GetProperty returns null), gets
                    // the text placeholder with the object's mode and minimum length.
                    switch (obj.GetProperty(p)?.Type)
                    {
                        case MobileObjectType.LongInteger:
                        case MobileObjectType.Integer:
                            paramName = QuickFindInt;
                            break;
                        default:
                            paramName = GetQuickFindTextWithParams(obj);
                            break;
                    }
                    return FilterCondition.CreateQuickFindCondition(p, paramName);
                }).ToList()
            };

            // With a null main filter, Combine drops the null and, as And with one filter left,
            // returns the quick-find node itself.
            return Filter.Combine(FilterType.And, mainFilter, quickFindFilter);
        }

        /// <summary>
        /// Works on a clone, so the stored filter keeps its placeholders and can be parsed again
        /// with another search text.
        /// </summary>
        public Filter GetParsedFilter(string quickFindCriteria = null)
        {
            var result = this.Clone();
            result.ApplyParameters(quickFindCriteria);
            return result;
        }

        /// <summary>
        /// Plain text placeholder for mode Everywhere without a minimum length; it is also used as
        /// a format string when a numeric search is written into a condition.
        /// </summary>
        internal const string QuickFindText = "{0}";
        /// <summary>
        /// Template whose literal words "mode" and "length" are replaced with numbers by
        /// GetQuickFindTextWithParams, and read back by the regular expression in
        /// ParseQuickFindText.
        /// </summary>
        internal const string QuickFindTextWithParams = "{text:mode:length}";
        internal const string QuickFindInt = "{int}";

        /// <summary>
        /// Example: mode Everywhere with minimum length 0 gives "{0}"; a mode whose numeric value
        /// is m with minimum length 3 gives "{text:m:3}".
        /// </summary>
        private static string GetQuickFindTextWithParams(MobileObject obj)
        {
            if (obj.QuickFindMode == QuickFindMode.Everywhere && obj.QuickFindCriteriaMinimumLength <= 0)
            {
                return QuickFindText;
            }
            return QuickFindTextWithParams
                .Replace("mode", ((int)obj.QuickFindMode).ToString())
                .Replace("length", obj.QuickFindCriteriaMinimumLength.ToString());
        }

        /// <summary>
        /// Reverses GetQuickFindTextWithParams. A value that does not match the pattern, such as
        /// "{0}", falls back to Everywhere with no minimum length.
        /// </summary>
        private static (QuickFindMode mode, int length) ParseQuickFindText(string value, Dictionary<string, string> parameters = null)
        {
            QuickFindMode mode = QuickFindMode.Everywhere;
            int length = 0;
            if (string.IsNullOrEmpty(value) == false)
            {
                var match = Regex.Match(value, @"\{text:(?<mode>[0-9]+):(?<length>[0-9]+)\}");
                if (match.Success)
                {
                    mode = (QuickFindMode)int.Parse(match.Groups["mode"].Value);
                    length = int.Parse(match.Groups["length"].Value);

                    //Če res obstaja "QuickFind.CriteriaMinimumLength" se potem to uporabi
                    if (parameters?.TryGetValue("QuickFind.CriteriaMinimumLength", out string qfLength) == true
                        && int.TryParse(qfLength, out int parameterLength)
                        && parameterLength >= 0)
                    {
                        length = parameterLength;
                    }
                }
            }
            return (mode, length);
        }


        public void ApplyParameters(string search, Dictionary<string, string> parameters = null)
        {
            if (IsQuickFind)
            {
                // An empty search clears every member of a quick-find node and leaves a single
                // True condition, so the node no longer restricts anything.
                if (string.IsNullOrEmpty(search))
                {
                    Conditions.Clear();
                    Filters.Clear();
                    Joins.Clear();
                    SelfConditions.Clear();
                    Conditions.Add(new FilterCondition { Operator = FilterConditionOperator.True });
                }
                else
                {
                    List<Filter> wordStartFilters = new List<Filter>();
                    List<FilterCondition> wordStartFilterConditionsToDelete = new List<FilterCondition>();
                    // Only Like and NotLike conditions hold placeholders; any other operator is
                    // left as it is, and NotLike marks the search as negated.
                    foreach (var c in Conditions)
                    {
                        bool negated = false;
                        switch (c.Operator)
                        {
                            case FilterConditionOperator.Like:
                                break;
                            case FilterConditionOperator.NotLike:
                                negated = true;
                                break;
                            default:
                                //Ni pripravljen na "Like" pogoj
                                continue;
                        }

                        // A placeholder condition carries its placeholder as the only value;
                        // conditions with another number of values are not rewritten.
                        if (c.Values.Length == 1)
                        {
                            string fullText = c.Values[0];
                            if (fullText == Filter.QuickFindInt)
                            {
                                // Ordinary and non-breaking spaces are removed before parsing, so
                                // the search "1 234" becomes 1234 and the condition turns into
                                // Equal, or NotEqual for NotLike, against "1234".
                                if (Int64.TryParse(search.Trim().Replace(" ", "").Replace("\u00A0".ToString(), ""), out long number))
                                {
                                    c.Values = new string[] { string.Format(Filter.QuickFindText, number) };
                                    c.Operator = c.Operator == FilterConditionOperator.Like ? FilterConditionOperator.Equal : FilterConditionOperator.NotEqual;
                                }
                                else
                                {
                                    // A search that is not a whole number cannot match an integer
                                    // property, so the condition becomes a constant False and
                                    // loses its values.
                                    c.Operator = FilterConditionOperator.False;
                                    c.Values = null;
                                }
                            }
                            else
                            {
                                var (mode, length) = ParseQuickFindText(fullText, parameters);
                                // A search shorter than the minimum length, for example "ab" with
                                // length 3, does not filter the property; ConvertToBoolean
                                // receives the negation flag instead of building a pattern.
                                if (length > 0 && search.Length < length)
                                {
                                    c.ConvertToBoolean(negated);
                                }
                                else
                                {
                                    // A '*' typed by the user becomes the '%' wildcard of Like.
                                    // Example: search "ab*c" in mode Start gives "ab%c%".
                                    string criteria = search.Replace('*', '%');
                                    switch (mode)
                                    {
                                        case QuickFindMode.Start:
                                            c.Values = new string[] { criteria + '%' };
                                            break;
                                        // Word start needs two patterns, one at the start of the
                                        // text and one after a space, so the condition is replaced
                                        // by a sub-filter: "ab" gives "ab%" or "% ab%", and
                                        // negated NotLike needs both patterns to fail, hence And.
                                        case QuickFindMode.WordStart:
                                            {
                                                wordStartFilterConditionsToDelete.Add(c);
                                                criteria = criteria.Trim();
                                                Filter wordStartFilter = new Filter
                                                {
                                                    Type = negated ? FilterType.And : FilterType.Or,
                                                    Conditions =
                                                {
                                                    new FilterCondition(c.PropertyName, c.Operator, criteria + '%'),
                                                    new FilterCondition(c.PropertyName, c.Operator, "% " + criteria + "%")
                                                }
                                                };
                                                wordStartFilters.Add(wordStartFilter);
                                            }
                                            break;
                                        case QuickFindMode.Everywhere:
                                        default:
                                            // Everywhere and any unknown mode match anywhere in
                                            // the text: "ab" becomes "%ab%".
                                            c.Values = new string[] { '%' + criteria + '%' };
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    // Replaced conditions are removed only after the loop, because changing
                    // Conditions while foreach enumerates it would throw
                    // InvalidOperationException.
                    foreach (var wordStartFilterCondition in wordStartFilterConditionsToDelete)
                    {
                        Conditions.Remove(wordStartFilterCondition);
                    }
                    //Nastavimo nazadnje, da zgornja iteracija preko kolekcije ni spremenjena
                    foreach (Filter wordStartFilter in wordStartFilters)
                    {
                        Filters.Add(wordStartFilter);
                    }
                }
                // Cleared so the expansion above runs only once on this node.
                IsQuickFind = false;
            }

            // Each condition then fills its parameters; one that reports itself empty is removed,
            // with removal again deferred until enumeration ends.
            List<FilterCondition> toDelete = new List<FilterCondition>();
            foreach (var c in Conditions)
            {
                c.ApplyParameters(parameters, out bool isEmpty);
                if (isEmpty)
                {
                    toDelete.Add(c);
                }
            }
            if (toDelete.Count > 0)
            {
                foreach (var c in toDelete)
                {
                    Conditions.Remove(c);
                }
                // A node left with no member of any kind gets a True condition; because this
                // happens only when the node is empty, the True cannot hide sibling members of an
                // Or node.
                if (IsEmpty)
                {
                    Conditions.Add(new FilterCondition { Operator = FilterConditionOperator.True });
                }
            }
            // Child filters, including the word-start sub-filters just added, and joins receive
            // the same search and parameters, so nested quick-find nodes are expanded as well.
            foreach (var f in Filters)
            {
                f.ApplyParameters(search, parameters);
            }
            foreach (var j in Joins)
            {
                j.ApplyParameters(search, parameters);
            }
        }

        /// <summary>
        /// Vrne vse parametre v filtru.
        /// </summary>
        /// <returns>Lista vseh parametrov</returns>
        public List<MobileParameter> GetParameters()
        {
            // Parameters come from conditions, child filters and joins, but not from self
            // conditions; entries that share a Name are collapsed into one.
            List<MobileParameter> ret = new List<MobileParameter>();
            foreach (var c in Conditions)
            {
                ret.AddRange(c.GetParameters());
            }
            foreach (var f in Filters)
            {
                ret.AddRange(f.GetParameters());
            }
            foreach (var j in Joins)
            {
                ret.AddRange(j.GetParameters());
            }
            return ret.DistinctBy(item => item.Name).ToList();
        }

        public bool IsValidForQuickFind
        {
            get
            {
                // Looks at the flag on this node and, recursively, on joins and child filters;
                // after ApplyParameters has cleared the flags, a parsed tree reports false unless
                // a join still reports true.
                if (IsQuickFind) { return true; }
                foreach (var j in this.Joins)
                {
                    if (j.IsValidForQuickFind) { return true; }
                }
                foreach (var f in this.Filters)
                {
                    if (f.IsValidForQuickFind) { return true; }
                }
                return false;
            }
        }

        public async Task<bool> ResolveAsync(DataItem di, MobileObject obj, bool onlyPersistent = false)
        {
            // For the record's own object, an identity binding of property names is applied to a
            // clone, so conditions on names outside the binding are removed before evaluation.
            // Example: with onlyPersistent set, a condition on a non-persistent property is
            // dropped and cannot affect the result.
            if (di.ObjectName == obj.Name)
            {
                var f = this.Clone();
                f.ReplacePropertyNames(obj.Properties
                    .Where(p => p.IsPersistent || !onlyPersistent)
                    .Select(p => p.Name)
                    .ToDictionary(pn => pn, pn => pn));
                return await f.ResolveAsync(di).ConfigureAwait(false);
            }
            //Look for sub-object that has properties saved directly in the parent DataItem. Examples are loaded via .Object(properties) or .Object~()
            var res = obj.GetSubObject(di.ObjectName, out var propertyBinding);
            if (res != null)
            {
                var f = this.Clone();
                f.ReplacePropertyNames(propertyBinding);
                return await f.ResolveAsync(di, res.Object).ConfigureAwait(false);
            }
            // A record of an unrelated object never satisfies the filter.
            return false;
        }

        /// <summary>
        /// Zamenja vsemu imena parametrov v vseh filtrih z novimi.
        /// </summary>
        /// <param name="propertyBinding">Zamenjava. Key - staro ime. Value - novo ime. Ime manjka v propertyBinding - odstranimo ga.</param>
        public void ReplacePropertyNames(Dictionary<string, string> propertyBinding)
        {
            // Children are rewritten first; one that ends up with no members is removed, because
            // an empty child evaluates to true and inside an Or node that alone would make the
            // whole node true.
            List<Filter> toDelete = new List<Filter>();
            foreach (var f in Filters)
            {
                f.ReplacePropertyNames(propertyBinding);
                if (f.IsEmpty) //Some conditions were removed
                {
                    toDelete.Add(f);
                }
            }
            // Removals wait until enumeration is finished, as changing a list inside its own
            // foreach would throw.
            foreach (var f in toDelete)
            {
                this.Filters.Remove(f);
            }

            List<FilterCondition> conditionsToDelete = new List<FilterCondition>();
            foreach(var c in Conditions)
            {
                // The lookup uses PropertyName only, whatever the condition's Alias; a name with
                // no binding removes the condition.
                if (propertyBinding.TryGetValue(c.PropertyName, out string newProperty))
                {
                    c.PropertyName = newProperty;
                }
                else
                {
                    conditionsToDelete.Add(c);
                }
            }
            foreach(var c in conditionsToDelete)
            {
                Conditions.Remove(c);
            }

            List<FilterSelfCondition> selfConditionsToDelete = new List<FilterSelfCondition>();
            foreach (var c in this.SelfConditions)
            {
                // A self condition survives only when both of its names are bound; the left name
                // may already be renamed when a missing right name causes removal, which does not
                // matter because the object leaves the list.
                if (propertyBinding.TryGetValue(c.LeftPropertyName, out string newLeftProperty))
                {
                    c.LeftPropertyName = newLeftProperty;
                }
                else
                {
                    selfConditionsToDelete.Add(c);
                    continue;
                }
                if (propertyBinding.TryGetValue(c.RightPropertyName, out string newRightProperty))
                {
                    c.RightPropertyName = newRightProperty;
                }
                else
                {
                    selfConditionsToDelete.Add(c);
                    continue;
                }
            }
            foreach (var c in selfConditionsToDelete)
            {
                SelfConditions.Remove(c);
            }
        }

        public Task<bool> ResolveAsync(DataItem di)
        {
            // The time is captured once, so every date condition in the tree compares against the
            // same moment.
            return ResolveAsync(di, DateTime.Now);
        }

        private async Task<bool> ResolveAsync(DataItem di, DateTime dt)
        {
            // And stops at the first false member and Or at the first true one; members are
            // visited in the order child filters, conditions, self conditions, and Joins are not
            // evaluated here.
            switch (Type)
            {
                case FilterType.And:
                    {
                        foreach (var f in Filters)
                        {
                            if (!await f.ResolveAsync(di, dt).ConfigureAwait(false))
                            { return false; }
                        }
                        foreach (var c in Conditions)
                        {
                            if (!await c.ResolveAsync(di, dt).ConfigureAwait(false))
                            { return false; }
                        }
                        foreach (var sc in SelfConditions)
                        {
                            if (!await sc.ResolveAsync(di).ConfigureAwait(false))
                            { return false; }
                        }
                    }
                    break;
                case FilterType.Or:
                    {
                        // Stays true only when the Or node has no members at all. Example: an Or
                        // with two false conditions returns false, and an empty Or returns true.
                        bool defResult = true;
                        foreach (var f in Filters)
                        {
                            defResult = false;
                            if (await f.ResolveAsync(di, dt).ConfigureAwait(false))
                            { return true; }
                        }
                        foreach (var c in Conditions)
                        {
                            defResult = false;
                            if (await c.ResolveAsync(di, dt).ConfigureAwait(false))
                            { return true; }
                        }
                        foreach (var sc in SelfConditions)
                        {
                            defResult = false;
                            if (await sc.ResolveAsync(di).ConfigureAwait(false))
                            { return true; }
                        }
                        //Vsi OR pogoji oz. če ni njih, da je še vedno true
                        return defResult;
                    }
            }
            // Reached when every And member holds, or for any Type other than And and Or.
            return true;
        }

        public Filter Clone()
        {
            // Builds a new tree from each child's own Clone, so the in-place rewriting methods can
            // run on the copy without touching this filter.
            var f = new Filter { Type = this.Type , IsQuickFind = this.IsQuickFind };
            foreach (var f1 in this.Filters)
            {
                f.Filters.Add(f1.Clone());
            }
            foreach (var c in this.Conditions)
            {
                f.Conditions.Add(c.Clone());
            }
            foreach (var sc in this.SelfConditions)
            {
                f.SelfConditions.Add(sc.Clone());
            }
            foreach (var j in this.Joins)
            {
                f.Joins.Add(j.Clone());
            }
            return f;
        }

        public void Compress()
        {
            // Children are compressed first, so flattening works from the leaves up.
            foreach(var f in this.Filters)
            {
                f.Compress();
            }

            //Sub-filters without sub-filters as only one condition -> Move it to direct conditions
            var filtersToRemove = this.Filters.Where(f => f.Filters.Count == 0 && f.Joins.Count == 0).ToList();
            foreach (var f in filtersToRemove)
            {
                if(f.Conditions.Count == 1 && f.SelfConditions.Count == 0)
                {
                    Filters.Remove(f);
                    Conditions.Add(f.Conditions[0]);
                }
                else if (f.Conditions.Count == 0 && f.SelfConditions.Count == 1)
                {
                    Filters.Remove(f);
                    SelfConditions.Add(f.SelfConditions[0]);
                }
            }

            // Or Join // In zamenjamo v filtru Or.
            if (this.Type == FilterType.Or && this.Conditions.Count > 0)
            {
                // In an Or node, single-value Equal tests on one property can be merged into one
                // In test. Example: a=1 || a=2 || b=3 becomes b=3 || a In [1,2]; a property with
                // only one such test is left alone.
                var orConditions = this.Conditions.Where(c => c.Operator == FilterConditionOperator.Equal && c.Values != null && c.Values.Length == 1 && c.Values[0] != null).ToList();
                var objNCond = new Dictionary<string, List<string>>();
                
                foreach (var c in orConditions)
                {
                    // Collects the compared values per property name, in the order the conditions
                    // appear.
                    objNCond.GetValueOrCreateNew(c.PropertyName).Add(c.Values[0]);
                }

                foreach (var pn in objNCond.Keys)
                {
                    var values = objNCond[pn];
                    if (values.Count > 1)
                    {
                        foreach (var c in orConditions.Where(c=> c.PropertyName == pn).ToList())
                        {
                            this.Conditions.Remove(c);
                        }
                        this.Conditions.Add(new FilterCondition() { PropertyName = pn, Operator = FilterConditionOperator.In, Values = values.ToArray() });
                    }

                }
            }
        }

        /// <summary>
        /// Removes a condition on the given property, and on the given operator when one is passed,
        /// from the tree and returns it, or returns null when none can be taken out; the tree is
        /// changed in place.
        /// </summary>
        public FilterCondition ExtractCondition(string propertyName, FilterConditionOperator? oper = null)
        {
            FilterCondition ret = null;

            // An Or node with several members can give up a condition only if every member carries
            // an equal one, as in (a=1 && x) || (a=1 && y), which means a=1 && (x || y); with
            // joins present nothing is extracted.
            if (this.Type == FilterType.Or && Conditions.Count + Filters.Count + Joins.Count > 1)
            {
                if (Joins.Count>0)
                {
                    return null;
                }


                //Prvo preverimo, da vsi pogoji vsebujejo enak pogoj
                var fcBase = this.Conditions.FirstOrDefault();

                if (fcBase == null)
                {
                    // With no direct conditions and no joins, the member count above guarantees at
                    // least two child filters; the first one is probed on a clone so the probe
                    // does not change it.
                    var f1 = this.Filters[0].Clone();
                    fcBase = f1.ExtractCondition(propertyName, oper);
                }
                else if(fcBase.PropertyName != propertyName)
                {
                    return null;
                }

                // A null here means the first child holds no matching condition, so nothing is
                // extracted.
                if(fcBase is not null)
                {
                    //this.Conditions fcBase in this.Filters[0] contains same values for propertyName 
                    if (Conditions.Any(t => !fcBase.Equals(t)))
                    {
                        return null;
                    }
                    foreach (var f in Filters)
                    {
                        var f1 = f.Clone();
                        
                        if (!fcBase.Equals(f1.ExtractCondition(propertyName, oper)))
                        {
                            return null;
                        }
                    }

                    //Delete all conditions with propertyName. Same across all body segments of OR Filter (this == Or and fcBase is in all of them)
                    this.Conditions.Clear(); 


                    // Now each real child gives up its copy, and a child left empty is removed;
                    // the index moves on only when nothing was removed. Example: Or[a=1, (a=1 &&
                    // b=2)] returns a=1 and leaves Or[(b=2)].
                    for (int i = 0; i < Filters.Count;)
                    {
                        var f = Filters[i];

                        f.ExtractCondition(propertyName, oper); 
                        if(f.IsEmpty)
                        {
                            Filters.RemoveAt(i);
                            continue;
                        }
                        i++; 
                    }    
                    return fcBase;
                }
            }
            else
            {
                // Outside the shared-Or case the first direct match wins; otherwise child filters
                // are searched in order and the first hit ends the search.
                ret = Conditions.FirstOrDefault(c => c.PropertyName == propertyName && (oper != null ? oper == c.Operator : true));
                if (ret != null)
                {
                    this.Conditions.Remove(ret);
                }
                else
                {
                    for (int i = 0; i < Filters.Count; i++)
                    {
                        var f = Filters[i];
                        ret = f.ExtractCondition(propertyName, oper);
                        if (ret != null)
                        {
                            // A child emptied by the extraction is removed rather than kept as an
                            // empty member.
                            if (!f.IsEmpty)
                            {
                                break;
                            }
                            Filters.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            return ret;

        }
        
        /// <summary>
        /// Extracting removes the condition from this filter as a side effect, so the value is
        /// taken once; a missing condition gives null, or an exception when nullWhenMissing is
        /// false.
        /// </summary>
        public string ExtractConditionValue(string propertyName, FilterConditionOperator oper, bool nullWhenMissing = true)
        {
            string ret = null;

            var c = ExtractCondition(propertyName, oper);
            if (c != null)
            {
                ret = c.Values[0];
            }
            else if (!nullWhenMissing)
            {
                throw new System.Exception($"Condition '{propertyName}' '{oper}' not found.");
            }
            return ret;
        }

        public bool IsEmpty
        {
            get
            {
                // All four member lists count, so a node holding only a True condition is not
                // empty.
                return this.Conditions.Count + this.SelfConditions.Count + this.Filters.Count + this.Joins.Count == 0;
            }
        }

        public override string ToString()
        {
            // Renders conditions, then self conditions, then child filters in parentheses, joined
            // by the node's operator; joins are not rendered. Example: an And with a, b and child
            // Or(c, d) reads "a && b && (c || d)", given how each condition renders itself.
            var sb = new StringBuilder();
            foreach (var c in this.Conditions)
            {
                if (sb.Length > 0)
                {
                    sb.Append(Type == FilterType.And ? " && " : " || ");
                }
                sb.Append(c);
            }
            foreach (var sc in this.SelfConditions)
            {
                if (sb.Length > 0)
                {
                    sb.Append(Type == FilterType.And ? " && " : " || ");
                }
                sb.Append(sc);
            }
            foreach (var f in this.Filters)
            {
                if (sb.Length > 0)
                {
                    sb.Append(Type == FilterType.And ? " && " : " || ");
                }
                sb.Append('(').Append(f).Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Iterira preko vseh condition v filtru
        /// </summary>
        /// <param name="propertyName">propertNane == null --> ALL conditions</param>
        public IEnumerable<FilterCondition> GetAllConditions(string propertyName = null)
        {
            // Depth-first walk over this node and child filters, but not joins; the iterator is
            // lazy, so changing Conditions or Filters while enumerating it throws.
            foreach (var item in Conditions)
            {
                if (propertyName == null || item.PropertyName == propertyName)
                {
                    yield return item;
                }
            }
            foreach (var item in Filters)
            {
                // Children are enumerated unfiltered and the name test is applied here, which
                // yields the same items as passing the name down.
                foreach (var item2 in item.GetAllConditions(null))
                {
                    if (propertyName == null || item2.PropertyName == propertyName)
                    {
                        yield return item2;
                    }
                }
            }
        }

        /// <summary>
        /// Iterira preko vseh self condition v filtru
        /// </summary>
        /// <param name="propertyName">propertNane == null --> ALL conditions</param>
        public IEnumerable<FilterSelfCondition> GetAllSelfConditions(string propertyName = null)
        {
            // A self condition matches the name on either side, left or right.
            foreach (var item in SelfConditions)
            {
                if (propertyName == null || item.LeftPropertyName == propertyName || item.RightPropertyName == propertyName)
                {
                    yield return item;
                }
            }
            foreach (var item in Filters)
            {
                foreach (var item2 in item.GetAllSelfConditions(null))
                {
                    if (propertyName == null || item2.LeftPropertyName == propertyName || item2.RightPropertyName == propertyName)
                    {
                        yield return item2;
                    }
                }
            }
        }

        internal List<MobileObjectProperty> GetProperties(MobileObject obj, MobileApplication app = null)
        {
            List<MobileObjectProperty> ret = new List<MobileObjectProperty>();
            // An alias other than "s" is skipped, and so is "s" when no application is given; "s"
            // with an application reads the property from the settings object, and a missing alias
            // reads it from obj.
            void AddProperty(string alias, string name)
            {
                MobileObject propObj = obj;
                if (alias != null)
                {
                    if (app != null && alias == "s")
                    {
                        propObj = app.GetObject(MobileSystemObjectName.Settings);
                    }
                    else
                    {
                        return;
                    }
                }
                var pm = propObj.GetProperty(name);
                if (pm != null)
                {
                    ret.Add(pm);
                }
            }
            // The two enumerators already descend into child filters, and the loop below recurses
            // into them again; Distinct at the end collapses the repeated entries.
            foreach (var c in this.GetAllConditions(null))
            {
                AddProperty(c.Alias, c.PropertyName);
            }
            foreach (var c in this.GetAllSelfConditions(null))
            {
                AddProperty(c.Alias, c.LeftPropertyName);
                // The right side of a self condition has no alias and is always looked up on obj.
                AddProperty(null, c.RightPropertyName);
            }
            foreach (var f in this.Filters)
            {
                ret.AddRange(f.GetProperties(obj, app));
            }
            foreach (var j in this.Joins)
            {
                ret.AddRange(j.GetProperties(app));
            }
            return ret.Distinct().ToList();
        }

        public async Task ApplySettingsAsync(InApplySettings par)
        {
            DataItem settings = null;

            foreach (var item in this.Conditions)
            {
                // Conditions aliased "s", "f" or "p" refer to the settings record, the filter
                // record or the parent record; each is evaluated now against that record at the
                // current UTC time, and ConvertToBoolean is given the result.
                switch (item.Alias)
                {
                    case "s":
                        // The ?? chain fetches settings only while the local is still null, so one
                        // settings record serves every condition and self condition; a null answer
                        // throws.
                        settings = settings ?? await par.Host.GetSettingsAsync().ConfigureAwait(false) ?? throw new NullReferenceException("Condition. Settings - null");
                        item.ConvertToBoolean(await item.ResolveAsync(settings, DateTime.UtcNow).ConfigureAwait(false));
                        break;
                    case "f":
                        {
                            var filter = await par.GetFilterAsync().ConfigureAwait(false) ?? throw new NullReferenceException("Condition. Filter - null");
                            item.ConvertToBoolean(await item.ResolveAsync(filter, DateTime.UtcNow).ConfigureAwait(false));
                        }
                        break;
                    case "p":
                        {
                            var parent = par.Parent ?? throw new NullReferenceException("Condition. Parent - null");
                            item.ConvertToBoolean(await item.ResolveAsync(parent, DateTime.UtcNow).ConfigureAwait(false));
                        }
                        break;
                }
            }
            List<FilterSelfCondition> toDelete = new List<FilterSelfCondition>();
            // Each self condition with one of the three aliases becomes an ordinary condition on
            // its right property, using the value of its left property on the source record; other
            // aliases are skipped by continue and stay.
            foreach (var item in this.SelfConditions)
            {
                string value;
                DataItem ds;
                switch (item.Alias)
                {
                    case "s":
                        if (settings == null)
                        {
                            settings = await par.Host.GetSettingsAsync().ConfigureAwait(false);
                        }
                        ds = settings ?? throw new NullReferenceException("SelfCondition. Settings - null");
                        break;
                    case "f":
                        ds = await par.GetFilterAsync().ConfigureAwait(false) ?? throw new NullReferenceException("SelfCondition. Filter - null");
                        break;
                    case "p":
                        ds = par.Parent ?? throw new NullReferenceException("SelfCondition. Parent - null");
                        break;
                    default:
                        continue;
                }
                // A left property the record does not have yields a null value instead of an
                // exception.
                var prop = ds[item.LeftPropertyName, false];
                if (prop != null)
                {
                    value = await prop.GetSerializedValueAsync().ConfigureAwait(false);
                }
                else
                {
                    value = null;
                }
                FilterCondition condition = null;
                // An Equal self condition against the filter record acts as a search field: an
                // empty value removes the restriction by becoming True, and a text value is
                // matched loosely.
                if (item.Alias == "f" && item.Operator == FilterSelfConditionOperator.Equal)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        condition = new FilterCondition { Operator = FilterConditionOperator.True };
                    }
                    else if (prop.Metadata.Type == MobileObjectType.Text)
                    {
                        condition = new FilterCondition { PropertyName = item.RightPropertyName, Operator = FilterConditionOperator.Equal };
                        // A '*' in the value becomes a Like wildcard, so "ab*" becomes Like "ab%";
                        // plain free text with no picklist or reference becomes a contains match,
                        // so "ab" becomes Like "%ab%"; picklist and reference text stays an exact
                        // Equal.
                        if (value.Contains("*"))
                        {
                            value = value.Replace("*", "%");
                            condition.Operator = FilterConditionOperator.Like;
                        }
                        else if (prop.Metadata.PicklistInfo == null && prop.Metadata.ReferenceInfo == null)
                        {
                            value = "%" + value + "%";
                            condition.Operator = FilterConditionOperator.Like;
                        }
                        condition.Values = new string[] { value };
                    }
                }
                if (condition == null)
                {
                    condition = new FilterCondition { PropertyName = item.RightPropertyName };
                    // The right property becomes the condition's subject and the left value its
                    // operand, so the operator goes through InvertOrder before it is converted.
                    condition.Operator = item.Operator.InvertOrder().ToConditionOperator();
                    if (condition.Operator == FilterConditionOperator.In || condition.Operator == FilterConditionOperator.NotIn)
                    {
                        // In and NotIn need a list, so the serialized value is split into separate
                        // values.
                        condition.Values = FilterCondition.SplitValueForIn(value);
                    }
                    else
                    {
                        condition.Values = new string[] { value };
                    }
                }
                this.Conditions.Add(condition);
                toDelete.Add(item);
            }
            // Converted self conditions are removed only after enumeration ends.
            foreach (var d in toDelete)
            {
                this.SelfConditions.Remove(d);
            }

            // Joins and then child filters get the same treatment, so aliased conditions at any
            // depth are fixed.
            foreach (var j in Joins)
            {
                await j.ApplySettingsAsync(par).ConfigureAwait(false);
            }
            foreach (var f in Filters)
            {
                await f.ApplySettingsAsync(par).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Generira vsem Join aliase v filtrih
        /// </summary>
        public void GenerateAliases(System.Collections.Generic.IReadOnlyList<string> knownAliases, bool autoRepair = false)
        {
            // Only joins receive aliases; child filters are visited just to reach their joins.
            foreach (var j in Joins)
            {
                j.GenerateAliases(knownAliases, autoRepair);
            }
            foreach (var f in Filters)
            {
                f.GenerateAliases(knownAliases, autoRepair);
            }
        }

        /// <summary>
        /// Object names come only from joins, at any depth; conditions contribute nothing, and
        /// duplicates are removed.
        /// </summary>
        public string[] GetDependentObjectNames()
        {
            List<string> ret = new List<string>();
            foreach (var f in this.Filters)
            {
                ret.AddRange(f.GetDependentObjectNames());
            }
            foreach (var j in this.Joins)
            {
                ret.AddRange(j.GetDependentObjectNames());
            }
            return ret.Distinct().ToArray();
        }

        /// <summary>
        /// The renaming function is passed down to every join in the tree; conditions hold property
        /// names and are left unchanged.
        /// </summary>
        public void ChangeObjectNames(Func<string, string> newName)
        {
            foreach (var f in this.Filters)
            {
                f.ChangeObjectNames(newName);
            }
            foreach (var j in this.Joins)
            {
                j.ChangeObjectNames(newName);
            }
        }

        /// <summary>
        /// Yields the parent-record properties the tree reads: PropertyName of conditions aliased
        /// "p" and the left name of such self conditions, with child filters and joins first;
        /// repeats are not removed.
        /// </summary>
        public IEnumerable<string> GetParentPropertyNames()
        {
            foreach (var f in this.Filters)
            {
                foreach (var pn in f.GetParentPropertyNames())
                {
                    yield return pn;
                }
            }
            foreach (var j in this.Joins)
            {
                foreach (var pn in j.GetParentPropertyNames())
                {
                    yield return pn;
                }
            }
            foreach (var c in this.Conditions)
            {
                if (c.Alias == "p")
                {
                    yield return c.PropertyName;
                }
            }
            foreach (var sc in this.SelfConditions)
            {
                if (sc.Alias == "p")
                {
                    yield return sc.LeftPropertyName;
                }
            }
        }

        public void Validate(MobileApplication app, ObjectAlias[] aliases, string currentObject, Action<MobileApplicationValidationResultItem> action)
        {
            // Maps an alias to the object that should own the property: "param" is not checked, no
            // alias means the current object, "s" the settings object, and any other alias is
            // looked up among the given aliases.
            void ValidateObject(string objAlias, string propertyName)
            {
                string objectName = null;
                bool isFilter = objAlias == "f";
                switch (objAlias)
                {
                    case "param":
                        return;
                    case null:
                        objectName = currentObject;
                        break;
                    case "s":
                        objectName = "System.Settings";
                        break;
                    default:
                        {
                            // For "f" an alias entry "p" is accepted too; FirstOrDefault returns
                            // whichever of the two comes first in the array.
                            var objectAlias = aliases.FirstOrDefault(a => a.Alias == objAlias || (isFilter && a.Alias == "p"));
                            if (objectAlias == null)
                            {
                                // An unknown alias is reported as missing and its property is not
                                // checked, because objectName stays null.
                                action(new MobileApplicationValidationResultItem()
                                {
                                    Code = MobileApplicationValidationCode.Missing,
                                    Details = $"Alias: '{objAlias}'"
                                });
                            }
                            else
                            {
                                objectName = objectAlias.ObjectName;
                            }
                        }
                        break;
                }
                if (objectName == null)
                {
                    return;
                }
                // GetObjectForValidate may return null, and in that case the property check is
                // skipped; isFilter passes on whether the alias was "f".
                app.GetObjectForValidate(objectName, action)?.GetPropertyForValidate(propertyName, action, isFilter);
            }

            foreach (var f in this.Filters)
            {
                f.Validate(app, aliases, currentObject, action);
            }

            foreach (var j in this.Joins)
            {
                j.Validate(app, aliases, action);
            }

            foreach (var c in this.Conditions)
            {
                ValidateObject(c.Alias, c.PropertyName);
            }
            foreach (var c in this.SelfConditions)
            {
                ValidateObject(c.Alias, c.LeftPropertyName);
                // The right side of a self condition is always validated against the current
                // object.
                ValidateObject(null, c.RightPropertyName);
            }
        }

        public IEnumerable<MobileJoin> GetAllJoins()
        {
            // Depth-first: joins of child filters come first, then each own join followed by the
            // joins nested inside it.
            foreach (var f in this.Filters)
            {
                foreach (var j in f.GetAllJoins())
                {
                    yield return j;
                }
            }
            foreach(var j in this.Joins)
            {
                yield return j;
                foreach(var j2 in j.GetAllJoins())
                {
                    yield return j2;
                }
            }
        }
    }
}
