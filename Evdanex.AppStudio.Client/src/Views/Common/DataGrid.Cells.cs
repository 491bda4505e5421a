using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Common
{
    public partial class DataGrid
    {
        /// <summary>
        /// Puts a cell's view (or nothing, for an empty cell) into the container that sits in the
        /// grid, and joins the container to its column's width: all cells of a column share the
        /// widest measured width (or the width the user dragged). Read-only and simple views get
        /// the cell padding; an editor brings its own frame. Header texts are centred vertically.
        /// </summary>
        internal static View BuildCellContainer(Column c, View content, bool isReadOnly = true, bool isHeader = false, bool isSimple = false)
        {
            var container = new ContentView
            {
                Content = content,
                Padding = isReadOnly || isSimple ? DefaultCellPadding : new Thickness(0),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = isHeader ? LayoutOptions.Center : LayoutOptions.Fill,
            };
            c?.RegisterSizeChange(container);
            return container;
        }

        public partial class Column
        {
            /// <summary>
            /// Takes the column's width limits from the view item's style: a set width fixes the
            /// column width, a set minimum or maximum bounds it. Unset (NaN) values leave the
            /// column as it is.
            /// </summary>
            public void ApplyStyle(MobileStyle style)
            {
                var layout = style?.Layout;
                if (layout == null)
                {
                    return;
                }
                if (layout.MinWidth.IsFiniteNumber())
                {
                    MinWidth = layout.MinWidth;
                }
                if (layout.MaxWidth.IsFiniteNumber())
                {
                    MaxWidth = layout.MaxWidth;
                }
                if (layout.Width.IsFiniteNumber())
                {
                    Width = new GridLength(layout.Width);
                }
            }
        }
    }
}
