/*
 * Edits a confirm activity with a message, captions for the confirm and cancel choices and an
 * advanced auto confirm condition expression. The sub-header shows the message, a line with both
 * captions and the condition, and the OnDefault and OnCancel headers repeat the caption each
 * belongs to.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model.Activities;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ConfirmActivityEditor : ActivityEditor<Confirm>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string txt = GetPropertyHeaderText("Message");

            if (!string.IsNullOrWhiteSpace(txt))
            {
                p.Children.Add(new Label() { Text = txt, TextStyle = "Data" });
            }

            // Unset captions fall back to the translated "!Menu.Next" and "!Menu.Cancel" texts, so
            // the captions line is always added.
            string prefix = GetPropertyHeaderText("MessageDefault", null, null, "…") ?? MobileHost.Translator["!Menu.Next"];
            string cancel = GetPropertyHeaderText("MessageCancel", null, null, "…") ?? MobileHost.Translator["!Menu.Cancel"];

            p.Children.Add(new Label() { Text = "✅ "+prefix+"   ❌ "+cancel, TextStyle = "Data" });

            string ac = GetPropertyHeaderText("AutoConfirmCondition");  

            // The condition line appears only when its header text is not null.
            if (ac != null)
            {
                p.Children.Add(new Label() { Text = $"{OnCreatePropertyHeaderText("AutoConfirmCondition")}: {ac}", TextStyle = "Header" });
            }
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, "Message");
            AppendSimplePropertyTextEditor(p, "MessageDefault");
            AppendSimplePropertyTextEditor(p, "MessageCancel");
            AppendSimplePropertyTextEditor(pAdvanced, "AutoConfirmCondition", ActivityEditor.AdvancedEditorType.Expression);
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            // Uses the outer name for the base header and puts the stored caption, or the
            // translated default, in parentheses; for example OnCancel with no MessageCancel gives
            // "❌", the base OnCancel header and the translated "!Menu.Cancel" in brackets.
            string AppendSuffix(string prefix, string propertyName, string tidDefault)
            {
                string val = Activity.GetSimpleProperty(propertyName)?.SerializedValue ?? MobileHost.Translator[tidDefault];

                return prefix + " " + base.OnCreatePropertyHeaderText(name) + " (" + val  + ")";
            }

            switch (name)
            {
                case "OnDefault":
                    return AppendSuffix("✅", "MessageDefault", "!Menu.Next");

                case "OnCancel":
                    return AppendSuffix("❌", "MessageCancel", "!Menu.Cancel");

            }

            return base.OnCreatePropertyHeaderText(name);
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            // AutoConfirmCondition is validated as an expression, matching its Expression editor.
            if (ab.Name == "AutoConfirmCondition")
            {
                return ValidateActivityPropertyExpression(ab.Name);
            }

            return base.OnValidate(ab);
        }
    }
}
