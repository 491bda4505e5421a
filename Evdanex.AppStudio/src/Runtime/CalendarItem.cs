/*
 * Wraps a schedule data item as a calendar entry. CreateAsync reads its times and display flags
 * through a ScheduleBinding. An item counts as placeable only when both a start and an end time
 * resolve, and IsValid records this. Items sort by start and then by end. Overlap is tested on
 * half-open time ranges.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime {
    [DebuggerDisplay("{Start} - {End}")]
    public class CalendarItem : ViewModelBase, IComparable<CalendarItem> {

        private bool _isSelected;

        public DataItem DataItem { get; }
        public DataItem DataItemRecurrenceBase { get; }

        private CalendarItem(DataItem dataItem, DataItem dataItemRecurrenceBase = null) {
            DataItem = dataItem;
            DataItemRecurrenceBase = dataItemRecurrenceBase;
        }

        /// <summary>
        /// Reads the binding in a fixed order: background flag and opacity, the optional unique and
        /// recurrence ids, then the times. A deleted item is returned at once with every value left
        /// at its default, so IsValid stays false.
        /// </summary>
        public static async Task<CalendarItem> CreateAsync(ScheduleBinding scheduleBinding, DataItem dataItem, DataItem dataItemRecurrenceBase = null) {
            var calendarItem = new CalendarItem(dataItem, dataItemRecurrenceBase);

            if (dataItem.IsDeleted) {
                return calendarItem;
            }

            calendarItem.IsBackground = await scheduleBinding.GetIsBackgroundAsync(dataItem).ConfigureAwait(false);
            // Background items take the binding's BackgroundOpacity, and all others are fully
            // opaque at 1.
            calendarItem.Opacity = calendarItem.IsBackground ? scheduleBinding.BackgroundOpacity : 1d;

            if (scheduleBinding.UniqueId != null) {
                calendarItem.UniqueId = await dataItem.GetStringAsync(scheduleBinding.UniqueId).ConfigureAwait(false);
            }
            if (scheduleBinding.RecurrenceId != null) {
                calendarItem.RecurrenceId = await dataItem.GetNullableDateTimeAsync(scheduleBinding.RecurrenceId).ConfigureAwait(false);
            }
            var st = await scheduleBinding.GetStartTimeAsync(dataItem).ConfigureAwait(false);
            if (st.HasValue) {
                var et = await scheduleBinding.GetEndTimeAsync(dataItem).ConfigureAwait(false);
                // Start and End are set together, and only when both times exist. A missing end
                // leaves Start at its default as well.
                if (et.HasValue) {
                    calendarItem.Start = st.Value;
                    DateTime endTime = et.Value;
                    var allDay = await scheduleBinding.GetIsAllDayAsync(dataItem).ConfigureAwait(false);
                    if (allDay == true) {
                        // An all-day end is stretched to the last minute of its day. An end at
                        // 00:00 on day D becomes D plus one day minus one minute, which is 23:59
                        // on day D.
                        endTime = endTime.AddDays(1).AddMinutes(-1);
                    }
                    calendarItem.End = endTime;
                    calendarItem.IsValid = true;
                }
            }
            return calendarItem;
        }

        public DateTime? RecurrenceId { get; set; }
        public string UniqueId { get; set; }
        public double Opacity { get; private set; }
        public bool IsBackground { get; private set; }
        public bool IsValid { get; private set; }
        public DateTime End { get; private set; }
        public DateTime Start { get; private set; }
        /// <summary>
        /// Raises the change notice only when the value actually changes, so setting the same value
        /// twice notifies once.
        /// </summary>
        public bool IsSelected {
            get => _isSelected;
            set {
                if (_isSelected == value) {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged (nameof (IsSelected));
            }
        }

        /// <summary>
        /// A tie on Start is broken by End. If other is null, reading other.Start throws.
        /// </summary>
        public int CompareTo(CalendarItem other) {
            if (this.Start < other.Start) {
                return -1;
            }
            if (this.Start > other.Start) {
                return 1;
            }
            if (this.End < other.End) {
                return -1;
            }
            if (this.End > other.End) {
                return 1;
            }
            return 0;
        }

        public bool GetIsOverlapping(CalendarItem other) {
            // The ends are exclusive. An item ending at 10:00 and one starting at 10:00 do not
            // overlap.
            return this.Start < other.End && this.End > other.Start;
        }
    }
}
