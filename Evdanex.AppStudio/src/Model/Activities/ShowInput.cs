/*
 * Asks the user for one typed value through the application's user-experience service and returns
 * it converted to the chosen type. It evaluates the Message, MessageCommit and MessageCancel
 * bindings as texts, then IsMultiline as a flag and InputType as a MobileObjectType name, in that
 * order. It then awaits ShowInputAsync, whose answer comes back in serialized form and is turned
 * back into a value of that type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model.Activities {
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class ShowInput : Activity {
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings() {
            return base.OnGetDefaultActivityBindings().Union(new[] {
                new ActivityBinding("Message", 0, Int32.MaxValue, true, false, false, false),
                new ActivityBinding("MessageCommit", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("MessageCancel", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("IsMultiline", 0, Int32.MaxValue, false, false, false, false),
                new ActivityBinding("InputType", 0, Int32.MaxValue, false, false, true, true),
            });
        }

        /// <summary>
        /// OnExecuteAsync does not read these stored properties; it evaluates the bindings of the
        /// same names through ExecuteAsync.
        /// </summary>
        public string Message => GetSimpleProperty(nameof(Message))?.SerializedValue;
        public string MessageCommit => GetSimpleProperty(nameof(MessageCommit))?.SerializedValue;
        public string MessageCancel => GetSimpleProperty(nameof(MessageCancel))?.SerializedValue;
        /// <summary>
        /// A missing IsMultiline property reads as false through Convert.ToBoolean(false).
        /// </summary>
        public bool IsMultiline => Convert.ToBoolean(GetSimpleProperty(nameof(IsMultiline))?.Value ?? false);
        public string InputType => GetSimpleProperty(nameof(InputType))?.SerializedValue;

        protected override async Task<object> OnExecuteAsync(ActivityContext context) {
            // Each text is null when its binding yields null; any other result is turned into text
            // with ToString.
            var msg = (await ExecuteAsync("Message", context).ConfigureAwait(false))?.ToString();
            var msgCommit = (await ExecuteAsync("MessageCommit", context).ConfigureAwait(false))?.ToString();
            var msgCancel = (await ExecuteAsync("MessageCancel", context).ConfigureAwait(false))?.ToString();
            // The cast needs a bool or null result; a missing value means a single-line input.
            var isMultiline = (bool?)await ExecuteAsync("IsMultiline", context).ConfigureAwait(false) ?? false;
            var strInputType = (await ExecuteAsync("InputType", context).ConfigureAwait(false))?.ToString() ?? "Text";
            // The input type defaults to Text and must name a MobileObjectType member exactly.
            var inputType = (MobileObjectType)Enum.Parse(typeof(MobileObjectType), strInputType);
            // The inputType that shapes the input also decides how the returned text is
            // deserialized, so the two always match.
            var resultSerialized = await context.MobileHost.ApplicationService.UserExperience.ShowInputAsync(msg, msgCommit, msgCancel, isMultiline, inputType).ConfigureAwait(false);
            // A null result, such as after cancel, is returned as null without deserializing.
            return resultSerialized != null ? MobileObjectProperty.DeserializeValue(inputType, resultSerialized) : null;
        }
    }
}
