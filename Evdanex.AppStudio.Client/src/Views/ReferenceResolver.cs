/*
 * Shows or hides the views registered for each item view model, based on the data item that later
 * arrives for it. Notify stores the data and asks a DelayedTaskAggregator, built with a 50 ms
 * span, to run a visibility pass over all items. That pass hides duplicate references by union key
 * and then sets the separator labels between items. Each view model must be registered with
 * AppendTarget before its separators or data are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evdanex.AppStudio.Threading;

using Xamarin.Forms;

using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using static Evdanex.AppStudio.Model.MobileObjectProperty;

namespace Evdanex.AppStudio.Client.Views
{
	public class ReferenceResolver
	{
		private readonly ReferenceMetadata m_rm;

		/// <summary>
		/// Items stay in the order of their first AppendTarget call, and that order decides which
		/// separators are shown.
		/// </summary>
		private readonly List<Item> m_items = new List<Item>();

		private readonly DelayedTaskAggregator m_dtaVisibility;

		public ReferenceResolver(ReferenceMetadata rm)
		{
			m_rm = rm;
			m_dtaVisibility = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), async () =>
			{
				// Works on a copy so that each handled item can be removed, leaving only untouched
				// items for the final step that makes them visible.
				var newList = new List<Item>(m_items);
				foreach (var i in newList.Where(p => p.Data == null).ToList())
				{
					newList.Remove(i);
					i.IsVisible = m_rm.IsUnresolvedReferenceVisible;
				}
				// Shared by all referenced objects, so an equal serialized key under two different
				// object names also hides the later item.
				var unionKeys = new List<string>();
				foreach (var ro in m_rm.ReferencedObjects)
				{
					if (ro.ObjectName != null && ro.UnionKey != null)
					{
						var items = newList.Where(r => r.Data?.ObjectName == ro.ObjectName).ToList();
						foreach (var i in items)
						{
							newList.Remove(i);
							var di = i.Data;
							if (di == null)
								i.IsVisible = m_rm.IsUnresolvedReferenceVisible;
							else
							{
								// Among matching items, the first one with a given serialized
								// union key stays visible and later ones are hidden: keys [x, y,
								// x] give visible, visible, hidden.
								var sv = await di[ro.UnionKey].GetSerializedValueAsync();
								if (unionKeys.Contains(sv))
									i.IsVisible = false;
								else
								{
									unionKeys.Add(sv);
									i.IsVisible = true;
								}
							}
						}
					}
				}
				foreach (var i in newList)
					i.IsVisible = true;
				// A separator shows only when its item and the item just before it in m_items are
				// both visible. Visibilities [true, false, true] hide the separators of the second
				// and third items, and the first item's separators never show.
				var lastVisible = false;
				foreach (var item in m_items)
				{
					var v = item.IsVisible;
					var u = lastVisible && v;
					lastVisible = v;
					foreach (var separator in item.SeparatorsBefore)
						separator.IsVisible = u;
				}
			}, true);
		}

		public void AppendTarget(ItemViewModel ivm, View view)
		{
			var item = GetItem(ivm);
			if (item == null)
			{
				item = new Item(ivm);
				m_items.Add(item);
			}
			if (item.Views.Contains(view)) return;
			item.Views.Add(view);
		}

		private Item GetItem(ItemViewModel ivm)
		{
			return m_items.FirstOrDefault(i => i.ItemViewModel == ivm);
		}

		public void Notify(ItemViewModel ivm, DataItem di)
		{
			var item = GetItem(ivm);
			// Data for a view model that was never registered through AppendTarget is ignored.
			if (item == null) return;
			item.Data = di;
			m_dtaVisibility.Execute();
		}

		public void AppendSeparatorBefore(ItemViewModel ivm, Label view)
		{
			var item = GetItem(ivm);
			// The label is dropped unless AppendTarget already registered this view model.
			if (item == null) return;
			if (item.SeparatorsBefore.Contains(view)) return;
			item.SeparatorsBefore.Add(view);
		}

		private class Item
		{
			public Item(ItemViewModel itemViewModel)
			{
				ItemViewModel = itemViewModel;
			}

			public ItemViewModel ItemViewModel { get; }

			public List<View> Views { get; } = new List<View>();

			public List<View> SeparatorsBefore { get; } = new List<View>();

			private bool _isVisible = true;

			public DataItem Data { get; set; }

			public bool IsVisible
			{
				get
				{
					return _isVisible;
				}
				set
				{
					// Passes the flag to every attached view only when it changes; new items start
					// visible.
					if (_isVisible == value) return;
					_isVisible = value;
					foreach (var v in Views)
						v.IsVisible = value;
				}
			}
		}
	}

	class ReferenceView
	{
		public ReferenceView()
		{
		}
	}
}
