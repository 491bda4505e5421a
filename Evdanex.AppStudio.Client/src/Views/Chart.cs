/*
 * Draws a list's loaded records, rebuilding the whole drawing on an absolute layout each time.
 * Setting ObjectListViewModel makes the list call ReloadAsync, which reads each record's category
 * and series values and then, on the dispatcher, replaces _data and calls Draw. A new size also
 * calls Draw. Draw converts the values with GetRows, gets the value range from GetRange, maps
 * values to pixels with its local Scale, and adds labels, boxes or shapes to the canvas. Reading
 * and drawing both stop while Configuration is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Rectangle = Xamarin.Forms.Rectangle;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Chart of a list's records: one category per record (Configuration.CategoryAxis.Property)
    /// and one value per series (Series[].Property). Column and Bar draw a rectangle per value,
    /// Line a polyline and Area a filled polygon per series; Stacked piles the series up and
    /// PercentageStacked scales every category to 100 %.
    /// </summary>
    public class Chart : ContentView
    {
        /// <summary>
        /// Height of the category label strip under columns, lines and areas; bars reserve four
        /// times this (80) on the left instead.
        /// </summary>
        private const double LabelSize = 20;
        /// <summary>
        /// Fallback colours used by series index when a series has no line colour; the seventh
        /// series wraps back to the first colour.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.FromRgb(0x1f, 0x77, 0xb4), Color.FromRgb(0xff, 0x7f, 0x0e), Color.FromRgb(0x2c, 0xa0, 0x2c),
            Color.FromRgb(0xd6, 0x27, 0x28), Color.FromRgb(0x94, 0x67, 0xbd), Color.FromRgb(0x8c, 0x56, 0x4b),
        };

        /// <summary>
        /// Cleared and refilled on every Draw.
        /// </summary>
        private readonly AbsoluteLayout _canvas = new AbsoluteLayout();
        private ObjectListViewModel _objectListViewModel;
        /// <summary>
        /// One entry per record: its category text and one value per series, in series order. The
        /// list is replaced whole on the dispatcher, never changed in place.
        /// </summary>
        private List<KeyValuePair<string, double[]>> _data = new List<KeyValuePair<string, double[]>>();

        public Chart()
        {
            Content = _canvas;
            // The drawing has no size of its own; a style can set another height.
            HeightRequest = 200;
        }

        public ChartConfiguration Configuration { get; set; }

        /// <summary>
        /// The list whose loaded records the chart shows; setting it binds the list's data loader
        /// to the chart, which then redraws whenever the records change.
        /// </summary>
        public ObjectListViewModel ObjectListViewModel
        {
            get => _objectListViewModel;
            set
            {
                if (_objectListViewModel == value)
                    return;
                _objectListViewModel = value;
                // Each change the list reports starts ReloadAsync as a detached task, so the
                // notifying code does not wait for the reload.
                value?.SetBinding(this, () => SmartDispatcher.RunDetachedTask(ReloadAsync));
            }
        }

        /// <summary>
        /// Reads the category and the series values of every loaded record; a value that is not a
        /// number counts as 0.
        /// </summary>
        private async Task ReloadAsync()
        {
            var config = Configuration;
            // A filled loader (the designer's preview records) holds its records as static items.
            var dl = _objectListViewModel?.CurrentDataLoader;
            // Static items are unwrapped and filtered to DataItem; otherwise the loader's Items
            // are used. Without a loader the result is null.
            var items = (dl?.StaticItems != null ? dl.StaticItems.Select(i => i.Item).OfType<DataItem>() : dl?.Items)?.ToList();
            // With no configuration or no records, the previous drawing stays as it is.
            if (config == null || items == null)
                return;
            var series = config.Series;
            var data = new List<KeyValuePair<string, double[]>>(items.Count);
            foreach (var di in items)
            {
                // A record without a category property gets an empty label through the null check
                // below.
                var category = config.CategoryAxis.Property != null ? await di.GetDisplayValueAsync(config.CategoryAxis.Property).ConfigureAwait(false) : null;
                var values = new double[series.Count];
                for (int i = 0; i < series.Count; i++)
                {
                    // A series with no property keeps the value 0 in every category.
                    if (series[i].Property == null)
                        continue;
                    var v = await di.GetValueAsync(series[i].Property).ConfigureAwait(false);
                    // Strings are excluded so numeric text is not parsed. Example: a decimal 12.5
                    // gives 12.5, a bool true gives 1, the string "7" gives 0, and null gives 0.
                    values[i] = v is IConvertible c && !(v is string) ? c.ToDouble(CultureInfo.InvariantCulture) : 0;
                }
                data.Add(new KeyValuePair<string, double[]>(category ?? string.Empty, values));
            }
            // After ConfigureAwait(false) the loop may run on another thread, so the swap and
            // redraw go to the dispatcher and use the size current at that moment.
            SmartDispatcher.BeginInvoke(() =>
            {
                _data = data;
                Draw(Width, Height);
            });
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Redraws for the new size; with no data this only clears the canvas.
            Draw(width, height);
        }

        /// <summary>
        /// The value range of the chart: from 0 (or the smallest negative value) to the largest
        /// value or stacked sum; 0..100 for PercentageStacked.
        /// </summary>
        private static (double min, double max) GetRange(List<double[]> rows, ChartSubType subType)
        {
            if (subType == ChartSubType.PercentageStacked)
                return (0, 100);
            // Starting both ends at 0 keeps the zero line inside the range. Example, Default: rows
            // [3,-2] and [5,1] give -2..5. Stacked: positive sums 3 and 6 with negative sum -2
            // give -2..6.
            double min = 0, max = 0;
            foreach (var r in rows)
            {
                if (subType == ChartSubType.Stacked)
                {
                    max = Math.Max(max, r.Where(v => v > 0).Sum());
                    min = Math.Min(min, r.Where(v => v < 0).Sum());
                }
                else if (r.Length > 0)
                {
                    max = Math.Max(max, r.Max());
                    min = Math.Min(min, r.Min());
                }
            }
            // All-zero data would make max equal min; widening to 0..1 keeps Scale from dividing
            // by zero.
            if (max == min)
                max = min + 1;
            return (min, max);
        }

        /// <summary>
        /// The values as drawn: PercentageStacked divides each by the category's total.
        /// </summary>
        private static List<double[]> GetRows(List<KeyValuePair<string, double[]>> data, ChartSubType subType)
        {
            return data.Select(d =>
            {
                if (subType != ChartSubType.PercentageStacked)
                    return d.Value;
                // Example: [30,-10,60] has a total of 100 and becomes [30,10,60], so negative
                // values count by their size. A total of 0 gives all zeros.
                var total = d.Value.Sum(Math.Abs);
                return d.Value.Select(v => total == 0 ? 0 : Math.Abs(v) * 100 / total).ToArray();
            }).ToList();
        }

        private Color GetSeriesColor(int i)
        {
            var brush = Configuration.Series[i].LineStyle.Color;
            // The brush is resolved with the list's host, or with null when no list is set.
            return brush != null ? brush.GetColor(_objectListViewModel?.MobileHost) : Palette[i % Palette.Length];
        }

        private void Draw(double width, double height)
        {
            // Clearing comes before the checks, so missing data or a zero size leaves an empty
            // canvas.
            _canvas.Children.Clear();
            var config = Configuration;
            if (config == null || _data.Count == 0 || width <= 0 || height <= 0)
                return;

            // Bars swap the axes: categories run down the left and values run to the right.
            bool isBar = config.Type == ChartType.Bar;
            var rows = GetRows(_data, config.SubType);
            var (min, max) = GetRange(rows, config.SubType);
            int seriesCount = config.Series.Count;
            // Both Stacked and PercentageStacked pile the series up.
            bool stacked = config.SubType != ChartSubType.Default;

            // The plot leaves room for the category labels: below it, or left of it for bars.
            var plot = isBar
                ? new Rectangle(LabelSize * 4, 0, Math.Max(0, width - LabelSize * 4), height)
                : new Rectangle(0, 0, width, Math.Max(0, height - LabelSize));
            // Space per category along the category axis. Example: a plot 400 wide with 5 records
            // gives 80 each.
            double slot = (isBar ? plot.Height : plot.Width) / _data.Count;
            // Distance from the plot's left edge (bars) or bottom edge for value v. Example: range
            // -2..5 on a plot 180 high puts 0 at 2/7·180 ≈ 51.4, min at 0 and max at 180.
            double Scale(double v) => (v - min) / (max - min) * (isBar ? plot.Width : plot.Height);

            for (int c = 0; c < _data.Count; c++)
            {
                var label = new Label
                {
                    Text = _data[c].Key,
                    FontSize = 10,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    HorizontalTextAlignment = isBar ? TextAlignment.End : TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                // Bar labels sit right-aligned in the left strip, 4 short of the plot. Other
                // labels sit under the plot, one slot wide.
                var labelBounds = isBar
                    ? new Rectangle(0, plot.Y + c * slot, plot.X - 4, slot)
                    : new Rectangle(plot.X + c * slot, plot.Bottom, slot, LabelSize);
                _canvas.Children.Add(label, labelBounds);
            }

            switch (config.Type)
            {
                case ChartType.Column:
                case ChartType.Bar:
                    for (int c = 0; c < rows.Count; c++)
                    {
                        double positive = 0, negative = 0;
                        for (int s = 0; s < seriesCount; s++)
                        {
                            var v = rows[c][s];
                            double from, to;
                            if (stacked)
                            {
                                // Positive values pile up from 0 and negative ones pile down.
                                // Example: [3,-2,4] gives the segments 0..3, 0..-2 and 3..7.
                                ref double acc = ref (v >= 0 ? ref positive : ref negative);
                                from = acc;
                                acc += v;
                                to = acc;
                            }
                            else
                            {
                                from = 0;
                                to = v;
                            }
                            // Ordering the two ends keeps the width or height non-negative for
                            // negative values.
                            double a = Scale(Math.Min(from, to)), b = Scale(Math.Max(from, to));
                            // Side by side series share the slot; stacked ones use its whole width.
                            double thickness = slot * 0.8 / (stacked ? 1 : seriesCount);
                            // A 10 % margin is left on each side of the slot. Example: slot 80
                            // with 2 side-by-side series gives thickness 32 and offsets 8 and 40.
                            double offset = slot * 0.1 + (stacked ? 0 : s * thickness);
                            var bounds = isBar
                                ? new Rectangle(plot.X + a, plot.Y + c * slot + offset, b - a, thickness)
                                : new Rectangle(plot.X + c * slot + offset, plot.Bottom - b, thickness, b - a);
                            _canvas.Children.Add(new BoxView { Color = GetSeriesColor(s) }, bounds);
                        }
                    }
                    break;
                case ChartType.Line:
                case ChartType.Area:
                    // Running top of the series drawn so far in each category; only stacked types
                    // add to it.
                    var baseline = new double[rows.Count];
                    for (int s = 0; s < seriesCount; s++)
                    {
                        var top = new PointCollection();
                        var bottom = new List<Point>();
                        for (int c = 0; c < rows.Count; c++)
                        {
                            // Each point sits in the middle of its category's slot.
                            double x = plot.X + c * slot + slot / 2;
                            // Unstacked series all start from the zero line, which is the bottom
                            // edge of an area.
                            double from = stacked ? baseline[c] : 0;
                            double to = from + rows[c][s];
                            if (stacked)
                                baseline[c] = to;
                            top.Add(new Point(x, plot.Bottom - Scale(to)));
                            bottom.Add(new Point(x, plot.Bottom - Scale(from)));
                        }
                        var color = GetSeriesColor(s);
                        Shape shape;
                        if (config.Type == ChartType.Area)
                        {
                            var outline = new PointCollection();
                            foreach (var p in top)
                                outline.Add(p);
                            // The top edge runs left to right, then the bottom edge runs back
                            // right to left, closing the outline into one polygon.
                            for (int i = bottom.Count - 1; i >= 0; i--)
                                outline.Add(bottom[i]);
                            // The fill is the series colour at 60 % of its alpha, so overlapping
                            // areas stay visible.
                            shape = new Polygon { Points = outline, Fill = new SolidColorBrush(color.MultiplyAlpha(0.6)) };
                        }
                        else
                        {
                            shape = new Polyline { Points = top };
                        }
                        shape.Stroke = new SolidColorBrush(color);
                        // A line size that is not positive falls back to 2.
                        shape.StrokeThickness = Configuration.Series[s].LineStyle.Size > 0 ? Configuration.Series[s].LineStyle.Size : 2;
                        // The points are already in canvas coordinates, so each shape covers the
                        // whole chart.
                        _canvas.Children.Add(shape, new Rectangle(0, 0, width, height));
                    }
                    break;
            }
        }
    }
}
