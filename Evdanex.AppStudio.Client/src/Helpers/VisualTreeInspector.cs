/*
 * Builds a plain-text report of a view and its subtree and shows it in a message when a
 * search-icon button is tapped. CreateButton wires the button's command to GetInfo, which starts
 * AppendViewInfo at the root view with no indent and child inspection on. AppendViewInfo writes
 * one main line per view with its size, measurements, margins, requests, layout options and grid
 * cell, then extra lines for a few view types, and then recurses into child views. The report is
 * built at tap time, so it reflects the layout as it is then.
 */
using System.Text;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;

using static Evdanex.AppStudio.Client.Extensions.ViewExtensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Layout = Xamarin.Forms.Layout;
using Label = Xamarin.Forms.Label;

namespace Evdanex.AppStudio.Client.Helpers
{
    internal class VisualTreeInspector
    {
        public VisualTreeInspector(View v)
        {
            _v = v;

        }
        /// <summary>
        /// Root of the subtree that is described each time the button's command runs.
        /// </summary>
        private readonly View _v;

        /// <summary>
        /// The report is built inside the command rather than here, so each tap shows the sizes the
        /// views have at that moment.
        /// </summary>
        public View CreateButton()
        {
            return new MobileButton {
                IsSquare = true,
                SystemImage = SystemImage.Search,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    ApplicationService.Browser.MobileHost.Task.ShowMessageAsync(GetInfo());
                })
            };
        }

        private string GetInfo()
        {
            var sb = new StringBuilder();
            // Indent 0 with children enabled makes the report cover the whole subtree, not just
            // the root.
            AppendViewInfo(sb, _v, 0, true);
            return sb.ToString();
        }

        private static void Inspect()
        {

        }

        /// <summary>
        /// Appends one line per view and, when requested, recurses into child views with the indent
        /// increased by four spaces.
        /// </summary>
        internal static void AppendViewInfo(StringBuilder sb, View v, int indent = 0, bool inspectChildren = false)
        {
            // The same prefix starts the main line and every extra line, so detail lines sit one
            // space past the "- " marker of their own view.
            var s = new string(' ', indent);

            // Views that are not maximum-size layouts give null here, so both maxima below fall
            // back to infinity and the MaximumRequest part is left out.
            var lyt = v as IMaximumSizeRequest;

            sb.Append($"{s}- {v.GetType().Name}: Size[WxH]={v.Width:0}x{v.Height:0}");
            // Measuring with infinite constraints shows natural size; measuring again with the
            // current bounds shows how it fits its box.
            var size = v.MeasureSafe(double.PositiveInfinity, double.PositiveInfinity);
            sb.Append($", Measure={size.Width:0}x{size.Height:0}");
            // A view without a positive width and height gets no second measure, because there are
            // no bounds to fit.
            if (v.Width > 0d && v.Height > 0d)
            {
                size = v.MeasureSafe(v.Width, v.Height);
                sb.Append($", MeasureBox={size.Width:0}x{size.Height:0}");
            }

            var margin = v.Margin;
            // An empty Thickness has all four sides at zero, so default margins add nothing to the
            // line.
            if (!margin.IsEmpty)
            {
                sb.Append($", Margin={margin.Left:0},{margin.Top:0},{margin.Right:0},{margin.Bottom:0}");
            }

            // The position is printed only when the view is away from its parent's origin.
            if (v.X != 0d || v.Y != 0d)
            {
                sb.Append($", Pos:({v.X:0},{v.Y:0})");
            }

            // Minus one is the framework's unset value for size requests, so only explicit
            // requests are printed.
            if (v.WidthRequest != -1d || v.HeightRequest != -1d)
            {
                sb.Append($", Request={v.WidthRequest:0}x{v.HeightRequest:0}");
            }

            {
                if (v.MinimumWidthRequest != -1d || v.MinimumHeightRequest != -1d)
                {
                    sb.Append($", MinimumRequest={v.MinimumWidthRequest:0}x{v.MinimumHeightRequest:0}");
                }
            }

            var maximumWidthRequest = lyt?.MaximumWidthRequest ?? double.PositiveInfinity;
            var maximumHeightRequest = lyt?.MaximumHeightRequest ?? double.PositiveInfinity;
            // Shown only when the view is a maximum-size layout with a finite limit.
            if (maximumWidthRequest != double.PositiveInfinity || maximumHeightRequest != double.PositiveInfinity)
            {
                sb.Append($", MaximumRequest={maximumWidthRequest:0}x{maximumHeightRequest:0}");
            }

            // A plus sign marks an expanding layout option.
            sb.Append($", H:{v.HorizontalOptions.Alignment}{(v.HorizontalOptions.Expands ? "+" : "")}, V:{v.VerticalOptions.Alignment}{(v.VerticalOptions.Expands ? "+" : "")}");

            // Padding exists only on layouts, so other views never print it.
            if (v is Layout fe)
            {
                var padding = fe.Padding;
                if (!padding.IsEmpty)
                {
                    sb.Append($", Padding={padding.Left:0},{padding.Top:0},{padding.Right:0},{padding.Bottom:0}");
                }
            }

            // Cell data is printed only when any value differs from the grid defaults of cell 0,0
            // with span 1.
            if (Grid.GetColumn(v) != 0 || Grid.GetColumnSpan(v) != 1 || Grid.GetRow(v) != 0 || Grid.GetRowSpan(v) != 1)
            {
                sb.Append($", Cell[CxR]=[{Grid.GetColumn(v)},{Grid.GetRow(v)}]");

                // A view in column 2 spanning 3 columns prints "Cell[CxR]=[2,0], ColumnSpan=3" and
                // no RowSpan.
                if (Grid.GetColumnSpan(v) != 1)
                    sb.Append($", ColumnSpan={Grid.GetColumnSpan(v)}");

                if (Grid.GetRowSpan(v) != 1)
                    sb.Append($", RowSpan={Grid.GetRowSpan(v)}");
            }

            // Ends the main line; any type-specific lines below go on lines of their own.
            sb.AppendLine();


            if (v is SmartGrid sg)
            {
                // Writes the default column width, then each definition's width separated by
                // commas; the rows follow on the same line in the same form.
                sb.Append($"{s} Columns[{sg.ColumnDefinitions.Count}]: {sg.DefaultColumnWidth} [");
                for (var i = 0; i < sg.ColumnDefinitions.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(sg.ColumnDefinitions[i].Width.ToString());
                }
                sb.Append($"], Rows[{sg.RowDefinitions.Count}]: {sg.DefaultRowHeight} [");
                for (var i = 0; i < sg.RowDefinitions.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(sg.RowDefinitions[i].Height.ToString());
                }
                sb.AppendLine("]");
            }

            if (v is ScrollView sv)
            {
                sb.AppendLine($"{s} Orientation={sv.Orientation}");
            }

            if (v is Label lbl)
            {
                sb.AppendLine($"{s} Text H:{lbl.HorizontalTextAlignment}, V:{lbl.VerticalTextAlignment}");
            }

            if (v is DataBox db)
            {
                // When ViewItemData is null, the property name prints as empty text.
                sb.AppendLine($"{s} 📍 PropertyName={db.ViewItemData?.PropertyName}");
            }

            if (inspectChildren)
            {
                // The larger indent goes only to this view's children, so the root is at 0, its
                // children at 4 and grandchildren at 8.
                indent += 4;

                // Each child is described in full, its own subtree included, before the next
                // sibling, so the report lists views depth-first.
                var children = v.FindChildren<View>(false);
                foreach (var child in children)
                {
                    AppendViewInfo(sb, child, indent, inspectChildren);
                }
            }
        }

    }
}
