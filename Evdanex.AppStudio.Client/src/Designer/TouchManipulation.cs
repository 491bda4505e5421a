/*
 * Turns pointer and touch events from a TouchEffect into hover highlighting, tap and right-tap
 * dispatch, and drag-to-move or drag-to-resize of views inside a SmartGrid. OnTouchAction handles
 * every event: it updates hover state through the item delegate, hands the event to
 * OnManipulationAction, then decides whether a press-release pair counts as a tap. A manipulation
 * runs as started, delta and completed steps that share ManipulationType, StartElement,
 * StartLocation and the captured start size. During the gesture the view is only translated or
 * scaled; on completion the transforms are cleared and virtual hooks receive the final offset or
 * size. Subclasses choose which views can be grabbed through AllowItemManipulation.
 */
using Evdanex.AppStudio.Client.Layouts;
using System;
using Xamarin.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Extensions;
using TouchTracking;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer
{
    public abstract class TouchManipulation
    {
        /// <summary>
        /// Returns the items under a point; hover and taps only use the first one.
        /// </summary>
        public delegate ITouchItem[] GetItemsDelegate(Point point);
        /// <summary>
        /// GetOverItem returns a view only when this approves it, so a refused view lets the search
        /// continue with its siblings.
        /// </summary>
        abstract protected bool AllowItemManipulation(View v);        

        /// <summary>
        /// Upper bound for the width and height of the bottom-right resize zone; see IsOverResize.
        /// </summary>
        readonly double _marginesResize = 40;

        /// <summary>
        /// When null, hover and tap handling are skipped entirely and only manipulation runs.
        /// </summary>
        public readonly GetItemsDelegate _getItems;
        /// <summary>
        /// Manipulation only happens for events whose sender is a SmartGrid; other senders get
        /// hover and tap handling only.
        /// </summary>
        protected TouchManipulation(MobileHost mh, TouchActionButton buttonPressedFilter, GetItemsDelegate getItems = null)
        {
            MobileHost = mh;
            _getItems = getItems;
            TouchEffect = new TouchEffect(buttonPressedFilter);
            TouchEffect.TouchAction += OnTouchAction;
        }

        protected MobileHost MobileHost { get; }
        TouchManipulation.ManipulationTypeEnum _manipulationType;
        /// <summary>
        /// The setter does nothing when the value is unchanged; otherwise it switches the cursor to
        /// match the new mode.
        /// </summary>
        protected ManipulationTypeEnum ManipulationType
        {
            get
            {
                return _manipulationType;
            }
            set
            {
                if (_manipulationType == value)
                    return;

                _manipulationType = value;

                switch (value)
                {
                    case ManipulationTypeEnum.Move:
                        SetCursor(CursorType.Move);
                        break;
                    case ManipulationTypeEnum.Resize:
                        SetCursor(CursorType.Resize);
                        break;
                    default:
                        SetCursor(CursorType.Normal);
                        break;
                }
            }
        }
        /// <summary>
        /// Pointer position when the current manipulation began; every delta and the final offset
        /// are measured from it.
        /// </summary>
        protected Point StartLocation { get; private set; }
        /// <summary>
        /// View grabbed by the current manipulation, or null when the press hit no manipulable
        /// view.
        /// </summary>
        protected View StartElement;
        /// <summary>
        /// Size of StartElement at start; the base for the resize scale and for the final size.
        /// </summary>
        double _oWidth;
        double _oHeight;
        /// <summary>
        /// Created on the first move that needs it and reused afterwards.
        /// </summary>
        View _placeholderView;

        ITouchItem GetFirstItem(Point p)
        {
            return _getItems(p).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first item under the point, or null when there is none.
        /// </summary>
        async Task<ITouchItem> ChooseItemAsync(Point p)
        {
            var items = _getItems(p);
            if (items.Length > 1)
            {
                await Task.CompletedTask;
            }

            return items.FirstOrDefault();
        }

        async void OnRightTapAction(Point p)
        {
            var item = await ChooseItemAsync(p);
            item?.OnRightTapAction();
        }

        async void OnTapAction(Point p)
        {
            var item = await ChooseItemAsync(p);
            item?.OnTapAction();
        }

        /// <summary>
        /// _lastSlotInfo is the one item currently marked IsMouseOver; _pressItem and
        /// _tapActionOnReleased track a pending tap from the last press.
        /// </summary>
        ITouchItem _lastSlotInfo;
        ITouchItem _pressItem;
        bool _tapActionOnReleased;

        /// <summary>
        /// Order matters: hover updates run before manipulation, and tap detection runs after it on
        /// the same event.
        /// </summary>
        void OnTouchAction(object sender, TouchActionEventArgs args)
        {
            if (_getItems != null)
            {
                // Any event carrying the right button stops here: it raises a right tap only while
                // no manipulation is running, and it never reaches manipulation or tap detection.
                if (args.ButtonPressed.HasFlag(TouchActionButton.Right))
                {
                    if (ManipulationType == ManipulationTypeEnum.None)
                    {
                        OnRightTapAction(args.Location);
                    }
                    return;
                }
                if (ManipulationType == ManipulationTypeEnum.None)
                {
                    // Hover moves from the previous item to the new one by clearing the old flag
                    // before setting the new one, so at most one item is flagged.
                    if (args.Type == TouchActionType.Moved || args.Type == TouchActionType.Entered)
                    {
                        var p = GetFirstItem(args.Location);
                        if (_lastSlotInfo != p)
                        {
                            if (_lastSlotInfo != null)
                                _lastSlotInfo.IsMouseOver = false;
                            _lastSlotInfo = p;
                            if (_lastSlotInfo != null)
                                _lastSlotInfo.IsMouseOver = true;
                        }
                    }
                    else if (args.Type == TouchActionType.Exited)
                    {
                        // Leaving the surface clears the hover flag and forgets the item.
                        if (_lastSlotInfo != null)
                            _lastSlotInfo.IsMouseOver = false;
                        _lastSlotInfo = null;
                    }
                }
            }

            OnManipulationAction(sender, args);

            if (_getItems != null)
            {
                // A press arms a tap only if an item is under the pointer.
                if (args.Type == TouchActionType.Pressed)
                {
                    var p = GetFirstItem(args.Location);
                    _pressItem = p;
                    _pressPoint = args.Location;
                    _tapActionOnReleased = _pressItem != null;
                }
                //!! moze da se trese
                if (_tapActionOnReleased)
                {
                    // Drifting more than 50 units from the press point cancels the tap for good;
                    // e.g. press at (10,10), move to (70,10), distance 60, disarmed.
                    if (args.Location.Distance(_pressPoint) > 50)
                    {
                        _tapActionOnReleased = false;
                    }
                }

                // A release raises a tap only if the same item is still first under the pointer.
                if (args.Type == TouchActionType.Released && _tapActionOnReleased)
                {
                    if (GetFirstItem(args.Location) == _pressItem)
                    {
                        OnTapAction(args.Location);
                    }
                }
            }
        }
        /// <summary>
        /// How many levels of ContentView or Layout nesting the hit test descends; 0 tests only the
        /// grid's direct children.
        /// </summary>
        public int SeekMaxDepth { get; set; }

        /// <summary>
        /// Overwritten on every press, before any read while a tap is armed.
        /// </summary>
        Point _pressPoint = new Point(-1000, -1000);

        void OnManipulationAction(object sender, TouchActionEventArgs args)
        {
            // Only the first pointer drives manipulation, and read-only mode disables it without
            // affecting hover or taps.
            if (IsReadOnly || args.Id != 1)
                return;

            var element = sender as SmartGrid;
            if (element == null)
                return;

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    element_ManipulationStarted(element, args);
                    break;
                case TouchActionType.Released:
                case TouchActionType.Cancelled:
                case TouchActionType.CaptureLost:
                    element_ManipulationCompleted(element, args);
                    break;
                case TouchActionType.Moved:
                    // A move in contact with no manipulation running tries to start one, so a
                    // press that hit nothing can still grab a view it later slides onto.
                    if (args.IsInContact)
                    {
                        if (ManipulationType == ManipulationTypeEnum.None)
                        {
                            element_ManipulationStarted(element, args);
                        }
                        else
                        {
                            element_ManipulationDelta(element, args);
                        }
                    }
                    else
                    {
                        // Movement without contact means the button is no longer down: refresh the
                        // cursor and finish any running manipulation.
                        element_PointerOver(element, args);
                        element_ManipulationCompleted(element, args);
                    }
                    break;
                case TouchActionType.Entered:
                    element_PointerOver(element, args);
                    break;
                case TouchActionType.Exited:
                    // Exiting resets the cursor only when idle, so a drag keeps its cursor outside
                    // the grid.
                    if (ManipulationType == ManipulationTypeEnum.None)
                        SetCursor(CursorType.Normal);
                    break;
            }
        }

        protected void SetCursor(CursorType ct)
        {
            MobileHost.ApplicationService.UserExperience.SetCursor(ct);
        }

        /// <summary>
        /// Non-zero translations and rotations are written through 0.01 before 0; anchors go back
        /// to 0.5 and, with clearScale, scales to 1. Values already at rest are not written.
        /// </summary>
        protected static void ClearTransformation(View item, bool clearScale)
        {
            if (item.TranslationX != 0)
            {
                item.TranslationX = 0.01;
                item.TranslationX = 0;
            }
            if (item.TranslationY != 0)
            {
                item.TranslationY = 0.01;
                item.TranslationY = 0;
            }
            if (item.AnchorX != 0.5)
            {
                item.AnchorX = 0.5;
            }
            if (item.AnchorY != 0.5)
            {
                item.AnchorY = 0.5;
            }
            if (item.RotationX != 0)
            {
                item.RotationX = 0.01;
                item.RotationX = 0;
            }
            if (item.RotationY != 0)
            {
                item.RotationY = 0.01;
                item.RotationY = 0;
            }
            if (clearScale)
            {
                if (item.ScaleX != 1)
                {
                    item.ScaleX = 1;
                }
                if (item.ScaleY != 1)
                {
                    item.ScaleY = 1;
                }
            }
        }

        /// <summary>
        /// Hit test in grid coordinates, limited to SeekMaxDepth levels.
        /// </summary>
        protected View GetOverItem(SmartGrid mv, Point location)
        {
            return GetOverItem(mv.Children, location, SeekMaxDepth);
        }

        /// <summary>
        /// Walks children last to first so the topmost child in drawing order wins.
        /// </summary>
        View GetOverItem(IList<View> gridChildren, Point location, int maxDepth)
        {
            for (int i = gridChildren.Count - 1; i >= 0; i--)
            {
                var item = gridChildren[i];
                var possibleItem = GetOverItem(item, location, maxDepth);
                if (possibleItem != null)
                    return possibleItem;
            }

            return null;
        }
        /// <summary>
        /// Bounds are half-open in the parent's coordinates: an item at X=100 with Width 50 accepts
        /// X=149.9 but not 150. The point is shifted into the item's own coordinates before
        /// descending, and the deepest approved view is preferred over the item itself.
        /// </summary>
        View GetOverItem(View item, Point location, int maxDepth)
        {
            if (item == null)
                return null;
            double left = item.X;
            if (location.X < left)
                return null;

            if (location.X >= left + item.Width)
                return null;

            double top = item.Y;
            if (location.Y < top)
                return null;

            if (location.Y >= top + item.Height)
                return null;

            if (maxDepth > 0)
            {
                var cv = item as ContentView;
                if (cv != null)
                {
                    var point = new Point(location.X - left, location.Y - top);
                    var childView = GetOverItem(cv.Content, point, maxDepth - 1);
                    if (childView != null)
                        return childView;
                }
                else
                {
                    var v = item as Layout<View>;
                    if (v != null)
                    {
                        var point = new Point(location.X - left, location.Y - top);
                        var childView = GetOverItem(v.Children, point, maxDepth - 1);
                        if (childView != null)
                            return childView;
                    }

                }
            }
            if (AllowItemManipulation(item))
            {
                return item;
            }
            return null;
        }

        protected virtual void OnMoveStarted()
        {
        }
        protected virtual void OnResizeStarted()
        {
        }
        protected virtual void OnMoveDelta(View fe, Point translation)
        {
        }
        protected virtual void OnResizeCompleted(View fe, double newWidth, double newHeight)
        {
        }
        protected virtual void OnMoveCompleted(SmartGrid mv, View fe, Point translation)
        {
        }
        /// <summary>
        /// Shows the resize cursor over a view's bottom-right zone; with no view under the pointer
        /// the cursor is left as it is.
        /// </summary>
        protected virtual void element_PointerOver(SmartGrid mv, TouchActionEventArgs e)
        {
            if (ManipulationType != ManipulationTypeEnum.None)
                return;

            var fe = GetOverItem(mv, e.Location);
            if (fe == null)
                return;


            // Converts the pointer into the view's local coordinates for the zone test.
            var fp = e.Location.Offset(-fe.X, -fe.Y);
            if (IsOverResize(fp.X, fp.Y, fe.Width, fe.Height))
            {
                SetCursor(CursorType.Resize);
            }
            else
            {
                SetCursor(CursorType.Normal);
            }
        }

        /// <summary>
        /// Both coordinates must fall in the zone, so only the corner counts. For w=100 the margin
        /// is min(40,25)=25, so x&gt;=75; for w=200 it is 40, so x&gt;=160. With AllowResize false
        /// every grab is a move.
        /// </summary>
        protected bool IsOverResize(double x, double y, double w, double h)
        {
            return AllowResize && x >= (w - Math.Min(_marginesResize, w / 4)) && y >= (h - Math.Min(_marginesResize, h / 4));
        }


        protected virtual void element_ManipulationStarted(SmartGrid mv, TouchActionEventArgs e)
        {
            // A new start first clears transforms left on other children, then returns to idle
            // before deciding the new mode.
            if (StartElement != null)
            {                
                OnResetOtherManipulation(mv, StartElement);
            }
            ManipulationType = ManipulationTypeEnum.None;

            StartElement = null;
            StartLocation = e.Location;
            var startItem = GetOverItem(mv, StartLocation);
            // With no view under the point the mode stays None, so later in-contact moves retry
            // the start.
            if (startItem == null)
                return;
            StartElement = startItem;
            _oWidth = startItem.Width;
            _oHeight = startItem.Height;
            var fp = e.Location.Offset(-startItem.X, -startItem.Y);
            if (IsOverResize(fp.X, fp.Y, _oWidth, _oHeight))
            {
                ManipulationType = ManipulationTypeEnum.Resize;
                OnResizeStarted();
            }
            else
            {
                ManipulationType = ManipulationTypeEnum.Move;

                if (UsePlaceholderDuringMove)
                {
                    if (_placeholderView == null)
                    {
                        _placeholderView = new Client.Views.Border { WidthRequest = 40, HeightRequest = 40, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, BackgroundColor = Xamarin.Forms.Color.LightGray, BorderColor = Color.White, BorderThickness = 1, Opacity = 0.4 };
                    }
                    // The placeholder is detached from whatever grid holds it before joining this
                    // one, so it is never in two grids.
                    var grid = _placeholderView.Parent as SmartGrid;
                    if (grid != null)
                        grid.Children.Remove(_placeholderView);

                    // Spanning every row and column with Start alignment puts its origin at the
                    // grid's top-left, so its translation is in grid coordinates.
                    Grid.SetColumnSpan(_placeholderView, Math.Max(1, mv.ColumnDefinitions.Count));
                    Grid.SetRowSpan(_placeholderView, Math.Max(1, mv.RowDefinitions.Count));
                    mv.Children.Add(_placeholderView);
                }

                OnMoveStarted();
            }
        }

        /// <summary>
        /// Read-only blocks manipulation only; hover and taps keep working.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public bool AllowResize { get; set; }
        public bool UsePlaceholderDuringMove { get; set; }
        public TouchEffect TouchEffect { get; }

        protected virtual void element_ManipulationDelta(object sender, TouchActionEventArgs e)
        {
            var manipulationType = ManipulationType;
            if (manipulationType == ManipulationTypeEnum.None)
                return;

            var fe = StartElement;
            if (fe == null)
                return;

            // Offset of the pointer from the start location, e.g. start (50,50), now (80,40),
            // translation (30,-10).
            var translation = e.Location.Offset(-StartLocation.X, -StartLocation.Y);

            if (manipulationType == ManipulationTypeEnum.Move)
            {
                // Other transforms and scale are cleared before the new offset is applied, so the
                // view is only translated while moving.
                ClearTransformation(fe, true);
                fe.TranslationX = translation.X;
                fe.TranslationY = translation.Y;

                if (UsePlaceholderDuringMove && _placeholderView != null)
                {
                    // Centers the placeholder on the pointer: a 40x40 placeholder at (200,120) is
                    // translated to (180,100).
                    _placeholderView.TranslationX = e.Location.X - _placeholderView.Width / 2;
                    _placeholderView.TranslationY = e.Location.Y - _placeholderView.Height / 2;
                }

                OnMoveDelta(fe, translation);
            }
            else if (manipulationType == ManipulationTypeEnum.Resize)
            {
                fe.TranslationX = 0;
                fe.TranslationY = 0;
                // Top-left anchor makes the scale grow right and down from the view's corner.
                fe.AnchorX = 0;
                fe.AnchorY = 0;

                // The preview never shrinks below 40 units: width 100 dragged by -80 gives
                // max(40,20)/100 = 0.4.
                fe.ScaleX = Math.Max(40, _oWidth + translation.X) / _oWidth;
                fe.ScaleY = Math.Max(40, _oHeight + translation.Y) / _oHeight;
            }
        }

        protected virtual void element_ManipulationCompleted(SmartGrid mv, TouchActionEventArgs e)
        {
            try
            {
                var manipulationType = ManipulationType;
                if (manipulationType == ManipulationTypeEnum.None)
                    return;
                // Returning to idle first makes a repeated completion event, such as Released
                // followed by CaptureLost, return early.
                ManipulationType = ManipulationTypeEnum.None;

                var fe = StartElement;
                if (fe == null)
                    return;

                OnResetOtherManipulation(mv, fe);

                if (UsePlaceholderDuringMove && _placeholderView != null)
                {
                    var grid = _placeholderView.Parent as SmartGrid;
                    if (grid != null)
                        grid.Children.Remove(_placeholderView);
                }

                // The final offset comes from the completing event's location; transforms are then
                // cleared so subclasses apply the real change in their hooks.
                var translation = e.Location.Offset(-StartLocation.X, -StartLocation.Y);
                ClearTransformation(fe, true);

                if (manipulationType == ManipulationTypeEnum.Move)
                {
                    OnMoveCompleted(mv, fe, translation);
                }
                else if (manipulationType == ManipulationTypeEnum.Resize)
                {
                    // Start size plus drag offset, e.g. 100x60 dragged by (30,-10) reports 130x50.
                    var newWidth = _oWidth + translation.X;
                    var newHeight = _oHeight + translation.Y;
                    OnResizeCompleted(fe, newWidth, newHeight);
                }
            }
            catch { }

        }
        /// <summary>
        /// Overridable point for clearing other views' transforms; by default it clears those of
        /// the grid's direct children.
        /// </summary>
        protected virtual void OnResetOtherManipulation(SmartGrid mv, View fe)
        {
            ResetOtherManipulation(mv, fe);
        }
        /// <summary>
        /// Only direct children of the grid are reset, and the given view keeps its transforms.
        /// </summary>
        protected void ResetOtherManipulation(SmartGrid mv, View fe)
        {
            if (mv.Children.Count > 0)
            {
                foreach (var item in mv.Children)
                {
                    if (item != fe)
                        ClearTransformation(item, true);
                }
            }
        }

        protected enum ManipulationTypeEnum
        {
            None,
            Move,
            Resize
        }
    }
}
