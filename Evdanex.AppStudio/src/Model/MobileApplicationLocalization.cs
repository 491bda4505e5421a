/*
 * Holds per-language message dictionaries, each keyed by translation id (tid), and resolves a tid
 * to text through a chain of fallback languages. The shared Default instance is built once from
 * embedded JSON resources, and any tid beginning with "!" is resolved against that Default.
 * Translate tries the requested language, then the user's default language, then SystemLanguage,
 * then CoreLanguage; each step also falls back from a regional code such as "sl-SI" to "sl". The
 * list of available languages is kept apart from Messages, although adding a language also stores
 * its native name as a core-language translation. Validate checks the format placeholders of every
 * tid whose name ends in a brace group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    using System.Globalization;
    using Extensions;
    using Newtonsoft.Json;
    using NLog;

    [DataContract]
    public class MobileApplicationLocalization
    {
        static readonly Logger Log = LogManager.GetLogger("MobileApplicationLocalization");
        /// <summary>
        /// Read when the class is first used; SystemLanguage below copies its Name once, so
        /// assigning a new UICulture later does not change SystemLanguage.
        /// </summary>
        public static CultureInfo UICulture = CultureInfo.InstalledUICulture;
        public static string SystemLanguage { get; set; } = UICulture.Name;

        static MobileApplicationLocalization _default;
        public static MobileApplicationLocalization Default
        {
            get
            {
                // The first read scans the embedded resources under this prefix; later reads
                // return the same cached instance.
                return _default ?? (_default = CreateFromResources(typeof(MobileApplicationLocalization), "Evdanex.AppStudio.Resources.i18n."));
            }
        }
        /// <summary>
        /// Each manifest resource in the type's assembly whose name starts with resourcePrefix is
        /// read as JSON into a MessageDictionary. If two resources share a Language, their items
        /// are merged into the dictionary stored first, and a later resource overwrites equal keys.
        /// For example, "en" files holding A="x" and then A="y" leave A="y", depending on the order
        /// the resources are listed.
        /// </summary>
        public static MobileApplicationLocalization CreateFromResources(Type type, string resourcePrefix)
        {
            var result = new MobileApplicationLocalization();
            foreach (string resource in type.GetAssemblyManifestResourceNames())
            {
                if (resource.StartsWith(resourcePrefix))
                {
                    using (var rs = new StreamReader(type.GetAssemblyManifestResourceStream(resource)))
                    {
                        var md = JsonConvert.DeserializeObject<MessageDictionary>(rs.ReadToEnd());
                        if (result.Messages.ContainsKey(md.Language))
                        {
                            var mdresult = result.Messages[md.Language];
                            foreach (string key in md.Items.Keys)
                                mdresult.Items[key] = md.Items[key];
                        }
                        else
                        {
                            result.Messages[md.Language] = md;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// The last language tried by Translate, and the language under which AddAvailableLanguage
        /// stores native culture names.
        /// </summary>
        public const string CoreLanguage = "en";

        MobileUserLocalization _defaultMobileUserLocalization;
        [DataMember]
        public MobileUserLocalization DefaultMobileUserLocalization { get { return _defaultMobileUserLocalization ?? (_defaultMobileUserLocalization = new MobileUserLocalization()); } set { _defaultMobileUserLocalization = value; } }

        List<string> _availableLanguages;
        /// <summary>
        /// List of available languages in format ci.IETF (i.e. sl-SI)
        /// </summary>
        [DataMember, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AvailableLanguages
        {
            get
            {
                if (_availableLanguages == null)
                {
                    // Used only when nothing was assigned; the core language comes first.
                    _availableLanguages = new List<string> { CoreLanguage, "pl", "de", "zh" };
                    if (!_availableLanguages.Contains(CoreLanguage))
                        _availableLanguages.Add(CoreLanguage);
                }
                return _availableLanguages;
            }
            set
            {
                _availableLanguages = value;
            }
        }
        public bool CheckLanguage(string language)
        {
            // A null language returns false without reading the list; the match is by exact
            // string.
            var result = language != null && AvailableLanguages.Contains(language);
            Log.Debug($"CheckLanguage: {language ?? "(null)"} -> {result}");
            return result;
        }

        static string[] _rightToLeftFlowDirectionLanguages;
        public static string[] RightToLeftFlowDirectionLanguages
        {
            get
            {
                if (_rightToLeftFlowDirectionLanguages == null)
                    _rightToLeftFlowDirectionLanguages = AllCultures?.Where(ci => ci.TextInfo.IsRightToLeft).Select(ci => ci.Name).ToArray();
                return _rightToLeftFlowDirectionLanguages;
            }
            set
            {
                _rightToLeftFlowDirectionLanguages = value;
            }
        }

        Dictionary<string, MessageDictionary> _messages;
        /// <summary>
        /// Dictionary of all messages [language] => [tid => message]
        /// </summary>
        [DataMember]
        public Dictionary<string, MessageDictionary> Messages
        {
            get
            {
                return _messages ?? (_messages = new Dictionary<string, MessageDictionary>());
            }
            set
            {
                _messages = value;
            }
        }

        /// <param name="text">Default (en) Translation string. Can be null if no default translation is required (typically if translation is at list provided for 1 other language).</param>
        public bool AddTranslation(string language, string tid, string text)
        {
            bool result = false;
            MessageDictionary md;
            if (!Messages.TryGetValue(language, out md))
            {
                Messages[language] = md = new MessageDictionary { Language = language };
                result = true;
            }
            string oldText;
            md.Items.TryGetValue(tid, out oldText);
            var newText = text.NormalizeEndLine();
            if (oldText != newText)
            {
                md.Items[tid] = newText;
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Create new UNIQUE tid string with all args separated with '.'.
        /// </summary>
        /// <remarks>
        /// if publicDictionary == true then prepend tid with '!'.
        /// </remarks>
        public string CreateNewTranslationId(bool publicDictionary, params string[] args)
        {
            // Dots inside each arg become underscores, so the only dots left are separators. For
            // example, ("Form", "a.b") gives "Form.a_b", and "!Form.a_b" for a public dictionary.
            // If that tid exists in any language, "Form.a_b.1", "Form.a_b.2" and so on are tried
            // until one is free. The number is always appended to the base tid, not to the
            // previous try.
            string tid = string.Join(".", args.Select(a => a.Replace('.', '_')).ToArray());
            if (publicDictionary)
                tid = "!" + tid;
            int i = 1;
            string result = tid;
            while (Messages.Values.Any(ms => ms.Items.ContainsKey(result)))
            {
                result = tid + "." + i;
                i++;
            }
            return result;
        }

        /// <summary>
        /// Null or empty tids give an empty string. A tid starting with "=" is a literal: "=Hello"
        /// returns "Hello" without any lookup.
        /// </summary>
        public string Translate(string tid, string language, MobileApplicationLocalization baseLocalization = null)
        {
            if (tid == null)
                return string.Empty;
            if (tid.Length == 0)
                return string.Empty;
            if (tid.StartsWith("="))
                return tid.Substring(1);
            MobileApplicationLocalization dictionaryBase = null;
            // Looks in this instance, then in dictionaryBase, then retries with the part before
            // the first hyphen. For example, "sl-SI" falls back to "sl". A null language returns
            // null, so unset entries in the fallback chain are skipped.
            string TranslateDirectLanguageWithBase(string tid2, string language2)
            {
                if (language2 == null)
                    return null;
                var result = TranslateDirectLanguage(tid2, language2);
                if (result == null && dictionaryBase != null)
                    result = dictionaryBase.TranslateDirectLanguage(tid2, language2);
                if (result == null && language2.Contains("-"))
                    result = TranslateDirectLanguageWithBase(tid2, language2.Substring(0, language2.IndexOf('-')));
                return result;
            }
            // baseLocalization takes part only for "!" tids. Because the next check sends such
            // tids from any other instance to Default without passing it on, it is consulted only
            // when this instance is Default.
            if (tid.StartsWith("!") && baseLocalization != null)
                dictionaryBase = baseLocalization;
            if (this != Default && (tid.StartsWith("!")))
                return Default.Translate(tid, language);
            // Order of fallback: the requested language, the user's default, the system UI
            // language, then "en". The first non-null text wins.
            foreach (var l in new string[] { language, DefaultMobileUserLocalization.Language, SystemLanguage, CoreLanguage })
            {
                var message = TranslateDirectLanguageWithBase(tid, l);
                if (message != null)
                    return message;
            }
            Log.Warn("tid='{0}' not found.", tid);
            // A missing tid is logged and returned wrapped in asterisks, for example "*Foo.Bar*",
            // so it shows up in the UI.
            return "*" + tid + "*";
        }

        string TranslateDirectLanguage(string tid, string language)
        {
            MessageDictionary md;
            string message;
            // Returns text only when both the language dictionary and the tid inside it exist;
            // otherwise it returns null so the caller can fall back.
            if (Messages.TryGetValue(language, out md) && md.Items.TryGetValue(tid, out message))
                return message;
            return null;
        }

        static CultureInfo[] _allCultures;

        static CultureInfo[] AllCultures
        {
            get
            {
                // Cached after the first call, covering installed Win32, neutral and specific
                // cultures.
                if (_allCultures == null)
                    _allCultures = CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures | CultureTypes.NeutralCultures | CultureTypes.SpecificCultures);
                return _allCultures;
            }
        }

        public static CultureInfo GetCulture(string name)
        {
            var cultures = AllCultures;
            if (cultures == null)
                return null;
            // Names are compared with ordinal, case-sensitive ==, so "sl-si" does not match
            // "sl-SI". Returns null when nothing matches.
            return cultures.Where(c => c.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// Ids already in the list are ignored. Without a nativeName, the culture's NativeName is
        /// used when GetCulture finds one. The name is stored under "!CultureNative." + id in the
        /// core language. An unknown culture with no nativeName is still added to the list.
        /// </summary>
        public void AddAvailableLanguage(string id, string nativeName = null)
        {
            if (!AvailableLanguages.Contains(id))
            {
                if (nativeName == null)
                {
                    var c = GetCulture(id);
                    if (c != null)
                        nativeName = c.NativeName;
                }
                if (nativeName != null)
                    AddTranslation(CoreLanguage, "!CultureNative." + id, nativeName);
                AvailableLanguages.Add(id);
            }
        }

        public void SetAvailableLanguages(IEnumerable<string> names)
        {
            // Clearing first and then re-adding through AddAvailableLanguage drops duplicate names
            // and records native names for the new set.
            AvailableLanguages.Clear();
            foreach (var name in names)
                AddAvailableLanguage(name);
        }
        /// <summary>
        /// Checks only tids ending in "}". The text between the first "{" and the closing "}" gives
        /// the number of allowed parameters: a number is used as is, otherwise it is the comma
        /// count plus one. For example, "Msg{2}" allows {0} and {1}, and "Msg{a,b}" also allows
        /// two. After removing "{{", "}}" and the allowed placeholders, any brace left marks the
        /// message as invalid. All invalid entries are gathered into a single exception.
        /// </summary>
        public void Validate()
        {
            var sb = new System.Text.StringBuilder();
            foreach (string language in Messages.Keys)
            {
                var md = Messages[language];
                foreach (string tid in md.Items.Keys)
                {
                    if (tid.EndsWith("}"))
                    {
                        int indexFormat = tid.IndexOf('{');
                        string format = tid.Substring(indexFormat + 1, tid.Length - indexFormat - 1 - 1);
                        int paramCount;
                        if (!int.TryParse(format, out paramCount))
                            paramCount = format.Count(c => c == ',') + 1;
                        var message = md.Items[tid];
                        var text = message;
                        text = text.Replace("{{", "");
                        text = text.Replace("}}", "");
                        for (int i = 0; i < paramCount; i++)
                        {
                            text = text.Replace("{" + i + "}", "");
                        }
                        if (text.Contains("{") || text.Contains("}"))
                            sb.AppendLine(language + " " + tid + " " + message);
                    }
                }
            }
            if (sb.Length > 0)
                throw new Exception($"Invalid translations:\n{sb}");
        }
    }
}
