using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// A section of a ViewTab: the view items and the layout (grid, list) that places them.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("ViewSection: {Name}")]
	public class ViewSection
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }

		private List<ViewItem> _viewItems;
		[DataMember]
		public List<ViewItem> ViewItems
		{
			get => LazyInitializer.EnsureInitialized(ref _viewItems, () => new List<ViewItem>());
			set => _viewItems = value;
		}

		private List<Layout> _layouts;
		[DataMember]
		public List<Layout> Layouts
		{
			get => LazyInitializer.EnsureInitialized(ref _layouts, () => new List<Layout>());
			set => _layouts = value;
		}

		private MobileStyle _style;
		[DataMember]
		public MobileStyle Style
		{
			get => LazyInitializer.EnsureInitialized(ref _style, () => new MobileStyle());
			set => _style = value;
		}

		[DataMember, DefaultValue(false)]
		public bool IsHiddenWhenEmpty { get; set; }

		/// <summary>
		/// The headers of the section's data items share one aligned column.
		/// </summary>
		[DataMember, DefaultValue(false)]
		public bool AreItemHeadersAligned { get; set; }

		/// <summary>
		/// The section's layout of type T; with create a missing one is made and added.
		/// </summary>
		public T GetLayout<T>(bool create = false) where T : Layout, new()
		{
			var layout = Layouts.OfType<T>().FirstOrDefault();
			if (layout == null && create)
			{
				layout = new T();
				Layouts.Add(layout);
			}
			return layout;
		}

		public IEnumerable<ViewItem> GetAllViewItems()
		{
			return ViewItems;
		}

		public string GetTitle()
		{
			return tidDisplayName ?? Name;
		}

		public bool CanMoveViewItemLeft(ViewItem vi)
		{
			return ViewItems.IndexOf(vi) > 0;
		}

		public bool CanMoveViewItemRight(ViewItem vi)
		{
			var idx = ViewItems.IndexOf(vi);
			return idx >= 0 && idx < ViewItems.Count - 1;
		}

		/// <summary>
		/// Swaps the item with the one before it; an item that cannot move stays.
		/// </summary>
		public void MoveViewItemLeft(ViewItem vi)
		{
			if (!CanMoveViewItemLeft(vi))
				return;
			var idx = ViewItems.IndexOf(vi);
			ViewItems.RemoveAt(idx);
			ViewItems.Insert(idx - 1, vi);
		}

		public void MoveViewItemRight(ViewItem vi)
		{
			if (!CanMoveViewItemRight(vi))
				return;
			var idx = ViewItems.IndexOf(vi);
			ViewItems.RemoveAt(idx);
			ViewItems.Insert(idx + 1, vi);
		}
	}
}
