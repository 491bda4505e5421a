/*
 * Parses a semicolon-separated list of "name: value" pairs into an ordered list of items, lets
 * callers read, add, change or remove a property by case-insensitive name, and rebuilds the text
 * only after a change. The constructor fills the list through the indexer and then clears the
 * modified flag, so GetValue returns the original string untouched until a later edit.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class HtmlStyle
    {
        /// <summary>
        /// Holds the input text until GetValue replaces it with rebuilt text.
        /// </summary>
        private string _style;
        private readonly List<StyleItem> _items = new List<StyleItem>();

        public bool IsModified { get; private set; }

        public HtmlStyle(string style)
        {
            _style = style;

            foreach (string itm in (style ?? String.Empty).Split(';'))
            {
                int ix = itm.IndexOf(':');

                // Pieces without a colon are dropped, such as the empty piece after a trailing
                // semicolon.
                if (ix < 0)
                    continue;

                string name = itm.Substring(0, ix).Trim();

                if (String.IsNullOrEmpty(name))
                    continue;

                string val = itm.Substring(ix + 1).Trim();

                if (String.IsNullOrEmpty(val))
                    continue;

                // A repeated name overwrites the earlier value but keeps the earlier position.
                this[name] = val;
            }

            IsModified = false;
        }

        public string this[string name] {
            get { return GetItem(name)?.Value; }
            set {
                StyleItem itm = GetItem(name);

                // Assigning null removes the property.
                if (value == null) {
                    if (itm != null) {
                        _items.Remove(itm);
                        IsModified = true;
                    }
                    return;
                }

                if (itm == null) {
                    itm = new StyleItem { Name = name };
                    _items.Add(itm);
                    IsModified = true;
                }

                // An equal value leaves IsModified as it is.
                if (itm.Value == value)
                    return;

                itm.Value = value;
                IsModified = true;
            }
        }

        private StyleItem GetItem(string name)
        {
            return _items.FirstOrDefault(i => 0 == String.Compare(name, i.Name, StringComparison.InvariantCultureIgnoreCase));
        }

        public string GetValue()
        {
            if (IsModified)
            {
                StringBuilder stb = new StringBuilder();

                foreach (StyleItem itm in _items)
                {
                    if (stb.Length > 0)
                        stb.Append("; ");

                    // For example, "color:red;;width: 5px" is rebuilt as "color: red; width: 5px".
                    stb.Append(itm.Name).Append(": ").Append(itm.Value);
                }

                _style = stb.ToString();
            }

            return _style;
        }

        private class StyleItem
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}
