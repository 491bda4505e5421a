/*
 * Builds the designer editor for a step that prompts the user for a value. OnAppendSubHeader
 * summarizes the step in Data-styled labels: the message, the input type, a multiline marker and a
 * final row with the confirm and cancel captions. OnAppendEditor calls the base first, then
 * appends text editors for the message and both captions, a picker limited to six input types, and
 * a boolean editor for IsMultiline. OnCreatePropertyHeaderText gives IsMultiline and InputType
 * their own translated headers and leaves every other property to the base.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using System;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    /// <summary>
    /// Editor for a ShowInput step, which prompts the user for a value of a chosen input type.
    /// </summary>
    internal class ShowInputActivityEditor : ActivityEditor<ShowInput>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string s = GetPropertyHeaderText("Message");
            // A blank or whitespace-only message adds no row; any other message is shown as
            // written, without translation.
            if (!string.IsNullOrWhiteSpace(s))
            {
                p.Children.Add(new Label()
                {
                    Text = s,
                    TextStyle = "Data",
                });
            }

            // The "…" placeholder stands in when InputType is bound but has no text, so the row
            // still shows.
            s = GetPropertyHeaderText("InputType", null, null, "…", false);
            // Only null or empty text is rejected here, so whitespace-only text still gets a row,
            // unlike the Message and IsMultiline checks.
            if (!string.IsNullOrEmpty(s))
            {
                p.Children.Add(new Label()
                {
                    Text = "👉 " + s,
                    TextStyle = "Data",
                });
            }

            s = GetPropertyHeaderText("IsMultiline");
            if (!string.IsNullOrWhiteSpace(s))
            {
                // Only the value "1" adds the multiline label; "0" or any other non-blank value
                // adds nothing.
                if (s == "1")
                {
                    p.Children.Add(new Label()
                    {
                        Text = MobileHost.Translator["Property.IsMultiline"],
                        TextStyle = "Data",
                    });
                }
            }

            // The confirm and cancel captions fall back to the standard Done and Cancel menu
            // texts, so the summary row is always shown.
            string okText = GetPropertyHeaderText("MessageCommit", null, null, "…", false) ?? MobileHost.Translator["!Menu.Done"];
            string cancelText = GetPropertyHeaderText("MessageCancel", null, null, "…", false) ?? MobileHost.Translator["!Menu.Cancel"];
            p.Children.Add(new Label()
            {
                Text = "✅ " + okText + "   ❌ " + cancelText,
                TextStyle = "Data",
            });
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, nameof(ShowInput.Message));
            AppendSimplePropertyTextEditor(p, nameof(ShowInput.MessageCommit));
            AppendSimplePropertyTextEditor(p, nameof(ShowInput.MessageCancel));

            // The picker offers six of the InputType names, and only this editor sets
            // InvalidateEditorOnChange.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings(nameof(ShowInput.InputType), null, MobileObjectType.Text)
            {
                ValidValues = new string[]
                {
                    nameof(InputType.Text),
                    nameof(InputType.Date),
                    nameof(InputType.Integer),
                    nameof(InputType.LongInteger),
                    nameof(InputType.Double),
                    nameof(InputType.Decimal),
                },
                InvalidateEditorOnChange = true,
            });
            AppendSimplePropertyBooleanEditor(p, nameof(ShowInput.IsMultiline));
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                // This header uses the same translation key as the multiline label in the
                // sub-header.
                case nameof(ShowInput.IsMultiline):
                    return MobileHost.Translator["Property.IsMultiline"];
                // InputType is shown under the generic Property.Type header rather than a key of
                // its own.
                case nameof(ShowInput.InputType):
                    return MobileHost.Translator["Property.Type"];
            }
            return base.OnCreatePropertyHeaderText(name);
        }
    }
}
