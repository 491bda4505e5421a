/*
 * Keeps one error per property name and renders them two ways. ToString and GetDetails give a
 * plain list with untranslated message ids. GetMessage with a host translates each message and
 * property name, groups properties by message and sorts both. Each ValidationError holds either an
 * exception or a message id with arguments, and its own GetMessage chooses between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Carries per-property validation errors of one object and formats them for logs or for the
    /// user.
    /// </summary>
    public class ValidationException : Exception
    {
        public string ObjectName { get; protected set; }

        /// <summary>
        /// The key is the property name and is also the last-resort display name in GetMessage.
        /// </summary>
        public Dictionary<string, ValidationError> PropertyValidationErrors { get; } = new Dictionary<string, ValidationError>();

        public AppStudio.Model.MobileObjectView MobileObjectView { get; set; }

        public ValidationException(string objectName)
        {
            ObjectName = objectName;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine(Message);

            sb.AppendLine(GetDetails());

            return sb.ToString();
        }

        public string GetDetails()
        {
            var sb = new StringBuilder();

            foreach (var e in PropertyValidationErrors)
            {
                // With a null host each line shows the exception's message, the raw message id, or
                // "Error" when both are missing: key "Age" with id "Err.Range" gives "* Age:
                // Err.Range".
                sb.Append("* ").Append(e.Key).Append(": ").AppendLine(e.Value.GetMessage(null));
            }

            sb.Append("Object: ").Append(ObjectName);

            return sb.ToString();
        }

        /// <summary>
        /// With a host, errors are grouped by message text and each group lists the display names
        /// of the affected properties, both sorted.
        /// </summary>
        public string GetMessage(MobileHost mh = null)
        {
            // Without a host nothing can be translated, so the plain log format is returned.
            if (mh == null)
                return ToString();

            // The object may be null; the later lookup uses ?. so an unknown object only skips
            // that source of display names.
            var mo = mh.Application.GetObject(ObjectName, false);

            var propertyError = new Dictionary<string, List<string>>();
            var propertyDisplayTid = new Dictionary<string, string>();

            // A later view item for the same property overwrites an earlier one; empty headers and
            // "!*" are skipped so the property falls through to the next source.
            if (MobileObjectView != null)
                foreach (var vi in MobileObjectView.GetAllViewItems().OfType<AppStudio.Model.ViewItemData>())
                    if ((vi.PropertyName != null) && !string.IsNullOrEmpty(vi.tidHeader) && (vi.tidHeader != "!*"))
                        propertyDisplayTid[vi.PropertyName] = vi.tidHeader;

            foreach (var e in PropertyValidationErrors)
            {
                propertyDisplayTid.TryGetValue(e.Key, out var tid);

                if (string.IsNullOrEmpty(tid))
                {
                    tid = mo?.GetProperty(e.Key, false)?.tidDisplayName;

                    // Falls back to "=" plus the key, e.g. "=Age", so the translator always gets
                    // an id; with ids shown, such texts are prefixed "[=]".
                    if (string.IsNullOrEmpty(tid))
                        tid = "=" + e.Key;
                }

                var displayName = mh.Translator[tid];

                var errMsg = e.Value.GetMessage(mh);

                // Properties sharing an identical message end up in one list under that message.
                if (!propertyError.TryGetValue(errMsg, out var propertyList))
                    propertyError[errMsg] = propertyList = new List<string>();

                propertyList.Add(displayName);
            }

            var allThree = new StringBuilder();

            // Groups are separated by a blank line, giving "message, then one ' * name' line per
            // property" blocks.
            foreach (var e in propertyError.OrderBy(i => i.Key))
            {
                if (allThree.Length > 0)
                    allThree.AppendLine();

                var msgKey = e.Key;

                allThree.AppendLine(msgKey);

                foreach (var propertyName in e.Value.OrderBy(pn => pn))
                    allThree.AppendFormat(" * {0}", propertyName).AppendLine();
            }

            // Trim removes the final line break after the last property.
            return allThree.ToString().Trim();
        }

        public class ValidationError
        {
            public string tidMessage { get; }
            public object[] argsMessage { get; }
            public Exception Exception { get; }

            /// <summary>
            /// With no arguments argsMessage is an empty array, which the translator's format
            /// indexer accepts.
            /// </summary>
            public ValidationError(string tidMessage, params object[] argsMessage)
            {
                this.tidMessage = tidMessage;
                this.argsMessage = argsMessage;
            }

            public ValidationError(Exception exception = null)
            {
                this.Exception = exception;
            }

            /// <summary>
            /// Never throws: any failure while building the text returns that failure's message
            /// instead.
            /// </summary>
            public string GetMessage(MobileHost mh)
            {
                try
                {
                    // An exception takes precedence over the message id, even when a host is
                    // given.
                    if (Exception!=null)
                        return MobileException.CreateException(Exception, true).Message;
                    else if (mh!=null)
                        return mh.Translator[tidMessage, argsMessage];
                    else
                        return tidMessage ?? "Error";
                }
                catch(Exception ex)
                {
                    return ex.Message;
                }
            }
        }
    }
}
