/*
 * Reports the result info of the Activities property as this activity's result, passing false to
 * GetActivityPropertyResultInfo.
 */
using Evdanex.AppStudio.Model.Activities;

using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class SequenceActivityEditor : ActivityEditor<Sequence>
	{
		public override ActivityVariableInfo GetResultInfo ()
		{
			return GetActivityPropertyResultInfo ("Activities", false);
		}
	}
}
