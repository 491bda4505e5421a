/*
 * Edits a barcode scanner activity: the user picks an Action from BarcodeScanner.Actions, a batch
 * mode switch that is offered only for the ScanKeyboard action, and a text variable as source. The
 * result is a Barcode value, or a collection of them in batch mode.
 */
using System;
using Evdanex.AppStudio.Client.Activities;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    class BarcodeScannerActivityEditor : ActivityEditor<BarcodeScanner>
    {
        protected override string OnCreateHeaderText()
        {
            string action = GetPropertyHeaderText("Action", null, null, "…");
            string isBatchMode = GetPropertyHeaderText("IsBatchMode", null, null, "…");

            return MobileHost.Translator["Activity.Type.BarcodeScanner{action}", action];
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

            // InvalidateEditorOnChange is set because the Action value decides whether the
            // IsBatchMode switch below is added.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
            {
                ValidValues = BarcodeScanner.Actions,
                InvalidateEditorOnChange = true
            });
            if (Activity.Action == "ScanKeyboard")
            {
                AppendSimplePropertyBooleanEditor(p, "IsBatchMode");
            }

            // Only Text variables can be picked as the source.
            AppendSimplePropertyEditorVariable(p, "SourceText", false, (vi) => vi.Type == MobileObjectType.Text);
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case "IsBatchMode":
                    return MobileHost.Translator["Activity.Type.BarcodeScanner.IsBatchMode"];
            }

            return base.OnCreatePropertyHeaderText(name);
        }

        /// <summary>
        /// IsCollection is true only when the IsBatchMode header text is exactly "1"; any other
        /// text, or none, gives a single Barcode.
        /// </summary>
        public override ActivityVariableInfo GetResultInfo()
        {
            string val = GetPropertyHeaderText("IsBatchMode");
            bool IsCollection = !string.IsNullOrWhiteSpace(val) && val == "1";
            return new ActivityVariableInfo() { SystemType = "Barcode", IsCollection = IsCollection };
        }
    }
}
