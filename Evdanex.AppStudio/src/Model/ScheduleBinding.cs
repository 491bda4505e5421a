/*
 * Binds a schedule view to data items. It holds the names of the item properties that carry start,
 * end, duration, all-day, working time and recurrence data, plus display parameters. Writes go
 * through SetTimeAsync, which widens all-day ranges to whole days, stores the last day of an
 * all-day item as its end, and refreshes duration and weekday working time. The getters read those
 * values back and fall back to one hour when neither a duration nor an end property is bound.
 * DataItemContext keeps a per-item snapshot of duration and all-day state, so an edit to one time
 * field reshapes the others. Recurring items are expanded with Ical.Net into per-occurrence copies
 * whose delete, cancel and save events write exception and extra dates back to the base item, and
 * BuildDynamicFilter builds the query that fetches items for a visible range.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// StartTime, EndTime, Duration, IsAllDay, WorkingTime and the Recurrence members hold names of
    /// DataItem properties, not values; a null name means that concept is not bound, and the
    /// methods below skip it or use a default.
    /// </summary>
    [DataContract]
    public class ScheduleBinding : IScheduleConfiguration
    {
        /// <summary>
        /// Backing fields for the MobileParameter properties; each getter fills its field through
        /// LazyInitializer.EnsureInitialized, so a read never yields null, even after a setter
        /// stored null or deserialization left the field empty.
        /// </summary>
        MobileParameter _workStartTime;
        MobileParameter _workEndTime;
        MobileParameter _timeScaleInterval;
        MobileParameter _isBackground;
        MobileParameter _hourHeight;
        MobileParameter _slotWidth;

        /// <summary>
        /// GetIsAllDayInEditAsync finds this binding's context on an item by Id; if two bindings
        /// share an Id, the first matching context wins.
        /// </summary>
        public const string DefaultId = "Default";
        MobileParameter _isTimeVisibleInMonthView;

        public const double DefaultBackgroundOpacity = 0.4;
        public const double DefaultGrayedOpacity = 0.4;

        /// <summary>
        /// DefaultValue only marks 0.4 as the default for serializers and designers; the value
        /// itself comes from the initializer.
        /// </summary>
        [DataMember]
        [DefaultValue(DefaultBackgroundOpacity)]
        public double BackgroundOpacity { get; set; } = DefaultBackgroundOpacity;


        public ScheduleBinding()
        {
            // Gives every new binding the Id "Default" until a caller or deserialization replaces
            // it.
            Id = DefaultId;
        }


        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public string StartTime { get; set; }

        [DataMember]
        public string EndTime { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string Notes { get; set; }


        [DataMember]
        public string IsAllDay { get; set; }


        /// <summary>
        /// SetTimeAsync writes to this property the part of the range that falls on Monday to
        /// Friday, as a TimeSpan.
        /// </summary>
        [DataMember]
        public string WorkingTime { get; set; }

        [DataMember]
        public MobileParameter WorkStartTime { get => LazyInitializer.EnsureInitialized(ref _workStartTime); set => _workStartTime = value; }

        [DataMember]
        public MobileParameter WorkEndTime { get => LazyInitializer.EnsureInitialized(ref _workEndTime); set => _workEndTime = value; }

        [DataMember]
        public MobileParameter TimeScaleInterval { get => LazyInitializer.EnsureInitialized(ref _timeScaleInterval); set => _timeScaleInterval = value; }

        [DataMember]
        public MobileParameter HourHeight { get => LazyInitializer.EnsureInitialized(ref _hourHeight); set => _hourHeight = value; }

        [DataMember]
        public MobileParameter SlotWidth { get => LazyInitializer.EnsureInitialized(ref _slotWidth); set => _slotWidth = value; }


        [DataMember]
        public string DaySplit { get; set; }


        [DataMember]
        public MobileParameter IsBackground { get => LazyInitializer.EnsureInitialized(ref _isBackground); set => _isBackground = value; }

        [DataMember]
        public MobileParameter IsTimeVisibleInMonthView { get => LazyInitializer.EnsureInitialized(ref _isTimeVisibleInMonthView); set => _isTimeVisibleInMonthView = value; }

        [DataMember]
        public int StartTimeUnit { get; set; }

        [DataMember]
        public int EndTimeUnit { get; set; }

        [DataMember]
        public int DurationUnit { get; set; }

        [DataMember]
        public int StartTimeDefaultUnit { get; set; }

        [DataMember]
        public int EndTimeDefaultUnit { get; set; }

        [DataMember]
        public int DurationDefaultUnit { get; set; }


        [DataMember]
        public string UniqueId { get; set; }


        /// <summary>
        /// Turns a start/end pair into start plus duration for the other overload. A start later
        /// than the end is pulled back to the end, which gives zero length. For an all-day item the
        /// end passed in is the last day itself, so one day is added: start and end on the same
        /// midnight become a one-day duration.
        /// </summary>
        public async Task SetTimeAsync(DataItem di, DateTime startDateTime, DateTime endDateTime)
        {
            if (startDateTime > endDateTime)
                startDateTime = endDateTime;

            var duration = endDateTime - startDateTime;

            if (await GetIsAllDayAsync(di).ConfigureAwait(false) == true)
                duration = duration.Add(TimeSpan.FromDays(1));

            await SetTimeAsync(di, startDateTime, duration).ConfigureAwait(false);
        }

        /// <summary>
        /// Core writer: clamps a negative duration to zero, normalises all-day ranges, then writes
        /// start, duration, end and working time in that order, skipping any unbound property
        /// except StartTime.
        /// </summary>
        public async Task SetTimeAsync(DataItem di, DateTime startDateTime, TimeSpan duration)
        {
            if (duration.Ticks < 0)
                duration = TimeSpan.Zero;

            var endDateTime = startDateTime + duration;

            var iad = await GetIsAllDayAsync(di).ConfigureAwait(false) == true;

            DateTime endDateTime_database;
            // All-day ranges are widened to whole days. The start drops its time; an end that has
            // a time, or that equals the start, moves to the next midnight. Example: day D 10:00
            // for 2 h becomes D 00:00 to D+1 00:00, a one-day duration, and the stored end becomes
            // D 00:00, the last day of the item.
            if(iad)
            {
                if (startDateTime.TimeOfDay.Ticks > 0)
                    startDateTime = startDateTime.Date;
                if (endDateTime.TimeOfDay.Ticks > 0 || endDateTime == startDateTime)
                    endDateTime = endDateTime.Date.AddDays(1);

                duration = endDateTime - startDateTime;

                endDateTime_database = endDateTime.AddDays(-1);
            }
            else
            {
                endDateTime_database = endDateTime;
            }

            await di.SetValueAsync(StartTime, startDateTime).ConfigureAwait(false);

            if(Duration!=null)
                await di.SetValueAsync(Duration, duration).ConfigureAwait(false);

            if(EndTime!=null)
            {
                // Only timed items get this shift. When the end property holds a date only, the
                // end is stored one day earlier, and GetNullableDateTimeAsync adds the day back
                // when it reads the value.
                if(!iad)
                {
                    var endtimeProperty = di.GetProperty(EndTime, false);
                    if(endtimeProperty?.Metadata.Type == MobileObjectType.Date) // End time = overlaping midnight to next day
                        endDateTime_database = endDateTime_database.AddDays(-1); // shift end of day back to 00:00:000000
                }
                await di.SetValueAsync(EndTime, endDateTime_database).ConfigureAwait(false);
            }

            if (WorkingTime != null)
            {
                // For each calendar day from the start date up to the end, adds the overlap of the
                // range with that day, skipping Saturdays and Sundays. Example: Friday 20:00 to
                // Monday 04:00 gives 4 h on Friday plus 4 h on Monday, 8 h in all; an all-day
                // range counts 24 h per weekday.
                TimeSpan span = TimeSpan.Zero;
                for (DateTime day = startDateTime.Date; day < endDateTime; day = day.AddDays(1))
                {
                    DayOfWeek iDayOfWeek = day.DayOfWeek;
                    if (iDayOfWeek != DayOfWeek.Saturday && iDayOfWeek != DayOfWeek.Sunday)
                    {
                        DateTime start = (startDateTime < day) ? day : startDateTime;
                        DateTime end = (day.AddDays(1) < endDateTime) ? day.AddDays(1) : endDateTime;
                        if (start < end)
                            span = span + (end - start);
                    }
                }

                await di.SetValueAsync(WorkingTime, span).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads a date-time property. For the bound end property of Date type it adds one day
        /// back, reversing the shift SetTimeAsync applies, so a date-only end reads as the
        /// following midnight.
        /// </summary>
        private async Task<DateTime?> GetNullableDateTimeAsync(DataItem di, string name)
        {
            var value = await di.GetNullableDateTimeAsync(name).ConfigureAwait(false);
            if (name == EndTime && value.HasValue)
            {
                if(di.GetProperty(name, false).Metadata.Type == MobileObjectType.Date) // End time = overlaping midnight to next day
                    value = value.Value.AddDays(1);
            }
            return value;
        }

	    /// <summary>
	    /// An unbound StartTime throws here, unlike the other getters; a bound but empty value
	    /// yields null.
	    /// </summary>
	    public async Task<DateTime?> GetStartTimeAsync(DataItem di)
        {
            if (StartTime == null)
                throw new InvalidOperationException("StartTime not set");

            return await GetNullableDateTimeAsync(di, StartTime).ConfigureAwait(false);
        }

        /// <summary>
        /// A stored end value wins. Otherwise the end is start plus the stored duration, or plus
        /// one hour when neither Duration nor EndTime is bound; a bound but empty EndTime with no
        /// Duration binding gives null.
        /// </summary>
        public async Task<DateTime?> GetEndTimeAsync(DataItem di)
        {
            if(EndTime != null)
            {
                var et = await GetNullableDateTimeAsync(di, EndTime).ConfigureAwait(false);
                if (et != null)
                    return et; // jeni urdher keto 2 funksionet ishin nqs presin duration o endtimen, ish duhet prioritet endtimon.
            }

            // Reached when EndTime is unbound or its value is empty.
            var st = await GetNullableDateTimeAsync(di, StartTime).ConfigureAwait(false);
            if (st == null)
                return null;

            TimeSpan? duration = null;
            if (Duration != null)
                duration = await di.GetNullableTimeAsync(Duration).ConfigureAwait(false);
            else if (EndTime == null)
                duration = TimeSpan.FromHours(1);

            if (duration == null)
                return null;

            // For an item that counts as all-day, one day is subtracted from the computed end,
            // which gives the last day of the item rather than the following midnight.
            DateTime? value = st.Value + duration.Value;
            if (await GetIsAllDayInEditAsync(di).ConfigureAwait(false))
                value = value.Value.AddDays(-1);
            return value;
        }

        /// <summary>
        /// Prefers the all-day flag cached in this binding's DataItemContext, which still holds the
        /// value from before the change being handled. It reads the live property only when the
        /// item has no context for this binding, so duration and end calculations keep the old
        /// reading while an all-day toggle is applied.
        /// </summary>
        private async Task<bool> GetIsAllDayInEditAsync(DataItem di)
        {
            return di.ScheduleContexts?.FirstOrDefault(sc => sc.sb.Id == Id)?.lastIsAllDay
                ?? (await GetIsAllDayAsync(di).ConfigureAwait(false) == true);
        }

        /// <summary>
        /// Sources in order: the stored duration; end minus start when both are bound; one hour
        /// when either is unbound. A bound but empty start or end gives null.
        /// </summary>
        public async Task<TimeSpan?> GetDurationAsync(DataItem di)
        {
            TimeSpan? value = null;
            if (Duration != null)
            {
                value = await di.GetNullableTimeAsync(Duration).ConfigureAwait(false);
                if (value != null)
                    return value;
            }

            // If either name is unbound the one-hour default applies, even when the other one is
            // bound.
            if (EndTime != null && StartTime != null)
            {
                var et = await GetNullableDateTimeAsync(di, EndTime).ConfigureAwait(false);
                if (et != null)
                {
                    var st = await GetNullableDateTimeAsync(di, StartTime).ConfigureAwait(false);
                    if (st != null)
                        value = et.Value - st;
                }
            }
            else
                value = TimeSpan.FromHours(1);

            if (value == null)
                return null;

            // One day is added to the result, whatever its source, when the item counts as
            // all-day. For end minus start this turns a last-day end into a length: start and end
            // on the same midnight yield one day.
            if (await GetIsAllDayInEditAsync(di).ConfigureAwait(false))
            {
                value = value.Value + TimeSpan.FromDays(1);
            }

            return value;


        }

        /// <summary>
        /// Null when no all-day property is bound; callers compare with true, so that case counts
        /// as not all-day.
        /// </summary>
        public async Task<bool?> GetIsAllDayAsync(DataItem di)
        {
            if (IsAllDay != null)
                return await di.GetNullableBooleanAsync(IsAllDay).ConfigureAwait(false);
            else
                return null;
        }

        /// <summary>
        /// Re-applies the current start and duration through SetTimeAsync, which reads the new flag
        /// from the item. Example: a timed 10:00 to 12:00 item switched to all-day passes a 2 h
        /// duration, which SetTimeAsync widens to the whole day.
        /// </summary>
        internal async Task SetIsAllDayAsync(DataItem di, bool value)
        {
            if (IsAllDay != null)
            {
                var st = await GetStartTimeAsync(di).ConfigureAwait(false);
                var et = await GetDurationAsync(di).ConfigureAwait(false);
                if (st != null && et != null)
                    await SetTimeAsync(di, st.Value, et.Value).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Per-item state for one binding during editing: the duration and all-day flag as last
        /// stored, refreshed after each handled change, and a flag that keeps the change handler
        /// from running inside itself.
        /// </summary>
        internal class DataItemContext
        {
            public DataItem di { get; internal set; }
            public ScheduleBinding sb { get; internal set; }
            /// <summary>
            /// Duration before the current change; a new start reuses it, so the whole event moves.
            /// </summary>
            public TimeSpan? sbOriginalDuration { get; set; }

            /// <summary>
            /// All-day flag before the current change, read by GetIsAllDayInEditAsync.
            /// </summary>
            internal bool lastIsAllDay;

            bool duringPropertyChanged;

            /// <summary>
            /// Only CreateAsync constructs a context, so the snapshot is filled before first use.
            /// </summary>
            private DataItemContext() { }

            public static async Task<DataItemContext> CreateAsync(DataItem di, ScheduleBinding sb)
            {
                var dic = new DataItemContext() { sb = sb, di = di };
                await dic.SetOriginalStateAsync().ConfigureAwait(false);
                return dic;
            }

            /// <summary>
            /// Reacts to a change of a bound time property by rewriting the related properties
            /// through SetTimeAsync, then takes a new snapshot.
            /// </summary>
            internal async Task PropertyChangedAsync(DataItemProperty dip)
            {
                var propName = dip.Metadata.Name;
                if (propName == sb.StartTime || propName == sb.EndTime || propName == sb.Duration || propName == sb.IsAllDay)
                {
                    // Set before the first await and cleared in finally. If the handler's own
                    // writes raise further notifications while it runs, those return at once
                    // instead of recursing.
                    if (!duringPropertyChanged)
                    {
                        duringPropertyChanged = true;
                        try
                        {
                            var start = await sb.GetStartTimeAsync(di).ConfigureAwait(false);
                            if (start != null)
                            {
                                // A new start keeps the previous duration. Example: 09:00 to 10:00
                                // with the start changed to 11:00 becomes 11:00 to 12:00.
                                if (propName == sb.StartTime)
                                {
                                    if (sbOriginalDuration != null)
                                        await sb.SetTimeAsync(di, start.Value, sbOriginalDuration.Value).ConfigureAwait(false);
                                }
                                else
                                if (propName == sb.EndTime)
                                {
                                    // A new end keeps the start, and the overload with an end
                                    // recomputes the duration from it.
                                    var end = await sb.GetEndTimeAsync(di).ConfigureAwait(false);
                                    if (end != null)
                                        await sb.SetTimeAsync(di, start.Value, end.Value).ConfigureAwait(false);
                                }
                                else
                                if (propName == sb.Duration)
                                {
                                    // A new duration keeps the start and moves the end.
                                    var duration = await sb.GetDurationAsync(di).ConfigureAwait(false);
                                    if (duration != null)
                                        await sb.SetTimeAsync(di, start.Value, duration.Value).ConfigureAwait(false);
                                }
                            }
                            // Runs even when the start is empty; SetIsAllDayAsync writes nothing
                            // unless both start and duration have values.
                            if (propName == sb.IsAllDay)
                            {
                                var val = await sb.GetIsAllDayAsync(di).ConfigureAwait(false);
                                if (val != null)
                                    await sb.SetIsAllDayAsync(di, val.Value).ConfigureAwait(false);
                            }
                            // The snapshot is taken after the writes, so the next change starts
                            // from the values just stored.
                            await SetOriginalStateAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            duringPropertyChanged = false;
                        }
                    }
                }
            }

            internal async Task SetOriginalStateAsync()
            {
                sbOriginalDuration = await sb.GetDurationAsync(di).ConfigureAwait(false);
                lastIsAllDay = (await sb.GetIsAllDayAsync(di).ConfigureAwait(false) == true);
            }
        }



        /// <summary>
        /// Interval choices offered for the time scale, kept as strings.
        /// </summary>
        public static string[] TimeScaleIntervalAvailableValues = new string[]
        {
            "5", "6", "10", "15", "20", "30", "60"
        };




        internal Task<DataItemContext> CreateContextAsync(DataItem di)
        {
            return DataItemContext.CreateAsync(di, this);
        }

        /// <summary>
        /// A null value counts as not background.
        /// </summary>
        public async Task<bool> GetIsBackgroundAsync(DataItem di)
        {
            var value = await IsBackground.GetNullableBooleanAsync(di).ConfigureAwait(false);
            return (value == true);
        }

        public async Task SetIsBackgroundAsync(DataItem di, bool value)
        {
            await IsBackground.SetValueAsync(di, value).ConfigureAwait(false);
        }


        /// <summary>
        /// Builds a query for items that overlap startDate to endDate: the start must be before
        /// endDate and the end after startDate. MaxValue and MinValue switch off their side, and
        /// null is returned when neither side adds a condition.
        /// </summary>
        public Filter BuildDynamicFilter(DateTime startDate, DateTime endDate, MobileObject obj)
        {
            Filter filter = new Filter();
            if (endDate < DateTime.MaxValue)
                filter.Conditions.Add(new FilterCondition(StartTime, FilterConditionOperator.LessThan, MobileObjectProperty.SerializeValueAutomatic(endDate)));

            if (startDate > DateTime.MinValue)
            {
                Filter subFilter = null;
                // A recurring item can have occurrences in range even though its first occurrence
                // ended earlier. The end condition therefore goes into an OR group with checks
                // that a rule or extra-date list is present.
                if (RecurrenceRule != null || RecurrenceDateTimes != null)
                {
                    subFilter = new Filter() { Type = FilterType.Or };
                    filter.Filters.Add(subFilter);

                    if (RecurrenceRule != null)
                        subFilter.Conditions.Add(new FilterCondition(RecurrenceRule, FilterConditionOperator.NotNull));
                    if (RecurrenceDateTimes != null)
                        subFilter.Conditions.Add(new FilterCondition(RecurrenceDateTimes, FilterConditionOperator.NotNull));
                }

                // The end condition uses the end column only when it is a real stored property of
                // the object.
                var endtimeProperty = obj?.GetProperty(EndTime, false);
                FilterCondition entimeFC;
                if (endtimeProperty != null && endtimeProperty.IsVirtual == false && endtimeProperty.IsPersistent)
                {
                    // SetTimeAsync stores a date-only end one day early, so the bound moves back
                    // one day to match.
                    if (endtimeProperty.Type == MobileObjectType.Date) // End time = overlaping midnight to next day
                        startDate = startDate.AddDays(-1);

                    entimeFC = new FilterCondition(EndTime, FilterConditionOperator.GreaterThan, MobileObjectProperty.SerializeValueAutomatic(startDate));
                }
                else
                {
                    // Without a stored end, items are selected by start: those starting within
                    // seven days before startDate are kept, so an item that began earlier and
                    // lasts longer is not matched by this condition.
                    startDate = startDate.AddDays(-7);
                    entimeFC = new FilterCondition(StartTime, FilterConditionOperator.GreaterThan, MobileObjectProperty.SerializeValueAutomatic(startDate));
                }

                (subFilter ?? filter).Conditions.Add(entimeFC);
            }

            return filter.IsEmpty ? null : filter;
        }


        /// <summary>
        /// Turns data items into calendar items. When recurrence is bound, it adds one virtual item
        /// for each occurrence in the visible range that no stored item already covers. Loading
        /// placeholders and invalid items are dropped.
        /// </summary>
        public async Task<List<CalendarItem>> GetCalendarItemsAsync(IEnumerable<DataItem> items, DateTime visualStartTime, DateTime visualEndTime)
        {
            var listViewModel = new List<CalendarItem>();
            foreach (var di in items)
            {
                if (di.ObjectName != "System.Item.Loading")
                {
                    var vm = await CalendarItem.CreateAsync(this, di).ConfigureAwait(false);
                    if (vm.IsValid)
                        listViewModel.Add(vm);
                }
            }

            // Without recurrence the list is returned as built, without the visible-range trimming
            // further down.
            if (!AllowRecurrence)
                return listViewModel;

            var listAppend = new List<CalendarItem>();
            foreach (var vm in listViewModel)
            {
                var ds = await ComputeRecurrenceSetAsync(vm.DataItem, visualStartTime, visualEndTime).ConfigureAwait(false);
                if (ds.Count == 0)
                    continue;

                // An occurrence is already covered when an item with the same UniqueId has that
                // start as its RecurrenceId, or as its Start when it has none. This removes the
                // base item's own first occurrence and any occurrence already stored as a separate
                // item.
                var rid = vm.UniqueId;
                foreach (var vm2 in listViewModel)
                {
                    if (vm2.UniqueId != rid)
                        continue;
                    var dtStart = vm2.RecurrenceId ?? vm2.Start;
                    ds.RemoveAll(dti => dti.Start == dtStart);
                }

                if (ds.Count > 0)
                {
                    foreach (var dti in ds)
                    {
                        var recDI = await CreateRecurrenceDataItemAsync(vm.DataItem, dti.Start, dti.End).ConfigureAwait(false);
                        var vm2 = await CalendarItem.CreateAsync(this, recDI, vm.DataItem).ConfigureAwait(false);
                        if (vm2.IsValid)
                            listAppend.Add(vm2);
                    }
                }
            }

            // filter out items outside of visual scope
            listViewModel.RemoveAll(dti => dti.Start >= visualEndTime || dti.End <= visualStartTime);

            if (listAppend.Count == 0)
                return listViewModel;

            // add + sort by start time
            foreach (var it in listAppend)
            {
                // Each added item goes in before the first existing item whose start is not later
                // than its own, or at the end when every existing item starts later.
                int i = 0;
                for (; i < listViewModel.Count; i++)
                {
                    if (listViewModel[i].Start <= it.Start)
                        break;
                }
                listViewModel.Insert(i, it);
            }

            return listViewModel;
        }

        /// <summary>
        /// Makes an unsaved, editable copy of the base item for one occurrence, with RecurrenceId
        /// and times set to that occurrence, then snapshots it. Its event handlers turn delete,
        /// cancel and save on the copy into edits of the base item; they do nothing once the copy
        /// is persistent. Each handler completes its deferral in finally, so the caller is released
        /// even after an error, which is shown through the host's task.
        /// </summary>
        private async Task<DataItem> CreateRecurrenceDataItemAsync(DataItem diRecurrenceBase, DateTime start, DateTime end)
        {
            var mh = diRecurrenceBase.MobileHost;

            // Names of the bound recurrence properties, with nulls removed, handed to
            // CloneBeginEditAsync.
            List<string> propList = new List<string>() { RecurrenceDateTimes, RecurrenceExceptionDateTimes, RecurrenceId, RecurrenceRule };
            propList.RemoveAll(m => m == null);

            var clone = await diRecurrenceBase.CloneBeginEditAsync(propList.ToArray()).ConfigureAwait(false);
            await clone.SetValueAsync(RecurrenceId, start).ConfigureAwait(false);
            await SetTimeAsync(clone, start, end).ConfigureAwait(false);
            clone.SuspendEdit();

            // This snapshot, taken after the occurrence values are set, is the baseline for cancel
            // and for detecting which properties changed.
            var cloneState = await clone.CloneDataAsync(true).ConfigureAwait(false); // true = bring to virtual properties too

            clone.BeforeDelete += async (DataItem s, DeferralEventArgs e) =>
            {
                if (s.IsPersistent)
                    return;

                var def = e.GetDeferral();
                try
                {
                    // Deleting one occurrence adds its original start to the base item's exception
                    // list; nothing is removed from storage.
                    await AppendRecurrenceExceptionDateTimeAsync(diRecurrenceBase, start).ConfigureAwait(false);
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    mh.Task.ShowException(ex);
                }
                finally
                {
                    def.Complete();
                }
            };

            clone.BeforeCancelEdit += async (DataItem s, DeferralEventArgs e) =>
            {
                if (s.IsPersistent)
                    return;
                var def = e.GetDeferral();
                try
                {
                    // Cancel restores the snapshot, so the copy returns to its occurrence values.
                    await s.SetPropertiesAsync(cloneState, null, false, false, false).ConfigureAwait(false);
                    s.SuspendEdit();
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    mh.Task.ShowException(ex);
                }
                finally
                {
                    def.Complete();
                }
            };

            clone.BeforeEndEdit += async (DataItem s, DeferralEventArgs e) =>
            {
                if (s.IsPersistent)
                    return;

                var def = e.GetDeferral();
                try
                {
                    // Only a change of start, end or duration is acted on here; any other change
                    // leaves Handled unset.
                    var modifiedProps = await s.GetDifferentPropertyNamesAsync(cloneState, false).ConfigureAwait(false);
                    if (modifiedProps.Any(i => i == StartTime || i == EndTime || i == Duration))
                    {
                        // We will handle change of StartTime and EndTime and Duration manualy
                        var recId = await GetStartTimeAsync(s).ConfigureAwait(false);
                        var recDuration = await GetDurationAsync(s).ConfigureAwait(false);
                        // The moved occurrence is recorded in the base item's extra-date list,
                        // keyed by the start it had when this copy was made.
                        await AppendRecurrenceDateTimeAsync(diRecurrenceBase, start, recId.Value, recDuration.Value).ConfigureAwait(false); // Start, Duration
                        e.Handled = true;
                        // A new snapshot, so a later save or cancel compares against the times
                        // just recorded.
                        cloneState = await s.CloneDataAsync(true).ConfigureAwait(false);
                        s.SuspendEdit();
                    }
                }
                catch (Exception ex)
                {
                    mh.Task.ShowException(ex);
                }
                finally
                {
                    def.Complete();
                }
            };

            return clone;
        }


        // RECURRENCE





        [DataMember]
        public string RecurrenceRule { get; set; }

        /// <summary>
        /// Name of a string property that holds comma-separated excluded occurrence starts in
        /// FormatExceptionDate form.
        /// </summary>
        [DataMember]
        public string RecurrenceExceptionDateTimes { get; set; }

        /// <summary>
        /// Name of a string property that holds comma-separated extra occurrences, each either a
        /// start or a start/end pair.
        /// </summary>
        [DataMember]
        public string RecurrenceDateTimes { get; set; }

        /// <summary>
        /// Name of the property that, on an occurrence item, holds the start of the occurrence it
        /// stands for.
        /// </summary>
        [DataMember]
        public string RecurrenceId { get; set; }




        /// <summary>
        /// Exception dates alone do not enable recurrence; a rule or an extra-date list must be
        /// bound.
        /// </summary>
        public bool AllowRecurrence
        {
            get
            {
                return (RecurrenceRule != null || RecurrenceDateTimes != null);
            }
        }


        /// <summary>
        /// Reads the recurrence strings from the item and returns an empty list when neither the
        /// rule nor the extra dates have a value. Start and end must both be present, because
        /// occurrences copy the event's length; fixMonthLength is on for this path.
        /// </summary>
        public async Task<List<DateTimeInterval>> ComputeRecurrenceSetAsync(DataItem di, DateTime visualStart, DateTime visualEnd)
        {
            string rRule = null;
            string rDateTimes = null;
            if (RecurrenceRule != null)
                rRule = await di.GetStringAsync(RecurrenceRule).ConfigureAwait(false);
            if (RecurrenceDateTimes != null)
                rDateTimes = await di.GetStringAsync(RecurrenceDateTimes).ConfigureAwait(false);

            if (rRule == null && rDateTimes == null)
                return new List<DateTimeInterval>();

            string rExceptionDateTimes = null;
            if (RecurrenceExceptionDateTimes != null)
                rExceptionDateTimes = await di.GetStringAsync(RecurrenceExceptionDateTimes).ConfigureAwait(false);

            var start = await GetStartTimeAsync(di).ConfigureAwait(false);
            if (start == null)
                throw new InvalidOperationException("StartTime is null");

            var end = await GetEndTimeAsync(di).ConfigureAwait(false);
            if (end == null)
                throw new InvalidOperationException("EndTime is null");

            return ComputeRecurrenceSet(start.Value, end.Value, visualStart, visualEnd, rRule, rDateTimes, rExceptionDateTimes, true);
        }

        public static List<DateTime> ComputeRecurrenceSet(DateTime eventStart, DateTime visualStart, DateTime visualEnd, string recurrenceRule, string recurrenceDateTimes = null, string recurrenceExceptionDateTimes = null, bool fixMonthLength = false)
        {
            // A 30-minute end is supplied only so the event has a length; just the occurrence
            // starts are returned.
            return ComputeRecurrenceSet(eventStart, eventStart.AddMinutes(30), visualStart, visualEnd, recurrenceRule, recurrenceDateTimes, recurrenceExceptionDateTimes, fixMonthLength).Select(d => d.Start).ToList();
        }

        /// <summary>
        /// Builds an Ical.Net event from start, end and the rule, extra-date and exception strings,
        /// then lists its occurrences from visualStart onward, cut off at visualEnd by
        /// TakeWhileBefore, each with its own start and end. Null or empty strings are ignored.
        /// </summary>
        public static List<DateTimeInterval> ComputeRecurrenceSet(DateTime eventStart, DateTime eventEnd, DateTime visualStart, DateTime visualEnd, string recurrenceRule, string recurrenceDateTimes = null, string recurrenceExceptionDateTimes = null, bool fixMonthLength = false)
        {
            var ce = new CalendarEvent
            {
                Start = new CalDateTime(eventStart),
                End = new CalDateTime(eventEnd)
            };

            FrequencyType? fqt = null;
            if (!String.IsNullOrEmpty(recurrenceRule))
            {
                var rule = new RecurrencePattern(recurrenceRule); // "FREQ=DAILY;COUNT=10"
                fqt = rule.Frequency;
                ce.RecurrenceRules = new List<RecurrencePattern>(new[] { rule });
            };

            if (!String.IsNullOrEmpty(recurrenceDateTimes))
            {
                ce.RecurrenceDates.AddRange(ParseDateTimes(recurrenceDateTimes));
            };

            if (!String.IsNullOrEmpty(recurrenceExceptionDateTimes))
            {
                ce.ExceptionDates.AddRange(ParseDateTimes(recurrenceExceptionDateTimes));
            };

            var occurrences = ce.GetOccurrences(new CalDateTime(visualStart)).TakeWhileBefore(new CalDateTime(visualEnd)).Select(d => new DateTimeInterval(d.Period.StartTime.Value, d.Period.EffectiveEndTime.Value)).ToList();

            // An RRULE occurrence on a day the month lacks is skipped, so monthly events on the
            // 29th to 31st and yearly events on February 29 would miss months. This pass fills
            // each such month in range with its last day.
            if (fixMonthLength)
            {
                // We have to manualy iterate trough all month (with event start day > 28) with end or out of date range event alos
                // # https://en.wikipedia.org/wiki/Month#Overview_of_three_kinds_of_month
                // April, June, September, and November are the only four months in which the number of days is 30.
                // January, March, May, July, August, October, and December are the 7 months with 31 days.
                // February has 28 days in a common year (a non-leap year) and 29 days in a leap year.
                // 28 and 29 February ... if event start after february does not occur so do not add it.
                if ((fqt == FrequencyType.Monthly && eventStart.Day > 28) ||
                    (fqt == FrequencyType.Yearly && eventStart.Day > 28 && eventStart.Month == 2))
                {
                    var eventDuration = eventEnd - eventStart;
                    // Used as a set of year-month keys for months that already have an occurrence.
                    var knownMonths = new Dictionary<string, string>();

                    void AddToKnownMonth(DateTime dt) { knownMonths[dt.ToString("yyyy-MM")] = null; }
                    bool IsKnown(DateTime dt) { return knownMonths.ContainsKey(dt.ToString("yyyy-MM")); }
                    // Moves the event's start to an earlier day and keeps only the resulting
                    // occurrences that land on the last day of a month with no occurrence yet. It
                    // changes ce itself, which is not used afterwards.
                    void CheckNewStart(DateTime dt)
                    {
                        ce.Start = new CalDateTime(dt);
                        ce.End = new CalDateTime(dt + eventDuration);

                        var oo = ce.GetOccurrences(new CalDateTime(visualStart)).TakeWhileBefore(new CalDateTime(visualEnd)).Select(d => new DateTimeInterval(d.Period.StartTime.Value, d.Period.EffectiveEndTime.Value)).ToList();
                        foreach (var o in oo)
                        {
                            if (!IsKnown(o.Start) && o.Start.Day == DateTime.DaysInMonth(o.Start.Year, o.Start.Month))
                            {
                                AddToKnownMonth(o.Start);
                                occurrences.Add(o);
                            }
                        }
                    };


                    foreach (var o in occurrences)
                        AddToKnownMonth(o.Start);

                    // Tries each day from one before the event's day down to the 28th. Example: a
                    // monthly event on the 31st already covers 31-day months; day 30 adds April,
                    // June, September and November; day 29 adds February in leap years; day 28
                    // adds February in other years.
                    for (var s = eventStart; s.Day > 28;)
                    {
                        s = s.AddDays(-1);
                        CheckNewStart(s);
                    }
                }
            }

            occurrences.Sort();
            return occurrences;
        }



        /// <summary>
        /// Reads a comma-separated list of date-times in the form FormatExceptionDate writes.
        /// </summary>
        private static IEnumerable<CalDateTime> ParseDateTimes(string dateTimes)
        {
            // Empty pieces between commas are dropped, and each piece is trimmed before parsing,
            // with no time zone id passed.
            return dateTimes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => new CalDateTime(v.Trim(), null));
        }

        /// <summary>
        /// Writes the local time to the second as 8 date digits, 'T' and 6 time digits, with no
        /// zone suffix; two times within the same second give the same string.
        /// </summary>
        public static string FormatExceptionDate(DateTime dt)
        {
            return String.Format("{0:yyyyMMdd'T'HHmmss}", dt);
        }

        public Task AppendRecurrenceExceptionDateTimeAsync(DataItem diRecurrenceFirst, DateTime exceptionDateTime)
        {
            return EditRecurrenceExceptionDateTimeAsync(diRecurrenceFirst, new[] { exceptionDateTime });
        }

        /// <summary>
        /// Removes each formatted old value, then adds each formatted new value not already
        /// present, comparing whole strings; List.Remove drops only the first match. An empty
        /// result is written as null, and nothing is written when the text is unchanged.
        /// </summary>
        public async Task EditRecurrenceExceptionDateTimeAsync(DataItem diRecurrenceFirst, DateTime[] newValues = null, DateTime[] oldValues = null)
        {
            var rExceptionDateTimes = await diRecurrenceFirst.GetStringAsync(RecurrenceExceptionDateTimes).ConfigureAwait(false);
            var l = (rExceptionDateTimes ?? "").Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (oldValues != null)
            {
                foreach (var ov in oldValues)
                    l.Remove(FormatExceptionDate(ov));
            }
            if (newValues != null)
            {
                foreach (var nv in newValues)
                {
                    var d = FormatExceptionDate(nv);
                    if (!l.Contains(d))
                        l.Add(d);
                }
            }
            string newExceptions = String.Join(",", l);
            if (String.IsNullOrEmpty(newExceptions))
                newExceptions = null;
            if (rExceptionDateTimes == newExceptions)
                return;
            await diRecurrenceFirst.EditAsync(async di =>
            {
                await di.SetValueAsync(RecurrenceExceptionDateTimes, newExceptions).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// Records a moved occurrence on the base item: its new start goes into the extra-date
        /// list, and its original start, recurrenceId, goes into the exception list so the rule no
        /// longer produces it there.
        /// </summary>
        public async Task AppendRecurrenceDateTimeAsync(DataItem diRecurrenceFirst, DateTime recurrenceId, DateTime start, TimeSpan duration)
        {
            TimeSpan? et = await GetDurationAsync(diRecurrenceFirst).ConfigureAwait(false);
            
            string recurrenceDate = FormatExceptionDate(start);
            // A bare start means the base item's duration; a different duration is written as
            // start/end. Example: base 1 h, occurrence stretched to 2 h gives an entry of its
            // start, '/', and start plus 2 h.
            if (duration != et)
                recurrenceDate += "/" + FormatExceptionDate(start + duration);

            string oldRecurrence = await diRecurrenceFirst.GetStringAsync(RecurrenceDateTimes).ConfigureAwait(false);
            if (String.IsNullOrEmpty(oldRecurrence))
                oldRecurrence = recurrenceDate;
            else
            {
                var l = oldRecurrence.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var oldRecurrenceDate = FormatExceptionDate(recurrenceId);
                // Drops the entry whose start is recurrenceId, in plain or start/end form, so an
                // occurrence that came from this list is replaced rather than duplicated; the '/'
                // check keeps other text that only shares the prefix.
                bool changed = l.RemoveAll(d => (d == oldRecurrenceDate || (d.StartsWith(oldRecurrenceDate) && d.Substring(oldRecurrenceDate.Length).StartsWith("/")))) > 0;
                if (!l.Contains(recurrenceDate))
                {
                    l.Add(recurrenceDate);
                    changed = true;
                }
                // When the list is unchanged, the exception list is left alone as well.
                if (!changed)
                    return;

                oldRecurrence = String.Join(",", l);
            }

            await diRecurrenceFirst.EditAsync(async di =>
            {
                // A real move excludes the old start and lifts any exclusion of the new start. If
                // the start stayed, only a possible exclusion of that start is lifted, as for a
                // pure duration change.
                if (start != recurrenceId)
                {
                    await EditRecurrenceExceptionDateTimeAsync(di, new[] { recurrenceId }, new[] { start }).ConfigureAwait(false);
                }
                else
                {
                    await EditRecurrenceExceptionDateTimeAsync(di, null, new[] { start }).ConfigureAwait(false);
                }

                await di.SetValueAsync(RecurrenceDateTimes, oldRecurrence).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }


    }
}
