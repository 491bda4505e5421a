/*
 * Builds the designer editor for a show-message activity. It has one Message text row on the main
 * panel and echoes a non-blank Message in the sub-header.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model.Activities;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class ShowMessageActivityEditor : ActivityEditor<ShowMessage>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string s = GetPropertyHeaderText("Message");
            // A null, empty or whitespace-only Message adds no sub-header label.
            if (!string.IsNullOrWhiteSpace(s))
            {
                p.Children.Add(new Label()
                {
                    Text = s,
                    TextStyle = "Data",
                });
            }
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);
            AppendSimplePropertyTextEditor(p, nameof(ShowMessage.Message));
        }
    }
}
