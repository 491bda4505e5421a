using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// The calendar of a list: the records of the list's object are placed by the dates of its
    /// schedule binding, in a day, week or month view (<see cref="FastCalendar"/>) or as a Gantt
    /// chart (<see cref="GanttView"/>). Work-time-only shows the binding's working hours of a day
    /// or a week.
    /// </summary>
    public class ScheduleBox : ContentView, IDisposable
    {
        private readonly MobileHost _mh;
        private readonly bool _isSmallScreen;
        private readonly ObjectListViewModel _vm;
        private readonly ViewSettings _viewSettings;
        private readonly ScheduleBinding _binding;
        private readonly List<IDisposable> _stickers = new List<IDisposable>();
        private readonly BehaviorSubject<ScheduleViewType> _whenViewTypeChanged;
        private readonly BehaviorSubject<bool> _whenIsGanttChartChanged = new BehaviorSubject<bool>(false);
        private readonly BehaviorSubject<bool> _whenWorkTimeOnlyChanged = new BehaviorSubject<bool>(false);
        private CalendarBaseView _view;
        private List<CalendarItem> _items = new List<CalendarItem>();
        private bool _isDisposed;

        public ScheduleBox(MobileHost mh, bool isSmallScreen, ObjectListViewModel vm, ViewSettings viewSettings = null)
        {
            _mh = mh;
            _isSmallScreen = isSmallScreen;
            _vm = vm;
            _viewSettings = viewSettings;
            _binding = vm?.SelectedObject?.MobileObject?.GetScheduleBinding(ScheduleBinding.DefaultId);
            // The list keeps the calendar's state (ScheduleState), so a box built again (after the
            // list view, or on return to the page) shows what the last one showed.
            var state = vm?.ScheduleState;
            _whenViewTypeChanged = new BehaviorSubject<ScheduleViewType>(state != null && state.ViewType != ScheduleViewType.Auto ? state.ViewType : isSmallScreen ? ScheduleViewType.Day : ScheduleViewType.Week);
            _whenIsGanttChartChanged.OnNext(state?.IsGanttChart ?? false);
            _whenWorkTimeOnlyChanged.OnNext(state?.WorkTimeOnly ?? false);
            HourHeight = ParseInt(_binding?.HourHeight?.Value, 60);
            TimeScaleInterval = ParseInt(_binding?.TimeScaleInterval?.Value, 30);
            SelectedDateTimeInterval = GetInterval(ViewType, state?.SelectedDateTimeIntervalStart ?? DateTime.Today);
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            CreateView();
            FillData();
            // The list sets its data loader after the box is built, and a new one on each reload.
            if (vm != null)
                Stick(vm.SubscribeToPropertyChanged(nameof(ObjectListViewModel.CurrentDataLoader), FillData));
        }

        public Color BackgroundAppointmentBrush { get; set; } = Color.FromRgb(0xDD, 0xEB, 0xF7);

        public int HourHeight { get; set; }

        public int TimeScaleInterval { get; set; }

        /// <summary>
        /// Moves appointments by touch; a schedule without a binding to write to has none.
        /// </summary>
        public ScheduleTouchManipulation TouchManipulation { get; set; }

        public ViewItem ViewItem => _vm?.ViewItem;

        public DateTimeInterval SelectedDateTimeInterval { get; private set; }

        public IObservable<ScheduleViewType> WhenViewTypeChanged => _whenViewTypeChanged.DistinctUntilChanged();

        public IObservable<bool> WhenIsGanttChartChanged => _whenIsGanttChartChanged.DistinctUntilChanged();

        public IObservable<bool> WhenWorkTimeOnlyChanged => _whenWorkTimeOnlyChanged.DistinctUntilChanged();

        public ScheduleViewType ViewType
        {
            get => _whenViewTypeChanged.Value;
            set
            {
                if (value == ScheduleViewType.Auto)
                    value = _isSmallScreen ? ScheduleViewType.Day : ScheduleViewType.Week;
                if (ViewType == value)
                    return;
                _whenViewTypeChanged.OnNext(value);
                // The new view holds today when it is in view, else the first day shown.
                var today = DateTime.Today;
                SelectedDateTimeInterval = GetInterval(value, SelectedDateTimeInterval.IsIntersecting(today, today.AddDays(1)) ? today : SelectedDateTimeInterval.Start);
                SaveState();
                CreateView();
            }
        }

        public bool IsGanttChart
        {
            get => _whenIsGanttChartChanged.Value;
            set
            {
                if (IsGanttChart == value)
                    return;
                _whenIsGanttChartChanged.OnNext(value);
                SaveState();
                CreateView();
            }
        }

        /// <summary>
        /// Working hours can only be narrowed to in a day or a week, not in a month or a chart.
        /// </summary>
        public bool IsAllowedWorkTimeOnly => !IsGanttChart && ViewType != ScheduleViewType.Month;

        public bool WorkTimeOnly
        {
            get => _whenWorkTimeOnlyChanged.Value;
            set
            {
                if (WorkTimeOnly == value)
                    return;
                _whenWorkTimeOnlyChanged.OnNext(value);
                SaveState();
                ApplyTimeRange();
            }
        }

        private void SaveState()
        {
            if (_vm != null)
                _vm.ScheduleState = new ObjectListViewModel.ScheduleStateData
                {
                    ViewType = ViewType, IsGanttChart = IsGanttChart, WorkTimeOnly = WorkTimeOnly,
                    SelectedDateTimeIntervalStart = SelectedDateTimeInterval.Start, SelectedDateTimeIntervalEnd = SelectedDateTimeInterval.End,
                };
        }

        /// <summary>
        /// The first day and the day after the last one of the view that holds the date.
        /// </summary>
        public static DateTimeInterval GetInterval(ScheduleViewType viewType, DateTime date)
        {
            date = date.Date;
            switch (viewType)
            {
                case ScheduleViewType.Month:
                    var first = new DateTime(date.Year, date.Month, 1);
                    return new DateTimeInterval(first, first.AddMonths(1));
                case ScheduleViewType.Week:
                    var monday = date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
                    return new DateTimeInterval(monday, monday.AddDays(7));
                default:
                    return new DateTimeInterval(date, date.AddDays(1));
            }
        }

        /// <summary>
        /// Reads the list's records and places those with valid dates in the current view.
        /// </summary>
        public async void FillData()
        {
            try
            {
                await FillDataAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _mh?.Task.ShowException(ex);
            }
        }

        public async Task FillDataAsync()
        {
            var loader = _vm?.CurrentDataLoader;
            if (_binding == null || loader == null)
                return;
            await loader.Items.LoadAllAsync().ConfigureAwait(false);
            var items = new List<CalendarItem>();
            foreach (var di in loader.Items.ToList())
            {
                var ci = await CalendarItem.CreateAsync(_binding, di).ConfigureAwait(false);
                if (ci.IsValid)
                    items.Add(ci);
            }

            items.Sort();
            _items = items;
            await SmartDispatcher.RunAsync(FillView).ConfigureAwait(false);
        }

        public void OnTapAction(CalendarItem ci)
        {
            ViewItem.CreateAppointmentCommand(this, ci)?.Execute(null);
        }

        public void OnRightTapAction(CalendarItem ci)
        {
            _mh.Task.ShowMenu(ci.DataItem, null);
        }

        public void Stick(IDisposable subscription) => _stickers.Add(subscription);

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            foreach (var s in _stickers)
                s.Dispose();
            _stickers.Clear();
            Content = null;
        }

        private void CreateView()
        {
            if (IsGanttChart)
            {
                _view = new GanttView(this);
            }
            else
            {
                _view = new FastCalendar(this, _binding, _vm);
            }

            ApplyTimeRange();
            Content = _view;
            FillView();
        }

        private void ApplyTimeRange()
        {
            if (_view is GanttView gv)
            {
                // The chart's bars span the selected days.
                gv.StartDateTime = SelectedDateTimeInterval.Start;
                gv.EndDateTime = SelectedDateTimeInterval.End;
            }
            if (!(_view is FastCalendar fc))
                return;
            fc.StartDate = SelectedDateTimeInterval.Start;
            fc.NumberOfDays = (int)(SelectedDateTimeInterval.End - SelectedDateTimeInterval.Start).TotalDays;
            // A day's width from the binding makes a wide view scroll; none fits the days in.
            fc.SlotWidth = ParseInt(_binding?.SlotWidth?.Value, 0);
            var workStart = ParseTime(_binding?.WorkStartTime?.Value);
            var workEnd = ParseTime(_binding?.WorkEndTime?.Value);
            if (WorkTimeOnly && IsAllowedWorkTimeOnly && workStart != null && workEnd != null)
            {
                fc.StartTime = workStart.Value;
                fc.EndTime = workEnd.Value;
            }
            else
            {
                fc.StartTime = TimeSpan.Zero;
                fc.EndTime = TimeSpan.FromHours(24);
            }
        }

        private void FillView()
        {
            var interval = SelectedDateTimeInterval;
            var visible = _items.Where(i => i.Start < interval.End && i.End >= interval.Start).ToList();
            switch (_view)
            {
                case FastCalendar fc:
                    fc.Fill(visible);
                    break;
                case GanttView gv:
                    gv.Fill(visible);
                    break;
            }
        }

        private static int ParseInt(string value, int defaultValue) =>
            int.TryParse(value, out var r) && r > 0 ? r : defaultValue;

        private static TimeSpan? ParseTime(string value) =>
            TimeSpan.TryParse(value, out var r) ? r : (TimeSpan?)null;
    }

    public static class ScheduleViewItemExtensions
    {
        /// <summary>
        /// The command an appointment runs when tapped: it opens the appointment's record.
        /// </summary>
        public static ICommand CreateAppointmentCommand(this ViewItem viewItem, ScheduleBox scheduleBox, CalendarItem calendarItem)
        {
            var di = calendarItem.DataItem;
            return DelegateCommand.Create(_ => di.MobileHost.Task.NavigateToDataItem(di, null, null, null, null, null));
        }
    }
}
