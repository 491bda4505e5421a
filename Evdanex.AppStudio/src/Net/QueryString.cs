using System;
using System.Collections.Generic;
using System.Text;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// Manipulates URL Query string. Provides additional formatting methods which do not exist in .NET.
    /// </summary>
    public class QueryString
    {
        /// <summary>
        /// Special Query String parameter to specify that the navigation stack should be cleared.
        /// </summary>
        public const string ClearNavigationStack = "ClearNavigationStack";

        /// <summary>
        /// _keys keeps insertion order for ToString, since Dictionary enumeration order is not
        /// defined.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, string> _dict = new Dictionary<string, string>();

        private QueryString(string qs)
        {
            if (!string.IsNullOrEmpty(qs))
            {
                foreach (var el in
                    qs.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eqPos = el.IndexOf('=');
                    // Keys are kept as written and only values are unescaped; an element that
                    // starts with "=" has an empty key and is skipped.
                    if (eqPos > 0)
                        SetValue(el.Substring(0, eqPos), Uri.UnescapeDataString(el.Substring(eqPos + 1)));
                    else if (eqPos < 0)
                        SetValue(el, "");
                }
            }
        }

        /// <summary>
        /// Creates an instance of query string object from the string representation.
        /// </summary>
        /// <param name="qs"></param>
        /// <returns></returns>
        public static QueryString Create(string qs = null)
        {
            return new QueryString(qs);
        }

        /// <summary>
        /// Parses query string from uri.  It can be in the form of "some.host/page?a=b&amp;c=d" or just "?a=b&amp;c=d".
        /// </summary>
        /// <param name="uri">string representation of uri with query string</param>
        /// <returns>QueryString instance</returns>
        public static QueryString CreateFromUri(string uri)
        {
            var pos = uri.IndexOf('?');
            if (pos >= 0)
            {
                return Create(uri.Substring(pos + 1));
            }
            else
            {
                return Create();
            }
        }

        /// <summary>
        /// Sets value. If the value is NULL then it is removed from the collectio.
        /// </summary>
        /// <param name="key">key to set</param>
        /// <param name="value">any object. NULL will delete the key.</param>
        /// <returns></returns>
        public QueryString SetValue(string key, object value)
        {
            if (value == null)
            {
                _dict.Remove(key);
                _keys.Remove(key);
            }
            else
            {
                // Setting an existing key replaces its value but keeps its original position.
                _dict[key] = value.ToString();
                if (!_keys.Contains(key)) _keys.Add(key);
            }

            return this;
        }

        /// <summary>
        /// Gets value by key or null if the key doesn't exist.
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value as string or null</returns>
        public string this[string key]
        {
            get
            {
                string r;
                _dict.TryGetValue(key, out r);
                return r;
            }

            set { SetValue(key, value); }
        }

        /// <summary>
        /// Gets number of parameters in query string.
        /// </summary>
        public int Count
        {
            get { return _dict.Count; }
        }

        /// <summary>
        /// Gets array of all key names.
        /// </summary>
        public string[] Keys
        {
            get { return _keys.ToArray(); }
        }

        /// <summary>
        /// Returns encoded query string without ? at the beginning.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var k in _keys)
            {
                if (sb.Length > 0) sb.Append('&');
                // Only values are escaped, so keys with reserved characters are written unescaped.
                sb.Append(k).Append('=').Append(Uri.EscapeDataString(_dict[k]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds all key/value pairs from the dictionary with specified key prefix.
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        public QueryString SetDictionary(string prefix, Dictionary<string, string> dictionary)
        {
            if (dictionary != null)
            {
                foreach (var key in dictionary.Keys)
                {
                    this.SetValue(prefix + key, dictionary[key]);
                }
            }
            return this;
        }

        /// <summary>
        /// Returns key/value pairs with keys stripped from specified prefix
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetDictionary(string prefix)
        {
            var r = new Dictionary<string, string>();
            foreach (var key in _dict.Keys)
            {
                // Prefix matching uses the culture-sensitive StartsWith overload and is
                // case-sensitive.
                if (key.StartsWith(prefix))
                {
                    r[key.Substring(prefix.Length)] = _dict[key];
                }
            }
            return r;
        }

        /// <summary>
        /// Creates a copy of the same QueryString.
        /// </summary>
        /// <returns>a copy</returns>
        public QueryString Clone()
        {
            // Copies by writing out and re-parsing, which keeps key order and values.
            return Create(ToString());
        }
    }
}
