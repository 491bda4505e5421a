/*
 * Drives the designer editor for an If activity. The header and the main editor both centre on the
 * Condition property, which validation checks as an expression. The activity's result type comes
 * from the first Then or Else branch that reports one, and otherwise from the base result.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	internal class IfActivityEditor : ActivityEditor<If>
	{
		protected override string OnCreateHeaderText()
		{
			return GetPropertyHeaderText("Condition", "Activity.Type.If{condition}", null, "…", false);
		}

		protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);
			AppendSimplePropertyTextEditor(p, "Condition", ActivityEditor.AdvancedEditorType.Expression, false);
		}
		protected override bool OnValidate(ActivityBinding ab)
		{
			if (ab.Name == "Condition") return ValidateActivityPropertyExpression(ab.Name);
			return base.OnValidate(ab);
		}

		public override Evdanex.AppStudio.Runtime.ActivityVariableInfo GetResultInfo()
		{
			// Bindings are scanned in stored order, so the first Then or Else binding with
			// non-null result info wins and other binding names are skipped. With null bindings,
			// or no branch reporting a type, the base result is used.
			if (Activity.ActivityBindings != null)
			{
				foreach (ActivityBinding ab in Activity.ActivityBindings)
				{
					switch (ab.Name)
					{
						case "Then":
						case "Else":
							Evdanex.AppStudio.Runtime.ActivityVariableInfo vi = GetActivityPropertyResultInfo(ab.Name, false);
							if (vi != null) return vi;
							break;
					}
				}
			}
			return base.GetResultInfo();
		}
	}
}
