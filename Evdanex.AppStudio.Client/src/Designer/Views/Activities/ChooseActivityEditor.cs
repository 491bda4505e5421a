/*
 * Edits a choose activity whose only property is Message; a nonblank message is also shown under
 * the header in the Data style.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model.Activities;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ChooseActivityEditor : ActivityEditor<Choose>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string txt = GetPropertyHeaderText("Message");

            // Blank or whitespace text adds no label, so an empty message leaves the sub-header
            // empty.
            if (!string.IsNullOrWhiteSpace(txt))
            {
                p.Children.Add(new Label() { Text = txt, TextStyle = "Data" });
            }
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, "Message");
        }
    }
}
