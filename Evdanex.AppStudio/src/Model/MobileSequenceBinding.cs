/*
 * Computes the next sequence value for one property of a data item by calling
 * MobileSequence.CalculateAsync with the item's object and property names, or with the lookup
 * overrides when set. The configured criteria are combined with equality conditions on the item's
 * current values of the separating properties, so each distinct combination counts on its own.
 * When no lookup object is set and the item's object has a history binding, the history object is
 * queried as well and the greater result wins.
 */
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileSequenceBinding
    {
        public MobileSequenceBinding()
        {
            MobileHostSide = MobileHostSide.Server;
        }

        [DataMember]
        public MobileHostSide MobileHostSide { get; set; }

        [DataMember]
        public MobileSequence Sequence { get; set; }

        [DataMember]
        public Filter Criteria { get; set; }

        private List<string> _separatedByProperties;
        [DataMember]
        public List<string> SeparatedByProperties
        {
            // Creates an empty list on first read, also after null was assigned, so callers never
            // see null.
            get { return LazyInitializer.EnsureInitialized(ref _separatedByProperties, () => new List<string>()); }
            set { _separatedByProperties = value; }
        }

        private static readonly NLog.Logger Log = LogManager.GetLogger("MobileSequenceBinding");

        public async Task<object> CalculateAsync(MobileHost mh, DataItemProperty property)
        {
            using (Log.EnterMethod())
            {
                try
                {
                    var di = property.DataItem;
                    var f = Criteria;

                    if (SeparatedByProperties.Count > 0)
                    {
                        var fProp = new Filter();
                        foreach (var separatedByProperty in SeparatedByProperties)
                        {
                            var p = di.GetProperty(separatedByProperty, false);
                            if (p == null)
                                throw new System.NullReferenceException($"{nameof(SeparatedByProperties)}: property not found '{separatedByProperty}'");

                            // Matches on the serialized value of the item's property; a missing
                            // property fails the whole calculation.
                            fProp.Conditions.Add(new FilterCondition(separatedByProperty, await p.GetSerializedValueAsync().ConfigureAwait(false)));
                        }
                        f = Filter.Combine(FilterType.And, f, fProp);
                    }

                    var objectName = LookupObjectName ?? di.ObjectName;
                    var propertyName = LookupPropertyName ?? property.Metadata.Name;
                    // The item reaches the prefix and suffix workflows under the name "di".
                    var scriptParameters = new Dictionary<string, object>() { { "di", di } };

                    var nextValue = await Sequence.CalculateAsync(mh, objectName, propertyName, f, scriptParameters).ConfigureAwait(false);

                    if ((LookupObjectName == null) && (nextValue is IComparable cNextValue) && (di.MobileObject?.HistoryBinding?.Name is string historyObjectName))
                    {
                        var historyNextValue = await Sequence.CalculateAsync(mh, historyObjectName, propertyName, f, scriptParameters).ConfigureAwait(false);
                        // For example, 7 from the main object and 12 from the history object give
                        // 12; the comparison is skipped unless both results are IComparable.
                        if ((historyNextValue is IComparable cHistoryNextValue) && (cNextValue.CompareTo(cHistoryNextValue) < 0))
                            nextValue = historyNextValue;
                    }

                    return nextValue;
                }
                catch (System.Exception exc)
                {
                    // Every failure, including those from the sequence, is rethrown wrapped with
                    // the object and property names.
                    throw MobileException.CreateException($"Sequence '{property?.DataItem?.ObjectName}'.'{property?.Metadata?.Name}' error", exc);
                }
            }
        }

        [DataMember]
        public string LookupObjectName { get; set; }

        [DataMember]
        public string LookupPropertyName { get; set; }
    }
}
