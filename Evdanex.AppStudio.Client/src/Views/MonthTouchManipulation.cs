/*
 * Handles pointer input and drag-and-drop on a seven-column month grid. While no drag is under way
 * it keeps one hover flag, sends right clicks to the item under the pointer, and turns a press and
 * release on the same item into a tap. When an appointment tile is dropped, it turns the drop
 * point into a day and puts the dragged item first in the list of items to move. It checks that
 * each item really changes day, lets the "System.MoveToDay" handler approve the move, and then
 * shifts each start date by whole days, keeping the time of day and the duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    internal class MonthTouchManipulation : TouchManipulation
    {
        /// <summary>
        /// Returns the touch item at a grid point, or null where there is none; every touch branch
        /// below uses it.
        /// </summary>
        public delegate ITouchItem GetSlotInfoDelegate(Point point);

        private readonly Func<DateTime> _startDateFunc;
        private readonly ScheduleBinding _scheduleBinding;
        private readonly Func<List<DataItem>> _selectedItemsFunc;
        private readonly ObjectListViewModel _olvm;
        public readonly GetSlotInfoDelegate _getSlotInfo;
        /// <summary>
        /// Cleared at every move start and filled only when the control key is held, so a plain
        /// drag moves only the dragged item.
        /// </summary>
        private readonly List<DataItem> _selectedItems = new List<DataItem>();
        /// <summary>
        /// The one item whose IsMouseOver is currently true, kept so the flag can be cleared when
        /// the pointer leaves it.
        /// </summary>
        private ITouchItem _lastSlotInfo;
        private ITouchItem _pressItem;
        /// <summary>
        /// Starts far outside the grid; the first press replaces it.
        /// </summary>
        private Point _pressPoint = new Point(-1000, -1000);
        /// <summary>
        /// Set on a press over an item, cleared once the pointer travels too far, and checked on
        /// release.
        /// </summary>
        private bool _tapActionOnReleased;

        public MonthTouchManipulation(MobileHost mh, SmartGrid g, Func<DateTime> startDateFunc, ScheduleBinding scheduleBinding, Func<List<DataItem>> selectedItemsFunc, ObjectListViewModel olvm, GetSlotInfoDelegate getSlotInfo)
          : base(mh, g, TouchTracking.TouchActionButton.Left | TouchTracking.TouchActionButton.Right)
        {
            _startDateFunc = startDateFunc;
            _scheduleBinding = scheduleBinding;
            _selectedItemsFunc = selectedItemsFunc;
            _olvm = olvm;
            _getSlotInfo = getSlotInfo;

            SeekDepth = 8;
            UsePlaceholderDuringMove = true;
        }

        protected override void Touch_TouchAction(object sender, TouchTracking.TouchActionEventArgs args)
        {
            // A right button press never reaches the base handler or the tap logic. It only calls
            // OnRightTapAction, and only when no manipulation is in progress.
            if (args.ButtonPressed.HasFlag(TouchTracking.TouchActionButton.Right))
            {
                if (ManipulationType == ManipulationType.None)
                {
                    var slotInfo = _getSlotInfo(args.Location);
                    if (slotInfo == null)
                    {
                        return;
                    }

                    slotInfo.OnRightTapAction();
                }

                return;
            }

            if (ManipulationType == ManipulationType.None)
            {
                if (args.Type == TouchTracking.TouchActionType.Moved || args.Type == TouchTracking.TouchActionType.Pressed)
                {
                    var slotInfo = _getSlotInfo(args.Location);
                    // The flags change only when the pointer crosses onto a different item, so the
                    // old item is unflagged before the new one is flagged.
                    if (!ReferenceEquals(_lastSlotInfo, slotInfo))
                    {
                        if (_lastSlotInfo != null)
                            _lastSlotInfo.IsMouseOver = false;
                        _lastSlotInfo = slotInfo;
                        if (_lastSlotInfo != null)
                            _lastSlotInfo.IsMouseOver = true;
                    }
                }
                else if (args.Type == TouchTracking.TouchActionType.Exited)
                {
                    if (_lastSlotInfo != null)
                        _lastSlotInfo.IsMouseOver = false;
                    _lastSlotInfo = null;
                }
            }

            // The base handler runs after the hover update and before the press and tap
            // bookkeeping.
            base.Touch_TouchAction(sender, args);

            if (args.Type == TouchTracking.TouchActionType.Pressed)
            {
                var si = _getSlotInfo(args.Location);
                _pressItem = si;
                _pressPoint = args.Location;
                _tapActionOnReleased = _pressItem != null;
            }

            //Do not perform tap if we move to much
            if (_tapActionOnReleased)
            {
                // Once the pointer has moved too far, the tap stays cancelled until the next
                // press. For example, a press at (100,100) and a move to (140,140) gives a
                // distance of about 56.6, which is more than 50 and cancels it.
                if (args.Location.Distance(_pressPoint) > 50)
                    _tapActionOnReleased = false;
            }

            if (args.Type == TouchTracking.TouchActionType.Released && _tapActionOnReleased)
            {
                var si = _getSlotInfo(args.Location);
                // The release must land on the very same item object as the press; releasing over
                // a different item does nothing.
                if (ReferenceEquals(si, _pressItem) && (si != null))
                {
                    si.OnTapAction();
                }
            }
        }

        protected override bool AllowItemManipulation(View v)
        {
            if (v is SmartGrid swb)
            {
                var dctl = swb.Children.OfType<DynamicView>().FirstOrDefault();
                // Only grids whose first DynamicView is bound to a DataItem can be dragged, and
                // day header views are always excluded.
                if (dctl == null || dctl.ViewName == "System.ScheduleAppointment.DayHeader")
                    return false;

                if (dctl.DataItem != null)
                    return true;
            }

            return false;
        }

        protected override void OnMoveStarted()
        {
            // Clearing happens before the base call, so a drag without the control key starts with
            // an empty extra selection.
            _selectedItems.Clear();

            base.OnMoveStarted();

            if (MobileHost.Configuration.IsControlKeyDown)
            {
                _selectedItems.AddRange(_selectedItemsFunc());
            }
        }

        protected override async void OnMoveCompleted(View fe, Point translation)
        {
            // The drop point is the press location moved by the drag translation.
            var p = StartLocation.Offset(translation.X, translation.Y);

            int row = 0;
            // The row is the index of the first child whose vertical span contains the drop point.
            // If no child contains it, the row ends up equal to the child count.
            for (row = 0; row < MainView.Children.Count; row++)
            {
                var ffe = MainView.Children[row];
                if (ffe.Y <= p.Y && p.Y <= ffe.Y + ffe.Height)
                    break;
            }

            // Each column is one seventh of the width. For example, with a width of 700 and X =
            // 250, the column is 250 / 100, truncated to 2.
            var col = (int)(p.X / (MainView.Width / 7));

            // For example, row 1 and column 2 give day index 9, so the target is the start date
            // plus nine days.
            var dayIndex = row * 7 + col;

            var newDay = _startDateFunc().AddDays(dayIndex);

            var smartGridWithBinding = fe as SmartGrid;
            var selectedObject = smartGridWithBinding?.Children.OfType<DynamicView>().FirstOrDefault()?.DataItem;

            try
            {
                if (selectedObject != null)
                {
                    // The dragged item is moved to the front so it is checked and moved before any
                    // other selected item.
                    var rSelectedItems = new List<DataItem>(_selectedItems);
                    rSelectedItems.Remove(selectedObject);
                    rSelectedItems.Insert(0, selectedObject); //Unshift

                    // The loop runs over a copy because items are removed from rSelectedItems
                    // inside it. If the dragged item stays on the same day, the whole drop is
                    // abandoned; other items that stay on the same day are only dropped from the
                    // list.
                    foreach (var di in new List<DataItem>(rSelectedItems))
                    {
                        if (await GetIsAboutToMoveItemAsync(di, newDay).ConfigureAwait(false) == false)
                        {
                            if (ReferenceEquals(di, selectedObject) ) //Original move never canceled
                                return;
                            else
                                rSelectedItems.Remove(di);
                        }
                    }

                    var parameters = new Dictionary<string, object?> {
                        { "selectedItems", rSelectedItems},
                        { "day" , newDay}
                    };
                    // If the handler returns true, the items are moved in list order, and the loop
                    // stops if the dragged item itself was not moved. If it returns false, the
                    // list view model reloads and nothing is moved.
                    if (await selectedObject.InvokeInteractiveEventHandlerAsync("System.MoveToDay", parameters).ConfigureAwait(false))
                    {
                        foreach (var di in rSelectedItems)
                        {
                            var e2 = await MoveItemAsync(di, newDay).ConfigureAwait(false);
                            if (ReferenceEquals(di, selectedObject) && e2 == false)//Original should be already done
                                return;
                        }
                    }
                    else
                    {
                        _olvm.DoReload();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares only the date part of the current start with the target day. For example, a
        /// start of the 3rd at 14:00 and a target of the 5th give a delta of 2, so the result is
        /// true.
        /// </summary>
        private async Task<bool> GetIsAboutToMoveItemAsync(DataItem di, DateTime newDay)
        {
            var oldTime = await _scheduleBinding.GetStartTimeAsync(di).ConfigureAwait(false);

            // The day difference is truncated toward zero when cast to int.
            var dayDelta = (int)((newDay - oldTime.Value.Date).TotalDays);
            if (dayDelta != 0)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Moves an item by whole days, keeping its time of day and duration. For example, a start
        /// of the 3rd at 14:30 with a target of the 5th becomes the 5th at 14:30. It returns false
        /// when the day is unchanged and no edit is made.
        /// </summary>
        private async Task<bool> MoveItemAsync(DataItem di, DateTime newDay)
        {
            var oldTime = await _scheduleBinding.GetStartTimeAsync(di).ConfigureAwait(false);

            var dayDelta = (int)((newDay - oldTime.Value.Date).TotalDays);
            if (dayDelta != 0)
            {
                var duration = await _scheduleBinding.GetDurationAsync(di).ConfigureAwait(false);

                // The new start and the unchanged duration are written inside the item's EditAsync
                // callback.
                await di.EditAsync(async diTermin =>
                {
                    await _scheduleBinding.SetTimeAsync(diTermin, oldTime.Value.AddDays(dayDelta), duration.Value).ConfigureAwait(false);
                }, false).ConfigureAwait(false);
                return true;
            }
            return false;
        }
    }
}
