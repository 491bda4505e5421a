/*
 * Builds the designer editor for a setter activity. The header comes from the Name property, and
 * the sub-header notes when Editing is "0" and shows the Source. Editor rows are split between the
 * main panel and an advanced panel. OnGetAllowedObjectPropertyNames uses the explicit ObjectName;
 * when that is unset, it uses the object behind the Name variable. OnValidate checks both Name and
 * Source as variable data items, and query parameters are never offered.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Setter = Evdanex.AppStudio.Model.Activities.Setter;
using CalendarItem = Evdanex.AppStudio.Runtime.CalendarItem;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class SetterActivityEditor : ActivityEditor<Setter>
    {
        /// <summary>
        /// Sets the two prefixes used by the base editor and registers FileSource and FileBinding
        /// in ValuePropertyNames. A new instance is configured this way before any editor rows are
        /// built.
        /// </summary>
        public SetterActivityEditor()
        {
            ObjectPropertyPrefix = "$";
            QueryParameterPrefix = "Parameter.";

            ValuePropertyNames.Add("FileSource");
            ValuePropertyNames.Add("FileBinding");
        }

        protected override string OnCreateHeaderText()
        {
            // The Name value is passed through TranslateVariable(n, true) before it fills the
            // {name} slot of the setter header template.
            return GetPropertyHeaderText("Name", "Activity.Type.Setter{name}", (n) => TranslateVariable(n, true), "…", false);
        }

        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string s = GetPropertyHeaderText("Editing");
            if (!string.IsNullOrWhiteSpace(s))
            {
                // Only the exact serialized value "0" adds the label. Any other non-blank value,
                // such as "1", leaves the sub-header without it.
                if (s == "0")
                {
                    p.Children.Add(new Label()
                    {
                        Text = MobileHost.Translator["Activity.Property.Editing.0"],
                        TextStyle = "Data",
                    });
                }
            }

            s = GetPropertyHeaderText("Source");
            // This is a null check only, so an empty Source still adds a "Source: " label followed
            // by its translated form.
            if (s != null)
            {
                p.Children.Add(new Label()
                {
                    Text = MobileHost.Translator["Activity.Property.Source"] + ": " + TranslateVariable(s, true),
                    TextStyle = "Data",
                });
            }
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            // Object names come from the designed application and are sorted with the default
            // string comparer before the picker receives them.
            List<string> names = ViewDesigner.DesignedApplication.Objects.Select(o => o.Name).ToList();
            names.Sort();
            // The picker goes on the advanced panel, and each selection calls
            // OnItemChanged(false).
            ViewDesigner.AppendPickerEditor(pAdvanced, Activity, nameof(Activity.ObjectName), names, "Object.Object", true, (o) =>
            {
                OnItemChanged(false);
            }, null, true);

            AppendSimplePropertyEditorVariableDataItem(p, nameof(Activity.Name));
            AppendSimplePropertyBooleanEditor(p, nameof(Activity.Editing));

            // FileSource accepts only the three FileSources member names, taken with nameof so
            // they follow the enum.
            AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings(nameof(Activity.FileSource), null, MobileObjectType.Text)
            {
                ValidValues = new string[]
                {
                    nameof(Setter.FileSources.System),
                    nameof(Setter.FileSources.Storage),
                    nameof(Setter.FileSources.Scanner),
                },
            });
            AppendSimplePropertyEditorVariableDataItem(pAdvanced, nameof(Activity.Source));
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case "FileSource":
                    return MobileHost.Translator["Activity.Type.Creator.FileSource"];
            }
            return base.OnCreatePropertyHeaderText(name);
        }

        /// <summary>
        /// Example: if ObjectName is null and Name refers to a single filter data item of object
        /// "Order", the result is the sorted names of Order's FilterProperties. If ObjectName is
        /// set, filter stays false and the ordinary Properties are used.
        /// </summary>
        protected override string[] OnGetAllowedObjectPropertyNames()
        {
            bool filter = false;
            string objectName = Activity.ObjectName;
            if (objectName == null)
            {
                var ai = GetActivityPropertyVariableInfo(nameof(Activity.Name));
                if (ai != null && !ai.IsCollection)
                {
                    // Collections are skipped. A non-collection variable qualifies only if it is a
                    // data item or has the CalendarItem system type.
                    if (ai.IsDataItem || ai.SystemType == nameof(CalendarItem))
                    {
                        objectName = ai.ObjectName;
                        filter = ai.IsFilterDataItem;
                    }
                }
            }

            List<string> props = new List<string>();
            var obj = ViewDesigner.DesignedApplication.GetObject(objectName);
            // If no object is found, an empty array is returned rather than null.
            if (obj != null)
            {
                foreach (var p in filter ? obj.FilterProperties : obj.Properties)
                {
                    props.Add(p.Name);
                }
                props.Sort();
            }
            return props.ToArray();
        }

        protected override string[] OnGetAllowedQueryParameterNames()
        {
            // Array.Empty returns a shared zero-length array, so no query parameter names are ever
            // allowed.
            return Array.Empty<string>();
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(Activity.Name):
                case nameof(Activity.Source):
                    // Name and Source share the variable data item check, and every other binding
                    // falls through to the base validation.
                    return ValidateActivityPropertyVariableDataItem(ab.Name);
            }
            return base.OnValidate(ab);
        }
    }
}
