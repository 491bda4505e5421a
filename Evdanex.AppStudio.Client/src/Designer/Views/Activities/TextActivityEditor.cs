/*
 * Builds the designer editor for a text activity identified by tid. ResultType on the advanced
 * panel is limited to text/plain or text/html. The header shows tid translated by the designed
 * application's localization in the designer's language, followed by the raw tid in parentheses.
 */
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Model;
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class TextActivityEditor : ActivityEditor<Text>
    {
        protected override string OnCreateHeaderText()
        {
            string s = GetPropertyHeaderText("tid");
            if (!string.IsNullOrWhiteSpace(s))
            {
                return ViewDesigner.DesignedApplication.Localization.Translate(s, MobileHost.Translator.Language) + " (" + s + ")";
            }
            return base.OnCreateHeaderText();
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);
            AppendSimplePropertyTextEditor(p, nameof(Text.tid));
            AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings(nameof(Text.ResultType), null, MobileObjectType.Text)
            {
                ValidValues = new string[]
                {
                    "text/plain",
                    "text/html",
                }
            });
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            // Example: with both Text and ParseTemplate bindings the result is a collection of
            // ParseTemplateItem. Otherwise it is Text, and it is a collection only when a Split
            // binding exists.
            if (Activity.GetActivityBinding("Text", false) != null && Activity.GetActivityBinding("ParseTemplate", false) != null)
            {
                return new ActivityVariableInfo()
                {
                    SystemType = nameof(ParseTemplateItem),
                    IsCollection = true,
                };
            }
            return new ActivityVariableInfo()
            {
                Type = MobileObjectType.Text,
                IsCollection = Activity.GetActivityBinding("Split", false) != null,
            };
        }
    }
}
