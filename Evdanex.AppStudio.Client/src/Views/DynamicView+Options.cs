namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Ideally in Extensions Namespace, but as we need extend Views functionality, in the same file will be better.
	/// </summary>
	public partial class DynamicView
	{
		/// <summary>
		/// Only has an effect on Android main views.
		/// </summary>
		public bool IsSwipeEnabled { get; set; }
	}
}
