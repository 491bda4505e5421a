/*
 * Builds the designer editor for a show-preview activity. Name is a data-item variable on the main
 * panel, and ViewName is on the advanced panel. The header uses only the translated Name. ViewName
 * choices are limited to the object's views of type View, Page or Control, and only Name gets
 * custom validation.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class ShowPreviewActivityEditor : ActivityEditor<ShowPreview>
    {
        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…", false);
            string viewName = GetPropertyHeaderText("ViewName", null, null, "…", false);
            return MobileHost.Translator["Activity.Type.ShowPreview{name}", TranslateVariable(name, true)];
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyEditorVariableDataItem(p, nameof(ShowPreview.Name));

            var dataItemVariable = GetActivityPropertyVariableInfo(nameof(ShowPreview.Name));
            MobileObject o = ViewDesigner.DesignedApplication.GetObject(dataItemVariable?.ObjectName, false);
            string[] valid = null;
            // If Name has no resolvable object, valid stays null and is passed as ValidValues.
            // Example: views Page "Main", Control "Main" and View "Detail" give ["Detail",
            // "Main"].
            if (o != null)
            {
                valid = o.Views.Where(v => ((v.ViewType == MobileObjectViewType.View) || (v.ViewType == MobileObjectViewType.Page) || (v.ViewType == MobileObjectViewType.Control)) && (v.Name != null)).
                Select(v => v.Name).Distinct().OrderBy(v => v).ToArray();
            }

            AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings(nameof(ShowPreview.ViewName), null, MobileObjectType.Text)
            {
                ValidValues = valid,
            });
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(ShowPreview.Name):
                    return ValidateActivityPropertyVariableDataItem(ab.Name);
            }
            return base.OnValidate(ab);
        }
    }
}
