/*
 * Configures the designer editor for an image-editor activity. The header names the Source
 * variable, and a sub-header shows Width and Height when either is set. The editor puts Source in
 * the main panel and the size and interactivity settings in the advanced panel. Source is limited,
 * in both the variable picker and validation, to unknown variables or single SmartFile values. The
 * activity always reports a SmartFile result.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class ImageEditorActivityEditor : ActivityEditor<ImageEditor>
	{
		protected override string OnCreateHeaderText()
		{
			string source = GetPropertyHeaderText("Source", null, null, "…", false);
			return MobileHost.Translator["Activity.Type.ImageEditor{source}", TranslateVariable(source, true)];
		}
		protected override void OnAppendSubHeader(Layout<View> p)
		{
			string width = GetPropertyHeaderText("Width", null, null, null, false);
			string height = GetPropertyHeaderText("Height", null, null, null, false);
			GetPropertyHeaderText("IsInteractive", null, null, null, false);
			// The size line is added when at least one of width or height is non-blank, so the
			// other value may be empty in the translated text.
			if (!string.IsNullOrWhiteSpace(width) || !string.IsNullOrWhiteSpace(height)) p.Children.Add(new Client.Views.Label() { Text = MobileHost.Translator["Activity.Type.ImageEditor{width,height}", width, height], TextStyle = "Data" });
		}
		protected override string OnCreatePropertyHeaderText(string name)
		{
			// Two property names get their own translated labels, and every other name uses the
			// base label.
			switch (name)
			{
				case "Excluded":
					return MobileHost.Translator["Activity.Type.Cloner.Property." + name];
				case "File":
					return MobileHost.Translator["Activity.Property.FileBinding"];
				default:
					return base.OnCreatePropertyHeaderText(name);
			}
		}

		public override Evdanex.AppStudio.Runtime.ActivityVariableInfo GetResultInfo()
		{
			// The result type depends on no property, so later activities see a SmartFile even
			// before Source is set.
			return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "SmartFile" };
		}

		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			// && binds tighter than ||, so an unknown variable passes on its own, while a known
			// one must be a non-collection SmartFile. OnValidate repeats this predicate, and the
			// two must be kept in step.
			AppendSimplePropertyEditorVariable(p, "Source", true, x => x.IsUnknown || x.SystemType == "SmartFile" && !x.IsCollection);
			AppendSimplePropertyNumberEditor(pAdvanced, "Width");
			AppendSimplePropertyNumberEditor(pAdvanced, "Height");
			AppendSimplePropertyBooleanEditor(pAdvanced, "IsInteractive");
		}
		protected override bool OnValidate(ActivityBinding ab)
		{
			if (ab.Name == "Source") return ValidateActivityPropertyVariable(ab.Name, x => x.IsUnknown || x.SystemType == "SmartFile" && !x.IsCollection);
			return base.OnValidate(ab);
		}
	}
}
