/*
 * Edits a constant activity with a property editor for the activity object itself instead of
 * per-binding editors, and reports the activity's Type as its result.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ConstantActivityEditor : ActivityEditor<Constant>
    {
        public ConstantActivityEditor()
        {
            IsActivityBindingsVisible = false;
            ShowResultAsSimple = true;
        }

        protected override string OnCreateHeaderText()
        {
            // The header comes from the activity's own GetHeaderText rather than from property
            // headers.
            return Activity.GetHeaderText(MobileHost, true);
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            // Each change is reported through OnItemChanged(false).
            AppendPropertyEditor(p, Activity, null, () => OnItemChanged(false));
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            return new ActivityVariableInfo() {Type = Activity.Type};
        }
    }
}
