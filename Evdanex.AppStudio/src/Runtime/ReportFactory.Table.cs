/*
 * Builds the column layout of a report table from an object's grid-row view and holds that table's
 * rows and cells. ImportColumns clears and refills Columns, so it must run before GetColumn or any
 * row filling. ReportFactory.GetTableAsync then appends one TableRow per data item, with one
 * TableCell per column in column order. Column headers are translated through the Translator
 * passed to the constructor.
 */
using Evdanex.AppStudio.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        public class Table
        {
            private Translator tr;

            public ViewItemNavigationPath ViewItemNavigationPath { get; set; }
            public List<TableColumn> Columns { get; internal set; } = new List<TableColumn>();
            public List<TableRow> Rows { get; internal set; } = new List<TableRow>();

            public Table(Translator tr)
            {
                this.tr = tr;
            }

            /// <summary>
            /// Items from the Header tab are added first as read-only. The second pass over all
            /// view items adds the rest as editable and skips any item already seen, so an item
            /// reached in both passes stays read-only.
            /// </summary>
            internal void ImportColumns(MobileObject obj, string gridStyle)
            {
                Columns.Clear();
                MobileObjectView mov = obj.GetView(MobileObjectViewType.GridRow, gridStyle);
                List<ViewItemData> gridProperties = new List<ViewItemData>();
                foreach (ViewItem viDay in mov.GetViewItemsFromTab("Header"))
                    AddColumn(obj, gridProperties, true, viDay);
                foreach (ViewItem viWeek in mov.GetAllViewItems())
                    AddColumn(obj, gridProperties, false, viWeek);
            }

            /// <summary>
            /// Only ViewItemData items become columns; other view item kinds are ignored.
            /// gridProperties is the seen-list shared across both passes of ImportColumns, and it
            /// keeps duplicate columns out.
            /// </summary>
            private void AddColumn(MobileObject obj, List<ViewItemData> gridProperties, bool isReadOnly, ViewItem viRow)
            {
                if (viRow is ViewItemData vi && !gridProperties.Contains(vi))
                {
                    gridProperties.Add(vi);
                    Columns.Add(new TableColumn()
                    {
                        ViewItemData = vi,
                        IsReadOnly = isReadOnly,
                        Header = tr[vi.GetPropertyTidHeader(obj)]
                    });
                }
            }

            /// <summary>
            /// Returns the first column bound to property pn, or null when no column matches.
            /// </summary>
            public TableColumn GetColumn(string pn)
            {
                return Columns.FirstOrDefault(c => c.ViewItemData.PropertyName == pn);
            }
        }

        public class TableColumn
        {
            public string Header { get; internal set; }
            public bool IsReadOnly { get; internal set; }
            public ViewItemData ViewItemData { get; internal set; }
        }

        public class TableRow
        {
            public List<TableCell> Cells { get; internal set; } = new List<TableCell>();
        }

        public class TableCell
        {
            public DataItemProperty DataItemProperty { get; internal set; }
            public string DisplayValue { get; internal set; }
            public bool IsVisible { get; set; }
        }
    }
}
