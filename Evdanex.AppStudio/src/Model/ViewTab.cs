using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// A tab of a MobileObjectView: a named, styled group of view sections.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("ViewTab: {Name}")]
	public class ViewTab : IImageContainer
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }

		private List<ViewSection> _viewSections;
		[DataMember]
		public List<ViewSection> ViewSections
		{
			get => LazyInitializer.EnsureInitialized(ref _viewSections, () => new List<ViewSection>());
			set => _viewSections = value;
		}

		private MobileStyle _style;
		[DataMember]
		public MobileStyle Style
		{
			get => LazyInitializer.EnsureInitialized(ref _style, () => new MobileStyle());
			set => _style = value;
		}

		[DataMember]
		public string ImageName { get; set; }

		[DataMember]
		public double ImageWidth { get; set; }

		[DataMember]
		public double ImageHeight { get; set; }

		[DataMember]
		[DefaultValue(ItemLocation.Left)]
		public ItemLocation ImageLocation { get; set; } = ItemLocation.Left;

		/// <summary>
		/// Space between the tab's sections.
		/// </summary>
		[DataMember]
		public double Spacing { get; set; }

		/// <summary>
		/// Drops the sections that hold no view items.
		/// </summary>
		public void RemoveEmptySections()
		{
			foreach (var vs in ViewSections.Where(s => s.ViewItems.Count == 0).ToList())
			{
				ViewSections.Remove(vs);
			}
		}
	}
}
