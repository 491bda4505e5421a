/*
 * Serves translated texts for the current language and keeps the process culture in step with it.
 * The string indexers look up a text id in the application's localization, or in the default
 * localization when the host has no application. They can format the text with arguments and
 * prefix it with the id for debugging, and ids read can be recorded in UsedTranslationId. Language
 * and LanguageItem mirror each other: setting either updates the other and raises change
 * notifications, then the CultureInfo cultures and the browser user experience are switched.
 * AvailableLanguages is built once on first access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evdanex.AppStudio.Model;

#pragma warning disable 1591

namespace Evdanex.AppStudio.Runtime
{
    public class Translator : ViewModelBase
    {
        public bool IsTranslationIdVisible { get; set; }

        public static string CurrentUICultureName { get; private set; }
        public static string CurrentCultureName { get; private set; }

        /// <summary>
        /// Captures the machine's installed UI culture and the current culture before any language
        /// is applied.
        /// </summary>
        static Translator()
        {
            CurrentUICultureName = CultureInfo.InstalledUICulture.Name;
            CurrentCultureName = CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Language must be a name that CultureInfo.GetCultureInfo accepts; an unknown name throws
        /// CultureNotFoundException before any culture is changed.
        /// </summary>
        private void UpdateCultureInfoLanguage()
        {
            var lang = Language;

            var newCulture = CultureInfo.GetCultureInfo(lang);

            CultureInfo.CurrentUICulture = newCulture;
            CurrentUICultureName = newCulture.Name;

            CultureInfo.CurrentCulture = newCulture;
            CurrentCultureName = newCulture.Name;

            ApplicationService.Browser.UserExperience?.SetLanguage(lang);
        }

        public List<string> UsedTranslationId { get; } = new List<string>();

        private readonly MobileHost _mh;
        private readonly bool _useAllAvailableLanguages;
        private TranslatorLanguageItem _languageItem;
        private string _language;

        /// <summary>
        /// Without an application, no language is set. Otherwise the application's language is
        /// matched against AvailableLanguages, which fills that cache; if nothing matches,
        /// SetLanguageItem(null) changes nothing and Language stays null.
        /// </summary>
        public Translator(MobileHost mh, bool useAllAvailableLanguages = false)
        {
            this._mh = mh;
            _useAllAvailableLanguages = useAllAvailableLanguages;
            if (mh.Application == null)
                return;

            var lang = mh.Application.GetLanguage(null);

            SetLanguageItem(AvailableLanguages.FirstOrDefault(i => i.Name == lang));
        }

        public FlowDirection FlowDirection
=> (this._mh.Application == null) ? FlowDirection.LeftToRight
                : MobileApplicationLocalization.RightToLeftFlowDirectionLanguages.Contains(this.Language) ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;

        public TranslatorLanguageItem LanguageItem
        {
            get => this._languageItem;
            set
            {
                SetLanguageItem(value);
            }
        }

        /// <summary>
        /// Returns whether the item changed. A null item clears LanguageItem but leaves Language as
        /// it was.
        /// </summary>
        private bool SetLanguageItem(TranslatorLanguageItem value)
        {
            if (this._languageItem != value)
            {
                this._languageItem = value;
                this.OnPropertyChanged(nameof(LanguageItem));

                if (this._languageItem != null)
                    Language = this._languageItem.Name;

                return true;
            }

            return false;
        }

        public string Language
        {
            get => this._language;
            set
            {
                // The equality checks here and in SetLanguageItem end the mutual calls: setting
                // "de" sets the matching item, whose setter assigns "de" again, and that call
                // returns at once.
                if (this._language == value)
                    return;

                this._language = value;
                OnPropertyChanged(nameof(Language));

                // A name with no matching item leaves the previous LanguageItem in place.
                var li = AvailableLanguages.FirstOrDefault(i => i.Name == this._language);
                if (li != null)
                    LanguageItem = li;

                OnPropertyChanged_Indexer();
                OnPropertyChanged(nameof(FlowDirection));

                UpdateCultureInfoLanguage();
            }
        }

        public string this[string tid]
        {
            get
            {
                var translation = GetTranslation(tid);
                return PostProcessTranslation(tid, translation);
            }
        }

        private string PostProcessTranslation(string tid, string tr)
        {
            // Example: tid "Save" with text "Speichern" gives "[Save] Speichern"; ids starting
            // with "=" show only "[=]".
            if (this.IsTranslationIdVisible && (tid != null))
                tr = tid.StartsWith("=") ? ("[=] " + tr) : ("[" + tid + "] " + tr);

            return tr;
        }

        private string GetTranslation(string tid)
        {
            // Tracking is off until TrackTranslationId is called. Each id is recorded once, under
            // a lock on the list.
            if ((this._trackTranslationId) && (tid != null))
                lock (UsedTranslationId)
                {
                    if (!UsedTranslationId.Contains(tid))
                        UsedTranslationId.Add(tid);
                }

            if (this._mh.Application == null)
                return AppStudio.Model.MobileApplicationLocalization.Default.Translate(tid, Language, null);

            return this._mh.Application.Localization.Translate(tid, Language, null);
        }

        public string this[string tid, params object[] args]
        {
            get
            {
                string translation = GetTranslation(tid);
                try
                {
                    // If formatting throws, the arguments are appended instead; "Hello {1}" with
                    // the single argument "Bob" gives "Hello {1}, Bob".
                    translation = string.Format(translation, args);
                }
                catch
                {
                    var sb = new StringBuilder(translation ?? "");
                    foreach (var arg in args)
                        sb.Append(", ").Append(arg);
                    translation = sb.ToString();
                }

                return PostProcessTranslation(tid, translation);
            }
        }

        public string Translate(string tid) => this[tid];

        public string Translate(string tid, params object[] args) => this[tid, args];

        /// <summary>
        /// A binding to the text of the id that follows a change of language.
        /// </summary>
        public Xamarin.Forms.Binding GetBinding(string tid) => new Xamarin.Forms.Binding($"[{tid}]", source: this);

        private TranslatorLanguageItem[] _availableLanguages = null;

        /// <summary>
        /// Built on first access and never rebuilt. With useAllAvailableLanguages, the default
        /// localization's languages come first, and Union drops duplicates while keeping first-seen
        /// order. Without an application the array is empty.
        /// </summary>
        public TranslatorLanguageItem[] AvailableLanguages
        {
            get
            {
                if (this._availableLanguages != null)
                    return this._availableLanguages;

                var l = new List<TranslatorLanguageItem>();

                if (this._mh.Application != null)
                {
                    var avl = new List<string>();

                    if (this._useAllAvailableLanguages)
                        avl.AddRange(AppStudio.Model.MobileApplicationLocalization.Default.AvailableLanguages);

                    avl = avl.Union(_mh.Application.Localization.AvailableLanguages).ToList();

                    foreach (var langName in avl)
                        l.Add(new TranslatorLanguageItem(this) {Name = langName});
                }

                this._availableLanguages = l.ToArray();
                return this._availableLanguages;
            }
        }

        private bool _trackTranslationId = false;

        /// <summary>
        /// Order of preference: preferredLanguage, then the captured CurrentCultureName, then "en",
        /// which is used even if it is not available.
        /// </summary>
        public void InitializeFromCurrentCulture(string preferredLanguage = null)
        {
            var language = FindMatchingLanguage(preferredLanguage);

            if (language == null)
            {
                var currentLanguage = Translator.CurrentCultureName;
                language = FindMatchingLanguage(currentLanguage);
            }

            if (language == null)
                language = "en";

            this.Language = language;
        }

        /// <summary>
        /// An exact case-insensitive match wins and stops the search; otherwise the last item equal
        /// to the part before "-" is kept. "de-AT" against [de, en] gives "de", and against [de,
        /// de-AT] it gives "de-AT". The result uses the item's own casing.
        /// </summary>
        private string FindMatchingLanguage(string currentLanguage)
        {
            string language = null;

            if (currentLanguage != null)
            {
                var lang = currentLanguage;
                if (lang.Contains("-"))
                    lang = lang.Substring(0, lang.IndexOf('-'));

                foreach (var li in AvailableLanguages)
                    if (string.Compare(currentLanguage, li.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        language = li.Name;
                        break;
                    }
                    else
                    {
                        if (string.Compare(lang, li.Name, StringComparison.OrdinalIgnoreCase) == 0)
                            language = li.Name;
                    }
            }

            return language;
        }

        /// <summary>
        /// Records ids from now on and discards earlier records.
        /// </summary>
        public void TrackTranslationId()
        {
            this._trackTranslationId = true;
            UsedTranslationId.Clear();
        }

        public class TranslatorLanguageItem
        {
            private readonly Translator _translator;

            public TranslatorLanguageItem(Translator translator)
            {
                this._translator = translator;
            }

            public string Name { get; set; }
            /// <summary>
            /// Looked up through the owning translator, so it follows the current language and the
            /// id-prefix setting.
            /// </summary>
            public string NativeName => this._translator["!CultureNative." + Name];
        }
    }
}
