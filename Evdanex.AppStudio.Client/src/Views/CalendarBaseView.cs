/*
 * Abstract Xamarin.Forms calendar view built from four SkiaSharp canvases arranged in a two-by-two
 * grid: a corner, a column header in a horizontal scroll view, a row header in a vertical scroll
 * view, and a content canvas layered between a background-items grid and an items grid. The three
 * scroll views are registered with a ScrollSynchronizer under their roles. Subclasses supply the
 * content height, the header and content painting, and the mapping from a point to a time. The
 * base view routes every paint through one wrapper and batches sizing through a 100 ms aggregator.
 * It also turns touches on the content canvas into a selected interval that is published on
 * release or cancel. Item views are created lazily by ItemBase and are removed only when a caller
 * has asked for items to be repainted.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using TouchTracking;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public abstract class CalendarBaseView : ContentView
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Signature of the per-area paint callbacks that OnPaintSurface wraps.
        /// </summary>
        private delegate void PaintSurfaceDelegate(SKCanvas canvas, SKImageInfo info);

        /// <summary>
        /// Null means nothing is selected; a cancelled touch sets it to null.
        /// </summary>
        DateTimeInterval _selectedDateTimeInterval;
        /// <summary>
        /// Emits only when a touch is released or cancelled, not on every change to
        /// SelectedDateTimeInterval.
        /// </summary>
        readonly Subject<DateTimeInterval> _whenSelectedDateTimeIntervalChanged = new Subject<DateTimeInterval>();

        public ScheduleBox ScheduleBox { get; }

        /// <summary>
        /// Chains to the private constructor first so the canvases exist before the
        /// SelectedDateTimeInterval setter calls _cvContent.InvalidateSurface.
        /// </summary>
        protected CalendarBaseView(ScheduleBox scheduleBox) : this()
        {
            ScheduleBox = scheduleBox;
            TimeScaleInterval = scheduleBox.TimeScaleInterval;
            SelectedDateTimeInterval = scheduleBox.SelectedDateTimeInterval;

            // The command is built per item on each call, from the ScheduleBox's view item.
            CreateAppointmentCommand = vm => ScheduleBox.ViewItem.CreateAppointmentCommand(ScheduleBox, vm);
        }

        /// <summary>
        /// Length in minutes of the interval that a single tap selects.
        /// </summary>
        public int TimeScaleInterval { get; private set; } = 30;
        
        /// <summary>
        /// Unscaled units; OnInvalidateView multiplies this and RowHeaderWidth by
        /// ViewBuilder.Scale.
        /// </summary>
        protected int ColumnHeaderHeight { get; set; } = 60;

        readonly SmartGrid _gContent;
        readonly DelayedTaskAggregator _dtaInvalidateView;
        readonly DelayedTaskAggregator _dtaInvalidateBackground;
        readonly SmartGrid _gColumnHeader;
        readonly SmartGrid _gRowHeader;
        /// <summary>
        /// Zero means no explicit width, so the content fills the visible area.
        /// </summary>
        double _contentWidthRequest = 0;

        readonly ScrollView _svContent;
        readonly ScrollView _svColumnHeader;
        readonly ScrollSynchronizer _scrollSynchronizer = new ScrollSynchronizer();

        int _slotWidth;
        protected int RowHeaderWidth { get; set; }

        public string ItemViewName { get; set; } = DefaultItemViewName;
        public const string DefaultItemViewName = "System.ScheduleAppointment";

        /// <summary>
        /// Children of _gContent draw in order, so background items sit under the content canvas
        /// and regular items sit above it.
        /// </summary>
        readonly SmartGrid _gContentBackgroundItems = new SmartGrid();
        readonly SmartGrid _gContentItems = new SmartGrid();

        /// <summary>
        /// When set, every item view goes here instead of into the built-in grids.
        /// </summary>
        Layout<View> _itemsPanel;

        /// <summary>
        /// Starts true so the first InvalidateItems clears any items.
        /// </summary>
        bool _repaintItems = true;

        internal static readonly double HeaderSize = 40 * ViewBuilder.Scale;
        internal static readonly double AppointmentSize = 40 * ViewBuilder.Scale;

        private CalendarBaseView()
        {
            SmartGrid layout = new SmartGrid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Canvases start at 1x1; OnInvalidateView and ConfigureContentWidth give them their
            // real sizes.
            _cvCorner = new SKCanvasView { HeightRequest = 1, WidthRequest = 1 };
            _cvCorner.PaintSurface += (s, args) => OnPaintSurface(args, OnCornerPaintSurface);
            layout.Children.Add(_cvCorner);

            _cvColumnHeader = new SKCanvasView { HeightRequest = 1, WidthRequest = 1 };
            _cvColumnHeader.PaintSurface += (s, args) => OnPaintSurface(args, OnColumnHeaderPaintSurface);
            _gColumnHeader = new SmartGrid { Content = _cvColumnHeader };
            // ConfigureContentWidth switches this to horizontal scrolling when the content is
            // wider than the visible area.
            _svColumnHeader = new ScrollView {Content = _gColumnHeader, Orientation = ScrollOrientation.Neither, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
            layout.Add(_svColumnHeader, 0, 1, 1, 1);

            _cvRowHeader = new SKCanvasView {HeightRequest = 1, WidthRequest = 1};
            _cvRowHeader.PaintSurface += (s, args) => OnPaintSurface(args, OnRowHeaderPaintSurface);
            _gRowHeader = new SmartGrid { Content = _cvRowHeader, VerticalOptions = LayoutOptions.Start };
            ScrollView svRowHeader = new ScrollView { Content = _gRowHeader, Orientation = ScrollOrientation.Vertical, VerticalScrollBarVisibility = ScrollBarVisibility.Never };
            layout.Add(svRowHeader, 1, 0, 1, 1);

            _cvContent = new SKCanvasView { HeightRequest = 1, WidthRequest = 1};
            _cvContent.PaintSurface += (s, args) => OnPaintSurface(args, OnContentPaintSurface);

            _cvContent.Touch += _cvContent_Touch;
            _cvContent.EnableTouchEvents = true;

            _gContent = new SmartGrid { VerticalOptions = LayoutOptions.Start };
            _gContent.Children.Add(_gContentBackgroundItems);
            _gContent.Children.Add(_cvContent);
            _gContent.Children.Add(_gContentItems);
            
            _svContent = new ScrollView { Content = _gContent, Orientation = ScrollOrientation.Vertical };
            layout.Add(_svContent, 1, 1, 1, 1);

            // ContentWidthRequest is still 0 here, so this puts both areas in fill mode.
            ConfigureContentWidth();

            _scrollSynchronizer.RegisterScrollView(_svColumnHeader, ScrollSynchronizerType.ColumnHeader);
            _scrollSynchronizer.RegisterScrollView(svRowHeader, ScrollSynchronizerType.RowHeader);
            _scrollSynchronizer.RegisterScrollView(_svContent, ScrollSynchronizerType.Content);

            // It sizes views and moves the items' views, so it runs on the UI thread.
            _dtaInvalidateView = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), OnInvalidateView, true);
            // Requests the first sizing pass, so the canvases get their real heights without a
            // caller.
            _dtaInvalidateView.Execute(false);

            Content = layout;
            SizeChanged += OnSizeChanged;
            // The items are placed by the content canvas's width, which the header sizes change
            // after this view has its size.
            _cvContent.SizeChanged += OnSizeChanged;

            // Repaints the content canvas about once a minute so time-dependent drawing stays
            // current; the callback requests itself again to keep the cycle going.
            _dtaInvalidateBackground = new DelayedTaskAggregator(TimeSpan.FromMinutes(1), () =>
            {
                _cvContent.InvalidateSurface();
                _dtaInvalidateBackground?.Execute(false);
            });
            _dtaInvalidateBackground.Execute(false);
        }

        /// <summary>
        /// Refreshes only the time scale from the ScheduleBox; overrides can pick up more settings.
        /// </summary>
        public virtual void ScheduleBoxUpdate()
        {
            TimeScaleInterval = ScheduleBox.TimeScaleInterval;
        }

        public int SlotWidth
        {
            get { return _slotWidth; }
            set
            {
                // Stops OnSlotWidthChanged from running when the same width is assigned again.
                if (_slotWidth == value) return;
                _slotWidth = value;
                OnSlotWidthChanged();
            }
        }

        protected virtual void OnSlotWidthChanged()
        {
        }

        /// <summary>
        /// Example: Width 400, RowHeaderWidth 50 and Scale 2 give 300; the result is clamped at 0,
        /// for instance before layout.
        /// </summary>
        protected double VisibleContentWidth => Math.Max(0, Width - RowHeaderWidth * ViewBuilder.Scale);

        public IObservable<DateTimeInterval> WhenSelectedDateTimeIntervalChanged => _whenSelectedDateTimeIntervalChanged;

        public DateTimeInterval SelectedDateTimeInterval
        {
            get { return _selectedDateTimeInterval; }
            private set
            {
                // Skips the repaint when the same value is assigned again.
                if (_selectedDateTimeInterval == value) return;
                _selectedDateTimeInterval = value;
                _cvContent.InvalidateSurface();
            }
        }

        /// <summary>
        /// The width actually laid out, unlike ContentWidthRequest, which is only a request.
        /// </summary>
        protected double ContentWidth => _cvContent.Width;

        public double ContentWidthRequest
        {
            get { return _contentWidthRequest; }
            // A change switches the scroll mode and rebuilds the items, because their positions
            // depend on the content width.
            set
            {
                if (_contentWidthRequest == value) return;
                _contentWidthRequest = value;
                ConfigureContentWidth();
                InvalidateView(repaintItems: true);
            }
        }

        /// <summary>
        /// Picks one of two modes. With a request of 0 or one that fits (for example 280 with 300
        /// visible), the content and column header fill the width, and -1 clears any earlier width
        /// request. With a wider request (for example 500), both get exactly that width and scroll
        /// horizontally, so header columns stay aligned with the content.
        /// </summary>
        void ConfigureContentWidth()
        {
            double cr = ContentWidthRequest;
            if (cr == 0 || cr <= VisibleContentWidth)
            {
                _svContent.Orientation = ScrollOrientation.Vertical;
                _gContent.HorizontalOptions = LayoutOptions.Fill;
                _gContent.WidthRequest = -1;
                _cvContent.WidthRequest = -1;

                _svColumnHeader.Orientation = ScrollOrientation.Neither;
                _gColumnHeader.HorizontalOptions = LayoutOptions.Fill;
                _gColumnHeader.WidthRequest = -1;
                _cvColumnHeader.WidthRequest = -1;
            }
            else
            {
                _svContent.Orientation = ScrollOrientation.Both;
                _gContent.HorizontalOptions = LayoutOptions.Start;
                _gContent.WidthRequest = cr;
                _cvContent.WidthRequest = cr;

                _svColumnHeader.Orientation = ScrollOrientation.Horizontal;
                _gColumnHeader.HorizontalOptions = LayoutOptions.Start;
                _gColumnHeader.WidthRequest = cr;
                _cvColumnHeader.WidthRequest = cr;
            }

            _cvContent.InvalidateSurface();
            _cvColumnHeader.InvalidateSurface();
        }
        
        /// <summary>
        /// Shared by every instance and created once in the static constructor.
        /// </summary>
        static readonly SKPaint PaintSelection;
        static readonly SKPaint PaintLineTimePast;
        static readonly SKPaint PaintLineTime;
        /// <summary>
        /// True from a press that landed on a time until that touch is released or cancelled.
        /// </summary>
        bool _duringTouch;

        readonly SKCanvasView _cvColumnHeader;
        readonly SKCanvasView _cvContent;
        readonly SKCanvasView _cvRowHeader;
        readonly SKCanvasView _cvCorner;

        static CalendarBaseView()
        {
            // Thin dashed stroke, 10 on and 10 off, for the past part of the time line.
            PaintLineTimePast = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = Color.Red.ToSKColor(),
                StrokeWidth = 1,
                StrokeCap = SKStrokeCap.Round,
                PathEffect = SKPathEffect.CreateDash(new[] { 10.0f, 10.0f }, 20)
            };

            // Solid 3-pixel stroke for the rest of the time line.
            PaintLineTime = new SKPaint()
            {
                Style = SKPaintStyle.StrokeAndFill,
                Color = Color.Red.ToSKColor(),
                StrokeWidth = 3
            };

            Color selection = new MobileSolidColorBrush("#FFC4E4ED").GetColor();
            // Alpha 0x55 makes the selection translucent, so the content shows through it.
            PaintSelection = new SKPaint
            {
                Style = SKPaintStyle.StrokeAndFill,
                Color = selection.ToSKColor().WithAlpha(0x55),
                StrokeWidth = 2
            };
        }

        /// <summary>
        /// Clears the surface before each paint. Any exception from the callback is caught and
        /// discarded, leaving the area blank or partly drawn.
        /// </summary>
        void OnPaintSurface(SKPaintSurfaceEventArgs args, PaintSurfaceDelegate action)
        {
            var info = args.Info;
            var canvas = args.Surface.Canvas;

            canvas.Clear();
            try
            {
                action(canvas, info);
            }
            catch { }
        }

        /// <summary>
        /// Handles size changes of both this view and the content canvas, since visible width and
        /// item placement depend on both.
        /// </summary>
        void OnSizeChanged(object sender, EventArgs e)
        {
            ConfigureContentWidth();
            InvalidateItems();
        }

        protected SmartGrid SmartGridColumnHeader => _gColumnHeader;
        protected SmartGrid SmartGridContent => _gContent;

        /// <summary>
        /// The flag only ever turns on here and is reset only by ClearItemsGridIfNeeded. Several
        /// calls before the aggregator runs therefore share one pass, and one request for an item
        /// repaint is enough.
        /// </summary>
        protected void InvalidateView(bool repaintItems = false)
        {
            if (repaintItems)
                _repaintItems = true;

            _dtaInvalidateView.Execute(false);
        }

        /// <summary>
        /// Row header and content get the same height from GetContentHeight so that they scroll in
        /// step. The corner takes the row-header width and the column-header height. All four
        /// canvases repaint, and then the items are laid out again.
        /// </summary>
        void OnInvalidateView()
        {
            double headerHeight = ColumnHeaderHeight * ViewBuilder.Scale;
            double rowWidth = RowHeaderWidth * ViewBuilder.Scale;
            double contentHeight = GetContentHeight();

            _cvCorner.WidthRequest = rowWidth;
            _cvCorner.HeightRequest = headerHeight;

            _cvColumnHeader.HeightRequest = headerHeight;

            _gRowHeader.HeightRequest = contentHeight;
            _cvRowHeader.HeightRequest = contentHeight;
            _cvRowHeader.WidthRequest = rowWidth;

            _gContent.HeightRequest = contentHeight;
            _cvContent.HeightRequest = contentHeight;

            _cvCorner.InvalidateSurface();
            _cvColumnHeader.InvalidateSurface();
            _cvRowHeader.InvalidateSurface();
            _cvContent.InvalidateSurface();

            InvalidateItems();
        }

        /// <summary>
        /// Builds the command for one item; CreateItemView assigns it to an ActionBox's Command.
        /// </summary>
        public delegate ICommand CreateAppointmentCommandDelegate(CalendarItem vm);

        public CreateAppointmentCommandDelegate CreateAppointmentCommand { get; }

        /// <summary>
        /// Sve slike se ovde stavljaju. Razlog za ovakav nacin je taj da se u buducnosti, kad bude moguce, primeni virutalizcija.
        /// </summary>
        /// <param name="itemsPanel">panel koji ce primiti slike</param>
        protected void RegisterItemsPanel(Layout<View> itemsPanel)
        {
            // The panel is placed inside _gContentItems, and from then on InsertToPanel sends
            // background items to it as well.
            _itemsPanel = itemsPanel;
            _gContentItems.Children.Add(itemsPanel);
        }

        /// <summary>
        /// Chooses one of three containers. A background item gets a plain grid with the item's
        /// opacity. When TouchManipulation is null, an item gets a tappable ActionBox. Otherwise it
        /// gets a grid whose BindingContext is a ScheduleTouchItem, which GetTouchItems finds. All
        /// use Start alignment so that SetPosition can place them by margin.
        /// </summary>
        View CreateItemView(CalendarItem ci)
        {
            DynamicView dynamicDetailView = CreateAppointmentDynamicView(ci);

            View result;

            if (ci.IsBackground)
            {
                SmartGrid bgContainer = SmartGrid.Create(null, dynamicDetailView);
                bgContainer.BackgroundColor = ScheduleBox.BackgroundAppointmentBrush;
                bgContainer.HorizontalOptions = LayoutOptions.Start;
                bgContainer.VerticalOptions = LayoutOptions.Start;
                bgContainer.Opacity = ci.Opacity;
                result = bgContainer;
            }
            else if (ScheduleBox.TouchManipulation == null)
            {
                ActionBox aContainer = new ActionBox { Content = dynamicDetailView, BackgroundColor = ScheduleBox.BackgroundAppointmentBrush, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
                if (CreateAppointmentCommand != null)
                {
                    aContainer.Command = CreateAppointmentCommand(ci);
                }
                result = aContainer;
            }
            else
            {
                SmartGrid tsContainer = new SmartGrid { BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
                // A single column, so the two-argument SetPosition can size it to the item width.
                tsContainer.ColumnDefinitions.Add(new ColumnDefinition{ Width = GridLength.Star});
                SmartGrid editableLayer = SmartGrid.Create(null, dynamicDetailView);
                editableLayer.BackgroundColor = ScheduleBox.BackgroundAppointmentBrush;
                ScheduleTouchItem sti = new ScheduleTouchItem(ScheduleBox, ci, editableLayer);
                tsContainer.BindingContext = sti;
                tsContainer.Content = editableLayer;
                result = tsContainer;
            }

            // Inserted at once so the view has a parent before SetPosition sizes it.
            InsertToPanel(ci, result);

            return result;
        }

        private void InsertToPanel(CalendarItem vm, View v)
        {
            Log.Info($"CreateItemView insert (panel: {_itemsPanel != null})");
            // Background items get their own grid under the canvas only when no panel is
            // registered.
            if (vm.IsBackground && _itemsPanel == null)
                _gContentBackgroundItems.Children.Add(v);
            else
                (_itemsPanel ?? _gContentItems).Children.Add(v);
        }

        /// <summary>
        /// Looks up the detail view by ItemViewName and falls back to DefaultItemViewName when the
        /// first lookup returns null.
        /// </summary>
        async Task<MobileObjectView> GetViewAsync(DataItem di)
        {
            var viewObj = await di.GetViewAsync(MobileObjectViewType.Detail, ItemViewName, null);
            if (viewObj == null)
            {
                viewObj = await di.GetViewAsync(MobileObjectViewType.Detail, DefaultItemViewName, null);
            }

            return viewObj;
        }

        /// <summary>
        /// Returns an empty DynamicView at once; its name and data item are filled in later on the
        /// UI thread.
        /// </summary>
        private DynamicView CreateAppointmentDynamicView(CalendarItem vm)
        {
            var result = new DynamicView
            {
                ViewType = MobileObjectViewType.Detail
            };

            var di = vm.DataItem;
            // Using detached task because in every case we must make UI update
            SmartDispatcher.RunDetachedTask(async () =>
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so the
                // assignments are sent back through BeginInvoke.
                var view = await GetViewAsync(di).ConfigureAwait(false);
                // A null result from both lookups still yields the default view name.
                var viewName = view?.Name ?? DefaultItemViewName;
                SmartDispatcher.BeginInvoke(() =>
                {
                    result.ViewName = viewName;
                    result.DataItem = di;
                });
            });

            return result;
        }

        void ClearItemsGridIfNeeded()
        {
            if (!_repaintItems)
                return;

            // Reset before clearing, so one repaint request clears the items only once. Cleared
            // views are put back by ItemBase.GetViewSafe when next positioned.
            _repaintItems = false;
            Log.Info($"ClearItemsGridIfNeeded (panel: {_itemsPanel != null})");
            if (_itemsPanel != null)
                _itemsPanel.Children.Clear();
            else
            {
                _gContentBackgroundItems.Children.Clear();
                _gContentItems.Children.Clear();
            }
        }

        /// <summary>
        /// Called from OnInvalidateView and OnSizeChanged; overrides lay out the items.
        /// </summary>
        protected virtual void InvalidateItems()
        {
            ClearItemsGridIfNeeded();
        }

        /// <summary>
        /// Used as the height of both the row header and the content.
        /// </summary>
        protected abstract double GetContentHeight();

        protected abstract void OnColumnHeaderPaintSurface(SKCanvas canvas, SKImageInfo info);
        protected virtual void OnRowHeaderPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
        }

        protected virtual void OnCornerPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
        }

        protected abstract void OnContentPaintSurface(SKCanvas canvas, SKImageInfo info);

        #region Utility methods

        /// <summary>
        /// Draws left-aligned text with y as the baseline, as in SkiaSharp; nothing is drawn when
        /// the width limit is 0 or less.
        /// </summary>
        protected static void DrawText(SKCanvas canvas, string text, float x, float y, SKPaint paint, int textMaxWidth)
        {
            if (textMaxWidth <= 0)
                return;

            // Limit size of text
            float textWidth = paint.MeasureText(text);
            if (textWidth > textMaxWidth)
            {
                var font = paint.Font;
                paint = paint.Clone();
                // The text size is scaled down in proportion. For example, 120 px of text with a
                // 60 px limit halves the font size. The clone keeps the shared paint unchanged.
                paint.Font.Size = font.Size * textMaxWidth / textWidth;
                paint.Font.Embolden = font.Embolden;
            }
            canvas.DrawText(text, x, y, SKTextAlign.Left, paint.Font, paint);
        }

        protected static void DrawSelection(SKCanvas canvas, float x, float y, float w, float h)
        {
            // Rounded rectangle with 8-pixel corner radii, filled with the translucent selection
            // paint.
            canvas.DrawRoundRect(x, y, w, h, 8, 8, PaintSelection);
        }

        /// <summary>
        /// Draws a dashed segment from (x, y), then a solid segment continuing from its end.
        /// Example: x 0, y 100, dxPast 200 and dx 300 with no vertical change give a dashed 0–200
        /// and a solid 200–500.
        /// </summary>
        protected static void DrawTimeLine(SKCanvas canvas, float x, float y, float dxPast, float dyPast, float dx, float dy)
        {
            canvas.DrawLine(x, y, x + dxPast, y + dyPast, PaintLineTimePast);
            canvas.DrawLine(x + dxPast, y + dyPast, x + dxPast + dx, y + dyPast + dy, PaintLineTime);
        }

        /// <summary>
        /// Null means the point is not on a time slot, and the touch handler then ignores the
        /// press.
        /// </summary>
        protected abstract DateTime? GetDateTimeFromPoint(SKPoint p);

        /// <summary>
        /// A press on a slot selects one interval, for example 10:00–10:30 with a 30-minute scale.
        /// Dragging to 11:00 extends it to 10:00–11:30, while dragging back to 9:00 gives an end of
        /// 9:30, which is not after 10:00, so nothing changes. Release publishes the current
        /// selection whether or not a press started one; cancel clears it and publishes null.
        /// </summary>
        private void _cvContent_Touch(object sender, SKTouchEventArgs e)
        {
            switch(e.ActionType)
            {
                case SKTouchAction.Pressed:
                    var dt = GetDateTimeFromPoint(e.Location);
                    if (dt != null)
                    {
                        var end = dt.Value + TimeSpan.FromMinutes(TimeScaleInterval);
                        SelectedDateTimeInterval = new DateTimeInterval(dt.Value, end);
                        e.Handled = true;
                        _duringTouch = true;
                    }
                    break;
                case SKTouchAction.Entered:
                case SKTouchAction.Moved:
                case SKTouchAction.Released:
                case SKTouchAction.Exited:
                    if (_duringTouch)
                    {
                        e.Handled = true;

                        dt = GetDateTimeFromPoint(e.Location);
                        var dti = SelectedDateTimeInterval;

                        if (dt != null && dti != null)
                        {
                            var end = dt.Value + TimeSpan.FromMinutes(TimeScaleInterval);
                            // Keeps the end after the fixed start, so the interval never becomes
                            // empty or inverted.
                            if (end > dti.Start)
                            {
                                SelectedDateTimeInterval = new DateTimeInterval(dti.Start, end);
                            }
                        }
                    }
                    if (e.ActionType == SKTouchAction.Released)
                    {
                        _duringTouch = false;
                        _whenSelectedDateTimeIntervalChanged.OnNext(SelectedDateTimeInterval);
                    }
                    break;
                case SKTouchAction.Cancelled:
                    if (_duringTouch)
                    {
                        e.Handled = true;
                        SelectedDateTimeInterval = null;
                        _whenSelectedDateTimeIntervalChanged.OnNext(SelectedDateTimeInterval);
                    }
                    _duringTouch = false;
                    break;
            }
        }

        #endregion // Utility methods

        #region Touch manipulation

        /// <summary>
        /// Attaches the effect to the items grid so that gestures over item views reach it.
        /// </summary>
        protected void RegisterTouchEffect(TouchEffect touch)
        {
            _gContentItems.Effects.Add(touch);
        }

        /// <summary>
        /// Hit-tests the direct children of the items grid by their bounds in that grid's
        /// coordinates. It returns those bound to an ITouchItem in child order, or an empty array.
        /// </summary>
        public ITouchItem[] GetTouchItems(Point point)
        {
            var ret = new List<ITouchItem>();
            foreach(var ch in _gContentItems.Children)
            {
                if (ch.Bounds.Contains(point) && ch.BindingContext is ITouchItem ti)
                    ret.Add(ti);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Ties a CalendarItem to a view that is created on first positioning and reused
        /// afterwards.
        /// </summary>
        public class ItemBase
        {
            public CalendarItem ViewModel { get; }

            public ItemBase(CalendarItem vm)
            {
                ViewModel = vm;
            }

            View View { get; set; }

            /// <summary>
            /// Does nothing before the view exists; the next SetPosition makes it visible again.
            /// </summary>
            public void Hide()
            {
                View v = View;
                if (v != null)
                    v.IsVisible = false;
            }

            public void SetSemitransparent(bool value)
            {
                View v = View;
                if (v != null)
                    v.Opacity = value ? 0.3 : 1.0;
            }

            /// <summary>
            /// Places the view by a top-left margin inside its Start-aligned container. For a
            /// one-row, one-column grid, the definitions are also fixed so its content gets exactly
            /// w by h.
            /// </summary>
            public void SetPosition(CalendarBaseView cv, double x, double y, double w, double h)
            {
                View vi = GetViewSafe(cv);
                vi.Margin = new Thickness(x, y, 0, 0);
                vi.WidthRequest = w;
                vi.HeightRequest = h;

                var sg = vi as SmartGrid;
                if (sg != null && sg.ColumnDefinitions.Count == 1 && sg.RowDefinitions.Count == 1)
                {
                    sg.ColumnDefinitions[0].Width = new GridLength(w);
                    sg.RowDefinitions[0].Height = new GridLength(h);
                }
            }

            /// <summary>
            /// Creates the view on first use. It re-inserts the view if a clear has detached it,
            /// and undoes Hide by making it visible.
            /// </summary>
            View GetViewSafe(CalendarBaseView cv)
            {
                View v = View;
                if (v == null)
                    View = v = cv.CreateItemView(ViewModel);

                // During paint, view can be removed from all panels to simulate invalidate view. If we try to make changes
                // during this removal, in that case our view becomes orphan.
                if (v.Parent == null)
                {
                    Log.Info("SetPosition - repair parent");
                    cv.InsertToPanel(ViewModel, v);
                }
                v.IsVisible = true;
                return v;
            }

            /// <summary>
            /// Horizontal-only variant: the top margin becomes 0, and the height and row
            /// definitions are left as they are.
            /// </summary>
            public void SetPosition(CalendarBaseView cv, double x, double w)
            {
                View vi = GetViewSafe(cv);
                vi.Margin = new Thickness(x, 0, 0, 0);
                vi.WidthRequest = w;

                var sg = vi as SmartGrid;
                if (sg != null && sg.ColumnDefinitions.Count == 1)
                {
                    sg.ColumnDefinitions[0].Width = new GridLength(w);
                }
            }
        }

        #endregion // Touch manipulation

    }
}
