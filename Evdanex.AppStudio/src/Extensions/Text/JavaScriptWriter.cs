/*
 * Turns strings into double-quoted JavaScript literals and emits the script that hands
 * InvokeCSharpArgs text to the host: a direct invokeCSharpAction call, or a postMessage to the
 * parent window for web pages.
 */
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class JavaScriptWriter 
    {
        public const string InvokeCSharpActionName = "invokeCSharpAction";

        public static string ConvertToString(string str)
        {
            if (str == null) return "null";
            // Backslashes are doubled first so the escapes added by later replacements are not
            // doubled again. "\r\n" is replaced before a lone "\r", so a Windows line break
            // becomes one \n rather than two.
            var convertedStr = str
                .Replace(@"\", @"\\")
                .Replace("\r\n", @"\n")
                .Replace("\r", @"\n")
                .Replace("\n", @"\n")
                .Replace("\"", "\\\"");
            return "\"" + convertedStr + "\"";
        }

        public static string InvokeCSharpAction(InvokeCSharpArgs invokeCSharpArgs)
        {
            var arg1Value = invokeCSharpArgs.GetInvokeCSharpActionText();

            // Web pages receive a postMessage object instead, carrying the state id from
            // InvokeCSharpArgs along with the same quoted argument text.
            if (invokeCSharpArgs.IsWebPage)
            {
                // Processing on WEB PAGE so we cant use 'invokeCSharpAction' method
                return $@"window.parent.postMessage({{ 'func' : 'InvokeCSharpAction', 'stateId' : '{invokeCSharpArgs.StateId}', 'args' : {arg1Value}}}, ""*"");";
            }

            return $"{InvokeCSharpActionName}({arg1Value})";
        }
    }
}
