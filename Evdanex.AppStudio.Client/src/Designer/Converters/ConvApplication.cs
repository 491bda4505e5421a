/*
 * Maps the designed application's general settings onto a single designer DataItem and back.
 * Begin-edit flattens the language list into one ';'-separated string for editing. End-edit writes
 * the version, contact and localization fields back onto the application object. Empty strings are
 * stored as null. The default language is always added to the available list.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer.ViewModels;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvApplication : ConvBase
    {
        #region "ToDataItemAsync"

        public override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            // No key field is read: there is only one designed application, so every key maps to
            // it.
            return this.Factory.ConvertToDataItemAsync(this.Service.DesignedApplication);
        }

        #endregion

        #region "Begin/End/Delete DataItem"

        internal async override Task InternalBeginEditAsync(DataItem di)
        {
            if (di.IsPersistent)
            {
                MobileApplication app = this.Service.DesignedApplication;
                // The list is flattened for editing, e.g. ["en", "fr"] becomes "en;fr"; end-edit
                // splits it on the same separator.
                string availableLanguages = string.Join(";", app.Localization.AvailableLanguages);
                await di.SetValueAsync("AvailableLanguages", availableLanguages).ConfigureAwait(false);
                // Runs after the language string is set, so the prepared value is part of the
                // state editing starts from.
                await di.ResetDataItemBeforeEditingAsync().ConfigureAwait(false);
            }
        }

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (di.IsPersistent)
            {
                MobileApplication app = this.Service.DesignedApplication;
                // Only major and minor are kept, e.g. MajorVersion 2 and MinorVersion 5 give
                // version 2.5.
                app.Version = new Version(await di.GetIntegerAsync("MajorVersion").ConfigureAwait(false), await di.GetIntegerAsync("MinorVersion").ConfigureAwait(false));
                app.Copyright = ConvEmptyToNull(await di.GetStringAsync("Copyright").ConfigureAwait(false));
                app.SupportEmail = ConvEmptyToNull(await di.GetStringAsync(nameof(MobileApplication.SupportEmail)).ConfigureAwait(false));
                app.PrivacyPolicyUrl = ConvEmptyToNull(await di.GetStringAsync(nameof(MobileApplication.PrivacyPolicyUrl)).ConfigureAwait(false));
                app.TokenSecret = ConvEmptyToNull(await di.GetStringAsync(nameof(MobileApplication.TokenSecret)).ConfigureAwait(false));

                string defLanguage = ConvEmptyToNull(await di.GetStringAsync("Language").ConfigureAwait(false));
                app.Localization.DefaultMobileUserLocalization.Language = defLanguage;
                string availableLanguages = await di.GetStringAsync("AvailableLanguages").ConfigureAwait(false);
                // Null or empty input gives an empty list, and empty segments are dropped, e.g.
                // "en;;fr" gives ["en", "fr"].
                var availableLanguagesList = (ConvEmptyToNull(availableLanguages) ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Ensures the default language is always available. With default "de" and list
                // ["en", "fr"], the list becomes ["en", "fr", "de"], and "en;fr;de" is written
                // back so the item matches the application.
                if (defLanguage != null && !availableLanguagesList.Contains(defLanguage))
                {
                    availableLanguagesList.Add(defLanguage);
                    await di.SetValueAsync("AvailableLanguages", string.Join(";", availableLanguagesList)).ConfigureAwait(false);
                }
                app.Localization.SetAvailableLanguages(availableLanguagesList);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps both null and "" to null, so a cleared field unsets the property rather than
        /// storing an empty string.
        /// </summary>
        private string ConvEmptyToNull(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
