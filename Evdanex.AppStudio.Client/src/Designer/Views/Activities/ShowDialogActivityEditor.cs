/*
 * Builds the designer editor for a show-dialog activity. Name and ObjectName are text rows on the
 * main panel, and IsReadOnly is on the advanced panel. When both Name and ObjectName are
 * serialized and non-empty, the activity exposes one local variable with that name and object. Its
 * result info is typed by ObjectName alone, and the base values are used when the required
 * properties are empty. The Init, Commit and Cancel bindings get translated headers, with Commit
 * and Cancel marked by a check and a cross.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    internal class ShowDialogActivityEditor : ActivityEditor<ShowDialog>
    {
        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…", false);
            string objectName = GetPropertyHeaderText("ObjectName", null, null, "…", false);
            // The arguments follow the template's {objectName,name} order, so ObjectName is passed
            // first.
            return MobileHost.Translator["Activity.Type.ShowDialog{objectName,name}", objectName, name];
        }

        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string s = GetPropertyHeaderText("IsReadOnly");
            if (!string.IsNullOrWhiteSpace(s))
            {
                // A label is added only when IsReadOnly serializes as "1".
                if (s == "1")
                {
                    p.Children.Add(new Label()
                    {
                        Text = MobileHost.Translator["Activity.Property.IsReadOnly"],
                        TextStyle = "Data",
                    });
                }
            }
        }
        
        protected override ActivityVariableInfo[] GetLocalVariables()
        {
            // Both values are read from the serialized simple properties. A missing property
            // yields null through ?. and leads to the base result.
            string s = Activity.GetSimpleProperty("Name")?.SerializedValue;
            string s2 = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(s2))
            {
                return base.GetLocalVariables();
            }
            // Example: Name "dlg" with ObjectName "Customer" gives a single local variable dlg of
            // object Customer.
            return new ActivityVariableInfo[]
            {
                new ActivityVariableInfo()
                {
                    Name = s,
                    ObjectName = s2,
                }
            };
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            // The result depends only on ObjectName, so a dialog with no Name still reports its
            // object type.
            string s = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
            if (string.IsNullOrEmpty(s))
            {
                return base.GetResultInfo();
            }
            return new ActivityVariableInfo()
            {
                ObjectName = s
            };
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, nameof(ShowDialog.Name));
            AppendSimplePropertyTextEditor(p, nameof(ShowDialog.ObjectName), AdvancedEditorType.ObjectName);
            AppendSimplePropertyBooleanEditor(pAdvanced, nameof(ShowDialog.IsReadOnly));
        }

        protected override bool OnValidate(ActivityBinding ab)
        {
            switch (ab.Name)
            {
                case nameof(ShowDialog.ObjectName):
                    // ObjectName is checked as an object name; all other bindings use the base
                    // rules.
                    return ValidateActivityPropertyObjectName(nameof(ShowDialog.ObjectName));
            }
            return base.OnValidate(ab);
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case nameof(ShowDialog.Init):
                    return MobileHost.Translator["Activity.Property.Init"];
                case nameof(ShowDialog.Commit):
                    return "✅ " + MobileHost.Translator["Activity.Property.OnConfirm"];
                case nameof(ShowDialog.Cancel):
                    return "❌ " + MobileHost.Translator["Activity.Property.OnCancel"];
            }
            return base.OnCreatePropertyHeaderText(name);
        }
    }
}
