/*
 * Edits a Media activity: the header shows the Action text, the editor offers Action, Name and,
 * for GetFilter only, IsRemote, and GetResultInfo maps four actions to fixed result types.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class MediaActivityEditor : ActivityEditor<Media>
	{
		protected override string OnCreateHeaderText()
		{
			string obj = GetPropertyHeaderText("Name");
			string action = GetPropertyHeaderText("Action");
			// The Name and IsRemote header texts are computed but unused; only the action appears.
			GetPropertyHeaderText("IsRemote");
			return MobileHost.Translator["Activity.Type.Media{action}", action];
		}

		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			// Changing Action rebuilds the editor, so the GetFilter test below runs again and the
			// IsRemote editor appears or disappears with it.
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action") { ValidValues = Media.Actions, InvalidateEditorOnChange = true });
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Name"));
			// IsRemote is shown only for GetFilter.
			if (Activity.Action == "GetFilter") AppendSimplePropertyBooleanEditor(p, "IsRemote");
		}
		public override Evdanex.AppStudio.Runtime.ActivityVariableInfo GetResultInfo()
		{
			// Actions not listed here produce the base result.
			switch (Activity.Action)
			{
				case "GetFiltersEnabled":
					// Only the collection kind is given here; no element object name or system
					// type is set.
					return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { Type = MobileObjectType.ObjectCollection };
				case "GetFilter":
					return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "IMediaFilter" };
				case "GetOutputDevice":
					return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "DeviceInfo" };
				// Get and GetOutputDevice differ only in the system type they report.
				case "Get":
					return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "MediaPlayer" };
			}
			return base.GetResultInfo();
		}
	}
}
