using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Ideally in Extensions Namespace, but as we need extend Views functionality, in the same file will be better.
	/// </summary>
	public partial class DynamicView
	{
		private Color _backgroundColorFromMouseOver = Color.Default;
		private Color _backgroundColorFromSelection = Color.Default;
		private Color _backgroundColorFromStyle = Color.Default;
		/// <summary>
		/// Each of the three colour sources recomputes the shown background whenever it is set,
		/// even to the same value.
		/// </summary>
		public Color BackgroundColorFromMouseOver
		{
			get => _backgroundColorFromMouseOver;
			set
			{
				_backgroundColorFromMouseOver = value;
				Extensions.ViewExtensions.CalcBackgroundColor<DynamicView> (this);
			}
		}

		public Color BackgroundColorFromSelection
		{
			get => _backgroundColorFromSelection;
			set
			{
				_backgroundColorFromSelection = value;
				Extensions.ViewExtensions.CalcBackgroundColor<DynamicView> (this);
			}
		}

		public Color BackgroundColorFromStyle
		{
			get => _backgroundColorFromStyle;
			set
			{
				_backgroundColorFromStyle = value;
				Extensions.ViewExtensions.CalcBackgroundColor<DynamicView> (this);
			}
		}
	}
}
