/*
 * Represents one serializable filter predicate: a property, an optional alias saying where the
 * property is read, an operator, and string operands that may be bound to named parameters.
 * Constructors take raw strings, or typed values serialized through an object's property metadata.
 * ApplyParameters writes parameter values into Values and clears the bindings, so GetParameters
 * must run before it. ResolveAsync then evaluates the condition in memory against a DataItem,
 * using GetValues for cached, normalized operands and GetDateRange for calendar-relative
 * operators. Clone, Equals, GetHashCode and ToString treat the condition as a value, and Equals
 * and GetHashCode ignore IsParameterWeak.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Only members marked DataMember are serialized, and all six public properties carry it. The
    /// constants and the logger are not serialized.
    /// </summary>
    [DataContract]
    public class FilterCondition
    {
        /// <summary>
        /// A null alias means the property is read from the data item itself, which matches the
        /// null arm of the alias switch in ResolveAsync.
        /// </summary>
        public const string AliasDataItem = null;
        /// <summary>
        /// ResolveAsync reads the property from the host's settings object instead of the data
        /// item.
        /// </summary>
        public const string AliasSettings = "s";
        /// <summary>
        /// ApplyParameters compares the named parameter's value with Values[0] and rewrites the
        /// condition into a True or False constant. GetParameters also reports PropertyName as a
        /// parameter.
        /// </summary>
        public const string AliasParameter = "param";
        /// <summary>
        /// ResolveAsync accepts this alias only when the data item is a filter item; otherwise it
        /// throws "Unknown alias f".
        /// </summary>
        public const string AliasFilter = "f";
        public const string AliasParent = "p";
        public const string AliasPrefix = "a/";

        public FilterCondition() { }

        /// <summary>
        /// Values stays null, which suits operators that take no operand, such as Null, Today or
        /// True.
        /// </summary>
        public FilterCondition(string property, FilterConditionOperator o)
        {
            PropertyName = property;
            Operator = o;
        }

        /// <summary>
        /// A null value becomes a Null test with Values left null, not an Equal test against a null
        /// entry.
        /// </summary>
        public FilterCondition(string property, string value)
        {
            PropertyName = property;
            if (value != null)
            {
                Operator = FilterConditionOperator.Equal;
                Values = new[] { value };
            }
            else
            {
                Operator = FilterConditionOperator.Null;
            }
        }

        /// <summary>
        /// The value is serialized with the property's own metadata and then passed to the string
        /// constructor. If the serialized result is null, the condition becomes a Null test.
        /// </summary>
        public FilterCondition(MobileObject obj, string property, object value) :
            this(property, obj.GetProperty(property, false).SerializeValue(value)) { }

        /// <summary>
        /// Unlike the two-argument string constructor, a null value is kept as a one-element array
        /// {null}, and the operator is not changed.
        /// </summary>
        public FilterCondition(string property, FilterConditionOperator Operator, string value)
        {
            PropertyName = property;
            this.Operator = Operator;
            Values = new[] { value };
        }

        public FilterCondition(MobileObject obj, string property, FilterConditionOperator Operator, object value) :
            this(property, Operator, obj.GetProperty(property, false).SerializeValue(value)) { }

        /// <summary>
        /// The params array is stored as given. When a caller passes an existing array, both sides
        /// share it, so ApplyParameters writing into Values[i] also changes the caller's array.
        /// </summary>
        public FilterCondition(string property, FilterConditionOperator Operator, params string[] values)
        {
            PropertyName = property;
            this.Operator = Operator;
            Values = values;
        }

        public FilterCondition(MobileObject obj, string property, FilterConditionOperator Operator, params object[] values) :
            this(property, Operator, Convert(obj.GetProperty(property, false), values)) { }

        /// <summary>
        /// Each value is serialized through the same property metadata, and the order is kept, so
        /// Values[i] matches values[i].
        /// </summary>
        private static string[] Convert(MobileObjectProperty prop, object[] values) =>
            values.Select(v => prop.SerializeValue(v)).ToArray();

        /// <summary>
        /// Selects the source of PropertyName; see the Alias constants above.
        /// </summary>
        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public FilterConditionOperator Operator { get; set; }

        /// <summary>
        /// Serialized operands. Most operators read only Values[0], Between reads two entries, and
        /// In/NotIn read every entry.
        /// </summary>
        [DataMember]
        public string[] Values { get; set; }

        /// <summary>
        /// Runs parallel to Values. A null entry, or an index past the end, marks that slot as a
        /// literal rather than a parameter.
        /// </summary>
        [DataMember]
        public string[] ParameterNames { get; set; }

        /// <summary>
        /// Runs parallel to Values. A weak slot that gets no non-null value does not stop the whole
        /// condition from being reported as deletable.
        /// </summary>
        [DataMember]
        public bool[] IsParameterWeak { get; set; }

        /// <summary>
        /// isWeakToDelete comes back true only when every Values slot is parameter-bound and weak,
        /// and none received a non-null value. For example, with names {"a","b"}, both weak, and
        /// parameters {a:null}, slot a becomes null, slot b keeps its old value, and the result is
        /// true. Any literal slot or supplied value makes it false.
        /// </summary>
        public void ApplyParameters(Dictionary<string, string> parameters, out bool isWeakToDelete)
        {
            isWeakToDelete = false;
            if (ParameterNames != null && Values != null && Values.Length > 0)
            {
                isWeakToDelete = true;
                for (var i = 0; i < Values.Length; i++)
                {
                    // ParameterNames may be shorter than Values; indexes past its end are treated
                    // as literals and block deletion.
                    string name = i < ParameterNames.Length ? ParameterNames[i] : null;
                    if (name == null)
                    {
                        isWeakToDelete = false;
                        continue;
                    }
                    var isWeak = IsParameterWeak != null &&
                        i < IsParameterWeak.Length &&
                        IsParameterWeak[i];
                    // A null dictionary clears every parameter-bound slot, but it does not change
                    // the slot's weak flag.
                    if (parameters == null) { Values[i] = null; }
                    else if (parameters.TryGetValue(name, out var value))
                    {
                        Values[i] = value;
                        // A supplied non-null value counts as provided even for a weak slot, so
                        // the condition is kept.
                        if (value != null) { isWeak = false; }
                    }
                    if (!isWeak) { isWeakToDelete = false; }
                }
                // For In/NotIn, a parameter value holds a ';'-separated list that expands into
                // several operands, while literal slots stay single. For example, Values
                // {"x","1;2"} with names {null,"p"} becomes {"x","1","2"}. The parallel arrays
                // stop lining up after this, and they are cleared just below.
                if (Operator == FilterConditionOperator.In || Operator == FilterConditionOperator.NotIn)
                {
                    List<string> list = new List<string>();
                    for (var i = 0; i < Values.Length; i++)
                    {
                        string name = i < ParameterNames.Length ? ParameterNames[i] : null;
                        string value = Values[i];
                        if (name != null) { list.AddRange(SplitValueForIn(value)); }
                        else { list.Add(value); }
                    }
                    Values = list.ToArray();
                }
            }
            // Parameter conditions are "Alias == param && PropertyName == [name]":
            ParameterNames = null;
            // With the line above, substitution happens once: a second call finds no names and
            // leaves Values alone.
            IsParameterWeak = null;
            if (Alias == AliasParameter)
            {
                // val1 is the literal to compare against. val2 is the parameter named by
                // PropertyName, and it stays null when the parameter is absent or the dictionary
                // is null. For example, Equal with Values {"1"} and parameters {PropertyName:"1"}
                // gives true.
                string val1 = Values?.Length > 0 ? Values[0] : null;
                string val2 = null; parameters?.TryGetValue(PropertyName, out val2);
                bool b;
                switch (Operator)
                {
                    case FilterConditionOperator.Equal:
                        b = (bool)Expression.Calculate(val2, "==", val1);
                        break;
                    case FilterConditionOperator.NotEqual:
                        b = (bool)Expression.Calculate(val2, "!=", val1);
                        break;
                    default:
                        // Only Equal and NotEqual are accepted for parameter-alias conditions.
                        throw new IndexOutOfRangeException(string.Format("Invalid operator for parameter: {0}", Operator));
                }
                // The condition is rewritten in place into a constant, so ResolveAsync later
                // returns without touching a data item or the parameters.
                ConvertToBoolean(b);
            }
        }

        /// <summary>
        /// A null input gives no values at all, while an empty string gives one element. Each
        /// ';'-separated piece is passed through DataItemKey.UnescapeData before it is used.
        /// </summary>
        internal static string[] SplitValueForIn(string val) =>
            val == null ?
            Array.Empty<string>() :
            val.Split(';').Select(v => DataItemKey.UnescapeData(v)).ToArray();

        /// <summary>
        /// Lists the current parameter bindings with their values. This only works before
        /// ApplyParameters, which sets ParameterNames to null. Slots with a null name, or with no
        /// matching Values entry, are skipped.
        /// </summary>
        public List<MobileParameter> GetParameters()
        {
            var l = new List<MobileParameter>();
            if (ParameterNames != null)
            {
                for (var i = 0; i < ParameterNames.Length; i++)
                {
                    if (i >= Values.Length) { continue; }
                    string name = ParameterNames[i];
                    if (name == null) { continue; }
                    var p = new MobileParameter() { Name = name, Value = Values[i] };
                    l.Add(p);
                }
            }
            // A parameter-alias condition always reports its PropertyName as a parameter with a
            // null value, unless a binding with that name is already listed.
            if (Alias == AliasParameter && PropertyName != null &&
                l.All(p => p.Name != PropertyName))
            {
                var p = new MobileParameter() { Name = PropertyName, Value = null };
                l.Add(p);
            }
            return l;
        }

        /// <summary>
        /// ResolveAsync evaluates the resulting Like condition as a case-insensitive, unanchored
        /// pattern, where '*' and '%' match any run of characters and '_' matches one character.
        /// </summary>
        public static FilterCondition CreateQuickFindCondition(string propertyName, string type)
        {
            var condition = new FilterCondition();
            condition.PropertyName = propertyName;
            condition.Operator = FilterConditionOperator.Like;
            condition.Values = new[] { type };
            return condition;
        }

        /// <summary>
        /// The filter holds this same instance, not a clone, so later changes to either one are
        /// visible in both.
        /// </summary>
        public Filter ToFilter() => new Filter { Conditions = new List<FilterCondition> { this } };

        /// <summary>
        /// Computes the operands at most once per evaluation, caching them in the caller's
        /// curValues. Decimal properties are parsed, normalized and reserialized, so string
        /// comparison treats "5.00" and "5.000" alike. Other types get Values directly. When Values
        /// is null, the result is null.
        /// </summary>
        private string[] GetValues(Runtime.DataItemProperty dip, ref string[] curValues)
        {
            if (curValues == null && Values != null)
            {
                var prop = dip?.Metadata;
                if (prop != null && prop.Type == MobileObjectType.Decimal)
                {
                    // ID: ACDF0FED-D1C2-4067-9304-E455204F4AB4
                    // Normalize all values, so no {5.00 == 5.000} is ensured in SQL.
                    curValues = new string[Values.Length];
                    for (int i = 0; i < Values.Length; i++)
                    {
                        var value = Values[i];
                        try
                        {
                            // The value is converted to a decimal, normalized through the
                            // property's decimal type info, and serialized again.
                            decimal v = (decimal)prop.ConvertToGenericValue(value, false);
                            v = prop.TypeInfoAsDecimal.Normalize(v);
                            value = prop.SerializeValue(v);
                        }
                        catch { }
                        // A value that fails conversion is kept in its raw form because of the
                        // empty catch above.
                        curValues[i] = value;
                    }
                }
                // Fallback ...
                if (curValues == null) { curValues = Values; }
            }
            return curValues;
        }

        /// <summary>
        /// Checks whether the condition holds for di at time dt. Constants come first, then the
        /// property is looked up by alias. Next come comparisons on the serialized string, then
        /// typed comparisons for DateTime, TimeSpan and IComparable, then string patterns.
        /// Exceptions inside the try are logged and rethrown as MobileException. The
        /// NotImplementedException at the end lies outside the try and is thrown unwrapped.
        /// </summary>
        internal async Task<bool> ResolveAsync(DataItem di, DateTime dt)
        {
            try
            {
                switch (Operator)
                {
                    case FilterConditionOperator.True: return true;
                    case FilterConditionOperator.False: return false;
                    default:
                        // Every operator except the True/False constants needs a data item.
                        if (di == null) { throw new ArgumentNullException(nameof(di)); }
                        // A Settings alias throws when the host returns no settings. A Filter
                        // alias on a data item that is not a filter item falls through to the
                        // default arm and throws.
                        var prop = Alias switch
                        {
                            AliasSettings =>
                                ((await di.MobileHost.GetSettingsAsync().ConfigureAwait(false))
                                    ?? throw new NullReferenceException("Settings not found"))
                                    .GetProperty(PropertyName),
                            AliasFilter
                            when di.IsFilterItem => di.GetProperty(PropertyName),
                            null => di.GetProperty(PropertyName),
                            _ => throw new InvalidOperationException("Unknown alias " + Alias),
                        };
                        // When the property is missing, only the Null operator is true; NotNull
                        // and all other operators return false.
                        if (prop == null) { return Operator == FilterConditionOperator.Null; }
                        // The serialized string val is what the equality, membership, user and
                        // device checks below compare against.
                        var val = await prop.GetSerializedValueAsync().ConfigureAwait(false);
                        var curValues = (string[])null;
                        switch (Operator)
                        {
                            case FilterConditionOperator.Null: return val == null;
                            case FilterConditionOperator.NotNull: return val != null;
                            case FilterConditionOperator.Equal:
                                {
                                    var str = GetValues(prop, ref curValues)[0];
                                    // Only text properties flagged IsCaseInsensitive compare with
                                    // the current culture ignoring case. All others use ordinal
                                    // equality through ==.
                                    if (prop.Metadata.TypeInfoAsText?.IsCaseInsensitive ?? false)
                                        return string.Equals(val, str, StringComparison.CurrentCultureIgnoreCase);
                                    else return val == str;
                                }
                            case FilterConditionOperator.NotEqual:
                                {
                                    var str = GetValues(prop, ref curValues)[0];
                                    if (prop.Metadata.TypeInfoAsText?.IsCaseInsensitive ?? false)
                                        return !string.Equals(val, str, StringComparison.CurrentCultureIgnoreCase);
                                    else return val != str;
                                }
                            // Membership uses exact, case-sensitive string matching whatever the
                            // text settings are, and a null val matches a null entry.
                            case FilterConditionOperator.In:
                                return GetValues(prop, ref curValues).Contains(val);
                            case FilterConditionOperator.NotIn:
                                return !GetValues(prop, ref curValues).Contains(val);
                            // All user and device comparisons ignore case under the current
                            // culture.
                            case FilterConditionOperator.EqualUserId:
                                {
                                    var u = await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false);
                                    return string.Equals(val, u.Name, StringComparison.CurrentCultureIgnoreCase);
                                }
                            case FilterConditionOperator.NotEqualUserId:
                                {
                                    var u = await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false);
                                    return !string.Equals(val, u.Name, StringComparison.CurrentCultureIgnoreCase);
                                }
                            case FilterConditionOperator.EqualUserExternalId:
                                {
                                    var u = await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false);
                                    return string.Equals(val, u.ExternalName, StringComparison.CurrentCultureIgnoreCase);
                                }
                            case FilterConditionOperator.NotEqualUserExternalId:
                                {
                                    var u = await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false);
                                    return !string.Equals(val, u.ExternalName, StringComparison.CurrentCultureIgnoreCase);
                                }
                            case FilterConditionOperator.EqualUserLanguage:
                                {
                                    var u = await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false);
                                    return string.Equals(val, u.Localization.Language, StringComparison.CurrentCultureIgnoreCase);
                                }
                            // The property's serialized value is passed to HasRole as a role id.
                            case FilterConditionOperator.InUserRoleId:
                                return (await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false)).HasRole(val);
                            case FilterConditionOperator.NotInUserRoleId:
                                return !(await di.MobileHost.GetCurrentUserAsync().ConfigureAwait(false)).HasRole(val);
                            case FilterConditionOperator.EqualDeviceId:
                                return string.Equals(val, di.MobileHost.DeviceId, StringComparison.CurrentCultureIgnoreCase);
                            case FilterConditionOperator.NotEqualDeviceId:
                                return !string.Equals(val, di.MobileHost.DeviceId, StringComparison.CurrentCultureIgnoreCase);
                            default:
                                break;
                        }
                        // The operators that remain need the typed value. A null value makes every
                        // one of them false, including negated ones such as DoesNotContain.
                        var ov = await prop.GetValueAsync(null).ConfigureAwait(false);
                        if (ov == null) { return false; }
                        if (ov is IComparable cv)
                        {
                            if (cv is DateTime dv)
                            {
                                switch (Operator)
                                {
                                    // The window is built on full dates. For example, with n=3,
                                    // LastXDaysNoYear covers midnight three days before dt up to
                                    // dt itself, and NextXDaysNoYear covers dt up to midnight n
                                    // days later.
                                    case FilterConditionOperator.LastXDaysNoYear:
                                    case FilterConditionOperator.NextXDaysNoYear:
                                        // int.Parse throws on a missing or non-numeric operand,
                                        // and the catch below wraps that error.
                                        int n = int.Parse(GetValues(prop, ref curValues)[0]);
                                        DateTime start, end;
                                        if (Operator == FilterConditionOperator.LastXDaysNoYear)
                                        {
                                            start = dt.AddDays(-n).Date;
                                            end = dt;
                                        }
                                        else
                                        {
                                            start = dt;
                                            end = dt.AddDays(n).Date;
                                        }
                                        return start <= dv && dv <= end;
                                    case FilterConditionOperator.TimeOfDayBeforeNow:
                                        return dv.TimeOfDay < dt.TimeOfDay;
                                    case FilterConditionOperator.TimeOfDayAfterNow:
                                        return dv.TimeOfDay > dt.TimeOfDay;
                                }
                                // The other date operators use GetDateRange, with now shifted into
                                // the property's storage time zone. The end of the range is
                                // exclusive. A null range, as for LessThan, falls through to the
                                // generic comparisons.
                                var dr = GetDateRange(dt, prop.Metadata.TypeInfoAsDateTime?.StorageTimeZone);
                                if (dr != null)
                                {
                                    // The stored value's ticks are compared as they are; only dt
                                    // was shifted to the storage zone.
                                    var l = dv.Ticks;
                                    return dr.Item1 <= l && l < dr.Item2;
                                }
                            }
                            else if (cv is TimeSpan sv)
                            {
                                // For TimeSpan values, only the time-of-day operators are handled
                                // here; other operators fall through to the ordering comparisons.
                                switch (Operator)
                                {
                                    case FilterConditionOperator.TimeOfDayBeforeNow:
                                        return sv < dt.TimeOfDay;
                                    case FilterConditionOperator.TimeOfDayAfterNow:
                                        return sv > dt.TimeOfDay;
                                }
                            }
                            // Operands are deserialized to the property's type so that CompareTo
                            // compares like with like. Between needs two operands and includes
                            // both ends.
                            var vals = GetValues(prop, ref curValues).Select(o => prop.Metadata.DeserializeValue(o)).ToArray();
                            switch (Operator)
                            {
                                case FilterConditionOperator.LessThan:
                                    return cv.CompareTo(vals[0]) < 0;
                                case FilterConditionOperator.LessEqual:
                                    return cv.CompareTo(vals[0]) <= 0;
                                case FilterConditionOperator.GreaterEqual:
                                    return cv.CompareTo(vals[0]) >= 0;
                                case FilterConditionOperator.GreaterThan:
                                    return cv.CompareTo(vals[0]) > 0;
                                case FilterConditionOperator.Between:
                                    return cv.CompareTo(vals[0]) >= 0 && cv.CompareTo(vals[1]) <= 0;
                            }
                        }
                        // When s is null, or the operator is not a string operator, control leaves
                        // the switch and reaches the NotImplementedException.
                        var s = await prop.GetStringAsync().ConfigureAwait(false);
                        if (s != null)
                        {
                            // Each negated operator is mapped to its positive form with
                            // full=false, so comparing the result with full inverts it. For
                            // example, DoesNotContain with s="abc" and v="b" becomes Contains,
                            // which is true, and true==false gives false.
                            var b = Operator;
                            bool full = false;
                            switch (Operator)
                            {
                                case FilterConditionOperator.DoesNotBeginWith:
                                    b = FilterConditionOperator.BeginsWith;
                                    break;
                                case FilterConditionOperator.DoesNotEndWith:
                                    b = FilterConditionOperator.EndsWith;
                                    break;
                                case FilterConditionOperator.NotLike:
                                    b = FilterConditionOperator.Like;
                                    break;
                                case FilterConditionOperator.DoesNotContain:
                                    b = FilterConditionOperator.Contains;
                                    break;
                                default:
                                    full = true;
                                    break;
                            }
                            switch (b)
                            {
                                case FilterConditionOperator.Like:
                                    {
                                        // The pattern "a*c" becomes "a%c", which Regex.Escape
                                        // leaves as is, and then becomes "a.*c". The pattern is
                                        // not anchored, so it matches anywhere in s.
                                        var rxs = Regex.Escape(GetValues(prop, ref curValues)[0].Replace('*', '%')).Replace("%", ".*").Replace("_", ".");
                                        return Regex.IsMatch(s, rxs, RegexOptions.IgnoreCase) == full;
                                    }
                                case FilterConditionOperator.BeginsWith:
                                    // StartsWith and EndsWith with a single string argument are
                                    // case-sensitive and culture-sensitive.
                                    return s.StartsWith(GetValues(prop, ref curValues)[0]) == full;
                                case FilterConditionOperator.EndsWith:
                                    return s.EndsWith(GetValues(prop, ref curValues)[0]) == full;
                                case FilterConditionOperator.Contains:
                                    var v = GetValues(prop, ref curValues)[0];
                                    bool contains;
                                    // For references and picklists, Contains means one id is a
                                    // member of a multi-select list, or is equal to the single
                                    // value. For example, with separator ';', s="1;12" and v="2"
                                    // gives false, whereas a substring test would give true.
                                    if (prop.Metadata.IsReference)
                                    {
                                        if (prop.Metadata.ReferenceInfo.IsMultiSelect)
                                        {
                                            contains = s.Split(new string[] { prop.Metadata.ReferenceInfo.ListSeparator }, StringSplitOptions.RemoveEmptyEntries).Contains(v);
                                        }
                                        else contains = s == v;
                                    }
                                    else if (prop.Metadata.PicklistInfo != null)
                                    {
                                        if (prop.Metadata.PicklistInfo.IsMultiSelect)
                                        {
                                            contains = s.Split(new string[] { prop.Metadata.PicklistInfo.ListSeparator }, StringSplitOptions.RemoveEmptyEntries).Contains(v);
                                        }
                                        else contains = s == v;

                                    }
                                    else contains = s.Contains(v);
                                    return contains == full;
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // The rethrown message includes the ToString form of the condition to aid
                // diagnosis.
                Log.Warn(e, "Condition error");
                throw MobileException.CreateError("Resolve: " + ToString() + ". " + e.Message, null);
            }
            throw new NotImplementedException(string.Format("Operator not implemented: {0}", Operator));
        }

        /// <summary>
        /// Get the date range for the current operator. If the operator doesn't
        /// define a range, null is returned. If a range is returned, end is exclusive.
        /// </summary>
        public Tuple<long, long> GetDateRange(DateTime now, string storageTimeZone = null)
        {
            bool found = true;
            long start = Int64.MinValue, end = Int64.MaxValue;
            // now is moved into the storage time zone so that day, week and month boundaries match
            // how the stored values are kept.
            if (storageTimeZone != null)
            {
                now = MobileObjectProperty.ConvertToGenericDateTime(now, storageTimeZone);
            }
            switch (Operator)
            {
                case FilterConditionOperator.Yesterday:
                case FilterConditionOperator.Today:
                case FilterConditionOperator.Tomorrow:
                // On, OnOrBefore and OnOrAfter take their day from Values[0] through
                // DateTime.Parse. An empty or missing value falls back to now, which means today.
                // The parsed day is not converted to the storage time zone.
                case FilterConditionOperator.On:
                case FilterConditionOperator.OnOrBefore:
                case FilterConditionOperator.OnOrAfter:
                    {
                        if (Operator == FilterConditionOperator.Yesterday)
                        {
                            now = now.AddDays(-1);
                        }
                        else if (Operator == FilterConditionOperator.Tomorrow)
                        {
                            now = now.AddDays(1);
                        }
                        else if (Operator != FilterConditionOperator.Today)
                        {
                            // IN / ON
                            if (Values != null && Values.Length > 0 && Values[0] != null && Values[0].Length > 0)
                            {
                                now = DateTime.Parse(Values[0]);
                            }
                        }
                        var s = now.Date;
                        start = s.Ticks;
                        // The range runs from midnight to the next midnight, which is
                        // 864,000,000,000 ticks later. OnOrBefore then drops the lower bound and
                        // OnOrAfter drops the upper bound.
                        end = start + TimeSpan.TicksPerDay;
                        if (Operator == FilterConditionOperator.OnOrBefore) { start = Int64.MinValue; }
                        if (Operator == FilterConditionOperator.OnOrAfter) { end = Int64.MaxValue; }
                        break;
                    }
                // BeforeNow gives [MinValue, now) and AfterNow gives [now, MaxValue).
                case FilterConditionOperator.BeforeNow:
                    end = now.Ticks;
                    break;
                case FilterConditionOperator.AfterNow:
                    start = now.Ticks;
                    break;
                default:
                    // Two passes: the first sets n and fixes one bound at now, and the second
                    // computes the other bound from n. Operators not listed in the second pass
                    // leave found false and return null.
                    int n = 0;
                    switch (Operator)
                    {
                        case FilterConditionOperator.LastXHours:
                        case FilterConditionOperator.LastXDays:
                        case FilterConditionOperator.LastXWeeks:
                        case FilterConditionOperator.LastXMonths:
                        case FilterConditionOperator.LastXYears:
                        case FilterConditionOperator.OlderThanXMonths:
                        case FilterConditionOperator.OlderThanXHours:
                        case FilterConditionOperator.OlderThanXDays:
                        case FilterConditionOperator.OlderThanXWeeks:
                        case FilterConditionOperator.OlderThanXYears:
                            // Here n is negated, so the second pass moves backwards. int.Parse
                            // throws if Values is null or the value is not numeric.
                            n = -int.Parse(Values[0]);
                            end = now.Ticks;
                            break;
                        case FilterConditionOperator.Last7Days:
                            n = -7;
                            end = now.Ticks;
                            break;
                        case FilterConditionOperator.NextXHours:
                        case FilterConditionOperator.NextXDays:
                        case FilterConditionOperator.NextXWeeks:
                        case FilterConditionOperator.NextXMonths:
                        case FilterConditionOperator.NextXYears:
                        case FilterConditionOperator.XDay:
                        case FilterConditionOperator.XWeek:
                        case FilterConditionOperator.XMonth:
                        case FilterConditionOperator.XYear:
                            n = int.Parse(Values[0]);
                            start = now.Ticks;
                            break;
                        case FilterConditionOperator.Next7Days:
                            n = 7;
                            start = now.Ticks;
                            break;
                    }
                    switch (Operator)
                    {
                        case FilterConditionOperator.LastXHours:
                            // Hour windows keep the time of day. The day, week, month and year
                            // windows start at midnight.
                            start = now.AddHours(n).Ticks;
                            break;
                        case FilterConditionOperator.Last7Days:
                        case FilterConditionOperator.LastXDays:
                            start = now.AddDays(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.LastXMonths:
                            start = now.AddMonths(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.LastXWeeks:
                            start = now.AddDays(n * 7).Date.Ticks;
                            break;
                        case FilterConditionOperator.LastXYears:
                            start = now.AddYears(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.NextXHours:
                        case FilterConditionOperator.OlderThanXHours:
                            // For OlderThan operators, this replaces the end set to now in the
                            // first pass, and start stays MinValue. For example, OlderThanXDays
                            // with 3 ends at midnight three days ago, while LastXDays with 3
                            // starts there and ends at now.
                            end = now.AddHours(n).Ticks;
                            break;
                        case FilterConditionOperator.Next7Days:
                        case FilterConditionOperator.NextXDays:
                        case FilterConditionOperator.OlderThanXDays:
                            end = now.AddDays(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.NextXMonths:
                        case FilterConditionOperator.OlderThanXMonths:
                            end = now.AddMonths(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.NextXWeeks:
                        case FilterConditionOperator.OlderThanXWeeks:
                            end = now.AddDays(n * 7).Date.Ticks;
                            break;
                        case FilterConditionOperator.NextXYears:
                        case FilterConditionOperator.OlderThanXYears:
                            end = now.AddYears(n).Date.Ticks;
                            break;
                        case FilterConditionOperator.XMonth:
                        case FilterConditionOperator.LastMonth:
                        case FilterConditionOperator.NextMonth:
                        case FilterConditionOperator.ThisMonth:
                            // XMonth keeps the parsed n. For example, with now on the 20th and
                            // LastMonth, AddDays(1-20) gives the 1st of this month, and
                            // AddMonths(-1) gives the 1st of the previous month. The end is then
                            // the 1st of this month.
                            if (Operator == FilterConditionOperator.LastMonth) { n = -1; }
                            else if (Operator == FilterConditionOperator.NextMonth) { n = 1; }
                            else if (Operator == FilterConditionOperator.ThisMonth) { n = 0; }
                            now = now.Date;
                            now = now.AddDays(1 - now.Day).AddMonths(n);
                            start = now.Ticks;
                            now = now.AddMonths(1);
                            end = now.Ticks;
                            break;
                        case FilterConditionOperator.XYear:
                        case FilterConditionOperator.LastYear:
                        case FilterConditionOperator.NextYear:
                        case FilterConditionOperator.ThisYear:
                            if (Operator == FilterConditionOperator.LastYear) { n = -1; }
                            else if (Operator == FilterConditionOperator.NextYear) { n = 1; }
                            else if (Operator == FilterConditionOperator.ThisYear) { n = 0; }
                            now = now.Date;
                            // Same pattern as months: DayOfYear takes the date back to the first
                            // day of its year, which is then shifted by n years.
                            now = now.AddDays(1 - now.DayOfYear).AddYears(n);
                            start = now.Ticks;
                            now = now.AddYears(1);
                            end = now.Ticks;
                            break;
                        case FilterConditionOperator.XWeek:
                        case FilterConditionOperator.LastWeek:
                        case FilterConditionOperator.NextWeek:
                        case FilterConditionOperator.ThisWeek:
                            if (Operator == FilterConditionOperator.LastWeek) { n = -1; }
                            else if (Operator == FilterConditionOperator.NextWeek) { n = 1; }
                            else if (Operator == FilterConditionOperator.ThisWeek) { n = 0; }
                            now = now.Date;
                            // DayOfWeek counts Sunday as 0, so weeks start on Sunday. For example,
                            // a Wednesday (3) goes back three days.
                            now = now.AddDays(-(int)now.DayOfWeek).AddDays(n * 7);
                            start = now.Ticks;
                            now = now.AddDays(7);
                            end = now.Ticks;
                            break;
                        case FilterConditionOperator.XDay:
                            // XDay replaces the start set to now in the first pass with the whole
                            // calendar day n days ahead.
                            now = now.Date;
                            now = now.AddDays(n);
                            start = now.Ticks;
                            now = now.AddDays(1);
                            end = now.Ticks;
                            break;
                        default:
                            // Any other operator, such as LessThan or Like, defines no date range,
                            // and null is returned.
                            found = false;
                            break;
                    }
                    break;
            }
            if (!found) { return null; }
            return Tuple.Create(start, end);
        }

        /// <summary>
        /// The arrays are copied, so ApplyParameters on the clone cannot change the original's
        /// Values or bindings. String elements are shared, since strings are immutable.
        /// </summary>
        public FilterCondition Clone()
        {
            return new FilterCondition
            {
                Alias = Alias,
                PropertyName = PropertyName,
                Operator = Operator,
                Values = Values?.Clone() as string[],
                ParameterNames = ParameterNames?.Clone() as string[],
                IsParameterWeak = IsParameterWeak?.Clone() as bool[]
            };
        }

        /// <summary>
        /// Compares Alias, PropertyName and Operator, then Values and ParameterNames element by
        /// element through ArraysEqual. IsParameterWeak takes no part, so conditions that differ
        /// only in weakness compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var c = obj as FilterCondition;
            if (c == null) { return false; }
            if (c.Alias != Alias) { return false; }
            if (c.PropertyName != PropertyName) { return false; }
            if (c.Operator != Operator) { return false; }
            if (c.Values == null && Values != null) { return false; }
            if (c.Values != null && !c.Values.ArraysEqual(Values)) { return false; }
            if (c.ParameterNames == null && ParameterNames != null) { return false; }
            if (c.ParameterNames != null && !c.ParameterNames.ArraysEqual(ParameterNames)) { return false; }
            return true;
        }

        /// <summary>
        /// XOR-combines the same parts that Equals uses, so equal conditions hash alike. Array
        /// order does not affect the result, and two identical elements cancel out: {"a","a"}
        /// contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            var h = 0;
            if (Alias != null) { h ^= Alias.GetHashCode(); }
            if (PropertyName != null) { h ^= PropertyName.GetHashCode(); }
            h ^= Operator.GetHashCode();
            if (Values != null)
            {
                for (var i = 0; i < Values.Length; i++)
                {
                    if (Values[i] != null) { h ^= Values[i].GetHashCode(); }
                }
            }
            if (ParameterNames != null)
            {
                foreach (var p in ParameterNames)
                {
                    if (p != null) { h ^= p.GetHashCode(); }
                }
            }
            return h;
        }

        /// <summary>
        /// For example, alias "s", property "Name", Equal and value O'Neil give "s.Name Equal
        /// ['O''Neil']". A weak parameter "p" with a null value gives "null{?=p}?", because the
        /// weak marker is written both inside and after the braces.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (Alias != null) { sb.Append(Alias).Append('.'); }
            if (PropertyName != null) { sb.Append(PropertyName).Append(' '); }
            sb.Append(Operator.ToString());
            if (Values == null) { sb.Append(" []"); return sb.ToString(); }
            var len = Values.Length;
            sb.Append(" [");
            for (var i = 0; i < len; i++)
            {
                if (i > 0) { sb.Append(", "); }
                var v = Values[i];
                if (v != null) { sb.Append('\'').Append(v.Replace("'", "''")).Append('\''); }
                else sb.Append("null");
                if (ParameterNames != null && i < ParameterNames.Length)
                {
                    var pn = ParameterNames[i];
                    if (pn != null) {
                        sb.Append("{");
                        if (IsParameterWeak != null && i < IsParameterWeak.Length && IsParameterWeak[i])
                        {
                            sb.Append("?");
                        }
                        sb.Append("=" + pn + "}");
                    }
                }
                if (IsParameterWeak != null && i < IsParameterWeak.Length && IsParameterWeak[i])
                {
                    sb.Append("?");
                }
            }
            sb.Append("]");
            return sb.ToString();
        }
        /// <summary>
        /// Used only by ResolveAsync to record an evaluation error before it is wrapped.
        /// </summary>
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("FilterCondition");

        /// <summary>
        /// Reduces the condition to a constant and drops its alias, property, operands and
        /// parameter bindings. ResolveAsync then returns b without needing a data item.
        /// </summary>
        public void ConvertToBoolean(bool b)
        {
            Alias = null;
            PropertyName = null;
            Operator = b ? FilterConditionOperator.True : FilterConditionOperator.False;
            Values = null;
            ParameterNames = null;
            IsParameterWeak = null;
        }
    }
}
