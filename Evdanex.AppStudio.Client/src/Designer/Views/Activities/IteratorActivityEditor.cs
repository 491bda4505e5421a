/*
 * Edits an Iterator activity, which loops over a Source collection under a Name. The header shows
 * Name, and also Source when it is set. The editor adds text editors for both, with Source using
 * the variable advanced editor. GetLocalVariables exposes the loop variable to the activity's
 * scope. It takes that variable's type from Source when Source resolves to a collection.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class IteratorActivityEditor : ActivityEditor<Iterator>
	{
		public IteratorActivityEditor()
		{
			ValuePropertyNames.Add("Source");
		}
		protected override string OnCreateHeaderText()
		{
			string obj = GetPropertyHeaderText("Name");
			if (!string.IsNullOrWhiteSpace(GetPropertyHeaderText("Source", null, null, null, false)))
			{
				string v = Activity.GetSimpleProperty("Source")?.SerializedValue;
				return MobileHost.Translator["Activity.Type.Iterator{name,source}", obj, TranslateVariable(v)];
			}
			else
				return MobileHost.Translator["Activity.Type.Iterator{name}", obj];
		}


		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			AppendSimplePropertyTextEditor(p, "Name");
			AppendSimplePropertyTextEditor(p, "Source", ActivityEditor.AdvancedEditorType.Variable, true);
		}
		protected override string OnCreatePropertyHeaderText(string name)
		{
			if (name == "Source") return MobileHost.Translator["Activity.Type.Iterator.Property.Source"];
			return base.OnCreatePropertyHeaderText(name);
		}

		/// <summary>
		/// Set while Source is being resolved. A call that reaches GetLocalVariables during that
		/// time skips resolution and returns the unknown-typed fallback, so it cannot recurse
		/// without end.
		/// </summary>
		private bool _duringGetLocalVariables;
		protected override Evdanex.AppStudio.Runtime.ActivityVariableInfo[] GetLocalVariables()
		{
			string name = Activity.GetSimpleProperty("Name")?.SerializedValue;
			if (!_duringGetLocalVariables)
			{
				try
				{
					_duringGetLocalVariables = true;
					// With no Name, the base local variables are returned, and the finally block
					// still clears the flag.
					if (String.IsNullOrEmpty(name)) return base.GetLocalVariables();
					Evdanex.AppStudio.Runtime.ActivityVariableInfo variable = GetActivityPropertyResultInfo("Source", true);
					// A non-collection or unresolved Source falls through to the unknown fallback.
					// Example: a Source resolving to a collection of Order objects yields a
					// variable named by Name, with ObjectName Order and Source's SystemType.
					if (variable != null && variable.IsCollection)
					{
						return new Evdanex.AppStudio.Runtime.ActivityVariableInfo[]
						{
							new Evdanex.AppStudio.Runtime.ActivityVariableInfo() {Name=name, ObjectName = variable.ObjectName, SystemType=variable.SystemType }
						};
					}
				}
				finally
				{
					_duringGetLocalVariables = false;
				}
			}
			// Reached on re-entry or when Source is not a resolvable collection. Name may be null
			// here.
			return new Evdanex.AppStudio.Runtime.ActivityVariableInfo[]
			{
				new Evdanex.AppStudio.Runtime.ActivityVariableInfo() {Name=name, IsUnknown=true }
			};
		}
		protected override bool OnValidate(ActivityBinding ab)
		{
			switch (ab.Name)
			{
				case "Source":
					return ValidateActivityPropertyVariable(ab.Name);
			}
			return base.OnValidate(ab);
		}
	}
}
