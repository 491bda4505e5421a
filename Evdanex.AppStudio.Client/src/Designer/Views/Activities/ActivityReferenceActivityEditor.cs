/*
 * Edits an activity reference: the header shows the Name property, and Name may only be bound to a
 * variable whose SystemType is "Activity".
 */
using System;
using Evdanex.AppStudio.Model.Activities;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ActivityReferenceActivityEditor : ActivityEditor<ActivityReference>
    {
        protected override string OnCreateHeaderText()
        {
            return GetPropertyHeaderText("Name", "Activity.Type.ActivityReference{name}", null, "…");
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            // This filter must match the one in OnValidate, or the editor would offer variables
            // that then fail validation.
            AppendSimplePropertyEditorVariable(p, "Name", false, (vi) => vi.SystemType == "Activity");
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            if (ab.Name == "Name")
            {
                return ValidateActivityPropertyVariable(ab.Name,(vi)=>vi.SystemType == "Activity");
            }

            return base.OnValidate(ab);
        }
    }
}
