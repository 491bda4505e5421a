/*
 * Draws a light gray splitter bar holding two small dark boxes as a grip, whose shapes follow
 * Orientation. UpdateGrid takes drag offsets and passes the horizontal one to DataGridColumn when
 * that is set. Otherwise, when the parent is a SmartGrid, it resizes the row or column just before
 * the splitter to an absolute size. Vertical orientation resizes rows with the Y offset, and
 * horizontal orientation resizes columns with the X offset.
 */
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Views
{
    public class GridSplitter : ContentView
    {
        StackLayout _dots;

        private StackOrientation _orientation;
        public StackOrientation Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                // The default value is Vertical, and the constructor has already built the grip
                // for it, so the early return does not leave the grip unbuilt.
                if (_orientation == value)
                    return;
                _orientation = value;

                FillContent();
            }
        }

        public GridSplitter()
        {
            BackgroundColor = new MobileSolidColorBrush("#e6e6e6").GetColor();
            _dots = new StackLayout()
            {
                Orientation = Orientation,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2.0
            };
            FillContent();

            Content = _dots;
        }

        void FillContent()
        {
            var color = new MobileSolidColorBrush("#5c5c5c").GetColor();
            var orientation = Orientation;
            _dots.Orientation = orientation;
            // Clearing first keeps repeated calls from adding more boxes.
            _dots.Children.Clear();

            for (int i = 0; i < 2; i++)
            {
                // Vertical gives two 10x1 bars stacked vertically, and horizontal gives two 1x10
                // bars side by side.
                var bv = new BoxView()
                {
                    Color = color,
                    WidthRequest = orientation == StackOrientation.Vertical ? 10.0 : 1.0,
                    HeightRequest = orientation == StackOrientation.Horizontal ? 10.0 : 1.0
                };
                _dots.Children.Add(bv);
            }
        }

        /// <summary>
        /// Użyte tylko w DataGrid!
        /// </summary>      
        public DataGrid.Column DataGridColumn { get; set; }

        public void UpdateGrid(double dragOffsetX,
                                      double dragOffsetY)
        {
            // A DataGrid column takes precedence, and only the horizontal offset is used for it.
            if (DataGridColumn != null)
            {
                DataGridColumn.UpdateSize(dragOffsetX);
                return;
            }

            if (!(Parent is SmartGrid))
                return;            

            if (Orientation == StackOrientation.Vertical)
            {
                UpdateRow(dragOffsetY);
            }
            else
            {
                UpdateColumn(dragOffsetX);
            }
        }


        void UpdateRow(double offsetY)
        {
            if (offsetY == 0)
                return;

            var grid = Parent as SmartGrid;
            int index = Grid.GetRow(this);

            int rowsCount = grid.RowDefinitions.Count;
            // The splitter must have a row on each side: it cannot be first or last, and its span
            // must end before the last row.
            if (rowsCount <= 1 ||
                index == 0 ||
                index == rowsCount - 1 ||
                index + Grid.GetRowSpan(this) >= rowsCount)
                return;

            // Only the row above the splitter is resized, and the rows below are left alone.
            var rowDef = grid.RowDefinitions[index - 1];
            double actualHeight = GetRowDefinitionActualHeight(rowDef);

            double newHeight = actualHeight + offsetY;
            // Example: an absolute row height of 100 with an offset of -30 gives 70, and an offset
            // of -150 is clamped to 0.
            if (newHeight < 0)
                newHeight = 0;

            rowDef.Height = new GridLength(newHeight);
        }

        void UpdateColumn(double offsetX)
        {
            if (offsetX == 0)
                return;

            var grid = Parent as SmartGrid;
            int index = Grid.GetColumn(this);

            int rowsCount = grid.ColumnDefinitions.Count;
            // This mirrors UpdateRow for columns, reusing the row-named locals.
            if (rowsCount <= 1 ||
                index == 0 ||
                index == rowsCount - 1 ||
                index + Grid.GetColumnSpan(this) >= rowsCount)
                return;

            var rowDef = grid.ColumnDefinitions[index - 1];
            double actualWidth = GetColumnDefinitionActualWidth(rowDef);

            double newWidth = actualWidth + offsetX;
            if (newWidth < 0)
                newWidth = 0;

            // A star or auto column reads as 0 width, so dragging +40 makes it exactly 40
            // absolute.
            rowDef.Width = new GridLength(newWidth);
        }

        static double GetRowDefinitionActualHeight(RowDefinition row)
        {
            double height = 0;

            // Only absolute heights are read; star and auto rows count as 0.
            if (row.Height.IsAbsolute)
                height = row.Height.Value;

            return height;
        }

        static double GetColumnDefinitionActualWidth(ColumnDefinition column)
        {
            double width = 0;
            if (column.Width.IsAbsolute)
                width = column.Width.Value;

            return width;
        }
    }
}
