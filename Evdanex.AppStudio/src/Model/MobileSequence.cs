/*
 * Generates the next value of a sequence kept in a data property, either as an integer or as a
 * fixed-length string over a digit, letter or digit-and-letter alphabet. CalculateAsync reads the
 * single highest stored value of the property. Masked sequences narrow that query by the prefix
 * and suffix from the configured workflows and by the range and length the mask allows. A found
 * masked value has its prefix and suffix stripped and is counted up like an odometer by
 * CalculateNextValue, Validate and GetNextCharacter. Without a stored value, the mask or
 * NumericStart is the result.
 */
using NLog;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A null TextMask selects integer mode in CalculateAsync; otherwise the mask fixes the length,
    /// the lower bound and the first value of a string sequence.
    /// </summary>
    [DataContract]
    public class MobileSequence
    {
        public MobileSequence()
        {
            SequenceType = MobileSequenceType.Numeric;
            NumericStart = 1;
            Increment = 1;
        }

        [DataMember]
        public MobileSequenceType SequenceType { get; set; }

        /// <summary>
        /// Used only in integer mode, as the first value and as a floor: a stored value below it
        /// yields NumericStart itself rather than stored value plus Increment.
        /// </summary>
        [DataMember]
        public int NumericStart { get; set; }

        /// <summary>
        /// In masked mode CalculateNextValue applies a one-character step this many times, so zero
        /// or a negative value returns the string unchanged.
        /// </summary>
        [DataMember]
        public int Increment { get; set; }

        [DataMember]
        public string TextMask { get; set; }

        /// <summary>
        /// Workflow names run only in masked mode; a non-null result's ToString becomes the prefix
        /// or suffix around the mask part.
        /// </summary>
        [DataMember]
        public string PrefixAction { get; set; }

        [DataMember]
        public string SuffixAction { get; set; }
        // The names these members had in older definitions; the binary serializer maps them on reading.
        public const string PrefixScript = nameof(PrefixScript);
        public const string SuffixScript = nameof(SuffixScript);

        [DataMember]
        [DefaultValue(false)]
        public bool IsMultiTenant { get; set; }

        private static readonly NLog.Logger Log = LogManager.GetLogger("MobileSequence");

        /// <summary>
        /// Both alphanumeric kinds start at '0' because digits come before letters in their
        /// alphabet.
        /// </summary>
        private char FirstCharacter
        {
            get
            {
                switch (SequenceType)
                {
                    case MobileSequenceType.Numeric: return '0';
                    case MobileSequenceType.AlphabeticLowerCase: return 'a';
                    case MobileSequenceType.AlphabeticUpperCase: return 'A';
                    case MobileSequenceType.AlphanumericLowerCase: return '0';
                    case MobileSequenceType.AlphanumericUpperCase: return '0';

                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        private char LastCharacter
        {
            get
            {
                switch (SequenceType)
                {
                    case MobileSequenceType.Numeric: return '9';
                    case MobileSequenceType.AlphabeticLowerCase: return 'z';
                    case MobileSequenceType.AlphabeticUpperCase: return 'Z';
                    case MobileSequenceType.AlphanumericLowerCase: return 'z';
                    case MobileSequenceType.AlphanumericUpperCase: return 'Z';

                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Wrapping from the last to the first character sets overflow so the caller carries into
        /// the position to the left. Alphanumeric alphabets jump from '9' to 'a' or 'A'; every
        /// other step is the next code point, e.g. 'c' to 'd'.
        /// </summary>
        private char GetNextCharacter(char c, out bool overflow)
        {
            if (c == LastCharacter)
            {
                overflow = true;
                return FirstCharacter;
            }

            overflow = false;
            switch (SequenceType)
            {
                case MobileSequenceType.AlphanumericLowerCase:
                    if (c == '9') return 'a';
                    break;
                case MobileSequenceType.AlphanumericUpperCase:
                    if (c == '9') return 'A';
                    break;
            }
            return (char)(c + 1);
        }

        /// <summary>
        /// Each step adds one at the rightmost position and carries leftward while positions wrap:
        /// Numeric "09" becomes "10", AlphanumericLowerCase "az" becomes "b0". A carry out of the
        /// leftmost position, as with "99", throws OverflowException, so the length never grows.
        /// </summary>
        public string CalculateNextValue(string value)
        {
            Validate(value);
            var arr = value.ToCharArray();
            for (var i = 0; i < Increment; i++)
            {
                bool overflow = true;
                for (int j = (arr.Length - 1); overflow && (j >= 0); j--)
                    arr[j] = GetNextCharacter(arr[j], out overflow);
                if (overflow)
                    throw new OverflowException($"Sequence value = '{value}' has wrong format = '{TextMask}'; SequenceType = {SequenceType}.");
            }
            return new string(arr);
        }

        /// <summary>
        /// Accepts only a non-null value as long as TextMask whose every character lies in
        /// SequenceType's alphabet; anything else, including an unknown SequenceType, ends in
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void Validate(string value)
        {
            if ((value is not null) && (value.Length == TextMask.Length)) 
            {
                var ok = true;
                for (int i = 0; ok && (i < value.Length); i++)
                {
                    var c = value[i];
                    switch (SequenceType)
                    {
                        case MobileSequenceType.Numeric:
                            ok = (c >= '0') && (c <= '9');
                            break;
                        case MobileSequenceType.AlphabeticLowerCase:
                            ok = (c >= 'a') && (c <= 'z');
                            break;
                        case MobileSequenceType.AlphabeticUpperCase:
                            ok = (c >= 'A') && (c <= 'Z');
                            break;
                        case MobileSequenceType.AlphanumericLowerCase:
                            ok = ((c >= '0') && (c <= '9')) || ((c >= 'a') && (c <= 'z'));
                            break;
                        case MobileSequenceType.AlphanumericUpperCase:
                            ok = ((c >= '0') && (c <= '9')) || ((c >= 'A') && (c <= 'Z'));
                            break;
                        default:
                            ok = false;
                            break;
                    }
                }
                if (ok)
                    return;
            }
            throw new ArgumentOutOfRangeException($"Sequence value = '{value}' has wrong format = '{TextMask}'; SequenceType = {SequenceType}.");
        }

        public async Task<object> CalculateAsync(MobileHost mh, string objectName, string propertyName, Filter criteria = null, Dictionary<string, object> scriptParameters = null)
        {
            using (Log.EnterMethod())
            {
                // The query keeps a reference to this filter object, so the mask conditions added
                // to it further down also reach the request.
                var filter = new Filter();
                filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.NotNull));
                if (criteria is not null)
                    filter.Filters.Add(criteria);

                var query = new MobileQuery()
                {
                    ObjectName = objectName,
                    Criteria = filter,
                    Orders = { new ViewOrder() { PropertyName = propertyName, Descending = true } }
                };

                string prefix = null;
                string suffix = null;

                // The workflows run before the data request because the prefix and suffix become
                // part of the bounds and patterns.
                if (TextMask != null)
                {
                    if (PrefixAction != null)
                    {
                        var v = await mh.ExecuteWorkflowAsync(PrefixAction, scriptParameters).ConfigureAwait(false);
                        if (v != null)
                            prefix = v.ToString();
                    }

                    if (SuffixAction != null)
                    {
                        var v = await mh.ExecuteWorkflowAsync(SuffixAction, scriptParameters).ConfigureAwait(false);
                        if (v != null)
                            suffix = v.ToString();
                    }

                    char lChar;

                    switch (SequenceType)
                    {
                        case MobileSequenceType.Numeric:
                            lChar = '9';
                            break;
                        case MobileSequenceType.AlphabeticLowerCase:
                            lChar = 'z';
                            break;
                        case MobileSequenceType.AlphabeticUpperCase:
                            lChar = 'Z';
                            break;
                        case MobileSequenceType.AlphanumericLowerCase:
                            lChar = 'z';
                            break;
                        case MobileSequenceType.AlphanumericUpperCase:
                            lChar = 'Z';
                            break;

                        default:
                            throw new System.InvalidOperationException($"Unknown {nameof(SequenceType)}={SequenceType}");
                    }

                    // With prefix "A-", mask "0001" and no suffix, Numeric gives bounds "A-0001"
                    // and "A-9999" and a pattern of six '_' characters matching the total length.
                    var firstValue = prefix + TextMask + suffix;
                    var lastValue = prefix + new string(lChar, TextMask.Length) + suffix;
                    filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.GreaterEqual, firstValue));
                    filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.LessEqual, lastValue));
                    filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.Like, new string('_', lastValue.Length)));

                    if (!string.IsNullOrEmpty(prefix))
                        filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.BeginsWith, prefix));
                    if (!string.IsNullOrEmpty(suffix))
                        filter.Conditions.Add(new FilterCondition(propertyName, FilterConditionOperator.EndsWith, suffix));
                }

                var request = new Worker.GetDataRequest()
                {
                    Type = IsMultiTenant ? Worker.GetDataRequestType.DataItems : (Worker.GetDataRequestType.DataItems | Worker.GetDataRequestType.Internal),
                    Query = query,
                    Count = 1,
                    PageMaxCount=1
                };
                // Takes the first row returned, or null when no stored value matches.
                var d = await (await mh.Data.GetDataAsync(request).ConfigureAwait(false)).FirstOrDefaultAsync().ConfigureAwait(false);

                if (d is not null)
                {
                    if (TextMask != null)
                    {
                        // The prefix and suffix are matched ignoring case and cut off by length,
                        // leaving only the mask part for CalculateNextValue.
                        var prevValue = await d.GetStringAsync(propertyName).ConfigureAwait(false);
                        var p = prevValue;
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            if (p.ToLower().StartsWith(prefix.ToLower()))
                                p = p.Substring(prefix.Length);
                            else
                                throw new ArgumentOutOfRangeException($"Sequence value = '{prevValue}' has wrong prefix = '{prefix}'; SequenceType = {SequenceType}.");
                        }
                        if (!string.IsNullOrEmpty(suffix))
                        {
                            if (p.ToLower().EndsWith(suffix.ToLower()))
                                p = p.Substring(0, p.Length - suffix.Length);
                            else
                                throw new ArgumentOutOfRangeException($"Sequence value = '{prevValue}' has wrong suffix = '{suffix}'; SequenceType = {SequenceType}.");
                        }

                        // This call's prefix and suffix are reattached, not the stored ones, which
                        // may differ in case.
                        return prefix + CalculateNextValue(p) + suffix;
                    }
                    else
                    {
                        // With NumericStart 100 and Increment 1, a stored 42 yields 100 and a
                        // stored 150 yields 151.
                        var v = await d.GetIntegerAsync(propertyName).ConfigureAwait(false);
                        if (v < NumericStart)
                            return NumericStart;

                        return v + Increment;
                    }
                }

                // The mask becomes the first value only if it passes Validate, so it must itself
                // use the sequence's alphabet.
                if (TextMask != null)
                {
                    Validate(TextMask);
                    return prefix + TextMask + suffix;
                }
                return NumericStart;
            }
        }

    }
}
