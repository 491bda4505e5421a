/*
 * Shows calendar items on a grid of days by time of day, and can split each day into columns by
 * the values of a reference property. OnFill cuts items at midnight into one piece per day and
 * gives each piece a split column. InternalOnFill then packs overlapping pieces into side-by-side
 * slots, and OnInvalidateItems turns slot numbers into positions. The SkiaSharp paint handlers
 * draw the grid, the hour and day labels, the current-time line and the selection, and
 * GetDestination maps a point back to a start time and split value. Days with items outside the
 * StartTime–EndTime window get arrow buttons that clear WorkTimeOnly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class FastCalendar : CalendarBaseView<FastCalendar.Item>
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One piece of a calendar item that stays inside a single day. Start and End are clipped
        /// to that day. SlotNo is the piece's column within its overlap group, and SlotsCount is
        /// the group's column count, where 0 means the piece is hidden. DaySplitSlotNo indexes
        /// DaySplitSlotValues.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay(
            "{Start} - {End}, SlotNo={SlotNo}, SlotsCount={SlotsCount}, DaySplitSlotNo={DaySplitSlotNo}")]
        public class Item : ItemBase, IComparable<Item>
        {
            public Item(CalendarItem vm) : base(vm)
            {
            }

            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public int SlotNo { get; set; }
            public int DaySplitSlotNo { get; set; }
            public int SlotsCount { get; set; }

            /// <summary>
            /// Orders pieces by Start and then by End. InternalOnFill sorts with this order, so
            /// that pieces added for later days fall into place among the others.
            /// </summary>
            public int CompareTo(Item other)
            {
                if (Start < other.Start)
                {
                    return -1;
                }
                else if (Start > other.Start)
                {
                    return 1;
                }
                else if (End < other.End)
                {
                    return -1;
                }
                else if (End > other.End)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Supplies the name of the day-split property. When it names none, each day is a single
        /// column.
        /// </summary>
        private readonly ScheduleBinding _scheduleBinding;
        private readonly SmartGrid _dayHeaders;
        /// <summary>
        /// Holds one header view per split column per day, placed in the second row of the column
        /// header.
        /// </summary>
        private readonly SmartGrid _daySplitHeaders;
        /// <summary>
        /// Has a top row for before-hours arrows, a stretching middle row and a bottom row for
        /// after-hours arrows, with one column per day.
        /// </summary>
        private readonly SmartGrid _markersPanel;
        /// <summary>
        /// Holds the day header views in day order, so index 0 is StartDate and SetDayHeader can
        /// address a day by its offset.
        /// </summary>
        private readonly List<DynamicView> _dynamicViewHeaders = new List<DynamicView>();
        /// <summary>
        /// Stored in unscaled units; HourHeightScaled multiplies it by ViewBuilder.Scale.
        /// </summary>
        private int _hourHeight = 60;
        private int _numberOfDays = 7;
        private TimeSpan _startTime = TimeSpan.FromHours(0);
        private TimeSpan _endTime = TimeSpan.FromHours(24);
        /// <summary>
        /// Always holds a date with no time part, because the setter strips the time. Marker dates
        /// and item dates are compared against it.
        /// </summary>
        private DateTime _startDate = DateTime.Today;
        /// <summary>
        /// Set by OnDaySplitPropertyChange to the number of split values, or to 1 when there are
        /// none.
        /// </summary>
        private int _daySplitCount = 1;
        /// <summary>
        /// When false, InternalOnFill ignores the real time of day and stacks each day's pieces one
        /// after another from StartTime, keeping their durations.
        /// </summary>
        public bool UseTimeOfDay { get; set; } = true;

        private DataItemProperty _daySplitProperty;
        private MobileObjectProperty.ReferenceMetadata _daySplitDataReferenceInfo;
        /// <summary>
        /// Subtracted from a split column's width before that width is shared among overlapping
        /// pieces, leaving a free strip at the right of each column.
        /// </summary>
        private const int ItemDayRightMargin = 8;
        private readonly ObjectListViewModel _objectListViewModel;
        /// <summary>
        /// Midnight dates of days with a foreground piece that starts before StartTime. Layout
        /// fills it and InvalidateItems reads it, and every access locks the set itself.
        /// </summary>
        private readonly HashSet<DateTime> _markersBeforeWorkHours = new HashSet<DateTime>();
        /// <summary>
        /// Midnight dates of days with a foreground piece that ends after EndTime, locked the same
        /// way as the before-hours set.
        /// </summary>
        private readonly HashSet<DateTime> _markersAfterWorkHours = new HashSet<DateTime>();

        public FastCalendar(ScheduleBox sb, ScheduleBinding scheduleBinding,
            ObjectListViewModel objectListViewModel)
            : base(sb)
        {
            _scheduleBinding = scheduleBinding;
            _objectListViewModel = objectListViewModel;
            ColumnHeaderHeight = 30;
            RowHeaderWidth = 40;

            // Day headers go in the column header's first row and split headers in its second row.
            _dayHeaders = new SmartGrid();
            ConfigureHeadersGrid();
            SmartGridColumnHeader.Children.Add(_dayHeaders);
            SmartGridColumnHeader.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

            _daySplitHeaders = new SmartGrid
            {
                DefaultRowHeight = GridLength.Auto,
                DefaultColumnWidth = GridLength.Star
            };
            SmartGridColumnHeader.Add(_daySplitHeaders, 1, 0, 1, 1);

            _markersPanel = new SmartGrid();
            _markersPanel.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            _markersPanel.RowDefinitions.Add(new RowDefinition {Height = GridLength.Star});
            _markersPanel.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            SmartGridContent.Children.Add(_markersPanel);

            // Day-split values load asynchronously, so SetViewHeaders runs here without split
            // headers and runs again once the values arrive.
            InitializeDaySplit();

            SetViewHeaders();

            // The setter returns early when the value equals the current one, so a box height of
            // 60 triggers no reconfiguration here.
            HourHeight = ScheduleBox.HourHeight;

            var te = sb.TouchManipulation?.TouchEffect;
            if (te != null)
            {
                RegisterTouchEffect(te);
            }
        }

        /// <summary>
        /// Takes the hour height from the schedule box after each base update. The view is
        /// invalidated only if the value changed.
        /// </summary>
        public override void ScheduleBoxUpdate()
        {
            base.ScheduleBoxUpdate();
            HourHeight = ScheduleBox.HourHeight;
        }

        /// <summary>
        /// Runs only when the binding names a DaySplit property. That property on the filter's
        /// mobile object must be a reference, or InvalidOperationException is thrown. The handler
        /// is subscribed to value changes and then called once to load the current values.
        /// </summary>
        private void InitializeDaySplit()
        {
            if (_scheduleBinding?.DaySplit != null)
            {
                DaySplitSlotPropertyName = _scheduleBinding.DaySplit;
                _daySplitDataReferenceInfo = _objectListViewModel.SelectedObject.Filter.MobileObject
                    .GetProperty(DaySplitSlotPropertyName, true).ReferenceInfo;
                if (_daySplitDataReferenceInfo == null)
                {
                    throw new InvalidOperationException("Property must be a reference");
                }

                _daySplitProperty = _objectListViewModel.SelectedObject.Filter[DaySplitSlotPropertyName, true];
                _daySplitProperty.SubscribeToValueChanged(OnDaySplitPropertyChange, false).Stick(this);

                OnDaySplitPropertyChange();
            }
        }

        /// <summary>
        /// Loads the referenced items and builds one key string for each. The key is serialized
        /// when SerializeObjectNames is set or the key has more than one value, and is the single
        /// raw value otherwise. These strings must equal what GetDaySplitSlotNo serializes from
        /// each calendar item. The awaits use ConfigureAwait(false), so the results are applied on
        /// the dispatcher.
        /// </summary>
        private async void OnDaySplitPropertyChange()
        {
            var selectedItems = await _daySplitProperty.GetReferencedDataItemsAsync().ConfigureAwait(false);
            List<string> values = new List<string>();
            foreach (var selectedItem in selectedItems)
            {
                var key = await _daySplitDataReferenceInfo.GetDataItemKeyAsync(selectedItem).ConfigureAwait(false);
                if (_daySplitDataReferenceInfo.SerializeObjectNames || key.Values.Length > 1)
                {
                    values.Add(key.GetSerializedValue(_daySplitDataReferenceInfo.SerializeObjectNames));
                    continue;
                }
                values.Add(key.Values[0]);
            }

            SmartDispatcher.BeginInvoke(() =>
            {
                DaySplitSlotItems = selectedItems.ToArray();
                DaySplitSlotValues = values.ToArray();
                // With three selected values each day gets three columns. With no values there is
                // a single column.
                if (DaySplitSlotPropertyName != null && values.Count > 0)
                {
                    DaySplitCount = values.Count;
                }
                else
                {
                    DaySplitCount = 1;
                }

                // The DaySplitCount setter updates only the content width, so headers and layout
                // are rebuilt here.
                SetViewHeaders();
                InvalidateView(true);
            });
        }

        public DataItem[] DaySplitSlotItems { get; set; }

        /// <summary>
        /// Puts the day headers in the lower half of the column header, with a top margin and a row
        /// each half of the scaled header height. It is called again from the HourHeight setter and
        /// recomputes from the current scale.
        /// </summary>
        void ConfigureHeadersGrid()
        {
            _dayHeaders.Margin = new Thickness(0, ColumnHeaderHeightScaled / 2, 0, 0);
            _dayHeaders.RowDefinitions.Clear();
            _dayHeaders.RowDefinitions.Add(new RowDefinition {Height = new GridLength(ColumnHeaderHeightScaled / 2)});
        }

        /// <summary>
        /// For example, an hour height of 60 at scale 1.5 gives 90 view units per hour.
        /// </summary>
        private double HourHeightScaled => _hourHeight * ViewBuilder.Scale;
        private double HourWidthScaled => RowHeaderWidth * ViewBuilder.Scale;
        private double ColumnHeaderHeightScaled => ColumnHeaderHeight * ViewBuilder.Scale;

        /// <summary>
        /// Changing the value reconfigures the header grid and invalidates the view. Assigning the
        /// same value does nothing.
        /// </summary>
        public int HourHeight
        {
            get => _hourHeight;
            set
            {
                if (_hourHeight == value)
                {
                    return;
                }

                _hourHeight = value;
                ConfigureHeadersGrid();
                InvalidateView(true);
            }
        }

        /// <summary>
        /// Changing the day count updates the content width and rebuilds the day headers before
        /// invalidating.
        /// </summary>
        public int NumberOfDays
        {
            get => _numberOfDays;
            set
            {
                if (_numberOfDays == value)
                {
                    return;
                }

                _numberOfDays = value;
                OnSlotWidthChanged();
                SetViewHeaders();
                InvalidateView(false);
            }
        }

        public int DaySplitCount
        {
            get { return _daySplitCount; }
            set
            {
                if (_daySplitCount == value)
                {
                    return;
                }

                _daySplitCount = value;
                OnSlotWidthChanged();
            }
        }

        /// <summary>
        /// For example, SlotWidth 100 with 2 splits and 7 days requests a width of 1400.
        /// </summary>
        protected override void OnSlotWidthChanged()
        {
            ContentWidthRequest = SlotWidth * DaySplitCount * NumberOfDays;
        }

        /// <summary>
        /// Rebuilds one star-width day header per day. Split headers are created only when there is
        /// more than one split item. They are numbered across all days, so 7 days with 3 items use
        /// columns 0 to 20 in day-major order.
        /// </summary>
        private void SetViewHeaders()
        {
            _dynamicViewHeaders.Clear();
            _dayHeaders.Children.Clear();
            _dayHeaders.ColumnDefinitions.Clear();
            int numberOfDays = NumberOfDays;
            for (int c = 0; c < numberOfDays; c++)
            {
                var dv = new DynamicView
                {
                    ViewType = MobileObjectViewType.System,
                    ViewName = "System.ScheduleAppointment.DayHeader"
                };
                _dayHeaders.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Star});
                _dayHeaders.Add(dv, 0, c, 1, 1);
                _dynamicViewHeaders.Add(dv);
            }

            _daySplitHeaders.Children.Clear();
            var split = DaySplitSlotItems;
            if (split != null && split.Length > 1)
            {
                int i = 0;
                for (int c = 0; c < numberOfDays; c++)
                {
                    foreach (var item in split)
                    {
                        var dv = new DynamicView
                        {
                            ViewType = MobileObjectViewType.System,
                            ViewName = "System.ScheduleAppointment.DayHeader",
                            DataItem = item
                        };
                        _daySplitHeaders.Add(dv, 0, i++, 1, 1);
                    }
                }
            }
        }

        /// <summary>
        /// For example, 8:00 to 18:00 at 90 view units per hour gives a height of 900.
        /// </summary>
        protected override double GetContentHeight()
        {
            return (EndTime - StartTime).TotalHours * HourHeightScaled;
        }

        public TimeSpan StartTime
        {
            get { return _startTime; }
            set
            {
                if (_startTime == value)
                {
                    return;
                }

                _startTime = value;

                InvalidateView(false);
            }
        }

        public TimeSpan EndTime
        {
            get { return _endTime; }
            set
            {
                if (_endTime == value)
                {
                    return;
                }

                _endTime = value;

                InvalidateView(false);
            }
        }

        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                // Dropping the time part keeps StartDate comparable with item dates and with the
                // midnight marker dates.
                DateTime t = value.Date;
                if (_startDate == t)
                {
                    return;
                }

                _startDate = t;

                InvalidateView(false);
            }
        }

        /// <summary>
        /// After the base update, rebuilds the arrow markers from copies of the two marker sets.
        /// The copies are taken under their locks so the sets can be refilled meanwhile. The panel
        /// stays empty when neither set has dates; otherwise there is one column per day, checked
        /// against StartDate plus the column index.
        /// </summary>
        protected override void InvalidateItems()
        {
            base.InvalidateItems();

            _markersPanel.Children.Clear();
            _markersPanel.ColumnDefinitions.Clear();

            HashSet<DateTime> beforeWorkHours;
            lock (_markersBeforeWorkHours)
            {
                beforeWorkHours = new HashSet<DateTime>(_markersBeforeWorkHours);
            }

            HashSet<DateTime> afterWorkHours;
            lock (_markersAfterWorkHours)
            {
                afterWorkHours = new HashSet<DateTime>(_markersAfterWorkHours);
            }

            if (beforeWorkHours.Count + afterWorkHours.Count > 0)
            {
                DateTime startDate = StartDate;
                for (int c = 0; c < NumberOfDays; c++)
                {
                    _markersPanel.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Star});
                    if (beforeWorkHours.Contains(startDate))
                    {
                        _markersPanel.Add(CreateButtonShowAllTime(SystemImage.arrow_top), 0, c, 1, 1);
                    }

                    if (afterWorkHours.Contains(startDate))
                    {
                        _markersPanel.Add(CreateButtonShowAllTime(SystemImage.arrow_bottom), 2, c, 1, 1);
                    }

                    startDate = startDate.AddDays(1);
                }
            }
        }

        /// <summary>
        /// Creates a square arrow button whose command clears ScheduleBox.WorkTimeOnly on the
        /// dispatcher, so the hidden out-of-hours items can be shown.
        /// </summary>
        private View CreateButtonShowAllTime(SystemImage si)
        {
            return new MobileButton
            {
                SystemImage = si,
                IsSquare = true,
                ItemSize = 32,
                ImageSize = 24,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        ScheduleBox.WorkTimeOnly = false;
                    });
                }),
                HorizontalOptions = LayoutOptions.Center
            };
        }

        /// <summary>
        /// Places a piece inside its split column, where weekDayWidth is the width of one split
        /// column. For example, with width 100 and 3 slots each slot is (100 − 8) / 3 ≈ 30.67 wide.
        /// The column index is the day offset times DaySplitCount plus the split number, so day 1,
        /// split 2 of 3 lands in column 5. The height is at least 16 before the 1-unit gap, and
        /// pieces with SlotsCount 0 are hidden.
        /// </summary>
        void ConfigureVisualItem(Item item, double weekDayWidth)
        {
            int slotsCount = item.SlotsCount;
            if (slotsCount > 0)
            {
                double width = (weekDayWidth - ItemDayRightMargin) / slotsCount;
                int day = ((int) (item.Start.Date - StartDate).TotalDays) * DaySplitCount + item.DaySplitSlotNo;
                item.SetPosition(this,
                    weekDayWidth * day + width * item.SlotNo + 1,
                    (item.Start.TimeOfDay.TotalHours - StartTime.TotalHours) * HourHeightScaled,
                    width - 1,
                    Math.Max(16, (item.End - item.Start).TotalHours * HourHeightScaled) - 1);

                // Runs in the background and fades a piece when the list's object view item is a
                // relation, the list shows all data, and the piece's data item does not match that
                // relation.
                SmartDispatcher.RunDetachedTask(async () =>
                {
                    bool isSemitransparent = false;
                    var oList = _objectListViewModel;
                    var odl = oList?.CurrentDataLoader;
                    var wovi = odl?.ObjectViewItem;
                    if (wovi != null && wovi.TryGetTarget(out var ovi))
                    {
                        bool isRV = ovi.IsRelation && oList.ShowAllData;
                        if (isRV)
                        {
                            isRV = !await ovi.IsMatchForRelationAsync(item.ViewModel.DataItem, false)
                                .ConfigureAwait(false);
                        }

                        if (isRV)
                        {
                            isSemitransparent = true;
                        }
                    }

                    if (isSemitransparent)
                    {
                        SmartDispatcher.BeginInvoke(() => item.SetSemitransparent(true));
                    }
                });
            }
            else
            {
                item.Hide();
            }
        }

        /// <summary>
        /// First gives each day header the data item of the first foreground item starting that
        /// day. It then clears the work-hours markers and lays out background items before
        /// foreground ones. Because of that order, background pieces come first in the returned
        /// list, and only foreground pieces set markers.
        /// </summary>
        protected override List<Item> OnFill(IEnumerable<CalendarItem> calendarItems)
        {
            ClearDayHeaders();

            // Copied into a list because the items are enumerated three times.
            var firstPass = new List<CalendarItem>(calendarItems);
            foreach (var i in firstPass)
            {
                if (i.IsBackground)
                {
                    continue;
                }

                int day = ((int) (i.Start.Date - StartDate.Date).TotalDays);
                SetDayHeader(day, i.DataItem);
            }

            ClearWorkHoursMarkers();
            var res = InternalOnFill(firstPass, true);
            var res2 = InternalOnFill(firstPass, false);
            res.AddRange(res2);
            return res;
        }

        void ClearDayHeaders()
        {
            foreach (var dv in _dynamicViewHeaders)
            {
                dv.DataItem = null;
            }
        }

        /// <summary>
        /// Ignores offsets outside the shown days. Keeps the first data item a day receives until
        /// ClearDayHeaders runs. Accepts only items whose mobile object defines a view named
        /// System.ScheduleAppointment.DayHeader.
        /// </summary>
        public void SetDayHeader(int poz, DataItem di)
        {
            if (poz < 0 || poz >= _dynamicViewHeaders.Count)
            {
                return;
            }

            var dv = _dynamicViewHeaders[poz];
            if (dv.DataItem == null)
            {
                if (di?.MobileObject != null && di.MobileObject.Views.Any((v) =>
                    v.Name == "System.ScheduleAppointment.DayHeader"))
                {
                    dv.DataItem = di;
                }
            }
        }

        /// <summary>
        /// Key strings in the same order as DaySplitSlotItems; a string's index is its split column
        /// number.
        /// </summary>
        public string[] DaySplitSlotValues { get; set; }
        public string DaySplitSlotPropertyName { get; set; }

        /// <summary>
        /// Serializes the item's split property value and looks it up in DaySplitSlotValues. For
        /// example, values ["A", "B"] and an item value "B" give 1. An unknown value, or no split
        /// configured, puts the item in column 0.
        /// </summary>
        public int GetDaySplitSlotNo(CalendarItem ci)
        {
            string pname = DaySplitSlotPropertyName;
            string[] pvalues = DaySplitSlotValues;
            if (pname != null && pvalues != null)
            {
                var sp = ci.DataItem.GetProperty(pname, true);
                string k = sp.Metadata.SerializeValue(sp.BindableValue);
                int sn = Array.IndexOf(pvalues, k);
                if (sn >= 0)
                {
                    return sn;
                }
            }

            return 0;
        }

        void ClearWorkHoursMarkers()
        {
            lock (_markersBeforeWorkHours)
            {
                _markersBeforeWorkHours.Clear();
            }

            lock (_markersAfterWorkHours)
            {
                _markersAfterWorkHours.Clear();
            }
        }

        /// <summary>
        /// The end is the start time of day plus the duration, so it does not wrap at midnight.
        /// With a window of 08:00–18:00, a piece from 17:00 to 19:00 is visible and, when setMarker
        /// is true, marks its date as after-hours. The test is inclusive at StartTime, so a piece
        /// ending exactly at StartTime counts as visible.
        /// </summary>
        bool CheckIsDuringWorkHours(DateTime itemStart, DateTime itemEnd, bool setMarker)
        {
            TimeSpan start = itemStart.TimeOfDay;
            TimeSpan end = start + (itemEnd - itemStart);
            if (setMarker)
            {
                // set marker if item is before or after work hour time
                if (start < StartTime)
                {
                    lock (_markersBeforeWorkHours)
                    {
                        _markersBeforeWorkHours.Add(itemStart.Date);
                    }
                }

                if (end > EndTime)
                {
                    lock (_markersAfterWorkHours)
                    {
                        _markersAfterWorkHours.Add(itemStart.Date);
                    }
                }
            }

            return start < EndTime && end >= StartTime;
        }

        /// <summary>
        /// Lays out only the items whose IsBackground matches the flag, and returns every piece
        /// including the hidden ones.
        /// </summary>
        List<Item> InternalOnFill(IEnumerable<CalendarItem> calendarItems, bool isBackground)
        {
            var r = new List<Item>();
            int maxDaySplitSlotNo = 0;
            bool sortNeeded = false;
            foreach (var i in calendarItems)
            {
                if (i.IsBackground != isBackground)
                {
                    continue;
                }

                int day = 0;
                // Cuts an item at each midnight and runs at least once, so a zero-length item
                // still yields a piece. For example, Mon 22:00 to Wed 02:00 gives Mon 22:00–Tue
                // 00:00, Tue 00:00–Wed 00:00 and Wed 00:00–02:00. An item ending exactly at
                // midnight gives no empty piece for the next day.
                for (var date = i.Start;
                    date < i.End || day == 0;
                    day++, date = date.Date.AddDays(1))
                {
                    if (day > 0)
                    {
                        sortNeeded = true;
                    }

                    var slotEnd = date.Date.AddDays(1);
                    if (slotEnd > i.End)
                    {
                        slotEnd = i.End;
                    }

                    var di = new Item(i) {Start = date, End = slotEnd, DaySplitSlotNo = GetDaySplitSlotNo(i)};
                    r.Add(di);

                    if (maxDaySplitSlotNo < di.DaySplitSlotNo)
                    {
                        maxDaySplitSlotNo = di.DaySplitSlotNo;
                    }
                }
            }

            // Sorting happens only when a piece for a later day was added; otherwise the incoming
            // order is kept as is.
            if (sortNeeded)
            {
                r.Sort();
            }

            // Packs each split column separately. spaces holds the end time of the last piece in
            // each slot of the current overlap group, and fromPos is the index where that group
            // began in r.
            for (int ds = 0; ds <= maxDaySplitSlotNo; ds++)
            {
                var viewStart = StartDate;
                var viewEnd = viewStart.AddDays(NumberOfDays);
                var spaces = new List<DateTime>();
                int fromPos = 0;
                DateTime prevGap = default(DateTime);
                for (int j = 0; j < r.Count; j++)
                {
                    var item = r[j];
                    if (item.DaySplitSlotNo != ds)
                    {
                        continue;
                    }

                    var itemStart = item.Start;
                    var itemEnd = item.End;
                    // Keeps the duration but moves the piece. The first piece of a date starts at
                    // that date plus StartTime, and each later piece on the same date starts at
                    // prevGap. prevGap advances only when the new end is more than 30 minutes
                    // before EndTime. For example, with StartTime 8:00, durations of 1 hour and
                    // then 2 hours give 8:00–9:00 and 9:00–11:00. The default prevGap never
                    // matches a real date, so the first piece gets StartTime.
                    if (!UseTimeOfDay)
                    {
                        var duration = itemEnd - itemStart;
                        if (prevGap.Date == itemStart.Date)
                        {
                            itemStart = prevGap;
                        }
                        else
                        {
                            itemStart = itemStart.Date + StartTime;
                        }

                        itemEnd = itemStart + duration;
                        if (itemEnd + TimeSpan.FromMinutes(30) < itemStart.Date + EndTime)
                        {
                            prevGap = itemEnd;
                        }

                        item.Start = itemStart;
                        item.End = itemEnd;
                    }

                    bool visible = false;

                    // The work-hours check runs only for pieces inside the shown date range, so
                    // markers are recorded only for shown days. Background pieces never set
                    // markers.
                    if (itemStart < viewEnd && itemEnd >= viewStart &&
                        CheckIsDuringWorkHours(itemStart, itemEnd, !isBackground))
                    {
                        visible = true;
                    }

                    if (visible)
                    {
                        bool first = true;
                        int g = -1;
                        // The piece overlaps the current group when some slot ends after its
                        // start. The code then looks for a free slot, one that ends at or before
                        // the start, and takes the free slot that ends earliest.
                        if (spaces.Count > 0 && spaces.Any((dt) => itemStart < dt))
                        {
                            first = false;
                            for (int j2 = 0; j2 < spaces.Count; j2++)
                            {
                                var dt = spaces[j2];
                                if (itemStart < dt)
                                {
                                    continue;
                                }

                                if (g >= 0)
                                {
                                    if (dt < spaces[g])
                                    {
                                        g = j2;
                                    }
                                }
                                else
                                {
                                    g = j2;
                                }
                            }
                        }

                        // With no overlap a new group starts in slot 0. When every slot is busy, a
                        // slot is added and the earlier visible pieces of this group and split are
                        // widened to the new count. Otherwise the chosen free slot is reused. For
                        // example, A 9–11, B 10–12 and C 11:30–12:30 end up with A and B in slots
                        // 0 and 1 of 2, and C in slot 0 of 2.
                        if (first)
                        {
                            spaces.Clear();
                            spaces.Add(itemEnd);
                            g = 0;
                            fromPos = j;
                        }
                        else if (g < 0)
                        {
                            spaces.Add(itemEnd);
                            g = spaces.Count - 1;
                            for (int i2 = fromPos; i2 < j; i2++)
                            {
                                if (r[i2].DaySplitSlotNo == ds && r[i2].SlotsCount > 0)
                                {
                                    r[i2].SlotsCount = spaces.Count;
                                }
                            }
                        }
                        else
                        {
                            spaces.RemoveAt(g);
                            spaces.Insert(g, itemEnd);
                        }

                        item.SlotNo = g;
                        item.SlotsCount = spaces.Count;
                    }
                    else
                    {
                        // A SlotsCount of 0 makes ConfigureVisualItem hide the piece and keeps it
                        // out of later widening.
                        item.SlotsCount = 0;
                    }
                }
            }

            return r;
        }

        protected override void OnInvalidateItems(List<Item> items)
        {
            // The width of one split column; for example, 1400 / 7 / 2 gives 100.
            double weekDayWidth = ContentWidth / NumberOfDays / DaySplitCount;
            Log.Info($"OnInvalidateItems: Count: {items.Count}, weekDayWidth: {weekDayWidth}");
            foreach (var item in items)
            {
                ConfigureVisualItem(item, weekDayWidth);
            }

            Log.Info("OnInvalidateItems - end");
        }

        /// <summary>
        /// Shared paints: solid light gray for hour and day lines, and the same color at 60% alpha
        /// for sub-interval and split divider lines.
        /// </summary>
        private static readonly SKPaint PaintLine = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = Color.LightGray.ToSKColor(),
            StrokeWidth = 1
        };

        private static readonly SKPaint PaintSubLine = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = Color.LightGray.MultiplyAlpha(0.6).ToSKColor(),
            StrokeWidth = 1
        };

        /// <summary>
        /// Raw-pixel sizes, floored. CalcPixels refreshes them at the start of every paint handler,
        /// and GetTimePos depends on them.
        /// </summary>
        private int _pxHourWidth;
        private int _pxHourHeight;
        private int _pxColumnHeaderHeight;
        private int _pxTextMargin;
        private SKPaint _textPaint;
        private SKPaint _textPaintBold;

        /// <summary>
        /// Converts view-unit sizes to raw pixels; for example, 90 view units per hour at 2 raw
        /// pixels per view pixel gives 180. It builds new text paints on every call, in the system
        /// foreground color, with the list item font size.
        /// </summary>
        private void CalcPixels()
        {
            _pxHourWidth =
                (int) Math.Floor(HourWidthScaled * MobileHost.Configuration.RawPixelsPerViewPixel);
            _pxHourHeight =
                (int) Math.Floor(HourHeightScaled * MobileHost.Configuration.RawPixelsPerViewPixel);
            _pxColumnHeaderHeight = (int) Math.Floor(ColumnHeaderHeightScaled *
                                                     MobileHost.Configuration.RawPixelsPerViewPixel);
            _pxTextMargin =
                (int) Math.Floor(4 * MobileHost.Configuration.RawPixelsPerViewPixel);

            var fg = MobileView.SystemForegroundColor.GetColor(null);

            _textPaint = new SKPaint
            {
                Color = fg.ToSKColor(),
                Font = { Size = (float) (MetricValue.ListItemFont.ToViewPixelsScaled() *
                                    MobileHost.Configuration.RawPixelsPerViewPixel) },
                IsAntialias = true
            };

            _textPaintBold = new SKPaint
            {
                Color = fg.ToSKColor(),
                Font = { Size = (float) (MetricValue.ListItemFont.ToViewPixelsScaled() *
                                    MobileHost.Configuration.RawPixelsPerViewPixel), Embolden = true },
                IsAntialias = true
            };
        }

        protected override void OnCornerPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            CalcPixels();
            int h = info.Height - 1;
            int w = info.Width - 1;
            canvas.DrawLine(0, h, info.Width, h, PaintLine);
            canvas.DrawLine(w, 0, w, info.Height, PaintLine);
        }

        /// <summary>
        /// Divides the width evenly among the days and draws a separator before every day except
        /// the first. Today's labels are bold. The short label shows day/month in the first column
        /// and on the first of a month, and only the day elsewhere. The full weekday name is
        /// replaced by the abbreviated "ddd" form when both labels don't fit within the cell minus
        /// margins. The header view's margins are set from the two measured widths, so it sits
        /// between the labels.
        /// </summary>
        protected override void OnColumnHeaderPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            CalcPixels();
            DateTime t = StartDate;
            int height = info.Height;
            int weekDayWidth = info.Width / NumberOfDays;
            var now = DateTime.Today;
            int textWidth = weekDayWidth - 2 * _pxTextMargin;
            for (int i = 0; i < NumberOfDays; i++)
            {
                int pos = GetWeekDayPos(ref info, i);
                if (i > 0)
                {
                    canvas.DrawLine(pos - 1, 0, pos - 1, info.Height, PaintLine);
                }

                var paint = now == t.Date ? _textPaintBold : _textPaint;
                string shortDay = i == 0 || t.Day == 1 ? $"{t.Day}/{t.Month}" : $"{t.Day}";
                string longDay = t.ToString("dddd");
                var textWidthLong = paint.MeasureText(longDay);
                var textWidthShort = paint.MeasureText(shortDay);
                if (textWidthLong + _pxTextMargin + textWidthShort > textWidth)
                {
                    longDay = t.ToString("ddd");
                    textWidthLong = paint.MeasureText(longDay);
                }

                if (i < _dynamicViewHeaders.Count)
                {
                    _dynamicViewHeaders[i].Margin = new Thickness(textWidthLong, 0, textWidthShort, 0);
                }

                DrawText(canvas, longDay, pos + _pxTextMargin, height / 2 + _pxTextMargin,
                    paint, textWidth);

                DrawText(canvas, shortDay, pos + _pxTextMargin + textWidth - textWidthShort,
                    height / 2 + _pxTextMargin, paint, textWidth);
                t = t.AddDays(1);
            }

            int f = info.Width - 1;
            canvas.DrawLine(f, 0, f, info.Height, PaintLine);
            int g = info.Height - 1;
            canvas.DrawLine(0, g, info.Width, g, PaintLine);
        }

        /// <summary>
        /// Starts at the whole hour of StartTime and runs while the hour is not after EndTime, so a
        /// window of 8:00–18:00 labels 8 through 18. Each label sits half an hour above the line
        /// that closes its hour, inside that hour's band.
        /// </summary>
        protected override void OnRowHeaderPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            CalcPixels();
            TimeSpan h = new TimeSpan(StartTime.Hours, 0, 0);
            while (h <= EndTime)
            {
                var txt = h.Hours.ToString();

                h += TimeSpan.FromHours(1);
                int pos = GetTimePos(h) - 1;
                int tpos = pos - _pxHourHeight / 2;
                canvas.DrawText(txt, _pxTextMargin, tpos, SKTextAlign.Left, _textPaint.Font, _textPaint);
                canvas.DrawLine(0, pos, _pxHourWidth, pos, PaintLine);
            }

            canvas.DrawLine(0, 0, 0, info.Height, PaintLine);

            var now = DateTime.Now;
            // The current-time marker is drawn only when StartDate is earlier than now and its
            // position is no more than 3 pixels above the top.
            if (StartDate < now)
            {
                int pos = GetTimePos(now.TimeOfDay);
                if (pos >= -3)
                {
                    DrawTimeLine(canvas, 0, pos, _pxHourWidth, 0, 0, 0);
                }
            }

            int f = info.Width - 1;
            canvas.DrawLine(f, 0, f, info.Height, PaintLine);
        }

        /// <summary>
        /// Draws a line at the end of every hour. When TimeScaleInterval is between 1 and 59,
        /// lighter lines are added inside each hour; an interval of 15 adds lines at :15, :30 and
        /// :45.
        /// </summary>
        protected override void OnContentPaintSurface(SKCanvas canvas, SKImageInfo info)
        {
            CalcPixels();
            TimeSpan h = new TimeSpan(StartTime.Hours, 0, 0);
            while (h <= EndTime)
            {
                var end = h + TimeSpan.FromHours(1);
                if (TimeScaleInterval > 0 && TimeScaleInterval < 60)
                {
                    var ts = TimeSpan.FromMinutes(TimeScaleInterval);
                    var timeSpan = h.Add(ts);
                    while (timeSpan < end)
                    {
                        int pos0 = GetTimePos(timeSpan);
                        canvas.DrawLine(0, pos0, info.Width, pos0, PaintSubLine);
                        timeSpan = timeSpan.Add(ts);
                    }
                }

                h = end;
                int pos = GetTimePos(h) - 1;
                canvas.DrawLine(0, pos, info.Width, pos, PaintLine);
            }

            // With day splits, the space between the previous day line and this one is divided
            // equally, and sub-lines are drawn from right to left. For example, a width of 700
            // with 7 days and 2 splits puts the first day line at 99 and a sub-line at 49, because
            // lastPos starts at −1.
            int lastPos = -1;
            for (int d = 1; d <= NumberOfDays; d++)
            {
                int pos = GetWeekDayPos(ref info, d) - 1;
                canvas.DrawLine(pos, 0, pos, info.Height, PaintLine);
                if (DaySplitCount > 1)
                {
                    int width = (pos - lastPos) / DaySplitCount;
                    lastPos = pos;
                    for (int i = 1; i < DaySplitCount; i++)
                    {
                        pos -= width;
                        canvas.DrawLine(pos, 0, pos, info.Height, PaintSubLine);
                    }
                }
            }

            int w = info.Width - 1;
            canvas.DrawLine(w, 0, w, info.Height, PaintLine);

            var now = DateTime.Now;
            if (StartDate < now)
            {
                int pos = GetTimePos(now.TimeOfDay);
                if (pos >= -3)
                {
                    // The day index is capped at NumberOfDays, and the line spans only that day's
                    // column.
                    int d = (int) (now.Date - StartDate.Date).TotalDays;
                    if (d > NumberOfDays)
                    {
                        d = NumberOfDays;
                    }

                    int x1 = GetWeekDayPos(ref info, d);
                    int x2 = GetWeekDayPos(ref info, d + 1) - 1;
                    DrawTimeLine(canvas, 0, pos, x1, 0, x2 - x1, 0);
                }
            }

            // Intersects the selected interval with each shown day and draws a rectangle for that
            // part, inset by 2 pixels.
            var selDt = SelectedDateTimeInterval;
            if (selDt?.IsValid == true)
            {
                for (int d = 0; d < NumberOfDays; d++)
                {
                    var dti = selDt.Intersect(StartDate.AddDays(d), StartDate.AddDays(d + 1));
                    if (dti?.IsValid == true)
                    {
                        int x1 = GetWeekDayPos(ref info, d);
                        int x2 = GetWeekDayPos(ref info, d + 1) - 1;
                        int y1 = GetTimePos(dti.Start.TimeOfDay);
                        int y2 = GetTimePos(dti.Start.TimeOfDay + (dti.End - dti.Start));
                        DrawSelection(canvas, x1 + 2, y1 + 2, x2 - x1 - 4, y2 - y1 - 4);
                    }
                }
            }
        }

        /// <summary>
        /// Gives a raw-pixel y position relative to StartTime that is negative for earlier times.
        /// It is only correct after CalcPixels. For example, StartTime 8:00, time 10:30 and 180
        /// pixels per hour give 450.
        /// </summary>
        int GetTimePos(TimeSpan time)
        {
            return (int) ((time.TotalHours - StartTime.TotalHours) * _pxHourHeight);
        }

        /// <summary>
        /// Multiplies before dividing, so the rounding remainder is spread across the days; for
        /// example, width 1000, 7 days and i 3 give 428.
        /// </summary>
        int GetWeekDayPos(ref SKImageInfo info, int i)
        {
            return i * info.Width / NumberOfDays;
        }

        /// <summary>
        /// Converts raw pixels to view units and resolves only the start time, without the split
        /// column.
        /// </summary>
        protected override DateTime? GetDateTimeFromPoint(SKPoint p)
        {
            var pp = new Point(p.X / MobileHost.Configuration.RawPixelsPerViewPixel,
                p.Y / MobileHost.Configuration.RawPixelsPerViewPixel);
            var destProps = GetDestination(pp, false);
            return destProps?.Start;
        }

        /// <summary>
        /// Returns null for a negative x. The day index is x divided by ContentWidth /
        /// NumberOfDays.
        /// </summary>
        internal ScheduleTouchManipulation.DestinationInfo GetDestination(Point p,
            bool resolveDaySlot)
        {
            double vx = p.X;
            if (vx < 0)
            {
                return null;
            }


            double contentWidth = ContentWidth;
            double weekDayWidth = contentWidth / NumberOfDays;
            int dindex = (int) (vx / weekDayWidth);

            // Minutes since midnight, truncated and then rounded down to TimeScaleInterval. For
            // example, StartTime 8:00, 90 view units per hour and y 140 give (720 + 140) × 60 / 90
            // = 573, which rounds down to 570, i.e. 9:30 with a 15-minute interval.
            int timeToStart = (int) ((StartTime.TotalHours * HourHeightScaled + p.Y) * 60 / HourHeightScaled);
            if (TimeScaleInterval > 0)
            {
                timeToStart = timeToStart - (timeToStart % TimeScaleInterval);
            }
            var destProps = new ScheduleTouchManipulation.DestinationInfo
            {
                Start = StartDate.AddDays(dindex).AddMinutes(timeToStart),
                PreserveTime = false
            };

            // The split column comes from x within the day, using the count of DaySplitSlotValues.
            // An index past the last value leaves the split fields unset.
            if (resolveDaySlot)
            {
                var vals = DaySplitSlotValues;
                string pname = DaySplitSlotPropertyName;
                if (pname != null && vals != null && vals.Length > 0)
                {
                    double daySplitWidth =
                        contentWidth / (NumberOfDays * vals.Length);
                    int v = (int) ((vx - dindex * weekDayWidth) / daySplitWidth);
                    if (v < vals.Length)
                    {
                        destProps.DaySplitSlotPropertyName = pname;
                        destProps.DaySplitSlotValue = vals[v];
                    }
                }
            }

            return destProps;
        }
    }
}
