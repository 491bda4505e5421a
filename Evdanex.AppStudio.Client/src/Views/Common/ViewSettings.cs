/*
 * Carries the settings passed down while a view tree is built, with layout and tailor falling back
 * to defaults when unset. Clone gives each nested level a copy linked to its parent, and
 * AssertPartialView walks that chain to stop a partial view from nesting itself for the same data
 * item.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
	public class ViewSettings
	{
		private LayoutSettings _layout;
		private Tailor _tailor;
		private ViewDesigner _viewDesigner;
		private ViewSettings _parent;
		private PartialViewInfo _partialViewInfo;

		private class PartialViewInfo
		{
			public ViewItemPartialView ViewItemPartialView { get; set; }
			public DataItem DataItem { get; set; }
		}

		public ViewDesigner ViewDesigner
		{
			get => _viewDesigner;
			set
			{
				// The value is stored before the check, so a designer without a data item stays
				// assigned even though the setter throws.
				_viewDesigner = value;
				if (_viewDesigner != null && _viewDesigner.DataItem == null)
					throw new NullReferenceException("ViewDesigner.DataItem is null");
			}
		}

		public bool IsDesigner => ViewDesigner != null;
		public bool IsPreview { get; set; }
		public bool IsPrinting { get; set; }
		/// <summary>
		/// in preview's placeholder we don't want to do double dragdrop etc.
		/// </summary>
		public bool IsDesignerInDesignView => IsDesigner && !IsPreview;
		public ViewSequencer Sequencer { get; set; }
		public ObjectListViewModel ObjectListViewModel { get; set; }
		public ICommand CommitCommand { get; set; }

		public LayoutSettings Layout
		{
			get => _layout ?? LayoutSettings.Default;
			set => _layout = value;
		}

		public Tailor Tailor
		{
			get => _tailor ?? PageState.Current?.Tailor;
			set => _tailor = value;
		}

		public DynamicView DynamicView { get; set; }

		/// <summary>
		/// Shallow copy: unless cloneSequencer is true the clone shares the same Sequencer, so
		/// moving one moves both. The clone starts with the parent's recorded partial view until it
		/// records its own.
		/// </summary>
		public ViewSettings Clone(bool cloneSequencer = false)
		{
			var clone = (ViewSettings)MemberwiseClone();
			if (cloneSequencer)
				clone.Sequencer = clone.Sequencer?.Clone();
			clone._parent = this;
			return clone;
		}

		/// <summary>
		/// Throws if any ancestor already holds this partial view with this data item; this
		/// instance itself is not checked. Then records the pair so deeper clones can detect a
		/// repeat.
		/// </summary>
		public void AssertPartialView(ViewItemPartialView v, DataItem di)
		{
			for (ViewSettings p = _parent; p != null; p = p._parent)
			{
				PartialViewInfo info = p._partialViewInfo;
				if (info != null && info.ViewItemPartialView == v && info.DataItem == di)
					throw new Exception("PartialView cycle detected");
			}

			_partialViewInfo = new PartialViewInfo
			{
				ViewItemPartialView = v,
				DataItem = di
			};
		}

		public void AddRowDefinitionStar(SmartGrid grid)
		{
			// We cannot use star rows in printable view to be able to print long lists without scrolling.
			var rowDef = new RowDefinition { Height = IsPrinting ? GridLength.Auto : new GridLength(1, GridUnitType.Star) };
			grid.RowDefinitions.Add(rowDef);
		}
	}
}
