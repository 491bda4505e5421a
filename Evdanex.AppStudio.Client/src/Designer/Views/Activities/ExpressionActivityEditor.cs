/*
 * Designer editor for an Expression activity with a single Content property. The sub-header shows
 * the raw Content, the editor uses the Expression editor type, Content is validated as an
 * expression, and the result is reported as unknown whatever Content holds.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class ExpressionActivityEditor : ActivityEditor<Expression>
        {
            protected override void OnAppendSubHeader(Layout<View> p)
            {
                string content = GetPropertyHeaderText("Content", null, null, null, false);
                // Nothing is added for empty or whitespace Content, and the text is shown
                // untranslated.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    p.Children.Add(new Label { Text = content, TextStyle = "Data" });
                }
            }

            protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyTextEditor(p, "Content", ActivityEditor.AdvancedEditorType.Expression);
            }

            protected override bool OnValidate(ActivityBinding ab)
            {
                switch (ab.Name)
                {
                    case "Content":
                        // Override como expression
                        return ValidateActivityPropertyExpression(ab.Name);
                }
                return base.OnValidate(ab);
            }

            public override ActivityVariableInfo GetResultInfo()
            {
                // The result is marked IsUnknown without looking at Content, so no type is derived
                // from the expression.
                return new ActivityVariableInfo { IsUnknown = true };
            }
        }
}
