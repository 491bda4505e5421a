/*
 * Describes one validation finding and renders it as a single line of text. ToString writes an
 * optional Error/Warning label, translated through the host's Translator when a host is given,
 * then the Code. It then adds details for ObjectRoot and for Object, the property name when Object
 * is a property, and finally Message in parentheses, ErrorCode in brackets and Details in braces.
 * AppendInfo chooses a label for each object by its runtime type, and for view items adds the tab,
 * section and item position taken from the template path.
 */
namespace Evdanex.AppStudio.Model
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Text.RegularExpressions;
    using Extensions;
    using Runtime;

    [DebuggerDisplay("Error={IsError}, {Code}, {ErrorCode}, {Message}")]
    public class MobileApplicationValidationResultItem
    {
        public bool IsError { get; set; }
        public MobileApplicationValidationCode Code { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }

        /// <summary>
        /// Object affected by error. Can be object deep in the deep tree of  MobileObject, MobileObjectProperty, ...
        /// </summary>
        public object Object { get; set; }
        /// <summary>
        /// Root dialog object data item or null.
        /// </summary>
        public object ObjectRoot { get; set; }

        public string Details { get; set; }

        public MobileApplicationValidationResultItem()
        {
            // New items count as errors unless IsError is cleared.
            IsError = true;
        }

        /// <summary>
        /// For example, with no host: "Error: {Code}, Object=Customer, Property=Name (text) [E1]".
        /// Each of the Message, ErrorCode and Details parts is left out when empty.
        /// </summary>
        public string ToString(MobileApplication app, MobileHost mh, bool showType = true, bool showPath = true)
        {
            var sb = new StringBuilder();
            if (showType)
            {
                if (mh != null)
                {
                    sb.Append(mh.Translator[IsError ? "!Application.Validation.Error" : "!Application.Validation.Warning"]);
                }
                else
                    sb.Append(IsError ? "Error" : "Warning");
                sb.Append(": ");
            }

            sb.Append($"{Code}");
            AppendInfo(sb, app, ObjectRoot, showPath);
            AppendInfo(sb, app, Object, showPath);

            if (Object is MobileObjectProperty mop)
            {
                var type = "Property";
                // The property is labelled FilterProperty when it appears in the root object's
                // FilterProperties list.
                if (ObjectRoot is MobileObject mo && mo.FilterProperties.IndexOf(mop) >= 0)
                {
                    type = "FilterProperty";
                }
                sb.Append($", {type}=");

                sb.Append(mop.Name);
            }

            if (!string.IsNullOrEmpty(Message))
            {
                sb.Append(" (");
                sb.Append(Message);
                sb.Append(")");
            }

            if (!string.IsNullOrEmpty(ErrorCode))
            {
                sb.Append(" [");
                sb.Append(ErrorCode);
                sb.Append("]");
            }

            if (!string.IsNullOrEmpty(Details))
            {
                sb.Append(" {");
                sb.Append(Details);
                sb.Append("}");
            }

            return sb.ToString();
        }

        public string AutoRepairMessage { get; set; }
        public Action AutoRepairAction { get; set; }

        static void AppendInfo(StringBuilder sb, MobileApplication app, object obj, bool showPath)
        {
            // The first matching case wins, so the general ViewItem case applies only when none of
            // the cases above it match. Other object types, and null, add nothing here.
            switch (obj)
            {
                case MobileObject mo:
                    sb.Append($", Object={mo.Name}");
                    break;
                case NavigationPath nav:
                    sb.Append($", Relation={nav.Name}");
                    break;
                case MobileObjectListView lv:
                    sb.Append($", ListView={lv.Name}");
                    break;
                case ScheduleBinding sb2:
                    sb.Append($", ScheduleBinding={sb2.Id}");
                    break;
                case MessageDictionary md:
                    sb.Append($", MessageDictionary['{md.Language}']");
                    break;
                case ViewItemData vid:
                    sb.Append($", ViewItemData={vid.PropertyName}");
                    break;
                case ViewItemNavigationPath vinp:
                    sb.Append($", ViewItemNavigationPath={vinp.PathName}");
                    break;
                case ViewItemNavigation vin:
                    sb.Append($", ViewItemNavigation={vin.ObjectName}");
                    break;
                case ViewItem vi:
                    sb.Append($", Type={vi.GetType().Name}");
                    break;
                case DocumentServiceConfiguration dsc:
                    sb.Append($", DocumentServiceConfiguration={dsc.Id}");
                    break;
            }
            // For any view item, app must be non-null, because its template path is read here. A
            // path containing "/TSI/2:0:5" gives Tab=2 and Section=0. A grid layout hint replaces
            // Item=5 with its Column and Row.
            if (obj is ViewItem item)
            {
                var tag = app.GetTemplatePath(obj);

                var match = Regex.Match(tag, "/TSI/(?<tab>[0-9]+):(?<section>[0-9]+):(?<item>[0-9]+)");
                if (match.Success)
                {
                    sb.Append($", Tab={match.Groups["tab"].Value}, Section={match.Groups["section"].Value}");
                }
                var gh = item.GetViewHint<GridLayoutHint>(false);
                if (gh != null)
                {
                    sb.Append($", Column={gh.Column}, Row={gh.Row}");
                }
                else if (match.Success)
                    sb.Append($", Item={match.Groups["item"].Value}");
                if (showPath)
                    sb.Append(", Path=" + tag);
            }
        }
    }
}
