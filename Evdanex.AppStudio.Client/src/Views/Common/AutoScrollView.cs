/*
 * Keeps the scroll position anchored to the content's bottom. Each ScrollY change that the view
 * did not cause itself records the content height minus ScrollY. Each ContentSize change scrolls
 * to the new height minus that stored distance.
 */
using Evdanex.AppStudio.Threading;
using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
	public class AutoScrollView : ScrollView
	{
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == nameof(ScrollY))
			{
				// A nonzero counter means this ScrollY change comes from the view's own
				// ScrollToAsync, so the stored distance is left as it was.
				if (this._duringScroll != 0)
				{
					return;
				}

				var sy = this.ScrollY;
				var size = this.ContentSize;
				var ch = size.Height;
				if (sy >= 0 && ch >= 0)
				{
					var sFromBottom = ch - sy;
					if (sFromBottom < 0)
						sFromBottom = 0;
					this._scrollYFromBottom = sFromBottom;
				}

				return;
			}

			if (propertyName == nameof(ContentSize))
			{
				var size = this.ContentSize;
				var ch = size.Height;
				if (ch >= 0)
				{
					// Example: 1000-high content at ScrollY 700 stored 300, so growing to 1200
					// targets 900.
					var sNew = ch - this._scrollYFromBottom;
					if (sNew < 0)
						sNew = 0;
					//	Preberemo lokalno spremenljivko "sNew", da jo navideznemu bloku podamo z zaklopom
					SmartDispatcher.CallLaterAsync(async () =>
					{
						this._duringScroll++;
						try
						{
							await ScrollToAsync(0, sNew, true);
						}
						finally
						{
							this._duringScroll--;
						}
					});
				}
			}
		}


		double _scrollYFromBottom;
		int _duringScroll;
	}
}
