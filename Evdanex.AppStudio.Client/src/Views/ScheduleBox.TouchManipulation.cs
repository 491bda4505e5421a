/*
 * Supports dragging schedule appointments to a new day, time or day-split slot, and colours each
 * appointment's view by selection and hover state. ScheduleTouchItem links one CalendarItem to its
 * view and passes taps and right taps to ScheduleBox. ScheduleTouchManipulation accepts only grids
 * that hold a DynamicView bound to a DataItem. When a move starts it captures the selected items
 * if the control key is down. When the move completes, the destination delegate resolves the drop
 * point, and each item whose day, time or slot would change is rewritten.
 */
using System;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TouchTracking;
using View = Xamarin.Forms.View;
using Point = Xamarin.Forms.Point;
using Color = Xamarin.Forms.Color;
using Label = Xamarin.Forms.Label;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class ScheduleTouchItem : ITouchItem
    {
        private readonly ScheduleBox _sb;
        private readonly CalendarItem _ci;
        private readonly View _view;
        public ScheduleTouchItem(ScheduleBox sb, CalendarItem ci, View view)
        {
            _sb = sb;
            _ci = ci;
            _view = view;
        }

        bool _isMouseOver;
        public bool IsMouseOver
        {
            get => _isMouseOver;
            set
            {
                if (_isMouseOver == value)
                    return;
                _isMouseOver = value;

                UpdateBackgroundColor();
            }
        }
        public void UpdateBackgroundColor()
        {
            var clr = GetItemColor(_ci.IsSelected);
            if (IsMouseOver)
                clr = clr.Mix(Color.LightGray, .4);

            _view.BackgroundColor = clr;
        }
        private Color GetItemColor(bool isSelected) =>
            MobileHost.CurrentColorMode == ThemeColorMode.Dark
                ? isSelected
                    ? Color.Accent
                    : _sb.BackgroundAppointmentBrush
                : isSelected
                ? Color.Accent.MultiplyAlpha(.3)
                : _sb.BackgroundAppointmentBrush;

        public void OnTapAction() => _sb.OnTapAction(_ci);
        public void OnRightTapAction() => _sb.OnRightTapAction(_ci);

    }


    public class ScheduleTouchManipulation : TouchManipulation
    {
        public class DestinationInfo
        {
            public DateTime Start { get; set; }
            public bool PreserveTime { get; set; }
            public string DaySplitSlotPropertyName { get; set; }
            public string DaySplitSlotValue { get; set; }
        }

        public delegate DestinationInfo DestinationDelegate(SmartGrid mv, Point p);

        private readonly DestinationDelegate _destinationFunc;
        private readonly ScheduleBinding _scheduleBinding;
        private readonly Func<List<DataItem>> _selectedItemsFunc;
        private readonly ObjectListViewModel _olvm;

        private readonly List<DataItem> _selectedItems = new List<DataItem>();

        /// <summary>
        /// Both left and right buttons are passed to the base, so right taps reach OnRightTapAction
        /// as well.
        /// </summary>
        public ScheduleTouchManipulation(MobileHost mh, DestinationDelegate destinationFunc, ScheduleBinding scheduleBinding, Func<List<DataItem>> selectedItemsFunc, ObjectListViewModel olvm, GetItemsDelegate getItems) : base(
            mh,
            TouchActionButton.Left | TouchActionButton.Right,
            getItems)
        {
            _destinationFunc = destinationFunc;
            _scheduleBinding = scheduleBinding;
            _selectedItemsFunc = selectedItemsFunc;
            _olvm = olvm;
        }

        protected override bool AllowItemManipulation(View v)
        {
            if (v is SmartGrid sg)
            {
                var dyn = GetDynamicView(sg);
                if (dyn == null)
                    return false;

                // nevlecimo podrocij za kant
                if (dyn.ViewName == "System.ScheduleAppointment.DayHeader")
                    return false;

                if (dyn.DataItem != null)
                    return true;
            }

            return false;
        }

        private DynamicView GetDynamicView(SmartGrid sg)
        {
            if (sg == null)
                return null;

            // With SeekMaxDepth 0 it searches through FindChildren; otherwise it looks only at the
            // grid's direct children.
            return SeekMaxDepth == 0
                ? sg.FindChildren<DynamicView>(true).FirstOrDefault()
                : sg.Children.OfType<DynamicView>().FirstOrDefault();
        }


        protected override void OnMoveStarted()
        {
            _selectedItems.Clear();
            base.OnMoveStarted();
            if (MobileHost.Configuration.IsControlKeyDown)
                _selectedItems.AddRange(_selectedItemsFunc());
        }

        protected override async void OnMoveCompleted(SmartGrid mv, View fe, Point translation)
        {
            // The drop point is the original touch location shifted by the total drag translation.
            var endTouchLocation = StartLocation.Offset(translation.X, translation.Y);

            var dst = _destinationFunc(mv, endTouchLocation);
            if (dst == null)
                return;
            try
            {
                var diCurrent = GetDynamicView(fe as SmartGrid)?.DataItem;
                if (diCurrent == null)
                    return;

                // The dragged item is placed first so that its check and its move run before the
                // others and can abort the whole operation.
                var items = new List<DataItem>(_selectedItems);
                items.Remove(diCurrent);
                items.Insert(0, diCurrent);
                foreach (var di in new List<DataItem>(items))
                {
                    // If the dragged item itself would not change, nothing moves; other unchanged
                    // items are just dropped from the list.
                    if (!await GetIsAboutToMoveItemAsync(di, dst).ConfigureAwait(false))
                    {
                        if (di == diCurrent)
                            return;
                        items.Remove(di);
                    }
                }

                if (dst.PreserveTime)
                {
                    var evas = new Dictionary<string, object>
                    {
                        {"selectedItems", items},
                        {"day", dst.Start},
                    };
                    // For day-only moves, a System.MoveToDay handler may take over the whole
                    // batch; when it reports success the list reloads and the per-item moves are
                    // skipped.
                    if (await diCurrent.InvokeInteractiveEventHandlerAsync(@"System.MoveToDay", evas).ConfigureAwait(false))
                    {
                        _olvm.DoReload();
                        return;
                    }
                }

                foreach (var di in new List<DataItem>(items))
                {
                    var okMoved = await MoveItemAsync(di, dst).ConfigureAwait(false);
                    // A failed move of the dragged item stops the loop, so the remaining selected
                    // items stay where they are.
                    if (di == diCurrent && !okMoved)
                        return;
                }
            }
            catch
            {
                // no action
            }
        }

        private async Task<bool> GetIsAboutToMoveItemAsync(DataItem di, DestinationInfo dst)
        {
            var st = await _scheduleBinding.GetStartTimeAsync(di).ConfigureAwait(false);
            if (!st.HasValue)
                return true;

            int relDif;
            // Day-only moves compare calendar dates: an item at 10:00 on the 3rd dropped on the
            // 3rd gives 0, so only the slot decides. Timed moves compare to the second: 10:00
            // against 11:30 gives 5400, a move.
            if (dst.PreserveTime)
                relDif = (int)(dst.Start.Date - st.Value.Date).TotalDays;
            else
                relDif = (int)(dst.Start - st.Value).TotalSeconds;

            if (relDif != 0)
                return true;

            // With no day-split slot and no change in time, the item stays.
            if (dst.DaySplitSlotPropertyName == null)
                return false;

            var v = await di[dst.DaySplitSlotPropertyName, true]
                .GetSerializedValueAsync().ConfigureAwait(false);

            return v != dst.DaySplitSlotValue;
        }

        private async Task<bool> MoveItemAsync(DataItem di, DestinationInfo dst)
        {
            if (!await GetIsAboutToMoveItemAsync(di, dst).ConfigureAwait(false))
                return false;

            // A missing start falls back to the destination and a missing duration to one hour.
            var startTime = await _scheduleBinding.GetStartTimeAsync(di).ConfigureAwait(false) ?? dst.Start;
            var duration = await _scheduleBinding.GetDurationAsync(di).ConfigureAwait(false) ?? TimeSpan.FromHours(1);
            // A day-only move keeps the time of day: 14:30 on Monday dropped on Wednesday becomes
            // Wednesday 14:30. Otherwise the destination start is used as is.
            startTime = dst.PreserveTime
                ? dst.Start.Date + startTime.TimeOfDay
                : dst.Start;

            // The time and, when given, the slot value are written inside one EditAsync call on
            // the item.
            await di.EditAsync(async diTermin =>
            {
                await _scheduleBinding.SetTimeAsync(diTermin, startTime, duration).ConfigureAwait(false);
                if (dst.DaySplitSlotPropertyName != null)
                    await diTermin[dst.DaySplitSlotPropertyName, true]
                        .SetSerializedValueAsync(dst.DaySplitSlotValue).ConfigureAwait(false);
            }, false).ConfigureAwait(false);
            return true;
        }
    }
}
