/*
 * Designer editor for a Definition activity, whose Result property names it. The header shows a
 * pin and the translated name when Result is set, and the result type is always
 * SystemTypes.Activity, whatever the properties hold.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class DefinitionActivityEditor : ActivityEditor<Definition>
        {
            public DefinitionActivityEditor()
            {
                ShowResultAsSimple = true;
                ShowResultInHeader = false;
            }

            protected override string OnCreateHeaderText()
            {
                var result = this.GetPropertyHeaderText("Result", null, null, "…", false);
                // When the Result text is null or empty, the header comes from the base editor
                // instead.
                if (!String.IsNullOrEmpty(result))
                {
                    return "📌 " + MobileHost.Translator["Activity.Type.Definition{name}", result];
                }
                return base.OnCreateHeaderText();
            }

            protected override string OnCreatePropertyHeaderText(string name)
            {
                switch (name)
                {
                    case "Result":
                        // The Result property is labelled with the generic "Name" key.
                        return MobileHost.Translator["Name"];
                    default:
                        return base.OnCreatePropertyHeaderText(name);
                }
            }

            public override ActivityVariableInfo GetResultInfo()
            {
                return new ActivityVariableInfo { SystemType = SystemTypes.Activity };
            }
        }
}
