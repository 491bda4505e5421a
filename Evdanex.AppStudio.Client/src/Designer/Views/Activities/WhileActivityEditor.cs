/*
 * Builds the designer editor for a while activity. The header fills the While template with
 * Condition, the Condition row uses the expression editor, and only Condition is validated as an
 * expression.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model.Activities;
using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class WhileActivityEditor : ActivityEditor<While>
    {
        protected override string OnCreateHeaderText()
        {
            return GetPropertyHeaderText("Condition", "Activity.Type.While{condition}", null, "…", false);
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);
            AppendSimplePropertyTextEditor(p, nameof(While.Condition), AdvancedEditorType.Expression);
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(While.Condition):
                    return ValidateActivityPropertyExpression(ab.Name);
            }
            return base.OnValidate(ab);
        }
    }
}
