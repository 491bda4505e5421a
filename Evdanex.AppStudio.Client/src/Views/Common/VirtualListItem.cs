/*
 * Represents one row of a grid list in one of two forms: views placed in a shared grid on row
 * RowIndex, or a single view. AttachTo and DetachFrom move those views in and out of a grid inside
 * a batched layout update. GetSingleView switches to the single form by attaching the views to a
 * grid of its own. Tap and context-button views join the row or wrap the single view, and
 * OnBackgroundSelected colors the row and may start editing.
 */
using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
	public class VirtualListItem
	{
		private readonly DataGrid _dataGrid;
		private readonly ItemViewModel _ivm;
		private int _rowIndex;
		private readonly int _columnsCount;
		private SmartGrid _attachedTo;

		private bool _isSingleView;
		private View _singleView;

		private ActionBox _tapActionBox;

		public int RowIndex
		{
			get { return _rowIndex; }
			// Moving the row moves every view already in Items; views added later read RowIndex
			// when added.
			set
			{
				if (_rowIndex == value)
					return;

				_rowIndex = value;

				for (int i = 0; i < Items.Count; i++)
				{
					Grid.SetRow(Items[i], RowIndex);
				}
			}
		}

		/// <summary>
		/// Detaches from the old grid first so the views are not left there; the commit in finally
		/// ends the batch even if adding fails.
		/// </summary>
		public void AttachTo(SmartGrid sp)
		{
			if (_attachedTo == sp)
				return;

			DetachFrom();
			_attachedTo = sp;

			sp.BatchUpdateLayoutBegin();
			try
			{
				for (int i = 0; i < Items.Count; i++)
				{
					sp.Children.Add(Items[i]);
				}
			}
			finally
			{
				sp.BatchUpdateLayoutCommit();
			}
		}

		public void DetachFrom()
		{
			if (_attachedTo == null)
				return;
			_attachedTo.BatchUpdateLayoutBegin();
			try
			{
				for (int i = 0; i < Items.Count; i++)
				{
					_attachedTo.Children.Remove(Items[i]);
				}
			}
			finally
			{
				_attachedTo.BatchUpdateLayoutCommit();
			}
			_attachedTo = null;
		}

		public List<View> Items { get; } = new List<View>();

		/// <summary>
		/// The column count is read once here, so columns added later don't change the tap span or
		/// the context button's column.
		/// </summary>
		public VirtualListItem(DataGrid dataGrid, ItemViewModel ivm)
		{
			_dataGrid = dataGrid;
			_ivm = ivm;
			_columnsCount = dataGrid.Columns.Count;
		}

		/// <summary>
		/// This form has no data grid, so selection only recolors the view and never starts
		/// editing.
		/// </summary>
		public VirtualListItem(View singleView)
		{
			_isSingleView = true;
			_singleView = singleView;
		}

		/// <summary>
		/// After the first call the item stays in single form, and later calls return the same
		/// view.
		/// </summary>
		public View GetSingleView()
		{
			if (_isSingleView)
				return _singleView;

			var g = new SmartGrid
			{
				BackgroundColor = Color.Transparent,
				MinimumHeightRequest = 20,
				MinimumWidthRequest = 20,
				DefaultRowHeight = GridLength.Auto,
				DefaultColumnWidth = GridLength.Auto
			};
			AttachTo(g);
			_isSingleView = true;
			_singleView = g;
			return g;
		}

		public void SetTapAction(System.Windows.Input.ICommand command, object commandParameter, bool isBordered, LayoutSettings layoutSettings)
		{
			var g = new ActionBox(layoutSettings)
			{
				IsBordered = isBordered,
				Command = command,
				CommandParameter = commandParameter
			};
			_tapActionBox = g;

			// The action box wraps the current view and becomes the new single view.
			if (_isSingleView)
			{
				g.Content = _singleView;
				_singleView = g;
			}
			else
			{
				// A single column needs no span.
				if (_columnsCount > 1)
					Grid.SetColumnSpan(g, _columnsCount);
				Grid.SetRow(g, RowIndex);
				AddToItems(g);
			}
		}

		public void AddContextButton(View view)
		{
			if (view == null)
				return;
			if (_isSingleView)
			{
				// Content fills the star column; the button sits in the auto column on the right.
				var ph = new SmartGrid();
				ph.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				ph.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				ph.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				if (_singleView != null)
				{
					_singleView.VerticalOptions = LayoutOptions.CenterAndExpand;
					ph.Children.Add(_singleView);
				}
				Grid.SetColumn(view, 1);
				ph.Children.Add(view);
				_singleView = ph;
			}
			else
			{
				// Goes just past the last data column: with 3 columns it lands in column 3.
				Grid.SetColumn(view, _columnsCount);
				Grid.SetRow(view, RowIndex);
				AddToItems(view);
			}
		}

		private void AddToItems(View view)
		{
			Items.Add(view);
			_attachedTo?.Children.Add(view);
		}

		/// <summary>
		/// Being async void, it catches every failure here and shows it through the row's host, or
		/// the browser's host when there is no view model.
		/// </summary>
		public async void OnBackgroundSelected(bool isSelected)
		{
			try
			{
				if (_singleView != null)
				{
					if (_singleView is IBackgroundView bg)
						bg.BackgroundColorFromSelection = GetItemColor(isSelected);
					else
						_singleView.BackgroundColor = GetItemColor(isSelected);
				}
				if (_dataGrid != null)
				{
					// Hidden while selected, shown again when deselected.
					if (_tapActionBox != null)
						_tapActionBox.IsVisible = !isSelected;

					// Only persistent data items enter editing on selection.
					if (_dataGrid != null && isSelected && _ivm.Item is DataItem di && di.IsPersistent)
						await _dataGrid.BeginEditAsync(_ivm);
				}
			}
			catch (Exception ex)
			{
				(_ivm?.MobileHost ?? ApplicationService.Browser.MobileHost).Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Dark mode uses the full accent; light mode uses it at 30% alpha. Deselected always gives
		/// Color.Default.
		/// </summary>
		private static Color GetItemColor(bool isSelected)
		{
			if (MobileHost.CurrentColorMode == Model.ThemeColorMode.Dark)
			{
				return isSelected ? Color.Accent : Color.Default;
			}

			return isSelected ? Color.Accent.MultiplyAlpha(0.3) : Color.Default;
		}
	}
}
