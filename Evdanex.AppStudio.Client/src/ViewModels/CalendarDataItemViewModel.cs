/*
 * Wraps a DataItem as a calendar entry. The async factory reads the background flag, opacity,
 * unique id, recurrence id and start and end times through a ScheduleBinding. CompareTo orders
 * entries by start and then by end. The constructor is private, so instances come only from
 * CreateAsync.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.ViewModels
{
    [DebuggerDisplay("{Start} - {End}")]
    public class CalendarDataItemViewModel : IComparable<CalendarDataItemViewModel>
    {
        public DataItem DataItem { get; }
        /// <summary>
        /// The recurrence base item is stored as passed, and nothing in this class reads it.
        /// </summary>
        public DataItem DataItemRecurrenceBase { get; }

        private CalendarDataItemViewModel(DataItem dataItem, DataItem dataItemRecurrenceBase = null)
        {
            DataItem = dataItem;
            DataItemRecurrenceBase = dataItemRecurrenceBase;
        }

        public static async Task<CalendarDataItemViewModel> CreateAsync(ScheduleBinding scheduleBinding, DataItem dataItem, DataItem dataItemRecurrenceBase = null)
        {
            var item = new CalendarDataItemViewModel(dataItem, dataItemRecurrenceBase);

            // Deleted items come back with every later property at its default, so IsValid stays
            // false and Start and End are unset.
            if (dataItem.IsDeleted)
                return item;

            // Opacity follows the background flag: background items take the binding's
            // BackgroundOpacity, all others are fully opaque.
            item.IsBackground = (await scheduleBinding.GetIsBackgroundAsync(dataItem).ConfigureAwait(false));
            item.Opacity = item.IsBackground ? scheduleBinding.BackgroundOpacity : 1;

            if (scheduleBinding.UniqueId != null)
                item.UniqueId = await dataItem.GetStringAsync(scheduleBinding.UniqueId).ConfigureAwait(false);

            if (scheduleBinding.RecurrenceId != null)
                item.RecurrenceId = await dataItem.GetNullableDateTimeAsync(scheduleBinding.RecurrenceId).ConfigureAwait(false);

            var st = await scheduleBinding.GetStartTimeAsync(dataItem).ConfigureAwait(false);

            // Start, End and IsValid are set only when both times are present, so an item missing
            // either time stays invalid.
            if (st != null)
            {
                var et = await scheduleBinding.GetEndTimeAsync(dataItem).ConfigureAwait(false);

                if (et != null)
                {
                    item.Start = st.Value;

                    var endTime = et.Value;
                    var allDay = await scheduleBinding.GetIsAllDayAsync(dataItem).ConfigureAwait(false);

                    // An all-day end moves to the last minute of its day, so the entry covers that
                    // whole day. For example, an end at 00:00 gains one day and loses one minute,
                    // giving 23:59 of the same day.
                    if (allDay == true)
                        endTime = endTime.AddDays(1.0).AddMinutes(-1);

                    item.End = endTime;
                    item.IsValid = true;
                }
            }

            return item;
        }

        public DateTime? RecurrenceId { get; set; }
        public string UniqueId { get; set; }
        public double Opacity { get; private set; }
        public bool IsBackground { get; private set; }
        public bool IsValid { get; private set; }
        public DateTime End { get; private set; }
        public DateTime Start { get; private set; }

        /// <summary>
        /// Entries with the same Start are ordered by End, so the one ending earlier sorts first.
        /// Equal start and end compare as 0.
        /// </summary>
        public int CompareTo(CalendarDataItemViewModel other)
        {
            if (Start < other.Start)
                return -1;

            if (Start > other.Start)
                return 1;

            if (End < other.End)
                return -1;

            if (End > other.End)
                return 1;

            return 0;
        }
    }
}
