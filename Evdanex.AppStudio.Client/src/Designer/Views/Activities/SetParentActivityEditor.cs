/*
 * Designer editor for the SetParent activity, which relates a child variable (Name) to a Parent
 * variable through one of the parent object's navigation paths. The Parent variable info supplies
 * the Path choices, and the same lookup is reused to validate Path.
 */
using System;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class SetParentActivityEditor : ActivityEditor<Evdanex.AppStudio.Model.Activities.SetParent>
	{

		protected override string OnCreateHeaderText()
		{
			// "…" serves both as the header default and as a fallback when the call still returns
			// null, so the translator is never passed a null value.
			var childName = GetPropertyHeaderText("Name", "…") ?? "…";
			var parentName = GetPropertyHeaderText("Parent", "…") ?? "…";
			var parentPath = GetPropertyHeaderText("Path", "…") ?? "…";
			return MobileHost.Translator["Activity.Type.SetParent{name,parent,path}", TranslateVariable(childName, true), TranslateVariable(parentName, true), parentPath];
		}

		protected override void OnAppendEditor (Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor (p, pAdvanced);

			AppendSimplePropertyEditorVariableDataItem(p, "Name");
			AppendSimplePropertyEditorVariableDataItem(p, "Parent", true);
			var info = GetActivityPropertyVariableInfo("Parent");
			var validPathNames = GetValidNavigationPathNames(info);
			AppendSimplePropertyEditor(p, new ActivityEditorSettings("Path", null, MobileObjectType.Text, null, info) { ValidValues = validPathNames });

		}

		/// <summary>
		/// Returns the parent object's navigation path names in alphabetical order, or null when
		/// Parent has no variable info or names no known object.
		/// </summary>
		private string[] GetValidNavigationPathNames(ActivityVariableInfo sourceVariable)
		{
			var obj = this.ViewDesigner.DesignedApplication.GetObject(sourceVariable?.ObjectName);
			if (obj == null)
				return null;

			return obj.NavigationPaths
					.Select(prop => prop.Name)
					.OrderBy(prop => prop)
					.ToArray();
		}

		/// <summary>
		/// Name is labelled as the child and Path as a navigation path; other properties use the
		/// base label.
		/// </summary>
		protected override string OnCreatePropertyHeaderText(string name)
		{
			switch (name)
			{
				case "Name":
					return MobileHost.Translator["Activity.Property.Child"];
				case "Path":
					return MobileHost.Translator["Object.NavigationPath"];
				default:
					return base.OnCreatePropertyHeaderText(name);
			}
		}

		protected override bool OnValidate(ActivityBinding ab)
		{
			switch (ab.Name)
			{
				case "Name":
				case "Parent":
					return ValidateActivityPropertyVariableDataItem(ab.Name);
				case "Path":
					// Path must be one of the names that GetValidNavigationPathNames returns for
					// the Parent variable.
					return ValidateActivityProperty("Parent", "Path",GetValidNavigationPathNames);
				default:
					return base.OnValidate(ab);
			}
		}
	}
}
