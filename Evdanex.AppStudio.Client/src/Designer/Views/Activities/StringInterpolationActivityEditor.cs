/*
 * Builds the designer editor for a string-interpolation activity whose result is always Text.
 * Content uses the string interpolation editor, and Source is a data-item variable. The sub-header
 * hides the ContentType row and shows the Content prefixed with its translated ContentType.
 * Validation of Content follows ContentType, choosing an expression or an interpolation check.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class StringInterpolationActivityEditor : ActivityEditor<StringInterpolation>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            // ContentType is hidden each time the sub-header is built; its value appears inside
            // the Content label instead.
            SetPropertyVisibility(nameof(StringInterpolation.ContentType), false);

            string content = GetPropertyHeaderText("Content", null, null, null, false);
            if (!string.IsNullOrWhiteSpace(content))
            {
                // The translation key is built by appending ContentType, so "Expression" looks up
                // "...ContentType.Expression".
                string ct = MobileHost.Translator["Activity.Type.StringInterpolation.Property.ContentType." + Activity.ContentType];
                p.Children.Add(new Label()
                {
                    Text = "(" + ct + ") " + content,
                    TextStyle = "Data",
                });
            }

            string source = GetPropertyHeaderText(nameof(StringInterpolation.Source), null, null, "…", false);
            if (source != null)
            {
                p.Children.Add(new Label()
                {
                    Text = OnCreatePropertyHeaderText(nameof(StringInterpolation.Source)) + ": " + source,
                    TextStyle = "Data",
                });
            }
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, nameof(StringInterpolation.Content), AdvancedEditorType.StringInterpolation);
            AppendSimplePropertyEditorVariableDataItem(p, nameof(StringInterpolation.Source));
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            return new ActivityVariableInfo()
            {
                Type = MobileObjectType.Text,
            };
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(StringInterpolation.Content):
                    // A ContentType other than Expression or Interpolation breaks out to the base
                    // validation.
                    switch (Activity.ContentType)
                    {
                        case nameof(ContentTypes.Expression):
                            return ValidateActivityPropertyExpression(ab.Name);
                        case nameof(ContentTypes.Interpolation):
                            return ValidateActivityPropertyInterpolation(ab.Name);
                    }
                    break;
            }
            return base.OnValidate(ab);
        }
    }
}
