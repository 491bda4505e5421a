/*
 * Keeps a list layout filled only with the item views near the scroll position when a scroll view
 * is given, and stands in for the rest with margins on the layout. Setting ItemsSource, together
 * with any NearViews and FarViews around it, rebuilds an ordered list of VirtualItem wrappers in
 * OnItemsSourceChanged. Scroll and size changes recompute VisibleWindow. Both paths end in
 * FillChildren, which marks each wrapper visible or hidden and then syncs either the grid rows or
 * the layout's children. Work is routed through DelayedTaskAggregator instances and a minimum
 * interval between fills. On UWP a touch effect on the list adds taps, mouse-over highlighting and
 * delayed editor focusing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using TouchTracking;
using Xamarin.Forms;
using Editor = Xamarin.Forms.Editor;
using Entry = Xamarin.Forms.Entry;

namespace Evdanex.AppStudio.Client.Layouts
{
    public class ListVirtualizer
    {
        /// <summary>
        /// Receives the BindingContext of the tapped child view.
        /// </summary>
        public delegate void OnTapActionDelegate(object parameter);

        /// <summary>
        /// Used only on the non-grid path, through CreateView, and only when ItemTemplate is null.
        /// </summary>
        public delegate Task<VirtualListItem> ViewBuilderAsyncDelegate(object parameter);

        /// <summary>
        /// On the grid path this is the only builder used, and it is called without a null check.
        /// </summary>
        public delegate VirtualListItem ViewBuilderDelegate(object parameter);

        /// <summary>
        /// Size used for a wrapper that has no view yet or whose measured size is negative, so
        /// unbuilt items still take up space in FillChildren's layout pass.
        /// </summary>
        private const double DefaultEmptySize = 48;

        private readonly ScrollView _scrollView;

        private readonly Layout<View> _list;

        private IEnumerable _itemsSource;

        /// <summary>
        /// Taken from the scroll view, with Both treated as Vertical; it picks whether heights or
        /// widths are summed and which margin sides are set.
        /// </summary>
        private readonly ScrollOrientation _orientation;

        private readonly double _spacing;

        /// <summary>
        /// Each aggregator wraps one deferred operation; Execute is used whenever that work should
        /// run later instead of at once.
        /// </summary>
        private readonly DelayedTaskAggregator _dtaOnItemsSourceChanged;

        private readonly DelayedTaskAggregator _dtaFillChildren;

        private readonly DelayedTaskAggregator _dtaEditorFocus;

        /// <summary>
        /// Focus-retry state, reset on every tapped item; FocusEditor reads it on each retry.
        /// </summary>
        private View _lastPressedEditor;

        private Point _lastPressedLocation;

        private int _focusTryCounter;

        /// <summary>
        /// Currently highlighted child; GetViewFromLocation also checks it first.
        /// </summary>
        private View _lastMouseOver;

        /// <summary>
        /// Exactly one of these casts decides the strategy: a SmartGrid gets rows attached and
        /// detached per wrapper, and any other layout gets its Children list edited directly.
        /// </summary>
        private SmartGrid _grid;

        private SmartLayout _smartLayout;

        /// <summary>
        /// Wraps an item in a grid with an optional divider. A sync template's view is added at
        /// once. With an async template the grid is returned empty and the view is added once the
        /// task finishes. With neither template the grid holds only the divider.
        /// </summary>
        public static View CreateView(object item, ScrollOrientation orientation, double dividerSize, ViewBuilderDelegate itemTemplate = null, ViewBuilderAsyncDelegate itemAsyncTemplate = null)
        {
            var grid = CreateContentGridWithDivider(item, orientation, dividerSize);

            if (itemTemplate != null)
            {
                grid.Children.Add(itemTemplate(item).GetSingleView());
            }
            else if (itemAsyncTemplate != null)
            {
                // The template is called here, on the caller's thread; only the await of its task
                // is deferred.
                var viewTask = itemAsyncTemplate(item);
                SmartDispatcher.CallLaterAsync(async () =>
                {
                    var result = await viewTask.ConfigureAwait(false);
                    // After ConfigureAwait(false) the continuation may run off the UI thread, so
                    // the child is added through the main thread.
                    Device.BeginInvokeOnMainThread(() => grid.Children.Add(result.GetSingleView()));
                });
            }

            return grid;
        }

        /// <summary>
        /// With dividerSize above 0, the content gets one star-sized cell and the divider gets a
        /// fixed track after it. For example, vertical with size 1 gives rows [*, 1] and a divider
        /// in row 1. With 0 or less no definitions are added and the content fills the grid.
        /// </summary>
        private static SmartGrid CreateContentGridWithDivider(object item, ScrollOrientation orientation, double dividerSize)
        {
            var result = new SmartGrid
            {
                BindingContext = item
            };

            if (dividerSize > 0)
            {
                var divider = CreateDivider(dividerSize);
                result.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                if (orientation == ScrollOrientation.Vertical)
                {
                    result.RowDefinitions.Add(new RowDefinition { Height = new GridLength(dividerSize) });
                    Grid.SetRow(divider, 1);
                }
                else
                {
                    result.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dividerSize) });
                    Grid.SetColumn(divider, 1);
                }

                result.Children.Add(divider);
            }

            return result;
        }

        public static BoxView CreateDivider(double dividerSize)
        {
            var divider = new BoxView
            {
                WidthRequest = dividerSize,
                HeightRequest = dividerSize,
                Color = Color.LightGray
            };
            return divider;
        }

        /// <summary>
        /// Setting this always requests a rebuild, and a source that raises collection changes
        /// requests one on every change.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                if (value is INotifyCollectionChanged notifier)
                {
                    notifier.SubscribeToCollectionChanged(() => _dtaOnItemsSourceChanged.Execute()).Stick(notifier);
                }
                _dtaOnItemsSourceChanged.Execute();
            }
        }

        public ViewBuilderAsyncDelegate ItemAsyncTemplate { get; set; }

        public ViewBuilderDelegate ItemTemplate { get; set; }

        public OnTapActionDelegate OnTapAction { get; set; }
        /// <summary>
        /// Compared by reference against wrapper items; it is never assigned here.
        /// </summary>
        public object SelectedItem { get; set; }

        /// <summary>
        /// True only on UWP, where the touch effect is attached.
        /// </summary>
        public bool HasTouchHandler { get; }

        private readonly List<VirtualItem> _virtualItems = new List<VirtualItem>();

        /// <summary>
        /// Minimum milliseconds between two fills; a fill requested sooner is handed to
        /// _dtaFillChildren.
        /// </summary>
        private double _fillChildrenTimeout = 250;

        /// <summary>
        /// Stays Rectangle.Zero until the first valid window; while it is empty, FillChildren does
        /// nothing when a scroll view exists.
        /// </summary>
        public Rectangle VisibleWindow { get; private set; } = Rectangle.Zero;

        /// <summary>
        /// Starts at construction time, so a fill requested within 250 ms of construction is
        /// deferred.
        /// </summary>
        private DateTime _lastFillChildren = DateTime.UtcNow;

        /// <summary>
        /// Throws for a scroll view with orientation Neither. A null scroll view makes every item
        /// visible and gives zero margins.
        /// </summary>
        public ListVirtualizer(ScrollView scrollView, Layout<View> list, double spacing)
        {
            _scrollView = scrollView;
            _list = list;
            _grid = list as SmartGrid;
            _smartLayout = list as SmartLayout;
            _spacing = spacing;

            if (_scrollView != null)
            {
                _orientation = _scrollView.Orientation;
                switch (_orientation)
                {
                    case ScrollOrientation.Both:
                        _orientation = ScrollOrientation.Vertical;
                        break;
                    case ScrollOrientation.Neither:
                        throw new InvalidOperationException("Wrong scroll orientation");
                }
            }

            if (Device.RuntimePlatform == "UWP")
            {
                var touchEffect = new TouchEffect(TouchActionButton.Left);
                // The handler captures only a weak reference, so the effect on the list does not
                // keep this virtualizer reachable.
                var thisWeak = new WeakReference<ListVirtualizer>(this);
                touchEffect.TouchAction += (o, args) =>
                {
                    thisWeak.TryGetTarget(out var me);
                    me?.Touch_TouchAction(o, args);
                };

                list.Effects.Add(touchEffect);
                HasTouchHandler = true;
                // The list must take input itself for the touch effect to see presses.
                list.InputTransparent = false;
            }

            _dtaOnItemsSourceChanged = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), () => OnItemsSourceChanged(), true);

            // Field initializers run before this body, so this delay is 250 × 4 = 1000 ms.
            _dtaFillChildren = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(_fillChildrenTimeout* 4), () => FillChildren(), true);

            _dtaEditorFocus = new DelayedTaskAggregator(TimeSpan.FromSeconds(1), () => FocusEditor());

            if (_scrollView != null)
            {
                // Any size or scroll change recomputes the window. The direct call sets the
                // initial window without waiting for a change.
                _scrollView.SubscribeToPropertyChanged(new[]
                {
                    nameof(_scrollView.Width),
                    nameof(_scrollView.Height),
                    nameof(_scrollView.ScrollX),
                    nameof(_scrollView.ScrollY)
                }, CalculateVirtualWindow).Stick(_scrollView);
                CalculateVirtualWindow();
            }
            else
            {
                // With no scroll view, no window events ever arrive, so one fill is scheduled
                // here.
                SmartDispatcher.CallLaterAsync(() => FillChildren());
            }
        }

        /// <summary>
        /// Runs at most seven times after each tap, because the counter is reset to 0 on press and
        /// checked before it is incremented. Each run looks for an Editor or Entry under the press
        /// point and retries after the 1 s delay if none is found yet or if Focus() fails. It stops
        /// once focus holds, or if the editor found is the same one that was under the point at
        /// press time.
        /// </summary>
        private void FocusEditor()
        {
            if (_focusTryCounter > 6)
            {
                return;
            }

            _focusTryCounter++;

            var editor = GetEditorFromLocation(_lastPressedLocation);
            if (editor != null)
            {
                if (editor != _lastPressedEditor && !editor.IsFocused && !editor.Focus())
                {
                    _dtaEditorFocus.Execute();
                }
            }
            else
            {
                _dtaEditorFocus.Execute();
            }
        }

        protected void Touch_TouchAction(object sender, TouchActionEventArgs args)
        {
            // Only touch id 1 is handled; other ids are ignored.
            if (args.Id != 1)
            {
                return;
            }

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    {
                        var view = GetViewFromLocation(args.Location);
                        // A MobileButton directly in the list runs its command here instead of the
                        // tap action.
                        if (view is MobileButton mobileButton)
                        {
                            mobileButton.Command?.Execute(mobileButton.CommandParameter);
                        }
                        else
                        {
                            var dataItem = view?.BindingContext;
                            if (dataItem != null)
                            {
                                // The editor under the point at press time is remembered, so
                                // FocusEditor only acts on an editor that turns up later.
                                _lastPressedLocation = args.Location;
                                _lastPressedEditor = GetEditorFromLocation(_lastPressedLocation);
                                _focusTryCounter = 0;
                                _dtaEditorFocus.Execute();

                                OnTapAction?.Invoke(dataItem);
                            }
                        }
                        break;
                    }
                // Hover moves, with no contact, and Entered both update the highlight.
                case TouchActionType.Moved when !args.IsInContact:
                case TouchActionType.Entered:
                    OnMouseOver(args.Location);
                    break;
                case TouchActionType.Exited:
                    {
                        OnMouseOver_Out();
                        break;
                    }
            }
        }

        /// <summary>
        /// Clears the field before restoring the color. An IBackgroundView gets its mouse-over
        /// color reset instead of its BackgroundColor.
        /// </summary>
        private void OnMouseOver_Out()
        {
            var lastView = _lastMouseOver;
            _lastMouseOver = null;
            if (lastView != null)
            {
                if (lastView is IBackgroundView viewButton)
                {
                    viewButton.BackgroundColorFromMouseOver = Color.Default;
                }
                else
                {
                    lastView.BackgroundColor = Color.Default;
                }
            }
        }

        /// <summary>
        /// Does nothing while the pointer stays over the same child. Otherwise it un-highlights the
        /// old child and paints the new one LightGray.
        /// </summary>
        private void OnMouseOver(Point location)
        {
            var view = GetViewFromLocation(location);
            if (view == _lastMouseOver)
            {
                return;
            }

            OnMouseOver_Out();

            if (view == null)
            {
                return;
            }

            _lastMouseOver = view;
            if (view is IBackgroundView viewButton)
            {
                viewButton.BackgroundColorFromMouseOver = Color.LightGray;
            }
            else
            {
                view.BackgroundColor = Color.LightGray;
            }
        }

        /// <summary>
        /// Compares against child Bounds, which are in the list's coordinates. It returns the first
        /// child in Children order that contains the point, or null.
        /// </summary>
        private View GetViewFromLocation(Point location)
        {
            // The hovered child is tried first, but only while it is still in the list.
            if (_lastMouseOver != null)
            {
                if (_lastMouseOver.Bounds.Contains(location) && _list.Children.Contains(_lastMouseOver))
                {
                    return _lastMouseOver;
                }
            }

            foreach (var child in _list.Children)
            {
                if (child.Bounds.Contains(location))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search for the first Editor or Entry whose bounds contain the point. It only
        /// descends into layouts that contain the point.
        /// </summary>
        private View GetEditorFromLocation(Point location, Layout parent = null)
        {
            if (parent == null)
            {
                parent = _list;
            }
            foreach (var child in parent.Children.OfType<View>())
            {
                if (child.Bounds.Contains(location))
                {
                    if (child is Editor || child is Entry)
                    {
                        return child;
                    }

                    if (child is Layout layout)
                    {
                        // Converts to the child layout's coordinates; for example, point (50,30)
                        // over a child at (10,20) becomes (40,10).
                        var editor = GetEditorFromLocation(location.Offset(-child.X, -child.Y), layout);
                        if (editor != null)
                        {
                            return editor;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reconciles the wrapper list with NearViews + ItemsSource + FarViews and keeps wrappers,
        /// and their built views, for items that stay. It then may replace the selection and
        /// finally fills.
        /// </summary>
        private void OnItemsSourceChanged()
        {
            var wasItemSelected = false;
            var dataIndexOfSelectedItem = -1;
            // Selection is restored only when both SelectedItem and OnItemSelectedAction are set.
            if (SelectedItem != null && OnItemSelectedAction != null)
            {
                wasItemSelected = true;
                dataIndexOfSelectedItem = GetSelectedItemDataIndex();
            }

            // Near and far views share one wrapper list with the data items, before and after
            // them.
            var tmpItemsList = new List<object>();
            if (NearViews != null)
            {
                tmpItemsList.AddRange(NearViews);
            }

            var ds = ItemsSource?.OfType<object>().ToList() ?? new List<object>();
            foreach (var item in ds)
            {
                tmpItemsList.Add(item);
            }

            if (FarViews != null)
            {
                tmpItemsList.AddRange(FarViews);
            }

            var newSize = tmpItemsList.Count;
            var currentSize = _virtualItems.Count;
            // Moves each matching wrapper up to its new position, or inserts a new one. For
            // example, old [A,B,C] and new [B,C] give [B,A,C], then [B,C,A], and the trailing A is
            // trimmed below. Positions at or past the old count always get new wrappers.
            for (var index = 0; index < newSize; index++)
            {
                var item = tmpItemsList[index];
                var existIndex = -1;
                if (index < currentSize)
                {
                    // The search starts at index, so wrappers already placed at earlier positions
                    // are never reused twice.
                    existIndex = _virtualItems.FindIndex(index, vi => vi.Item == item);
                    if (existIndex == index)
                    {
                        continue;
                    }
                }

                VirtualItem itemToInsert;
                if (existIndex > index)
                {
                    itemToInsert = _virtualItems[existIndex];
                    _virtualItems.RemoveAt(existIndex);
                }
                else
                {
                    itemToInsert = new VirtualItem(this, item);
                }
                _virtualItems.Insert(index, itemToInsert);
            }

            _grid?.BatchUpdateLayoutBegin();
            try
            {
                currentSize = _virtualItems.Count;
                // Surplus wrappers are hidden before removal so grid rows detach. Their views in a
                // plain layout are dropped by FillChildren's trailing removal.
                while (currentSize > newSize)
                {
                    currentSize--;
                    _virtualItems[currentSize].IsVisible = false;
                    _virtualItems.RemoveAt(currentSize);
                }
            }
            finally
            {
                _grid?.BatchUpdateLayoutCommit();
            }

            // Acts only if the selected item was found earlier and is now gone; a selection that
            // remains is left alone.
            if (dataIndexOfSelectedItem >= 0)
            {
                var currentSelectedItemDataIndex = GetSelectedItemDataIndex();
                if (currentSelectedItemDataIndex == -1)
                {
                    var itemCount = ds.Count;
                    // A trailing item whose ObjectName is "System.Item.Loading" is not counted as
                    // a selectable item.
                    if (itemCount > 0 && ds.Last() is DataItem dataItem && dataItem.ObjectName == "System.Item.Loading")
                    {
                        itemCount--;
                    }

                    // Keeps the old data index, clamped to the last real item. For example, index
                    // 5 with 4 items plus a loading item selects index 3. With no items the index
                    // becomes -1 and null is passed.
                    var newSelectedItemIndex = dataIndexOfSelectedItem;
                    if (newSelectedItemIndex >= itemCount)
                    {
                        newSelectedItemIndex = itemCount - 1;
                    }

                    OnItemSelectedAction(newSelectedItemIndex >= 0 ? ds[newSelectedItemIndex] : null);
                }
            }
            else if (wasItemSelected)
            {
                // The selected item was not among the data items, for example not found or among
                // NearViews, so the selection is cleared.
                OnItemSelectedAction(null);
            }

            FillChildren();
        }

        /// <summary>
        /// Returns the selected item's index within ItemsSource by subtracting the NearViews count.
        /// For example, 2 near views and wrapper index 5 give 3. It returns -1 when not found.
        /// </summary>
        private int GetSelectedItemDataIndex()
        {
            var result = _virtualItems.FindIndex(vi => vi.Item == SelectedItem);
            if (result >= 0 && NearViews != null)
            {
                result -= NearViews.Length;
            }

            return result;
        }

        /// <summary>
        /// Read only in OnItemsSourceChanged, so changes take effect on the next rebuild.
        /// </summary>
        public View[] NearViews { get; set; }

        public View[] FarViews { get; set; }

        /// <summary>
        /// Read when a wrapper first builds its view, so it affects only views created afterwards.
        /// </summary>
        public double DividerHeight { get; set; }

        public Action<object> OnItemSelectedAction { get; set; }

        /// <summary>
        /// The window is in scroll-content coordinates.
        /// </summary>
        private void CalculateVirtualWindow()
        {
            if (_scrollView == null)
            {
                return;
            }

            var window = new Rectangle(_scrollView.ScrollX, _scrollView.ScrollY, _scrollView.Width, _scrollView.Height);
            // Negative sizes are skipped, which keeps the previous window.
            if (window.Width < 0 || window.Height < 0)
            {
                return;
            }

            VisibleWindow = window;
            SmartDispatcher.CallLaterAsync(FillChildren);
        }

        /// <summary>
        /// Marks wrappers visible by their summed positions and sets list margins for the hidden
        /// extents before and after them. It then syncs grid rows or layout children in a batch
        /// update.
        /// </summary>
        private void FillChildren()
        {
            if (_scrollView != null)
            {
                var window = VisibleWindow;
                if (window.IsEmpty)
                {
                    return;
                }
            }

            var now = DateTime.UtcNow;
            // Calls closer than _fillChildrenTimeout are handed to the deferred aggregator instead
            // of running.
            if ((now - _lastFillChildren).TotalMilliseconds < _fillChildrenTimeout)
            {
                _dtaFillChildren.Execute();
                return;
            }
            _lastFillChildren = now;

            var childTop = 0d;
            var firstVisibleChildTop = 0d;
            var lastVisibleChildTop = double.PositiveInfinity;

            if (_scrollView != null)
            {
                var offset = _orientation == ScrollOrientation.Vertical ? _scrollView.ScrollY : _scrollView.ScrollX;
                var windowSize = _orientation == ScrollOrientation.Vertical ? _scrollView.Height : _scrollView.Width;
                if (windowSize <= 0)
                {
                    return;
                }
                // The window size is treated as at least 1000, so short viewports still load a
                // block of items.
                if (windowSize <= 1000)
                {
                    windowSize = 1000;
                }

                // Snaps the offset down to a multiple of two window sizes, so the visible set only
                // changes when scrolling crosses such a step. For example, height 800 gives
                // windowSize 1000 and pageSize 2000, and ScrollY 2500 gives offset 2000 and range
                // 1500..5500, which covers the real window 2500..3300.
                var pageSize = windowSize* 2;
                offset = ((int)(offset / pageSize)) * pageSize;

                var windowMultiply = windowSize / 2;

                var visibleChildFrom = offset - windowMultiply;
                var visibleChildTo = offset + pageSize + windowSize + windowMultiply;

                var hadFirst = false;
                var metFirst = false;

                foreach (var virtualItem in _virtualItems)
                {
                    var itemSize = virtualItem.GetSize();

                    // Spacing goes only between items of positive size, before each such item
                    // after the first.
                    if (itemSize > 0)
                    {
                        if (hadFirst)
                        {
                            childTop = childTop + _spacing;
                        }
                        hadFirst = true;
                    }

                    var childBottom = childTop + itemSize;
                    // An inclusive overlap test, so an item touching either edge counts as
                    // visible.
                    var isItemVisible = childBottom >= visibleChildFrom && childTop <= visibleChildTo;
                    virtualItem.IsVisible = isItemVisible;

                    // firstVisibleChildTop ends as the bottom of the last hidden item before the
                    // visible run. lastVisibleChildTop is the top of the first hidden item after
                    // it.
                    if (virtualItem.IsVisible)
                    {
                        metFirst = true;
                    }
                    else
                    {
                        if (metFirst)
                        {
                            if (lastVisibleChildTop == double.PositiveInfinity)
                            {
                                lastVisibleChildTop = childTop;
                            }
                        }
                        else
                        {
                            firstVisibleChildTop = childBottom;
                        }
                    }

                    childTop = childBottom;
                }
            }
            else
            {
                // Without a scroll view every item is shown and both margins stay 0.
                foreach (var virtualItem in _virtualItems)
                {
                    virtualItem.IsVisible = true;
                }
            }

            _smartLayout?.BatchUpdateLayoutBegin();
            try
            {
                // The hidden extent after the visible run is the total minus the top of the first
                // hidden item after it. For example, total 5000 and top 3600 give a 1400 trailing
                // margin.
                var lastInvisibleSize = lastVisibleChildTop == double.PositiveInfinity ? 0 : childTop - lastVisibleChildTop;

                var margin = _orientation == ScrollOrientation.Vertical ?
                    new Thickness(0, firstVisibleChildTop, 0, lastInvisibleSize) :
                    new Thickness(firstVisibleChildTop, 0, lastInvisibleSize, 0);

                // Assigned only on change, to avoid a redundant property change.
                if (_list.Margin != margin)
                {
                    _list.Margin = margin;
                }

                var childIndex = 0;
                // Grid path: each visible wrapper is attached at a row equal to its index among
                // all wrappers. RowOffset is set to the first visible index, or 0 when none is
                // visible.
                if (_grid != null)
                {
                    var firstRowIndex = int.MaxValue;
                    foreach (var virtualItem in _virtualItems)
                    {
                        if (virtualItem.IsVisible)
                        {
                            virtualItem.SetRow(childIndex);
                            if (firstRowIndex == int.MaxValue)
                            {
                                firstRowIndex = childIndex;
                            }
                        }

                        childIndex++;
                    }

                    if (firstRowIndex == int.MaxValue)
                    {
                        firstRowIndex = 0;
                    }

                    _grid.RowOffset = firstRowIndex;
                }
                else
                {
                    // Plain layout path: visible views are brought to positions 0..n-1 in wrapper
                    // order.
                    foreach (var virtualItem in _virtualItems)
                    {
                        if (virtualItem.IsVisible)
                        {
                            var currentIndex = _list.Children.IndexOf(virtualItem.View);

                            if (currentIndex < 0)
                            {
                                _list.Children.Insert(childIndex, virtualItem.View);
                            }
                            else if (currentIndex > childIndex)
                            {
                                _list.Children.RemoveAt(currentIndex);
                                _list.Children.Insert(childIndex, virtualItem.View);
                            }
                            else if (currentIndex < childIndex)
                            {
                                throw new InvalidOperationException("Duplicate in children");
                            }

                            childIndex++;
                        }
                    }

                    // Removes everything past the visible count, which includes views of hidden or
                    // dropped wrappers.
                    var toRemove = _list.Children.Count;
                    while (toRemove > childIndex)
                    {
                        toRemove--;
                        _list.Children.RemoveAt(toRemove);
                    }
                }
            }
            finally
            {
                _smartLayout?.BatchUpdateLayoutCommit();
            }
        }

        /// <summary>
        /// Per-item state: the item, its lazily built view or grid row item, its visibility and its
        /// row.
        /// </summary>
        private class VirtualItem
        {
            private readonly ListVirtualizer _virtualizer;
            private bool _isVisible;
            private VirtualListItem _virtualListItem;
            private int _index;

            public object Item { get; }

            public View View { get; private set; }

            public VirtualItem(ListVirtualizer virtualizer, object item)
            {
                Item = item;
                // An item that is itself a View, such as a near or far view, is used as is with no
                // template.
                View = item as View;
                _virtualizer = virtualizer;
            }

            /// <summary>
            /// Uses height when vertical and width otherwise; a negative size, seen when a view is
            /// not yet measured, becomes 48.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public double GetSize()
            {
                if (View == null)
                {
                    return DefaultEmptySize;
                }

                var result = _virtualizer._orientation == ScrollOrientation.Vertical ? View.Height : View.Width;
                if (result >= 0)
                {
                    return result;
                }

                return DefaultEmptySize;
            }

            public bool IsVisible
            {
                get => _isVisible;
                // Only a real change does work. Showing on the grid path builds the row item and
                // attaches it; otherwise showing builds the view once. Hiding detaches the grid
                // row item if it exists. On the plain path hiding only clears the flag and keeps
                // View for reuse.
                set
                {
                    if (_isVisible == value)
                    {
                        return;
                    }

                    _isVisible = value;
                    if (_isVisible)
                    {
                        if (_virtualizer._grid != null)
                        {
                            CreateVirtualListItemForDataGrid();
                        }
                        else if (View == null)
                        {
                            View = CreateView(Item, _virtualizer._orientation, _virtualizer.DividerHeight,
                                _virtualizer.ItemTemplate, _virtualizer.ItemAsyncTemplate);
                        }
                    }
                    else if (_virtualListItem != null)
                    {
                        CreateVirtualListItemForDataGrid();
                    }
                }
            }

            public void SetRow(int index)
            {
                _index = index;
                CreateVirtualListItemForDataGrid();
            }

            /// <summary>
            /// Builds the row item through ItemTemplate on first use, then attaches it at _index
            /// when visible, or detaches it. Until SetRow runs, _index holds the previous row, or
            /// 0.
            /// </summary>
            private void CreateVirtualListItemForDataGrid()
            {
                if (_virtualListItem == null)
                {
                    _virtualListItem = _virtualizer.ItemTemplate(Item);
                }

                if (IsVisible)
                {
                    _virtualListItem.RowIndex = _index;
                    _virtualListItem.AttachTo(_virtualizer._grid);
                }
                else
                {
                    _virtualListItem.DetachFrom();
                }
            }
        }
    }
}
