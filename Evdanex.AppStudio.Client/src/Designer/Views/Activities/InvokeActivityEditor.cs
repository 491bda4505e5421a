/*
 * Edits an Invoke activity, which calls a named member in one of five modes. The header includes
 * the Source variable only when one is set. The editor offers Source, limited to data items or
 * unknown variables, then Mode, then Name. The Name choices come from GetValidNames, based on the
 * current mode and the object behind Source. Validation uses the same GetValidNames list, so Name
 * is checked against exactly what the picker offers.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class InvokeActivityEditor : ActivityEditor<Invoke>
	{
		protected override string OnCreateHeaderText()
		{
			string mode = GetPropertyHeaderText("Mode");
			string mode2 = Activity.Mode;
			string source = GetPropertyHeaderText("Source");
			string name = GetPropertyHeaderText("Name");
			if (source != null) return MobileHost.Translator["Activity.Type.Invoke{source,mode,name}", TranslateVariable(source), mode2, name];
			else return MobileHost.Translator["Activity.Type.Invoke{mode,name}", mode2, name];
		}

		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			AppendSimplePropertyEditorVariable(p, "Source", true, vi => vi.IsUnknown || vi.IsDataItem);
			Evdanex.AppStudio.Runtime.ActivityVariableInfo sourceVariable = GetActivityPropertyVariableInfo("Source");
			// Mode is flagged InvalidateEditorOnChange because the Name list built next depends on
			// it.
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Mode") { ValidValues = ValidModes, InvalidateEditorOnChange = true });
			string[] names = GetValidNames(sourceVariable);
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Name") { ValidValues = names });
		}
		private string[] GetValidNames(Evdanex.AppStudio.Runtime.ActivityVariableInfo sourceVariable)
		{
			// source is null when there is no Source variable or no object with its name; the
			// Menu, Action-with-Source and InteractiveAction cases then yield no names.
			MobileObject source = ViewDesigner.DesignedApplication.GetObject(sourceVariable?.ObjectName);
			string[] names = null;
			switch (Activity.Mode)
			{
				case "Menu":
					// With a collection Source, only menu items whose MultipleMode is
					// EnabledForEach or EnabledForAll are offered. With a single or unknown
					// Source, every menu item is offered. For example, a collection Source drops
					// an item with any other MultipleMode.
					if (source != null) names = (from a in source.MenuItems where sourceVariable?.IsCollection == true && (a.MultipleMode == MobileMenuItem.MultipleModeEnum.EnabledForEach || a.MultipleMode == MobileMenuItem.MultipleModeEnum.EnabledForAll) || sourceVariable?.IsCollection != true select a.Name).ToArray();
					break;
				case "Action":
					// With a Source variable, Action lists that object's actions. With no Source
					// it lists the application-level actions instead.
					if (sourceVariable != null)
					{
						if (source != null) names = source.Actions.Select(a => a.Key).ToArray();
					}
					else
						names = ViewDesigner.DesignedApplication.Actions.Select(a => a.Key).ToArray();
					break;
				case "InteractiveAction":
					if (source != null) names = source.InteractiveActions.Select(a => a.Key).ToArray();
					break;
				// Command and ServerFunction leave names null, so no fixed list is offered and
				// OnValidate defers Name to the base check.
				case "Command":
					break;
				case "ServerFunction":
					break;
			}
			return names;
		}
		protected override bool OnValidate(ActivityBinding ab)
		{
			switch (ab.Name)
			{
				case "Source":
					return ValidateActivityPropertyVariable(ab.Name, vi => vi.IsUnknown || vi.IsDataItem);
				case "Mode":
					return ValidModes.Contains(Activity.Mode);
				case "Name":
					Evdanex.AppStudio.Runtime.ActivityVariableInfo sourceVariable = GetActivityPropertyVariableInfo("Source");
					string[] names = GetValidNames(sourceVariable);
					// A null list means no fixed set of names, so the switch breaks to the base
					// check. With a list, a missing Name value fails validation.
					if (names != null)
					{
						string mode = Activity.GetSimpleProperty("Name")?.SerializedValue;
						if (mode != null) return names.Contains(mode);
						return false;
					}
					break;
			}
			return base.OnValidate(ab);
		}

		public override Evdanex.AppStudio.Runtime.ActivityVariableInfo GetResultInfo()
		{
			// Only ServerFunction has a fixed result type here; other modes use the base result.
			if (Activity.Mode == "ServerFunction") return new Evdanex.AppStudio.Runtime.ActivityVariableInfo() { SystemType = "MobileCall" };
			return base.GetResultInfo();
		}

		private static readonly string[] ValidModes = { "Menu", "Action", "InteractiveAction", "Command", "ServerFunction" };
	}
}
