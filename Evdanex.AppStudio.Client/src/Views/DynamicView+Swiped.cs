using Xamarin.Forms;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Internal;

namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Ideally in Extensions Namespace, but as we need extend Views functionality, in the same file will be better.
	/// </summary>
	public partial class DynamicView
	{
	}
}
