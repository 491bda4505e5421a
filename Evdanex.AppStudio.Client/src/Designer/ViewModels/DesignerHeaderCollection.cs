/*
 * Shows or hides designer tabs according to the designed object's collection view type. Tabs built
 * through BuildTabItem are registered with the view types they belong to. Invalidate later walks
 * that list on the dispatcher, sets each tab's visibility, moves a selection off a hidden tab onto
 * the first visible one, and raises Invalidated. Tabs from BuildStaticTabItem are never
 * registered, so Invalidate leaves their visibility alone. Each registered tab's position in the
 * list is compared directly with the control's selected index.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Threading;
using System;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
	public class DesignerHeaderCollection
	{
		private readonly MobileObject moDesigner;
		private readonly TabControl tc;
		private readonly MobileHost mhDesigner;
		/// <summary>
		/// Registered tabs in registration order, guarded by locking on the list itself.
		/// </summary>
		private readonly List<HeaderItem> cache = new List<HeaderItem>();
		/// <summary>
		/// -1 means no tab is marked for full screen.
		/// </summary>
		private int fullscreenIndex = -1;

		public event EventHandler Invalidated;

		class HeaderItem
		{
			public List<MobileObjectCollectionViewType> IsVisibleOnType { get; set; }
			public TabItem TabItem { get; set; }

			public HeaderItem(List<MobileObjectCollectionViewType> isVisibleOnType, TabItem ti)
			{
				IsVisibleOnType = isVisibleOnType;
				TabItem = ti;
			}
		}

		public DesignerHeaderCollection(MobileHost mhDesigner, MobileObject moDesigner, TabControl tc)
		{
			this.mhDesigner = mhDesigner;
			this.moDesigner = moDesigner;
			this.tc = tc;
		}

		private void RegisterHeader( List<MobileObjectCollectionViewType> cvt, TabItem ti )
		{
			lock( this.cache )
			{
				this.cache.Add(new HeaderItem(cvt, ti));
			}
		}

		internal void Invalidate()
		{
			SmartDispatcher.BeginInvoke(() =>
			{
				lock (this.cache)
				{
					var cvt = moDesigner.GetActualCollectionViewType();
					int selectUpateIndex = -1;
					// With nothing selected, the first visible tab gets selected.
					bool invalidate = ((-1 == this.tc.SelectedIndex));
					for (int i = 0; i < this.cache.Count; i++)
					{
						var item = this.cache[i];
						var visible = item.IsVisibleOnType.Contains(cvt);

						if ( !visible )
						{
							// A schedule tab also shows when the object has any schedule
							// appointment view, whatever the actual view type.
							if (item.IsVisibleOnType.Contains(MobileObjectCollectionViewType.Schedule))
							{
								if (this.moDesigner.Views.Any(v =>
									v.Name == "System.ScheduleAppointment"
									|| v.Name == "System.ScheduleAppointment.Day"
									|| v.Name == "System.ScheduleAppointment.Week"
									|| v.Name == "System.ScheduleAppointment.Month"
									|| v.Name == "System.ScheduleAppointment.Gantt"))
								{
									visible = true;
								}
							}
						}

						if ( visible )
						{
							if ( -1 == selectUpateIndex )
							{
								selectUpateIndex = i;
							}
						}
						else if(i == this.tc.SelectedIndex)
						{
							// Example: tabs 0 and 1 hidden, 2 visible, 1 selected: selection moves
							// to 2; if none is visible, it stays.
							invalidate = true;
						}

						item.TabItem.IsVisible = visible;
					}
					if (invalidate)
					{
						if (selectUpateIndex >= 0)
						{
							this.tc.SelectedIndex = selectUpateIndex;
						}
					}
				}
				// Raised after the lock is released.
				this.Invalidated?.Invoke(this, EventArgs.Empty);
			}, false);
		}

		internal TabItem BuildTabItem(string msg, MobileObjectCollectionViewType cvt, Func<System.Threading.Tasks.Task<View>> content)
		{
			return this.BuildTabItem(msg, new MobileObjectCollectionViewType[] { cvt }, content);
		}

		internal TabItem BuildTabItem(string msg, MobileObjectCollectionViewType[] cvt, Func<System.Threading.Tasks.Task<View>> content)
		{
			var ti = this.BuildTabItemBase(content);

			this.RegisterHeader(cvt.ToList(), ti);

			ti.Header = msg;
			return ti;
		}

		private TabItem BuildTabItemBase(Func<System.Threading.Tasks.Task<View>> content)
		{
			var ti = new TabItem()
			{
				Content = () =>
				{
					// Returns an empty grid at once and fills it on the dispatcher when the async
					// content completes.
					var result = new SmartGrid();
					SmartDispatcher.BeginInvoke(async () =>
					{
						result.Content = await content.Invoke();
					}, false);
					return result;
				}
			};
			return ti;
		}

		internal TabItem BuildStaticTabItem(string msg, Func<System.Threading.Tasks.Task<View>> content)
		{
			var ti = this.BuildTabItemBase(content);

			ti.Header = msg;
			return ti;
		}

		internal void SetTabFullScreen()
		{
			// Does nothing unless a tab was marked.
			if (this.fullscreenIndex >= 0)
			{
				SmartDispatcher.BeginInvoke( () =>
				{
					this.tc.SelectedIndex = this.fullscreenIndex;
				}, false);
			}
		}

		internal void MarkTabFullScreen()
		{
			// Read before the tab is added, so it equals the index that tab will get.
			this.fullscreenIndex = this.tc.Items.Count;
		}
	}
}
