/*
 * Builds the designer editor for a step whose Name chooses Wait or Refresh on a Source variable.
 * The header picks a translation key from Name and fills in the translated Source. OnAppendEditor
 * offers a two-value picker for Name and a variable editor for Source. The static ValidateSource
 * predicate is passed to that variable editor and is used again in OnValidate, so the editor and
 * the validation apply one rule.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    /// <summary>
    /// Editor for a Synchronization step, which waits for or refreshes a data source.
    /// </summary>
    internal class SynchronizationActivityEditor : ActivityEditor<Synchronization>
    {
        protected override string OnCreateHeaderText()
        {
            var name = GetPropertyHeaderText("Name", null, null, "…", false);
            var source = GetPropertyHeaderText("Source", null, null, "…", false);
            // Only Wait and Refresh have a specific header; any other name uses the base header.
            switch (name)
            {
                case "Wait":
                    // For example, Name "Wait" fills the Wait key's {source} slot with the
                    // translated Source, or with "…" when Source is bound but has no text.
                    return MobileHost.Translator["Activity.Type.Synchronization.Wait{source}", TranslateVariable(source, true)];
                case "Refresh":
                    return MobileHost.Translator["Activity.Type.Synchronization.Refresh{source}", TranslateVariable(source, true)];
            }
            return base.OnCreateHeaderText();
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyEditor(p, new ActivityEditorSettings(nameof(Synchronization.Name), null, MobileObjectType.Text)
            {
                ValidValues = new string[]
                {
                    nameof(Synchronization.Actions.Wait),
                    nameof(Synchronization.Actions.Refresh),
                }
            });
            AppendSimplePropertyEditorVariable(p, nameof(Synchronization.Source), false, ValidateSource);
        }

        /// <summary>
        /// Accepts unknown variables, data items, MobileCall values and object collections.
        /// </summary>
        private static bool ValidateSource(ActivityVariableInfo vi)
        {
            // One matching condition is enough; a collection passes only when its system type is
            // "Object", and "MobileCall" must match exactly.
            return vi.IsUnknown || vi.IsDataItem || vi.SystemType == "MobileCall" || (vi.IsCollection && vi.SystemType == "Object");
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(Synchronization.Source):
                    // Only Source is checked here; Name and any other binding fall to the base
                    // rule.
                    return ValidateActivityPropertyVariable(ab.Name, ValidateSource);
            }
            return base.OnValidate(ab);
        }
    }
}
