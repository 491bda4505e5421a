/*
 * Designer editor for an Eraser activity with one Name property bound to a data-item variable. The
 * header shows that variable translated, and Name is validated with the data-item variable check.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Model.Activities;
using System;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class EraserActivityEditor : ActivityEditor<Eraser>
        {
            protected override string OnCreateHeaderText()
            {
                // The translation key and the TranslateVariable transform go straight into
                // GetPropertyHeaderText instead of going through MobileHost.Translator here.
                return GetPropertyHeaderText("Name", "Activity.Type.Eraser{name}", n => TranslateVariable(n, true), "…");
            }

            protected override void OnAppendEditor(Xamarin.Forms.Layout<Xamarin.Forms.View> p, Xamarin.Forms.Layout<Xamarin.Forms.View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyEditorVariableDataItem(p, "Name");
            }

            protected override bool OnValidate(ActivityBinding ab)
            {
                switch (ab.Name)
                {
                    case "Name":
                        return ValidateActivityPropertyVariableDataItem(ab.Name);
                }
                // Every property other than Name is left to the base validation.
                return base.OnValidate(ab);
            }
        }
}
