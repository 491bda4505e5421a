/*
 * Edits a case activity whose properties are a data item variable in Source, an object name and a
 * new Name. It exposes one local variable named by Name and typed by ObjectName, and its header
 * shows the translated source, the object name and the name.
 */
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class CaseActivityEditor : ActivityEditor<Case>
    {
        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…");  
            string src = GetPropertyHeaderText("Source", null, null, "…");  
            string original = GetPropertyHeaderText("ObjectName", null, null, "…");  

            return MobileHost.Translator["Activity.Type.Case{source,objectName,name}", TranslateVariable(src), original, name];
        }

        /// <summary>
        /// Returns one variable even when Name or ObjectName is unset, in which case those fields
        /// are null.
        /// </summary>
        protected override ActivityVariableInfo[] GetLocalVariables()
        {
            string name = Activity.GetSimpleProperty("Name")?.SerializedValue;
            string objectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
            return new[] { new ActivityVariableInfo() { Name = name, ObjectName = objectName } };
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyEditorVariableDataItem(p, "Source", false);
            AppendSimplePropertyTextEditor(p, "ObjectName", ActivityEditor.AdvancedEditorType.ObjectName, false);
            AppendSimplePropertyTextEditor(p, "Name");
        }

        /// <summary>
        /// Source is checked as a data item variable and ObjectName as an object name; other
        /// bindings fall back to the base rules.
        /// </summary>
        protected override bool OnValidate(ActivityBinding ab)
        {
            if (ab.Name == "Source")
            {
                return ValidateActivityPropertyVariableDataItem(ab.Name);
            }

            if (ab.Name == "ObjectName")
            {
                return ValidateActivityPropertyObjectName("ObjectName");
            }

            return base.OnValidate(ab);
        }
    }
}
