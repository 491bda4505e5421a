/*
 * Builds the designer editor for a show-flyout activity, with a header that names the Source
 * variable. The Source row is always added. The ViewType and ViewName rows appear only when Source
 * resolves to a data item. ViewType offers every MobileObjectViewType name and is marked
 * InvalidateEditorOnChange. The ViewName choices depend on the chosen ViewType and come from
 * GetValidNames, which both editor building and validation call.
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
    internal class ShowFlyoutActivityEditor : ActivityEditor<ShowFlyout>
    {
        protected override string OnCreateHeaderText()
        {
            string source = GetPropertyHeaderText("Source", null, null, "…", false);
            string viewType = GetPropertyHeaderText("ViewType", null, null, "…", false);
            string viewName = GetPropertyHeaderText("ViewName", null, null, "…", false);
            // Only Source fills the template. When Source is null the base header is used.
            if (source != null)
            {
                return MobileHost.Translator["Activity.Type.ShowFlyout{source}", TranslateVariable(source, true)];
            }
            return base.OnCreateHeaderText();
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case nameof(ShowFlyout.ViewName):
                    return MobileHost.Translator["Property.ViewItem.ViewName"];
                case nameof(ShowFlyout.ViewType):
                    return MobileHost.Translator["Property.ViewItem.ViewType"];
            }
            return base.OnCreatePropertyHeaderText(name);
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyEditorVariableDataItem(p, nameof(ShowFlyout.Source), true);

            var vi = GetActivityPropertyVariableInfo(nameof(ShowFlyout.Source));
            // If the Source variable cannot be resolved or is not a data item, no ViewType or
            // ViewName row is added.
            if (vi != null && vi.IsDataItem)
            {

                AppendSimplePropertyEditor(p, new ActivityEditorSettings(nameof(ShowFlyout.ViewType), null, MobileObjectType.Text)
                {
                    ValidValues = ValidViewTypes,
                    InvalidateEditorOnChange = true,
                });
                var names = GetValidNames(vi);
                AppendSimplePropertyEditor(p, new ActivityEditorSettings(nameof(ShowFlyout.ViewName), null, MobileObjectType.Text)
                {
                    ValidValues = names,
                });

            }
        }

        /// <summary>
        /// Returns null when the source variable's object is not found or ViewType is null, and
        /// otherwise the sorted, distinct names of that object's views of the parsed type. Example:
        /// ViewType "Page" with views Page "A", Page "A" and View "B" gives ["A"].
        /// </summary>
        private string[] GetValidNames(ActivityVariableInfo sourceVariable)
        {
            var obj = ViewDesigner.DesignedApplication.GetObject(sourceVariable?.ObjectName, false);
            if (obj == null)
            {
                return null;
            }
            string s = Activity.ViewType;
            if (s == null)
            {
                return null;
            }
            // A ViewType that is not a MobileObjectViewType name yields no name list.
            if (!Enum.TryParse(s, out MobileObjectViewType vt))
            {
                return null;
            }
            var names = obj.Views.Where(v => (v.ViewType == vt && v.Name != null)).Select(v => v.Name).Distinct().ToList();
            names.Sort();
            return names.ToArray();
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(ShowFlyout.Source):
                    return ValidateActivityPropertyVariableDataItem(ab.Name);

                case nameof(ShowFlyout.ViewType):
                    // A null or unknown ViewType is not in ValidViewTypes, so it fails validation.
                    return ValidViewTypes.Contains(Activity.ViewType);

                case nameof(ShowFlyout.ViewName):
                    {
                        var vi = GetActivityPropertyVariableInfo(nameof(ShowFlyout.Source));
                        var names = GetValidNames(vi);
                        // Without a name list there is nothing to compare against, so the base
                        // validation decides.
                        if (names == null)
                        {
                            break;
                        }
                        var s = Activity.GetSimpleProperty(nameof(ShowFlyout.ViewName))?.SerializedValue;
                        if (s != null)
                        {
                            return names.Contains(s);
                        }
                        else
                        {
                            // A valid list exists but no ViewName is serialized, so the binding is
                            // reported invalid.
                            return false;
                        }
                    }
            }
            return base.OnValidate(ab);
        }
        /// <summary>
        /// Built once when the class is initialized from the MobileObjectViewType names, and shared
        /// by the ViewType picker and its validation.
        /// </summary>
        private static readonly string[] ValidViewTypes = Enum.GetNames(typeof(MobileObjectViewType));
    }
}
