using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Ideally in Extensions Namespace, but as we need extend Views functionality, in the same file will be better.
	/// </summary>
	public partial class DynamicView
	{
	}
}
