/*
 * Holds a pair of script strings, one for the server side and one for the client side, and reports
 * which sides carry text; Content picks a side using the static DefaultMobileHostSide shared by
 * every instance. The static helpers read multipart AppStudioScript text, which is a header line
 * followed by sections that each start with a "#!Part=Name" line, where "##!Part=" stands for a
 * literal marker inside a section. The other helpers build script fragments: JSON for system
 * actions, quoted string literals and date-formatting calls.
 */
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Net;
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileAction
    {
        private const string prefixAppStudioScript = "#!AppStudioScript";
        /// <summary>
        /// Formatted with an EngineType name, so the JavaScript section starts with
        /// "\n#!Part=JavaScript".
        /// </summary>
        private const string prefixPart = "\n#!Part={0}";
        private const string multipartToEscape = "\n#!Part=";
        /// <summary>
        /// Inside a section, a literal marker is written with a doubled '#' so that it does not end
        /// the section; GetScriptPart turns it back after cutting.
        /// </summary>
        private const string multipartEscaped = "\n##!Part=";
        public enum EngineType
        {
            AppStudioScript = 0,
            IronRuby = 1,
            JavaScript = 2,
            Workflow = 3
        }
        /// <summary>
        /// Static and mutable, so changing it switches Content for every instance at once.
        /// </summary>
        public static MobileHostSide DefaultMobileHostSide = MobileHostSide.Client;

        public const string ActionType_Text = "Text";
        public const string ActionType_Expression = "Expression";
        public const string ActionType_System = "System";

        public const string SystemAction_Command = "Command";
        public const string SystemAction_InteractiveView = "InteractiveView";

        public MobileAction()
        {
        }

        public MobileAction(string content)
        {
            // One script used for both sides, so IsIdentical holds.
            ServerAction = ClientAction = content;
        }

        public MobileAction(string serverContent, string clientContent)
        {
            ServerAction = serverContent;
            ClientAction = clientContent;
        }

        [DataMember]
        public string ClientAction { get; set; }

        [DataMember]
        public string ServerAction { get; set; }

        // The names these members had in older definitions; the binary serializer maps them on reading.
        public const string ClientScript = nameof(ClientScript);
        public const string ServerScript = nameof(ServerScript);

        public override bool Equals(object obj)
        {
            var a = obj as MobileAction;
            // Compares both strings by value, so two actions with null on the same sides are
            // equal.
            return (a != null && a.ServerAction == ServerAction && a.ClientAction == ClientAction);
        }

        public override int GetHashCode()
        {
            // Built only from the two strings, so equal actions hash alike; the client hash is
            // complemented so that swapping the server and client texts usually changes the
            // result.
            int r = 0;
            if (ServerAction != null)
                r |= ServerAction.GetHashCode();
            if (ClientAction != null)
                r |= ~ClientAction.GetHashCode();
            return r;
        }

        public string Content
        {
            get
            {
                // Any host side other than Server or Client yields null.
                switch (DefaultMobileHostSide)
                {
                    case MobileHostSide.Server:
                        return ServerAction;
                    case MobileHostSide.Client:
                        return ClientAction;
                    default:
                        return null;
                }
            }
        }


        public string GetContent(bool isClient)
        {
            if (isClient)
                return ClientAction;
            else
                return ServerAction;
        }



        public bool IsEmpty
        {
            get
            {
                return String.IsNullOrWhiteSpace(ServerAction) && String.IsNullOrWhiteSpace(ClientAction);
            }
        }

        public bool IsIdentical
        {
            get
            {
                // Two blank sides count as identical; otherwise null is read as "" and outer
                // whitespace is ignored, so "a " and "a" match.
                if (IsEmpty)
                    return true;
                return (ServerAction ?? "").Trim() == (ClientAction ?? "").Trim();
            }
        }

        public bool IsClient
        {
            get
            {
                // True only when the client side alone has non-whitespace text; with both sides
                // filled, neither IsClient nor IsServer holds.
                return (ServerAction ?? "").Trim().Length == 0 && (ClientAction ?? "").Trim().Length > 0;
            }
        }

        public bool IsServer
        {
            get
            {
                return (ServerAction ?? "").Trim().Length > 0 && (ClientAction ?? "").Trim().Length == 0;
            }
        }

        public MobileAction Clone()
        {
            return new MobileAction(ServerAction, ClientAction);
        }
        
        public static bool GetIsAppStudioScript(string script)
        {
            // The prefix must be followed by '/', a newline or CRLF, or stand alone.
            return script != null && (script.StartsWith("#!AppStudioScript/") || script.StartsWith("#!AppStudioScript\n") || script.StartsWith("#!AppStudioScript\r\n") || script == prefixAppStudioScript);
        }

        public static string GetScriptPart(string script, EngineType ssp)
        {
            if (GetIsAppStudioScript(script))
            {
                var sb = new StringBuilder(script);
                sb.Replace("\r", "");
                sb.Remove(0, prefixAppStudioScript.Length);
                // "#!AppStudioScript/code" becomes "\ncode", so inline code is read as the default
                // section.
                if (sb.Length > 0 && sb[0] == '/')
                    sb[0] = '\n';
                script = sb.ToString();
                string partString;
                int idx;
                if (ssp == EngineType.AppStudioScript)
                {
                    idx = 0;
                    partString = "\n";
                }
                else
                {
                    partString = string.Format(prefixPart, ssp) + "\n";
                    // For the default section, idx 0 with "\n" takes whatever text comes before
                    // the first marker.
                    idx = script.IndexOf(partString);
                }
                if (idx >= 0)
                {
                    // Searching from one character before the end of the header lets a marker that
                    // starts on the header's own closing newline end an empty section.
                    var nextPartIdx = script.IndexOf(string.Format(prefixPart, ""), idx + partString.Length - 1);
                    if (nextPartIdx >= 0)
                        sb.Remove(nextPartIdx, sb.Length - nextPartIdx);
                    // Trace with "\n#!Part=JavaScript\nfoo\n#!Part=IronRuby\nbar": the header is
                    // 19 characters, cutting at 22 and dropping the header leaves "foo"; an empty
                    // section is cut at 18, which is shorter than 19, so the result is "".
                    if (sb.Length < idx + partString.Length)
                        sb.Clear();
                    else
                        sb.Remove(0, idx + partString.Length);
                    sb.Replace(multipartEscaped, multipartToEscape);
                    var r = sb.ToString();
                    if (ssp == EngineType.AppStudioScript)
                        r = r.TrimStart('\n', ' ');
                    return r;
                }
            }
            else if (ssp == EngineType.IronRuby)
            {
                // Text without the prefix counts as IronRuby only; any other engine, or a section
                // that is not found, gives null.
                return script;
            }
            return null;
        }

        public static string GetPreview(string script, int maxLen = 20)
        {
            if (script != null)
            {
                script = script.Trim();
                // With maxLen 20, a 25-character string becomes its first 19 characters plus "…",
                // which is 20 characters.
                if (script.Length > maxLen)
                    script = script.Substring(0, maxLen - 1) + "…";
            }
            return script;
        }

        public static string GetDateTimeToStringFunction(string format, EngineType et)
        {
            // Only formats listed in StringInterpolation.DateTimeFunctions are accepted; other
            // formats or engines give null.
            if (StringInterpolation.DateTimeFunctions.Contains(format))
            {
                switch (et)
                {
                    case EngineType.IronRuby:
                        return "ToString('" + format + "')";
                    case EngineType.JavaScript:
                        return "toString('" + format + "')";
                }
            }
            return null;
        }

        private static string GetTextFunction(string name, EngineType et)
        {
            if (StringInterpolation.DateTimeFunctions.Contains(name))
            {
                return "dt." + GetDateTimeToStringFunction(name, et);
            }
            var currentUserTag = "CurrentUser.";
            // IronRuby passes the name through after "mh."; other engines map only Name, FullName
            // and ExternalName to camel case, and everything else falls through to the empty
            // literal "''".
            if (name.StartsWith(currentUserTag))
            {
                switch (et)
                {
                    case EngineType.IronRuby:
                        return "mh." + name;
                    case EngineType.JavaScript:
                    default:
                        switch (name.Substring(currentUserTag.Length))
                        {
                            case "Name":
                                return "mh.currentUser.name";
                            case "FullName":
                                return "mh.currentUser.fullName";
                            case "ExternalName":
                                return "mh.currentUser.externalName";
                        }
                        break;
                }
            }
            return "''";
        }

        public static string BuildSystemAction(string name, QueryString qs = null)
        {
            // "Name" is always the first key, so a query string that also sets it is rejected
            // instead of producing two keys.
            string nameString = "Name=" + Uri.EscapeDataString(name);
            if (qs != null && qs.Count > 0)
            {
                if (qs["Name"] != null)
                    throw new Exception("'Name' is reserved");
                nameString += "&" + qs;
            }
            var it = new SystemAction() { Name = nameString };
            return it.ToJson(false);
        }

        public static string BuildSystemCommandAction(string command, string parameter = null)
        {
            // For example, command "Save" with no parameter yields a system action named "Command"
            // with Command=Save.
            var qs = QueryString.Create(null);
            qs.SetValue(SystemAction_Command, command);
            if (parameter != null)
                qs.SetValue("Parameter", parameter);
            return BuildSystemAction(SystemAction_Command, qs);
        }

        public static string StringToExpression(string s, bool doubleQuoted = false)
        {
            if (s == null)
                return null;
            var sb = new StringBuilder(s);
            var q = doubleQuoted ? "\"" : "'";
            // Backslashes are doubled before the quotes are escaped, so the added escapes are not
            // doubled again; "it's" becomes 'it\'s', and only the chosen quote character is
            // escaped.
            sb.Replace(@"\", @"\\");
            sb.Replace(q, @"\" + q);
            sb.Replace("\r", @"\r");
            sb.Replace("\n", @"\n");
            return q + sb.ToString() + q;
        }
    }
}
