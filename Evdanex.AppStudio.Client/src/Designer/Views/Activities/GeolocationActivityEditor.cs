/*
 * Designer editor for a Geolocation activity with two actions, GetLastKnownLocation and
 * GetLocation. Action is marked InvalidateEditorOnChange, and the Accuracy and Timeout fields are
 * added only for GetLocation. Both actions report a Location result.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class GeolocationActivityEditor : ActivityEditor<Geolocation>
        {
            protected override string OnCreateHeaderText()
            {
                String lcAction = GetPropertyHeaderText("Action", null, null, "…", false);
                return MobileHost.Translator["Activity.Type.Geolocation{action}", lcAction];
            }

            protected override void OnAppendEditor(Xamarin.Forms.Layout<Xamarin.Forms.View> p, Xamarin.Forms.Layout<Xamarin.Forms.View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
                {
                    ValidValues = new string[] { GeolocationActions.GetLastKnownLocation, GeolocationActions.GetLocation },
                    InvalidateEditorOnChange = true
                });
                // Accuracy is limited to Geolocation.AccuracyValues, and Timeout is a Double
                // field; neither is shown for GetLastKnownLocation.
                if (Activity.Action == GeolocationActions.GetLocation)
                {
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Accuracy", null, MobileObjectType.Text)
                    {
                        ValidValues = Geolocation.AccuracyValues
                    });
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Timeout", null, MobileObjectType.Double));
                }
            }

            public override ActivityVariableInfo GetResultInfo()
            {
                var lcAction = this.Activity.Action;
                // Both actions share the Location result; an unset or unknown action falls back to
                // the base result.
                switch (lcAction)
                {
                    case GeolocationActions.GetLastKnownLocation:
                    case GeolocationActions.GetLocation:
                        return new ActivityVariableInfo { SystemType = SystemTypes.Location };
                }
                return base.GetResultInfo();
            }
        }
}
