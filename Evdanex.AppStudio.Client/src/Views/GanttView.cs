/*
 * Lays calendar items out as horizontal bars across the StartDateTime to EndDateTime window,
 * placing each bar in proportion to its start and end times and scaling it to the view width. The
 * column header and content surfaces share DrawMatrix, which draws a current-time line and
 * vertical grid lines at day, month or year steps, picked by how many pixels one day gets; only
 * the header draws labels. After each fill or re-layout, a delayed check re-measures the stacked
 * items panel several times and redraws when its height changes. That measured height is then
 * reported as the content height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Views
{
    public class GanttView : CalendarBaseView<CalendarBaseView.ItemBase>
    {
        private StackLayout _spItems;
        private DelayedTaskAggregator _dtaSizeCheck;
        private int _licznik;

        private double _lastHeight;

        public GanttView(ScheduleBox sb)
            : base(sb)
        {
            ColumnHeaderHeight = 30;
            ItemViewName = "System.ScheduleAppointment.Gantt";

            // Items stack vertically with no spacing, so each bar gets its own row.
            _spItems = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                MinimumHeightRequest = AppointmentSize,
                Spacing = 0.0
            };

            RegisterItemsPanel(_spItems);

            _dtaSizeCheck = new DelayedTaskAggregator(TimeSpan.FromSeconds(1.0), () =>
            {

                // Measuring with infinite constraints gives the panel's natural height, and the
                // view is invalidated only when that height changes.
                double nowHeight = _spItems.MeasureSafe(double.PositiveInfinity, double.PositiveInfinity).Height;
                if (_lastHeight != nowHeight)
                {
                    _lastHeight = nowHeight;
                    InvalidateView();
                }

                _licznik++;
                // The check re-queues itself until _licznik reaches 5, so each reset starts a
                // short series of re-measures.
                if (_licznik < 5)
                    _dtaSizeCheck.Execute(false);
            }, true);
        }

        #region Moje

        DateTime _startDateTime;
        public DateTime StartDateTime
        {
            get { return _startDateTime; }
            set
            {
                var val = value;
                // Setting the same value skips the redraw.
                if (_startDateTime == val)
                    return;
                _startDateTime = val;
                InvalidateView();
            }
        }

        DateTime _endDateTime;
        public DateTime EndDateTime
        {
            get { return _endDateTime; }
            set
            {
                var val = value;
                if (_endDateTime == val)
                    return;
                _endDateTime = val;
                InvalidateView();
            }
        }

        /// <summary>
        /// Points on this view never map to a time.
        /// </summary>
        protected override DateTime? GetDateTimeFromPoint(SKPoint p)
        {
            return null;
        }

        public delegate DateTime SkalowanieCzasuDniaDelegate(DateTime itemDateTime);
        /// <summary>
        /// When set, it remaps both ends of each item before positioning, but the grid lines and
        /// GetTimeX use the unmapped window.
        /// </summary>
        public SkalowanieCzasuDniaDelegate SkalowanieCzasuDnia { set; get; }

        protected override void OnInvalidateItems(List<ItemBase> items)
        {
            var startTime = StartDateTime;
            var widthTimespan = (EndDateTime - startTime).TotalSeconds;
            // An empty or inverted window leaves all items where they were.
            if (widthTimespan <= 0)
                return;

            var width = Width;
            foreach (var item in items)
            {
                var itemStart = item.ViewModel.Start;
                var itemEnd = item.ViewModel.End;
                if (SkalowanieCzasuDnia != null)
                {
                    itemStart = SkalowanieCzasuDnia(itemStart);
                    itemEnd = SkalowanieCzasuDnia(itemEnd);
                }
                // Items starting before StartDateTime are clamped to the left edge, and their
                // width is shortened so the bar still ends at the item's true end.
                var x = Math.Max(0, (itemStart - startTime).TotalSeconds / widthTimespan);
                // Example: a window from 0:00 to 10:00 (36000 s) and an item from 2:00 to 5:00
                // give x = 0.2 and wid = 0.5 - 0.2 = 0.3, so at width 500 the bar starts at 100
                // and is 150 wide. An item ending before the window gets width 0.
                var wid = Math.Max(0, (itemEnd - startTime).TotalSeconds / widthTimespan - x);

                item.SetPosition(this, width * x, width * wid);
            }

            // Resetting the counter restarts the full series of height checks for the new layout.
            _licznik = 0;
            _dtaSizeCheck.Execute(false);
        }

        #endregion

        int _pxTextMargin;
        const int minColumnWidth = 16; // jednoski skali < 16px nie bądą wyświetlane

        protected override List<ItemBase> OnFill(IEnumerable<Runtime.CalendarItem> calendarItems)
        {
            // The height check is queued even when calendarItems is null, in which case null is
            // returned.
            _licznik = 0;
            _dtaSizeCheck.Execute(false);
            if (calendarItems == null)
                return null;
            return calendarItems.Select(vm => new ItemBase(vm)).ToList();
        }

        /// <summary>
        /// Rebuilds the label paint on every paint call, sizing the font from the builder scale and
        /// raw pixels per view pixel. DrawMatrix's label code and margins read these fields, so
        /// this must run before it.
        /// </summary>
        void CalcPixels()
        {
            _textPaint = new SKPaint()
            {
                Color = AppStudio.Runtime.MobileView.SystemForegroundColor.GetColor(null).ToSKColor(),
                Font = { Size = (float)(20 * AppStudio.Client.Builders.ViewBuilder.Scale * MobileHost.Configuration.RawPixelsPerViewPixel) },
                IsAntialias = true
            };
            _pxTextMargin = (int)(4 * MobileHost.Configuration.RawPixelsPerViewPixel);
        }

        protected override void OnColumnHeaderPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            // With no items, neither the separator nor the grid is drawn.
            if (ItemsCount == 0)
                return;

            CalcPixels();

            // The line sits at Height - 1 so it stays inside the surface.
            canvas.DrawLine(0, info.Height - 1, info.Width, info.Height - 1, PaintLine);

            DrawMatrix(canvas, info, true);
        }


        static readonly SKPaint PaintLine = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = Color.LightGray.ToSKColor(),
            StrokeWidth = 1
        };

        SKPaint _textPaint;

        private void DrawMatrix(SKCanvas canvas, SKImageInfo info, bool drawText)
        {
            var totalSpan = EndDateTime - StartDateTime;

            var now = DateTime.Now;
            if (StartDateTime <= now && now < EndDateTime)
            {
                var x = GetTimeX(now, info);
                DrawTimeLine(canvas, x, 0, 0, 0, 0, info.Height);
            }


            Func<DateTime, DateTime> computeNextStepDate = null;
            Func<DateTime, int, string> getStepText = null;

            // Example at 600 px wide: a 30-day span gives 20 px per day, which makes day columns.
            // 365 days gives about 1.6 px per day, or 49 per month, which makes month columns.
            // About 3652 days gives 4.9 per month but 60 per year, which makes year columns. Wider
            // spans draw no grid.
            if (info.Width / totalSpan.TotalDays >= minColumnWidth)
            {
                computeNextStepDate = (d) => d.AddDays(1);
                // The first column and the first of each month show day/month, and other days show
                // only the day.
                getStepText = (d, w) => d == StartDateTime || d.Day == 1 ? $"{d.Day}/{d.Month}" : $"{d.Day}";
            }
            else if (info.Width / totalSpan.TotalDays * 30 >= minColumnWidth)
            {
                // This jumps to the first of the next month, so 15 Mar becomes 1 Apr and a
                // mid-month start gives a partial first column.
                computeNextStepDate = (d) => d.AddDays(1 - d.Day).AddMonths(1);
                getStepText = (d, w) =>
                {
                    string text = d.ToString("MMMM");
                    // The abbreviated month name is used when the full name would not fit in the
                    // column.
                    if (_textPaint.MeasureText(text) > w)
                        text = d.ToString("MMM");
                    return text;
                };


            }
            else if (info.Width / totalSpan.TotalDays * 365 >= minColumnWidth)
            {
                // Moves to 1 January of the next year.
                computeNextStepDate = (d) => d.AddDays(1 - d.DayOfYear).AddYears(1);
                getStepText = (d, w) => $"{d.Year}";
            }


            if (computeNextStepDate != null)
            {
                var step = StartDateTime;
                while (step < EndDateTime)
                {
                    var pxStep = GetTimeX(step, info);
                    canvas.DrawLine(pxStep, 0, pxStep, info.Height, PaintLine);


                    var oldDate = step;

                    step = computeNextStepDate(step);

                    if (drawText && getStepText != null)
                    {
                        var pxNextStep = GetTimeX(step, info);
                        // Clamping to the surface width lets the last, partial column still get a
                        // label width.
                        if (pxNextStep > info.Width)
                            pxNextStep = info.Width;

                        // The text margin is taken off both sides of the column.
                        var pxWidth = pxNextStep - pxStep - 2 * _pxTextMargin;

                        var text = getStepText(oldDate, pxWidth);

                        DrawText(canvas, text, pxStep + _pxTextMargin, info.Height / 2 + _pxTextMargin, _textPaint, pxWidth);
                    }
                }
            }
        }


        protected override void OnContentPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            if (ItemsCount == 0)
                return;

            CalcPixels();


            DrawMatrix(canvas, info, false);
        }

        int GetTimeX(DateTime dt, SKImageInfo info)
        {
            // The time's fraction of the window in minutes, times the width, truncated to whole
            // pixels. For example, 2:30 into a 10-hour window at width 800 gives 200.
            return (int)((dt - StartDateTime).TotalMinutes / (EndDateTime - StartDateTime).TotalMinutes * info.Width);
        }

        protected override double GetContentHeight()
        {
            // This is 0 until the first height check has run.
            return _lastHeight;
        }
    }
}
