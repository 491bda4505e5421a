/*
 * Builds the designer editor for a show-lookup activity. The Name data-item variable, the Editing
 * flag and PropertyName are all on the main panel. PropertyName choices are the sorted property
 * names of the object behind Name's variable, from GetValidPropertyNames. The same method is
 * passed to ValidateActivityProperty, so the editor and validation agree. The header fills its
 * template with the translated Name and the raw PropertyName.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class ShowLookupActivityEditor : ActivityEditor<ShowLookup>
    {
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string s = GetPropertyHeaderText("Editing");
            if (!string.IsNullOrWhiteSpace(s))
            {
                // The label appears only when Editing serializes as "1"; other non-blank values
                // add nothing.
                if (s == "1")
                {
                    p.Children.Add(new Label()
                    {
                        Text = MobileHost.Translator["Activity.Property.Editing.1"],
                        TextStyle = "Data",
                    });
                }
            }
        }

        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…", false);
            string propertyName = GetPropertyHeaderText("PropertyName", null, null, "…", false);
            return MobileHost.Translator["Activity.Type.ShowLookup{name,propertyName}", TranslateVariable(name, true), propertyName];
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);
            AppendSimplePropertyEditorVariableDataItem(p, nameof(ShowLookup.Name), true);
            AppendSimplePropertyBooleanEditor(p, nameof(ShowLookup.Editing));

            // The variable info is read after the Name row is added. It is also passed into the
            // PropertyName settings alongside the valid values.
            var dataItemVariable = GetActivityPropertyVariableInfo(nameof(ShowLookup.Name));
            var valid = GetValidPropertyNames(dataItemVariable);

            AppendSimplePropertyEditor(p, new ActivityEditorSettings(nameof(ShowLookup.PropertyName), null, MobileObjectType.Text, null, dataItemVariable)
            {
                ValidValues = valid,
            });
        }

        /// <summary>
        /// Returns null when the variable or its object cannot be found. Otherwise it returns the
        /// object's property names sorted with OrderBy's default comparer, for example ["Amount",
        /// "City"].
        /// </summary>
        private string[] GetValidPropertyNames(ActivityVariableInfo sourceVariable)
        {
            var obj = ViewDesigner.DesignedApplication.GetObject(sourceVariable?.ObjectName, false);
            if (obj == null)
            {
                return null;
            }
            return obj.Properties.Select(prop => prop.Name).OrderBy(prop => prop).ToArray();
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case nameof(ShowLookup.Name):
                    // The Name row is labelled with the "Object.Object" key rather than a generic
                    // name header.
                    return MobileHost.Translator["Object.Object"];
                case nameof(ShowLookup.PropertyName):
                    return MobileHost.Translator["Object.Property"];

                case nameof(ShowLookup.Commit):
                    return "✅ " + MobileHost.Translator["Activity.Property.OnConfirm"];
                case nameof(ShowLookup.Cancel):
                    return "❌ " + MobileHost.Translator["Activity.Property.OnCancel"];

            }
            return base.OnCreatePropertyHeaderText(name);
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(ShowLookup.Name):
                    return ValidateActivityPropertyVariableDataItem(ab.Name);

                case nameof(ShowLookup.PropertyName):
                    // Passing the method group lets validation recompute the allowed names from
                    // the Name variable, as the editor does.
                    return ValidateActivityProperty(nameof(ShowLookup.Name), nameof(ShowLookup.PropertyName), GetValidPropertyNames);
            }
            return base.OnValidate(ab);
        }
    }
}
