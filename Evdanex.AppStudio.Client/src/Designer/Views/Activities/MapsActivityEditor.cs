/*
 * Edits a Maps activity whose settings depend on the chosen provider and action. The header names
 * the provider and the action. The editor shows Name (the provider) and Action, and each rebuilds
 * the editor on change; the Action choices are picked by provider. ApiKey appears only for
 * GoogleMaps, and the marker, menu and default-location settings appear only for the GetMapHtml
 * action. GetResultInfo likewise derives the result type from provider and action.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class MapsActivityEditor : ActivityEditor<Maps>
	{
		protected override string OnCreateHeaderText()
		{
			string provider = GetPropertyHeaderText("Name");
			string action = GetPropertyHeaderText("Action");
			GetPropertyHeaderText("ApiKey");
			GetPropertyHeaderText("Markers");
			GetPropertyHeaderText("MarkersProvider");
			GetPropertyHeaderText("ActionMenuName");
			GetPropertyHeaderText("DefaultLocation");
			return MobileHost.Translator["Activity.Type.Maps{provider,action}", provider, action];
		}

		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Name") { ValidValues = Maps.Providers, InvalidateEditorOnChange = true });
			string[] validActions = null;
			// An unrecognised provider leaves validActions null, so the Action editor gets no list
			// of valid values.
			switch (Activity.NameStatic)
			{
				case "GoogleMapsURLs":
					validActions = Maps.ActionsGoogleMapsUrls;
					break;
				case "GoogleMaps":
					validActions = Maps.ActionsGoogleMaps;
					break;
				case "OpenStreetMap":
					validActions = Maps.ActionsOpenStreetMap;
					break;
			}
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action") { ValidValues = validActions, InvalidateEditorOnChange = true });
			if (Activity.NameStatic == "GoogleMaps")
			{
				AppendSimplePropertyTextEditor(p, "ApiKey");
				// Markers only applies when both GoogleMaps and GetMapHtml are chosen, and it
				// accepts data items or unknown variables.
				if (Activity.Action == "GetMapHtml") AppendSimplePropertyEditorVariable(p, "Markers", false, x => x.IsUnknown || x.IsDataItem);
			}
			// These settings depend only on the action, so they appear for GetMapHtml under any
			// provider.
			if (Activity.Action == "GetMapHtml")
			{
				AppendSimplePropertyEditor(p, new ActivityEditorSettings("MarkersProvider") { ValidValues = Maps.MarkersProviders });
				AppendSimplePropertyEditor(p, new ActivityEditorSettings("ActionMenuName"));
				AppendSimplePropertyEditorVariable(p, "DefaultLocation", false, x => x.IsUnknown || x.SystemType == "Location");
			}
		}
		public override Evdanex.AppStudio.Runtime.ActivityVariableInfo GetResultInfo()
		{
			string action = Activity.Action;
			// Only GoogleMaps has its own result types: Geocode yields a Location and GetMapHtml
			// yields text. Every other combination, including GetMapHtml under another provider,
			// uses the base result.
			if (Activity.NameStatic == "GoogleMaps")
			{
				switch (action)
				{
					case "Geocode":
						return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "Location" };
					case "GetMapHtml":
						return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { Type = MobileObjectType.Text };
				}
			}
			return base.GetResultInfo();
		}
		protected override string OnCreatePropertyHeaderText(string name)
		{
			// ActionMenuName and DefaultLocation get dedicated translated labels, and all other
			// names use the base label.
			switch (name)
			{
				case "ActionMenuName":
					return MobileHost.Translator["Map.ActionMenuName"];
				case "DefaultLocation":
					return MobileHost.Translator["Activity.Type.Maps.Property.DefaultLocation"];
				default:
					return base.OnCreatePropertyHeaderText(name);
			}
		}
	}
}
