/*
 * Edits a cloner activity whose properties are Name, Source as a data item variable, ObjectName in
 * the advanced panel, and File. The object behind the new variable comes from ObjectName or, when
 * that is empty, from the variable named in Source. GetLocalVariables and GetResultInfo both
 * follow that rule, and OnAppendEditor uses the result to list the object's file binding ids as
 * File choices.
 */
using System;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class ClonerActivityEditor : ActivityEditor<Cloner>
    {
        public ClonerActivityEditor()
        {
            ValuePropertyNames.Add("File");
        }

        protected override string OnCreateHeaderText()
        {
            string name = GetPropertyHeaderText("Name", null, null, "…");  
            string src = GetPropertyHeaderText("Source", null, null, "…");  

            return MobileHost.Translator["Activity.Type.Cloner{source,name}", TranslateVariable(src), name];
        }

        protected override void OnAppendSubHeader(Layout<View> p)
        {
            string oriName = GetPropertyHeaderText("ObjectName");  

            if (!string.IsNullOrWhiteSpace(oriName))
            {
                // The object name line appears only when ObjectName is set; an empty or whitespace
                // value adds nothing.
                p.Children.Add(new Label() { Text = MobileHost.Translator["Activity.Type.Cloner{objectName}", oriName], TextStyle = "Data" });
            }
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case "Excluded":
                    // Excluded gets its own cloner translation key,
                    // "Activity.Type.Cloner.Property.Excluded".
                    return MobileHost.Translator["Activity.Type.Cloner.Property." + name];

                case "File":
                    return MobileHost.Translator["Activity.Property.FileBinding"];
            }

            return base.OnCreatePropertyHeaderText(name);
        }

        protected override ActivityVariableInfo[] GetLocalVariables()
        {
            string name = Activity.GetSimpleProperty("Name")?.SerializedValue;
            string source = Activity.GetSimpleProperty("Source")?.SerializedValue;
            string oriName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;

            // The && binds tighter than ||, so this falls back when Name is empty, or when Source
            // and ObjectName are both empty.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(source) && string.IsNullOrEmpty(oriName))
            {
                return base.GetLocalVariables();
            }

            if (string.IsNullOrEmpty(oriName))
            {
                // ObjectName wins when set; otherwise the object name comes from the first known
                // variable whose name equals Source, and a Source that matches no variable falls
                // back to the base variables.
                oriName = GetAllVariables(false).FirstOrDefault(v => v.Name == source)?.ObjectName;

                if (oriName == null)
                {
                    return base.GetLocalVariables();
                }
            }

            return new[] { new ActivityVariableInfo() { Name = name, ObjectName = oriName } };
        }

        public override ActivityVariableInfo GetResultInfo()
        {
            // Localiza o nome do objeto informado
            string objectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;

            if (string.IsNullOrEmpty(objectName))
            {
                // Localiza o nome do objeto com base na fonte da referência
                string source = Activity.GetSimpleProperty("Source")?.SerializedValue;

                if(!string.IsNullOrEmpty(source))
                {
                    objectName = GetAllVariables(false).FirstOrDefault(v => v.Name == source)?.ObjectName;
                }
            }

            // Unlike GetLocalVariables this ignores Name, so the result object is known even
            // before the new variable is named.
            if (string.IsNullOrEmpty(objectName))
            {
                return base.GetResultInfo();
            }

            return new ActivityVariableInfo() { ObjectName = objectName};
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            AppendSimplePropertyTextEditor(p, "Name");
            AppendSimplePropertyEditorVariableDataItem(p, "Source");
            AppendSimplePropertyTextEditor(pAdvanced, "ObjectName", ActivityEditor.AdvancedEditorType.ObjectName);

            // Localizar o objeto resultante desta atividade
            ActivityVariableInfo vi = GetResultInfo();
            // GetResultInfo is used so the File choices follow the same ObjectName-or-Source rule;
            // when no object is found ValidValues is null, otherwise it holds the object's file
            // binding ids sorted.
            MobileObject o = ViewDesigner.DesignedApplication.GetObject(vi?.ObjectName, false);
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("File", null, MobileObjectType.Text)
            {
                ValidValues = o == null ? null : o.FileBindings.Select(b => b.Id).OrderBy(n => n).ToArray()
            });
        }

        /// <summary>
        /// Source is checked as a data item variable and ObjectName as an object name; the rest go
        /// through the base rules.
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
