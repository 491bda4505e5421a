/*
 * Designer editor for a DataCursor activity, which takes a Source variable, an Item variable and
 * an Action. The Action choices are the union of DataCursor.ActionsHas and DataCursor.ActionsGet.
 * The chosen action decides both validation and the result type: a Has action yields a Boolean,
 * and a Get action yields an item of the object behind a collection Source.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class DataCursorActivityEditor : ActivityEditor<DataCursor>
        {
            public DataCursorActivityEditor()
            {
                // Source and Item are added to ValuePropertyNames in the constructor, before any
                // header or editor hook runs.
                ValuePropertyNames.Add("Source");
                ValuePropertyNames.Add("Item");
            }

            protected override string OnCreateHeaderText()
            {
                String lcSource = GetPropertyHeaderText("Source", null, null, "…", false);
                String lcItem = GetPropertyHeaderText("Item", null, null, "…", false);
                String lcAction = GetPropertyHeaderText("Action", null, null, "…", false);
                // Source and Item go through TranslateVariable, while the action text is inserted
                // as it is.
                return MobileHost.Translator["Activity.Type.DataCursor{source,item,action}", 
                            TranslateVariable(lcSource, true),
                            TranslateVariable(lcItem, true),
                            lcAction];
            }

            protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyTextEditor(p, "Source", ActivityEditor.AdvancedEditorType.Variable);
                AppendSimplePropertyTextEditor(p, "Item", ActivityEditor.AdvancedEditorType.Variable);
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
                {
                    ValidValues = DataCursor.ActionsHas.Union(DataCursor.ActionsGet).ToArray()
                });
            }

            protected override string OnCreatePropertyHeaderText(string name)
            {
                switch (name)
                {
                    case "Source":
                        return MobileHost.Translator["Activity.Type.DataCursor.Property.Source"];
                    case "Item":
                        return MobileHost.Translator["Activity.Type.DataCursor.Property.Item"];
                    default:
                        return base.OnCreatePropertyHeaderText(name);
                }
            }

            public override ActivityVariableInfo GetResultInfo()
            {
                var action = this.Activity.Action;
                // ActionsHas is checked first, so an action that appears in both lists reports a
                // Boolean.
                if (DataCursor.ActionsHas.Contains(action))
                {
                    return new ActivityVariableInfo { Type = MobileObjectType.Boolean };
                }
                if (DataCursor.ActionsGet.Contains(action))
                {
                    var viSource = GetActivityPropertyResultInfo("Source", true);
                    // A Get action is typed only when Source resolves to a collection; a single
                    // item, or an unresolved Source, falls through to the base result.
                    if (viSource != null && viSource.IsCollection)
                    {
                        return new ActivityVariableInfo { ObjectName = viSource.ObjectName };
                    }
                }
                return base.GetResultInfo();
            }

            protected override bool OnValidate(ActivityBinding ab)
            {
                switch (ab.Name)
                {
                    case "Source":
                    case "Item":
                        return ValidateActivityPropertyVariable(ab.Name);
                    // Action is valid only when it belongs to one of the two lists; an empty or
                    // unknown action fails.
                    case "Action":
                        var action = this.Activity.Action;
                        return DataCursor.ActionsHas.Contains(action) ||
                            DataCursor.ActionsGet.Contains(action);
                }
                return base.OnValidate(ab);
            }
        }
}
