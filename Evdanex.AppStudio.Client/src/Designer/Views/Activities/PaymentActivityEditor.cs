/*
 * Editor for a DynamicActivity that adds nothing to the base ActivityEditor.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class PaymentActivityEditor : ActivityEditor<DynamicActivity>
	{
		public PaymentActivityEditor ()
		{
		}
    }
}
