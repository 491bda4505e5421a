/*
 * Turns a flat data list into a pivot table. The values of the header properties pick an item's
 * row, the values of the column-source properties pick its column, and each data item becomes a
 * cell where the two meet. The constructor sorts the view's items into header, column-source and a
 * single cell item. ConvertDataList hands back the row collection at once and fills it in the
 * background. FillDataAsync groups the items into lines, swaps them in on the dispatcher and
 * redraws the header grid given to RegisterHeader. BuildGridItem lays out each row so its columns
 * line up with that header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Evdanex.AppStudio.Client.DataLoader;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
	public class PivotTable
	{
		/// <summary>
		/// One distinct row or column, identified by the combined values of its grouping
		/// properties.
		/// </summary>
		public class TableLine
		{
			/// <summary>
			/// Key built by GetLineAsync from length-prefixed serialized values; items with equal
			/// keys share one line.
			/// </summary>
			public string Hash { get; set; }
			public object[] Values { get; set; }

			/// <summary>
			/// The last data item that mapped to this line; header cells show their values from it.
			/// </summary>
			public DataItem PresentationItem { get; set; }
			/// <summary>
			/// Set only on column lines, styled from the cell view item; row lines leave it null.
			/// </summary>
			public DataGrid.Column Column { get; set; }
			/// <summary>
			/// Zero-based position of a column line in order of first appearance, assigned after
			/// grouping.
			/// </summary>
			public int Number { get; set; }

			/// <summary>
			/// Filled only on row lines, with one cell per data item in that row.
			/// </summary>
			public List<TableCell> Cells { get; } = new List<TableCell>();
		}

		public class TableCell
		{
			public TableLine Row { get; set; }
			public TableLine Column { get; set; }

			public List<DataItem> Items { get; } = new List<DataItem>();
		}

		private readonly DataGrid _dataGrid;
		/// <summary>
		/// Each fill takes the next id, and a fill whose id is no longer current drops its result.
		/// </summary>
		private int _callId;
		private SmartGrid _gHeader;
		private readonly List<ViewItem> _headerViewItems = new List<ViewItem>();
		private readonly List<ViewItem> _columnsSourceViewItems = new List<ViewItem>();
		private readonly List<ViewItem> _dataViewItems = new List<ViewItem>();
		private readonly List<DataGrid.Column> _headerColumns = new List<DataGrid.Column>();

		private readonly ObservableCollection<TableLine> _rows = new ObservableCollection<TableLine>();
		private readonly List<TableLine> _cols = new List<TableLine>();
		private object _lockObject = new object();
		private string[] _rowProperties;
		private string[] _columnProperties;
		private readonly ViewItem _viCell;

		public PivotTable(DataGrid dataGrid, MobileObjectView mov)
		{
			_dataGrid = dataGrid;

			// Each header item gets its own column, styled like the item, used both in the header
			// grid and in every row.
			foreach (var vi in mov.GetViewItemsFromTab("Header"))
			{
				_headerViewItems.Add(vi);
				var col = new DataGrid.Column();
				col.ApplyStyle(vi.Style);
				_headerColumns.Add(col);
			}

			foreach (var vi in mov.GetViewItemsFromTab("ColumnsSource"))
			{
				_columnsSourceViewItems.Add(vi);
			}

			// Anything not on the two named tabs is cell content; more than one is rejected, and
			// none leaves _viCell null so cells get unstyled columns.
			foreach (var vi in mov.GetAllViewItems())
			{
				if (!_headerViewItems.Contains(vi) && !_columnsSourceViewItems.Contains(vi))
					_dataViewItems.Add(vi);
			}

			if (_dataViewItems.Count > 1)
				throw new InvalidOperationException("Only single item allowed in Pivot cell");

			_viCell = _dataViewItems.FirstOrDefault();

			// Only data-bound items supply grouping properties; other header items still take a
			// column but don't split rows.
			_rowProperties = _headerViewItems.OfType<ViewItemData>().Select(vi => vi.PropertyName).ToArray();
			_columnProperties = _columnsSourceViewItems.OfType<ViewItemData>().Select(vi => vi.PropertyName).ToArray();
		}

		/// <summary>
		/// Returns the row collection at once, empty or holding the previous result; an
		/// incrementally loading list refills it later on the dispatcher, and any other list leaves
		/// it unchanged.
		/// </summary>
		public IList ConvertDataList(IList list)
		{
			if (list is CollectionWithIncrementalLoadingSupport dataList)
			{
				SmartDispatcher.RunDetachedTask(async () => { await FillDataAsync(dataList); });
			}
			return _rows;
		}

		private async Task FillDataAsync(CollectionWithIncrementalLoadingSupport items)
		{
			int locCallId;
			lock (_lockObject)
			{
				locCallId = ++_callId;
			}
			// All items must be loaded before grouping, or rows and columns from unloaded pages
			// would be missing.
			await items.LoadAllAsync().ConfigureAwait(false);

			List<TableLine> newColumns = new List<TableLine>();
			List<TableLine> newRows = new List<TableLine>();
			foreach (var di in new List<DataItem>(items))
			{
				// The column line is resolved first because the row lookup needs it to create the
				// cell.
				var column = await GetLineAsync(newColumns, _columnProperties, di).ConfigureAwait(false);
				await GetLineAsync(newRows, _rowProperties, di, column).ConfigureAwait(false);
			}

			// With column values B, A, B in item order, B gets 0 and A gets 1.
			for (int i = 0; i < newColumns.Count; i++)
			{
				newColumns[i].Number = i;
			}

			SmartDispatcher.CallLaterAsync(() =>
			{
				lock (_lockObject)
				{
					// A newer fill has started since this one, so this result is stale.
					if (locCallId != _callId)
						return;
				}
				_cols.Clear();
				_cols.AddRange(newColumns);

				_rows.Clear();
				foreach (var row in newRows)
				{
					_rows.Add(row);
				}

				FillViewHeaders();
			});
		}

		/// <summary>
		/// Finds or creates the line in list that matches the item's values for propNames; given a
		/// column, it acts as a row lookup and also adds a cell linking the item to that column.
		/// Properties the item lacks add nothing to the key or to Values.
		/// </summary>
		private async Task<TableLine> GetLineAsync(IList<TableLine> list, string[] propNames, DataItem di, TableLine column = null)
		{
			StringBuilder sb = new StringBuilder();
			List<object> values = new List<object>();
			foreach (var d in propNames)
			{
				DataItemProperty prop = di[d, false];
				if (prop != null)
				{
					var v = await prop.GetValueAsync().ConfigureAwait(false);
					values.Add(v);
					var sv = await prop.GetSerializedValueAsync().ConfigureAwait(false);
					int len = sv?.Length ?? -1;
					// The length prefix keeps keys unambiguous: "ab","c" gives "2:ab1:c" but
					// "a","bc" gives "1:a2:bc"; a null value writes "-1:", unlike an empty one's
					// "0:".
					sb.Append(len).Append(":").Append(sv ?? "");
				}
			}
			string hash = sb.ToString();
			TableLine tableLine = list.FirstOrDefault(i => i.Hash == hash);
			if (tableLine == null)
			{
				tableLine = new TableLine
				{
					Hash = hash,
					Values = values.ToArray(),
				};

				if (column == null)
				{
					tableLine.Column = new DataGrid.Column();
					if (_viCell != null)
						tableLine.Column.ApplyStyle(_viCell.Style);
				}
				list.Add(tableLine);
			}

			// Overwritten on every match, so the last matching item wins.
			tableLine.PresentationItem = di;

			if (column != null)
			{
				// Each item gets its own cell, so two items with the same row and column give two
				// cells.
				var cell = new TableCell{Column = column, Row = tableLine};
				cell.Items.Add(di);
				tableLine.Cells.Add(cell);
			}
			return tableLine;
		}

		/// <summary>
		/// Draws one header row per column-source item: blank cells under the header columns, then
		/// each column line's value taken from its presentation item. Does nothing until
		/// RegisterHeader supplies a grid.
		/// </summary>
		private void FillViewHeaders()
		{
			if (_gHeader == null)
				return;

			_gHeader.Children.Clear();
			_gHeader.ColumnDefinitions.Clear();
			int r = 0;
			foreach (var c in _columnsSourceViewItems)
			{
				int cIdx = 0;
				foreach (var col in _headerColumns)
				{
					_gHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					var hItem = DataGrid.BuildCellContainer(col, null);
					SetVerticalBar(hItem as SmartGrid, LayoutOptions.End);
					Grid.SetRow(hItem, r);
					Grid.SetColumn(hItem, cIdx++);
					_gHeader.Children.Add(hItem);
				}
				foreach (var line in _cols)
				{
					_gHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					var hItem = _dataGrid.BuildCell(line.PresentationItem, c, line.Column);
					hItem = DataGrid.BuildCellContainer(line.Column, hItem);
					Grid.SetRow(hItem, r);
					Grid.SetColumn(hItem, line.Number + cIdx);
					_gHeader.Children.Add(hItem);
				}
				r++;
			}

			// r - 1 is the last header row, so the bottom border is drawn under it. With no column
			// sources there is no header row, so no border is drawn.
			if (r > 0)
				SetHorizontalBar(_gHeader, LayoutOptions.End, r - 1);
		}

		/// <summary>
		/// May be called before or after data arrive; the header is drawn now and redrawn after
		/// each fill.
		/// </summary>
		public void RegisterHeader(SmartGrid gHeader)
		{
			_gHeader = gHeader;
			FillViewHeaders();
		}


		/// <summary>
		/// Builds one row: header cells from the row's presentation item, a cell per data item at
		/// its column's position, then empty cells for columns with no data, so every row keeps the
		/// header's layout. Returns null for anything that is not a table line.
		/// </summary>
		public View BuildGridItem(ItemViewModel ivm)
		{
			var line = ivm.Item as TableLine;
			if (line == null)
				return null;
			SmartGrid grid = new SmartGrid
			{
				BackgroundColor = Color.Transparent,
				MinimumHeightRequest = 20,
				MinimumWidthRequest = 20
			};
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			// Each column line is removed on first use, so it gets exactly one column definition.
			var headerCols = new List<TableLine>(_cols);
			int c = 0;
			foreach (var headerCol in _headerColumns)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				var hItem = _dataGrid.BuildCell(line.PresentationItem, _headerViewItems[c], headerCol);
				hItem = DataGrid.BuildCellContainer(headerCol, hItem);
				SetVerticalBar(hItem as SmartGrid, LayoutOptions.End);
				Grid.SetColumn(hItem, c++);
				grid.Children.Add(hItem);
			}
			foreach (var cell in line.Cells)
			{
				var colLine = cell.Column;
				if (headerCols.Remove(colLine))
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				}
				
				// Only the cell's first item is shown.
				var ccItem = _dataGrid.BuildCell(cell.Items.First(), _viCell, colLine.Column);
				ccItem = DataGrid.BuildCellContainer(colLine.Column, ccItem);
				Grid.SetColumn(ccItem, colLine.Number + c);
				grid.Children.Add(ccItem);
			}

			foreach (var colLine in headerCols)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var ccItem = DataGrid.BuildCellContainer(colLine.Column, null);
				Grid.SetColumn(ccItem, colLine.Number + c);
				grid.Children.Add(ccItem);
			}
			return grid;
		}

		/// <summary>
		/// Adds a bar one border-size wide to the cell, placed by opt.
		/// </summary>
		static void SetVerticalBar(SmartGrid sp, LayoutOptions opt)
		{
			var bar = new BoxView {Color = DataGrid.DefaultBorderColor, WidthRequest = DataGrid.DefaultBorderSize, HeightRequest = 0, HorizontalOptions = opt};
			sp.Children.Add(bar);
		}

		/// <summary>
		/// Adds a bar one border-size high on the given row, spanning every column defined so far.
		/// </summary>
		static void SetHorizontalBar(SmartGrid sp, LayoutOptions opt, int rowIndex)
		{
			var bar = new BoxView {Color = DataGrid.DefaultBorderColor, HeightRequest = DataGrid.DefaultBorderSize, WidthRequest = 0, VerticalOptions = opt};
			Grid.SetRow(bar, rowIndex);
			Grid.SetColumnSpan(bar, sp.ColumnDefinitions.Count);
			sp.Children.Add(bar);
		}
	}
}
