/*
 * Describes one named input slot of an activity: its count limits, its required and prompted
 * flags, and the child activities that produce its value. IsValid checks that a required slot is
 * filled and that every child is valid. The JSON writers serialize the children as undefined, a
 * single value, or an array, and ToJsonAsync first prepends activities that recreate the context's
 * variables.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [DebuggerDisplay("Name={Name}")]
    public class ActivityBinding
    {
        public ActivityBinding()
        {
        }

        /// <summary>
        /// The multiline argument sets IsPrompted. IsHidden and IsSimple have no setter, so this
        /// constructor is the only way to set them.
        /// </summary>
        public ActivityBinding(string name, int minCount = 0, int maxCount = int.MaxValue,
            bool required = false, bool multiline = false, bool isHidden = false, bool isSimpleValue = false)
        {
            Name = name;
            MinCount = minCount;
            MaxCount = maxCount;
            IsRequired = required;
            IsPrompted = multiline;
            IsHidden = isHidden;
            IsSimple = isSimpleValue;
        }

        public string Name { get; set; }
        public int MinCount { get; set; }
        public int MaxCount { get; set; }
        public bool IsRequired { get; set; }
        public bool IsPrompted { get; set; }
        public bool IsHidden { get; }
        public bool IsSimple { get; }
        public MobileObjectType? ResultType { get; set; }

        List<Activity> _activities;
        /// <summary>
        /// Reading Activities never returns null: a null field, including one assigned through the
        /// setter, is replaced by a new empty list on the next read.
        /// </summary>
        public List<Activity> Activities { get => LazyInitializer.EnsureInitialized(ref _activities); set => _activities = value; }

        public bool IsValid
        {
            get
            {
                // A required binding counts as empty when it has no activities, or a single
                // Constant whose SerializedValue is null or empty.
                if (IsRequired && (Activities.Count == 0 || (Activities.Count == 1 && Activities[0] is Constant ce && String.IsNullOrEmpty(ce.SerializedValue))))
                {
                    return false;
                }
                // All returns true on an empty list, so a binding that is not required and has no
                // activities is valid.
                return Activities.All(activity => activity.IsValid);
            }
        }


        public override string ToString()
        {
            return string.Format("ActivityBinding(name:{0},c:{1})", Name, Activities.Count);
        }

        /// <summary>
        /// The context's variables are written before this binding's own activities, so the JSON
        /// carries the values its activities depend on.
        /// </summary>
        public async Task<string> ToJsonAsync(ActivityContext context)
        {
            var sb = new System.Text.StringBuilder();
            using (var sw = new System.IO.StringWriter(sb))
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.None;
                var activitiesToWrite = await context.ToActivitiesAsync().ConfigureAwait(false);
                activitiesToWrite.AddRange(Activities);
                ToJson(writer, activitiesToWrite);
            }
            return sb.ToString();
        }

        public string ToClipboard()
        {
            var sb = new System.Text.StringBuilder();
            using (var sw = new System.IO.StringWriter(sb))
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartObject();
                writer.WritePropertyName("Type"); writer.WriteValue(nameof(ActivityBinding));
                // Type comes first, then the binding's own Name is used as the property key for
                // its activities.
                writer.WritePropertyName(Name);
                ToJson(writer);
                writer.WriteEndObject();
            }
            return sb.ToString();
        }

        public void ToJson(JsonTextWriter writer)
        {
            ToJson(writer, Activities);
        }

        static internal void ToJson(JsonTextWriter writer, List<Activity> activitiesToWrite)
        {
            // There are three output shapes: no activities writes undefined, one writes a bare
            // value, and more than one writes an array. Readers must accept all three.
            if (activitiesToWrite.Count == 0)
            {
                writer.WriteUndefined();
                return;
            }
            bool arraying = activitiesToWrite.Count > 1;
            if (arraying)
            {
                writer.WriteStartArray();
            }
            foreach (Activity activity in activitiesToWrite)
            {
                activity.ToJson(writer);
            }
            if (arraying)
            {
                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Flattens every child activity with its whole subtree into a single sequence.
        /// </summary>
        public IEnumerable<Activity> GetChildrenActivities()
        {
            return Activities.SelectMany(a => a.GetSelfAndChildrenActivities());
        }
    }
}
