/*
 * Builds and parses a "Menu:"-prefixed query string that carries a data item id, a menu name and
 * optional arguments, so that script can route a call back to a C# menu action.
 * GetInvokeCSharpActionText turns the query string into the JavaScript string literal that
 * JavaScriptWriter embeds in script. Parse turns received text back into an instance. The DataItem
 * constructor also records whether the host is a web page and its state id, and JavaScriptWriter
 * uses these to choose how the call is emitted.
 */
using System;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class InvokeCSharpArgs
    {
        readonly bool _argsAsVariable;
        const string MenuPrefix = "Menu:";

        public bool IsWebPage { get; }
        public Guid StateId { get; }

        /// <summary>
        /// Chains to the id constructor first, so ItemId, MenuName and Args are set before the
        /// web-page and validation checks run. It throws for an item id of 0, or when the named
        /// menu item does not allow JavaScript notification.
        /// </summary>
        public InvokeCSharpArgs(DataItem di, string menuName, string args = null, bool argsAsVariable = false)
            : this(di.Id, menuName, args, argsAsVariable)
        {
            if (di.MobileHost.Platform == Model.MobilePlatform.WebPage)
            {
                // Processing on WEB PAGE so we cant use 'invokeCSharpAction' method
                IsWebPage = true;
                StateId = di.MobileHost.StateId;
            }

            if (di.Id == 0) throw new InvalidOperationException("InvokeCSharpArgs generator. DataItem with id = 0, ObjectName='" + di.ObjectName + "'");
            if (!di.GetMenuItem(menuName, true).IsJavaScriptNotifyEnabled)
                throw new Exception(di.MobileHost.Translator["!Error.JavaScriptNotifyNotAllowed{objectName,menuName}", di.ObjectName, menuName]);
        }

        public InvokeCSharpArgs(int itemId, string menuName, string args = null, bool argsAsVariable = false)
        {
            _argsAsVariable = argsAsVariable;
            ItemId = itemId;
            MenuName = menuName;
            Args = args;
        }

        public int ItemId { get; set; }
        public string MenuName { get; set; }
        public string Args { get; set; }

        internal string GetInvokeCSharpActionText()
        {
            var qs = Net.QueryString.Create(null);
            qs["itemId"] = ItemId.ToString();
            qs["name"] = MenuName;
            if (_argsAsVariable)
            {
                qs["args"] = "";
                // When Args is a script variable, the args key is left empty and the variable is
                // appended after the closing quote. For example, Args "x" gives a literal ending
                // in args= followed by +x, so the value is joined in at run time.
                return JavaScriptWriter.ConvertToString($"{MenuPrefix}{qs}") + '+' + Args;
            }

            qs["args"] = Args;
            return JavaScriptWriter.ConvertToString($"{MenuPrefix}{qs}");
        }

        public static InvokeCSharpArgs Parse(string s)
        {
            // Returns null for null or non-prefixed text, and a missing or non-numeric itemId
            // makes int.Parse throw. An instance built here always treats Args as plain text,
            // never as a variable.
            if (s == null || !s.StartsWith(MenuPrefix)) return null;
            var qs = Net.QueryString.Create(s.Substring(MenuPrefix.Length));
            return new InvokeCSharpArgs(int.Parse(qs["itemId"]), qs["name"], qs["args"]);
        }
    }
}
