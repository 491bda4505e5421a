/*
 * Arranges child views in rows and columns taken from Grid's attached Row, Column and span
 * properties, sizing the tracks in one column pass followed by one row pass. CalcChildrenInfo
 * builds a ChildInfo for each visible child and runs CalcSizes for columns and then for rows. The
 * column pass fixes each child's left and width, and the row pass measures the child at that width
 * to get its height, so the order of the two passes matters. OnMeasure sums the track sizes into a
 * size request and a minimum, while LayoutChildren recomputes them for the final bounds, places
 * each child and keeps the result for GetColumnWidth and GetRowHeight. On UWP, a static dispatcher
 * loop shared by all instances walks the visible descendants of recently sized grids and sets the
 * IsNativeStateConsistent flag back to true on those found inconsistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Layouts
{
    /// <summary>
    /// Provides a layout not unlike that of the <see cref="Grid"/>, but provides access to optimised single-pass layout arrangement with
    /// support for spanned cells. Otherwise, it behaves like any other <see cref="View"/>-derived <see cref="Layout{T}"/>.
    /// </summary>
    /// <remarks>
    /// For applications that require complex, adaptive and performant arrangement of controls, this implementation may provide some benefit.
    /// </remarks>
    public class SmartGrid : SmartLayout, IBackgroundView
    {
        #region ---- NLog ----

        /// <summary>
        /// Shared by all instances and used only by LayoutChildren, which records an exception here
        /// before rethrowing it.
        /// </summary>
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("SmartGrid");

        #endregion

        #region -- ImmediateExecute --

        /// <summary>
        /// These three static lists are shared by every SmartGrid and form a pipeline that advances
        /// once per tick of the loop below. Grids land in ToRepairAdd and move to ToRepairCheck at
        /// the end of a tick. They are walked on the next tick, and the inconsistent descendants
        /// found there are fixed from ToRepairExecute on the tick after that. A grid queued between
        /// ticks thus has its descendants fixed two to three seconds later.
        /// </summary>
        private static readonly List<VisualElement> ToRepairCheck = new List<VisualElement>();
        private static readonly List<VisualElement> ToRepairAdd = new List<VisualElement>();
        private static readonly List<VisualElement> ToRepairExecute = new List<VisualElement>();

        /// <summary>
        /// Starts one endless loop on SmartDispatcher before the type is first used; the loop never
        /// stops, so the lists keep their grids and elements until each stage processes them.
        /// </summary>
        static SmartGrid()
        {
            SmartDispatcher.BeginInvoke(async () =>
            {
                while (true)
                {
                    // ConfigureAwait(true) resumes on the captured context after each one-second
                    // pause, so the element properties below are touched from the context the loop
                    // was started on.
                    await Task.Delay(1000).ConfigureAwait(true);
                    // Stage three marks every element found by the previous walk as consistent. An
                    // exception from one element is swallowed so the rest are still processed, and
                    // the list is emptied either way.
                    if (ToRepairExecute.Count > 0)
                    {
                        foreach (var element in ToRepairExecute)
                        {
                            try
                            {
                                element.IsNativeStateConsistent = true;
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                        ToRepairExecute.Clear();
                    }

                    // Stage two does a breadth-first walk over the logical tree of each grid that
                    // was moved in on the previous tick.
                    if (ToRepairCheck.Count > 0)
                    {
                        foreach (var element in ToRepairCheck)
                        {
                            var queue = new Queue<Element>(16);
                            queue.Enqueue(element);
                            try
                            {
                                while (queue.Count > 0)
                                {
                                    var children = queue.Dequeue().LogicalChildren;
                                    foreach (var child in children)
                                    {
                                        // Skips non-visual children and hidden or not
                                        // platform-enabled ones together with their whole subtree.
                                        // It also skips any element that is itself in
                                        // ToRepairCheck, because that element's own walk in the
                                        // same pass covers its subtree.
                                        if (!(child is VisualElement childElement) || !childElement.IsVisible || !childElement.IsPlatformEnabled || ToRepairCheck.Contains(childElement))
                                        {
                                            continue;
                                        }

                                        // Consistent children are still enqueued so their
                                        // descendants get examined. Only inconsistent ones not yet
                                        // listed go to ToRepairExecute, which keeps that list free
                                        // of duplicates.
                                        queue.Enqueue(childElement);
                                        if (childElement.IsNativeStateConsistent || ToRepairExecute.Contains(childElement))
                                        {
                                            continue;
                                        }

                                        ToRepairExecute.Add(childElement);
                                    }
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                        // Clearing here and only then moving ToRepairAdd in means a grid waits at
                        // least one full tick between being queued and being walked.
                        ToRepairCheck.Clear();
                    }

                    if (ToRepairAdd.Count > 0)
                    {
                        ToRepairCheck.AddRange(ToRepairAdd);
                        ToRepairAdd.Clear();
                    }
                }
                // ReSharper disable once FunctionNeverReturns
            }, false);
        }

        /// <summary>
        /// Queues this grid only when it has a positive size, has children, is visible, is itself
        /// consistent and DisableLayout is false. The Contains check keeps each grid in ToRepairAdd
        /// at most once.
        /// </summary>
        private void RepairIsNativeStateConsistent()
        {
            if (Width <= 0 ||
                Height <= 0 ||
                !LogicalChildren.Any() ||
                !IsVisible ||
                !IsNativeStateConsistent ||
                DisableLayout)
            {
                return;
            }

            if (!ToRepairAdd.Contains(this))
            {
                ToRepairAdd.Add(this);
            }
        }

        #endregion

        #region -- Public properties --

        /// <summary>
        /// The ItemSizeChanged handlers are attached only to these two collection instances; a
        /// collection assigned later through the public setters is not subscribed here.
        /// </summary>
        public SmartGrid()
        {
            RowDefinitions = new RowDefinitionCollection();
            ColumnDefinitions = new ColumnDefinitionCollection();
            RowDefinitions.ItemSizeChanged += RowColumnDefinitions_ItemSizeChanged;
            ColumnDefinitions.ItemSizeChanged += RowColumnDefinitions_ItemSizeChanged;
        }

        /// <summary>
        /// Gets a <see cref="RowDefinitionCollection"/> defining the rows of the <see cref="SmartGrid"/>.
        /// </summary>
        /// <value>A <see cref="RowDefinitionCollection"/> containing the number and size of rows for this <see cref="SmartGrid"/>.</value>
        public RowDefinitionCollection RowDefinitions { get; set; }
        /// <summary>
        /// Gets a <see cref="ColumnDefinitionCollection"/> defining the columns of the <see cref="SmartGrid"/>.
        /// </summary>
        /// <value>A <see cref="ColumnDefinitionCollection"/> containing the number and size of columns for this <see cref="SmartGrid"/>.</value>
        public ColumnDefinitionCollection ColumnDefinitions { get; set; }

        /// <summary>
        /// Gets or sets whether unused star-sized space should be excluded.
        /// </summary>
        /// <remarks>
        /// Normally, star-sized cells are assigned the extra space available to the <see cref="SmartGrid"/>. This can result in undesirable
        /// extra white space. By assigning <see cref="IgnoreUnusedStarSize"/> to <c>true</c>, excess space is ignored
        /// </remarks>
        /// <value><c>true</c> to ignore unused star-sized space.</value>
        public bool IgnoreUnusedStarSize { get; set; }
        /// <summary>
        /// Gets or sets the view inside <see cref="SmartGrid"/>
        /// </summary>
        public View? Content
        {

            // Content is the first child, or null when there are none. The setter removes every
            // child, not just the previous content, and a null value leaves the grid empty.
            get => Children.FirstOrDefault();
            set
            {
                Children.Clear();
                if (value != null)
                {
                    Children.Add(value);
                }
            }
        }

        /// <summary>
        /// Get or sets it is cells debug
        /// </summary>
        public bool IsDebug { get; set; }
        #endregion

        #region -- Public methods --
        /// <summary>
        /// Gets or sets the default width of columns for this <see cref="SmartGrid"/>.
        /// </summary>
        /// <value>The width of the column.</value>
        public GridLength DefaultColumnWidth
        {
            // GetSize falls back to this width for every column at or beyond the count of column
            // definitions; it starts at one star. The setter invalidates layout even when the
            // value is unchanged.
            get => _defaultColumnWidth;
            set
            {
                _defaultColumnWidth = value;
                InvalidateLayout();
            }
        }

        /// <summary>
        /// Gets or sets the default height of rows for this <see cref="SmartGrid"/>.
        /// </summary>
        /// <value>The height of rows.</value>
        public GridLength DefaultRowHeight
        {
            // Plays the same role for rows as DefaultColumnWidth does for columns, and it also
            // invalidates on every assignment.
            get => _defaultRowHeight;
            set
            {
                _defaultRowHeight = value;
                InvalidateLayout();
            }
        }
        /// <summary>
        /// Gets or sets the default row offset for this <see cref="SmartGrid"/>.
        /// </summary>
        public int RowOffset
        {
            // Read only in the row pass of CalcSizes, where rows before RowOffset are never pulled
            // in as leading rows ahead of the first child; rows that hold children are unaffected.
            // An equal value is ignored, so no layout is invalidated.
            get => _rowOffset;
            set
            {
                if (_rowOffset == value)
                    return;
                _rowOffset = value;
                InvalidateLayout();
            }
        }
        #endregion
        #region -- InternalMethods --

        /// <summary>
        /// Raised when a definition in either collection changes size, so the grid remeasures.
        /// </summary>
        private void RowColumnDefinitions_ItemSizeChanged(object sender, EventArgs e)
        {
            InvalidateLayout();
        }
        #endregion
        #region -- SmartLayout --

        /// <inheritdoc />
        protected override void OnSizeAllocated(double width, double height)
        {
            // While a batch is open, DuringBatchUpdateLayout records a pending layout and the
            // allocation is dropped without calling the base. The outermost
            // BatchUpdateLayoutCommit then invalidates layout instead.
            if (DuringBatchUpdateLayout)
            {
                return;
            }
            // The repair queue is fed only on UWP.
            if (Device.RuntimePlatform == Device.UWP)
            {
                RepairIsNativeStateConsistent();
            }

            WriteDebug($"{nameof(OnSizeAllocated)}({width},{height})");
            base.OnSizeAllocated(width, height);
        }

        /// <inheritdoc />
        protected override void OnChildRemoved(Element child)
        {
            // Any exception thrown by the base removal handling is swallowed, so removing a child
            // never throws from this override.
            try
            {
                base.OnChildRemoved(child);
            }
            catch
            {
                // ignored
            }
        }
        #endregion
        #region -- ChildrenInfo class --

        /// <summary>
        /// Holds one visible child's cell position and the results of both passes. It starts in the
        /// column context, where Index, ItemSpan and ItemSize refer to columns and ItemSize is the
        /// child's unconstrained width. The first SetLayout call switches it for good to the row
        /// context, where they refer to rows and ItemSize is the height measured at the width just
        /// assigned. CalcSizes must therefore run for columns before rows on the same instances.
        /// </summary>
        private class ChildInfo
        {
            /// <summary>
            /// Forces the first row-context read of ItemSize to re-examine the size cached during
            /// the column pass.
            /// </summary>
            private bool _recalcSize;

            public ChildInfo(View child)
            {
                View = child;

                // Position and spans are read once from Grid's attached properties, so later
                // changes take effect only when the next measure or layout builds new ChildInfo
                // objects.
                Column = Grid.GetColumn(child);
                ColumnSpan = Grid.GetColumnSpan(child);
                Row = Grid.GetRow(child);
                RowSpan = Grid.GetRowSpan(child);
            }

            public View View { get; }

            private Size? Size { get; set; }
            private int Column { get; }
            private int ColumnSpan { get; }
            private int Row { get; }
            private int RowSpan { get; }

            private int AfterEndColumn => Column + ColumnSpan;
            private int AfterEndRow => Row + RowSpan;

            /// <summary>
            /// In the column context this stores left and width and then switches to the row
            /// context. In the row context it stores top and height. The instance never returns to
            /// the column context.
            /// </summary>
            public void SetLayout(double offset, double size)
            {
                if (IsRowContext)
                {
                    LayoutTop = offset;
                    LayoutHeight = size;
                }
                else
                {
                    LayoutLeft = offset;
                    LayoutWidth = size;
                    IsRowContext = true;
                    _recalcSize = true;
                }
            }

            public double LayoutWidth { get; private set; }
            public double LayoutHeight { get; private set; }
            public double LayoutTop { get; private set; }
            public double LayoutLeft { get; private set; }

            /// <summary>
            /// These three properties switch between column and row values according to the current
            /// pass.
            /// </summary>
            public int Index => !IsRowContext ? Column : Row;
            public double ItemSpan => IsRowContext ? RowSpan : ColumnSpan;
            public int AfterEndIndex => !IsRowContext ? AfterEndColumn : AfterEndRow;
            public double ItemSize
            {
                get
                {
                    if (IsRowContext)
                    {
                        // On the first row-context read, the cached size is reused when its width
                        // equals the column width. For example, a child measured 120 wide without
                        // limits and given a 120-wide column keeps its earlier height. A 90-wide
                        // column instead triggers a new measurement at width 90 with unlimited
                        // height.
                        if (!Size.HasValue || _recalcSize)
                        {
                            _recalcSize = false;
                            // A NaN or non-positive width yields a zero height, so the child adds
                            // nothing to its rows.
                            if (double.IsNaN(LayoutWidth) || LayoutWidth <= 0)
                            {
                                Size = Xamarin.Forms.Size.Zero;
                            }
                            else if (!Size.HasValue || Size.Value.Width != LayoutWidth)
                            {
                                Size = View.MeasureSafe(LayoutWidth, double.PositiveInfinity);
                            }
                        }

                        // Later reads in the row context return the cached height without
                        // measuring again.
                        return Size!.Value.Height;
                    }
                    // In the column context the child is measured once, with no limit in either
                    // direction, and the result is cached.
                    if (!Size.HasValue)
                    {
                        Size = View.MeasureSafe(double.PositiveInfinity, double.PositiveInfinity);
                    }
                    return Size!.Value.Width;
                }
            }

            public bool IsRowContext { get; private set; }
        }

        /// <summary>
        /// Track sizes from one pass. Sizes holds the tracks from StartIndex onward, while Count,
        /// as filled in by CalcSizes, is the index just after the last track rather than the length
        /// of Sizes.
        /// </summary>
        private class CellInfo
        {
            public int StartIndex { get; set; }
            public int Count { get; set; }
            public double[] Sizes { get; set; }

            /// <summary>
            /// Takes an absolute track index. Indices before StartIndex or past the end of Sizes,
            /// and a null Sizes, give 0. For example, with StartIndex 2 and Sizes [10, 20],
            /// GetSize(3) returns 20 and GetSize(1) returns 0.
            /// </summary>
            public double GetSize(int i)
            {
                int index = i - StartIndex;
                return index < 0 || Sizes == null || Sizes.Length <= index ? 0.0 : Sizes[index];
            }
        }

        /// <summary>
        /// Result of one CalcChildrenInfo call: the visible children with their assigned
        /// rectangles, plus the column and row track sizes. OnMeasure and LayoutChildren fill in
        /// the two Size values differently.
        /// </summary>
        private class ChildrenInfo
        {
            public List<ChildInfo> Items { get; set; } = new List<ChildInfo>();
            public CellInfo RowSizes { get; set; }
            public CellInfo ColumnSizes { get; set; }
            public Size SizeMinimum { get; set; }
            public Size SizeRequest { get; set; }
        }

        #endregion

        /// <summary>
        /// Because of the Conditional attribute, calls to these two methods, including the
        /// evaluation of their interpolated arguments, are removed from builds without the DEBUG
        /// symbol; both bodies are empty anyway.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void WriteDebug(string msg)
        {
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void CheckHasDebugChild(string msg)
        {
        }

        /// <summary>
        /// Result of the latest LayoutChildren, read by GetColumnWidth and GetRowHeight. It stays
        /// null until the first layout, and OnMeasure does not update it.
        /// </summary>
        ChildrenInfo? _lastLayoutInfo;

        GridLength _defaultColumnWidth = new GridLength(1d, GridUnitType.Star);
        GridLength _defaultRowHeight = new GridLength(1d, GridUnitType.Star);
        int _rowOffset;

        /// <inheritdoc />
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            WriteDebug($"{nameof(OnMeasure)}({widthConstraint},{heightConstraint})");
            // A hidden grid requests zero size without measuring any children.
            if (!IsVisible)
            {
                WriteDebug($"!!!!!!!! ----------> [{widthConstraint}x{heightConstraint}]");
                return new SizeRequest(Size.Zero);
            }

            // Track sizes come from a full column and row pass at the given constraints. The child
            // rectangles assigned during that pass are discarded here and recomputed in
            // LayoutChildren.
            var result = CalcChildrenInfo(widthConstraint, heightConstraint);

            // The request is the sum of all track sizes from the first sized track onward. It is
            // then capped by the maximum size requests less padding.
            var resultSize = new Size(result.ColumnSizes.Sizes.Sum(), result.RowSizes.Sizes.Sum());

            WriteDebug($"{nameof(OnMeasure)}.Size({resultSize.Width},{resultSize.Height})");
            UseMaximumSizeRequest(ref resultSize);

            #region ---== Minimum Size
            // The minimum width counts absolute columns at their set value and auto columns at
            // their measured size, over indices 0 up to the end index; star columns add nothing.
            // For example, columns Absolute 50, Auto measuring 30 and Star 1 give a minimum of 80.
            // Auto columns ahead of StartIndex read as 0 through GetSize.
            double minimumWidth = 0;
            for (var i = 0; i < result.ColumnSizes.Count; i++)
            {
                GridLength size = i < ColumnDefinitions.Count ? ColumnDefinitions[i].Width : DefaultColumnWidth;
                if (size.IsAbsolute)
                {
                    minimumWidth += size.Value;
                }

                if (size.IsAuto)
                {
                    minimumWidth += result.ColumnSizes.GetSize(i);
                }
            }

            // Rows follow the same rule: absolute heights plus measured auto heights, with star
            // rows adding nothing.
            double minimumHeight = 0;
            for (var i = 0; i < result.RowSizes.Count; i++)
            {
                GridLength size = i < RowDefinitions.Count ? RowDefinitions[i].Height : DefaultRowHeight;
                if (size.IsAbsolute)
                {
                    minimumHeight += size.Value;
                }

                if (size.IsAuto)
                {
                    minimumHeight += result.RowSizes.GetSize(i);
                }
            }

            result.SizeMinimum = new Size(minimumWidth, minimumHeight);
            #endregion
            result.SizeRequest = resultSize;
            WriteDebug($"OnMeasure.Result(Size({resultSize.Width},{resultSize.Height}),MinimumSize({minimumWidth},{minimumHeight}))");

            return new SizeRequest
            {
                Minimum = result.SizeMinimum,
                Request = result.SizeRequest
            };
        }

        /// <summary>
        /// Applies the maximum-size caps to the constraints, collects the visible children in
        /// order, and runs the column pass before the row pass, as ChildInfo requires. Hidden
        /// children get no ChildInfo and are not placed.
        /// </summary>
        private ChildrenInfo CalcChildrenInfo(double widthConstraint, double heightConstraint)
        {
            PrepareConstraintForMaximumSizeRequest(ref widthConstraint, ref heightConstraint);

            var result = new ChildrenInfo();
            var children = Children;
            int count = children.Count;

            result.Items = new List<ChildInfo>(count);
            for (var i = 0; i < count; i++)
            {
                View child = children[i];
                if (!child.IsVisible)
                    continue;

                // ReSharper disable once UseObjectOrCollectionInitializer
                result.Items.Add(new ChildInfo(child));
            }

            result.ColumnSizes = CalcSizes(result.Items, widthConstraint, false);
            result.RowSizes = CalcSizes(result.Items, heightConstraint, true);

            return result;
        }

        #region -- Grid Code --
        /// <summary>
        /// Shared state for GetSize, set at the start of each CalcSizes pass: the definition count
        /// of the current axis and whether that axis is rows. GetSize gives correct answers only
        /// for the axis of the pass in progress.
        /// </summary>
        int _sizeCount;
        bool _sizeIsRow;

        /// <summary>
        /// Exract RowDefinition or ColumnDefinition
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private GridLength GetSize(int index)
        {
            // Indices at or past the definition count fall back to the default track size of the
            // current axis, so a child may sit in tracks that have no definition.
            return _sizeIsRow
                ? index >= _sizeCount ? DefaultRowHeight : RowDefinitions[index].Height
                : index >= _sizeCount ? DefaultColumnWidth : ColumnDefinitions[index].Width;
        }

        /// <summary>
        /// Sizes one axis in stages. It first finds the index range of tracks and fixes the
        /// absolute tracks. It then grows auto tracks, and star tracks when the constraint is
        /// infinite, to fit their content, and shares out star space. Finally it builds offsets and
        /// writes each child's offset and spanned size through SetLayout. freeSize counts down as
        /// space is taken.
        /// </summary>
        private CellInfo CalcSizes(IReadOnlyList<ChildInfo> items, double freeSize, bool isRow)
        {
            _sizeIsRow = isRow;
            bool maximumIsInfinity;
            if (isRow)
            {
                _sizeCount = RowDefinitions.Count;
                // True when the grid fills along this axis or has an explicit or minimum size
                // request on it. Under a finite constraint, this makes star tracks share all the
                // remaining space; otherwise they are sized to their content and only capped by
                // the remaining space.
                maximumIsInfinity = VerticalOptions.Alignment == LayoutAlignment.Fill || HeightRequest > 0 || MinimumHeightRequest > 0;
            }
            else
            {
                _sizeCount = ColumnDefinitions.Count;
                maximumIsInfinity = HorizontalOptions.Alignment == LayoutAlignment.Fill || WidthRequest > 0 || MinimumWidthRequest > 0;
            }

            // A constraint that fails IsFiniteNumber means the axis is measured unconstrained, and
            // star tracks are then grown from content like auto tracks.
            var freeIsInfinity = !ClassExtensions.IsFiniteNumber(freeSize);

            // start is the smallest child index, and end is the larger of the definition count and
            // the furthest child end. With no children, start is 0, so all defined tracks are
            // still sized.
            var start = items.Count > 0 ? int.MaxValue : 0;
            var end = _sizeCount;
            foreach (ChildInfo itemInfo in items)
            {
                int itemEnd = itemInfo.AfterEndIndex;
                if (end < itemEnd)
                    end = itemEnd;

                int itemStart = itemInfo.Index;
                if (start > itemStart)
                    start = itemStart;
            }

            // When children begin after track 0, a leading track that would take space is pulled
            // into the range. The search runs from RowOffset for rows or 0 for columns, and the
            // first track that is not auto, not a non-positive absolute and not a star that would
            // collapse becomes the new start. For example, columns Auto, Absolute 40 and Star,
            // with the first child in column 2, give start 1, so the 40 stays as a gap while the
            // empty auto column is dropped.
            if (start > 0)
            {
                int rowOffset = isRow ? RowOffset : 0;
                for (int i = rowOffset; i < start && i < _sizeCount; i++)
                {
                    GridLength size = GetSize(i);
                    if (size.IsAuto
                        || (size.IsStar && (freeIsInfinity || IgnoreUnusedStarSize))
                        || (size.IsAbsolute && (size.Value <= 0)))
                    {
                        continue;
                    }

                    start = i;
                    break;
                }

                // When children start beyond the defined tracks, the first default track is pulled
                // in if the default size would take space, and Math.Min keeps start no larger than
                // before. For example, with two definitions, a child in column 5 and a default of
                // Absolute 30, start becomes 2 and columns 2 to 4 take 30 each.
                if (start > _sizeCount)
                {
                    GridLength size = isRow ? DefaultRowHeight : DefaultColumnWidth;
                    if (!(size.IsAuto
                        || (size.IsStar && (freeIsInfinity || IgnoreUnusedStarSize))
                        || (size.IsAbsolute && (size.Value <= 0))))
                    {
                        start = Math.Min(start, Math.Max(rowOffset, _sizeCount));
                    }
                }
            }

            // count tracks are sized, indexed from 0 at start; a child at index k uses slot k -
            // start.
            int count = end - start;
            bool[] isAvailables = null;
            // With IgnoreUnusedStarSize, only tracks covered by some child, plus the absolute
            // tracks marked below, count as available. Uncovered star tracks keep size 0 and add
            // no weight to the star total.
            if (IgnoreUnusedStarSize)
            {
                isAvailables = new bool[count];
                foreach (ChildInfo itemInfo in items)
                {
                    for (int i = itemInfo.Index; i < itemInfo.AfterEndIndex; i++)
                    {
                        isAvailables[i - start] = true;
                    }
                }
            }

            // beforeSize sums the weights of available positive stars. hasAStar is set for auto
            // tracks, and for star tracks when unconstrained, and turns on the content stage
            // below.
            var beforeSize = 0.0;
            var hasAStar = false;
            var maximumHasAStar = false;
            var result = new double[count];
            for (int i = 0; i < count; i++)
            {
                GridLength size = GetSize(i + start);
                if (size.IsStar)
                {
                    if ((isAvailables == null || isAvailables[i]) && size.Value > 0)
                    {
                        if (freeIsInfinity)
                        {
                            hasAStar = true;
                        }
                        else
                        {
                            // Under a finite constraint, a star track is marked infinite as a
                            // placeholder. Its weight makes beforeSize positive, so the star stage
                            // always replaces it.
                            result[i] = double.PositiveInfinity;
                            maximumHasAStar = true;
                        }

                        beforeSize += size.Value;
                    }
                }
                else if (size.IsAbsolute)
                {
                    if (isAvailables != null)
                        isAvailables[i] = true;

                    //
                    // Absolute Size
                    //
                    freeSize -= size.Value;

                    result[i] = size.Value;
                }
                else if (size.IsAuto)
                {
                    hasAStar = true;
                }
            }

            // The fill-all behaviour applies only when a finite-constraint star exists and
            // maximumIsInfinity holds.
            if (maximumHasAStar)
            {
                maximumHasAStar = maximumIsInfinity;
            }

            // Content stage: each track keeps the largest extra size any child needs from it
            // beyond what the fixed tracks already give.
            if (hasAStar)
            {
                double[] autoSizes = null;
                for (int index = 0; index < items.Count; index++)
                {
                    ChildInfo itemInfo = items[index];
                    // A single-track child in an auto track, or in a star track when
                    // unconstrained, asks for its full ItemSize. In the row pass, that is its
                    // height at the assigned width.
                    if (itemInfo.ItemSpan == 1)
                    {
                        int p = itemInfo.Index;
                        GridLength size = GetSize(p);
                        if ((freeIsInfinity && size.IsStar) || size.IsAuto)
                        {
                            int n = p - start;
                            double previous = itemInfo.ItemSize - result[n];
                            if (!(previous <= 0))
                            {
                                autoSizes ??= new double[count];
                                if (autoSizes[n] < previous)
                                {
                                    autoSizes[n] = previous;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A spanning child spreads what its absolute tracks do not cover evenly
                        // over its auto tracks, and over its star tracks when unconstrained. If it
                        // spans a star track under a finite constraint, it grows nothing and
                        // leaves that to the star stage. For example, a child 100 wide over
                        // Absolute 20, Auto and Auto asks 40 of each auto column.
                        int n = 0;
                        double previous = 0.0;
                        for (int i = itemInfo.Index; i < itemInfo.AfterEndIndex; i++)
                        {
                            GridLength size = GetSize(i);
                            if (size.IsAuto)
                            {
                                n++;
                            }
                            else if (size.IsStar)
                            {
                                if (freeIsInfinity)
                                {
                                    n++;
                                }
                                else
                                {
                                    n = 0;
                                    break;
                                }
                            }

                            previous += result[i - start];
                        }

                        if (n != 0)
                        {
                            double autoSize = itemInfo.ItemSize - previous;
                            if (autoSize <= 0) continue;
                            autoSizes ??= new double[count];
                            // If n == 1, there is no reason to do division
                            double avg = n == 1 ? autoSize : (autoSize / n);
                            for (int i = itemInfo.Index; i < itemInfo.AfterEndIndex; i++)
                            {
                                GridLength size = GetSize(i);
                                if ((freeIsInfinity && size.IsStar) || size.IsAuto)
                                {
                                    if (autoSizes[i - start] < avg)
                                    {
                                        autoSizes[i - start] = avg;
                                    }
                                }
                            }
                        }
                    }
                }

                // Growth is applied only after every child has been seen, so each track gets the
                // largest request rather than a sum, and the free space shrinks by the same
                // amount.
                if (autoSizes != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        double autoSize = autoSizes[i];
                        if (autoSize <= 0) continue;
                        result[i] += autoSize;
                        freeSize -= autoSize;
                    }
                }
            }

            // Star stage, run when any available star has a positive weight. A single unit size,
            // star, is multiplied by each weight to size each star track.
            if (beforeSize > 0)
            {
                double star;
                // When unconstrained, the unit is the largest ratio of content size to weight, so
                // every star keeps its proportion while fitting its content. For example, Star 1
                // needing 50 and Star 2 needing 60 give ratios 50 and 30, a unit of 50, and sizes
                // 50 and 100.
                if (freeIsInfinity)
                {
                    star = 0;
                    for (int i = 0; i < count; i++)
                    {
                        if (isAvailables != null && !isAvailables[i]) continue;
                        GridLength size = GetSize(i + start);
                        if (!size.IsStar || size.Value <= 0) continue;
                        double avg = result[i] / size.Value;
                        if (star < avg)
                        {
                            star = avg;
                        }
                    }
                }
                else if (freeSize > 0)
                {
                    star = 0.0;
                    // When not filling, the unit comes from the children that touch star tracks.
                    // For each one, what it needs beyond its non-star tracks is divided by the
                    // star weights it spans, and the largest ratio is kept.
                    if (!maximumHasAStar)
                    {
                        foreach (ChildInfo itemInfo in items)
                        {
                            var star2 = 0.0;
                            var size2 = 0.0;
                            for (int i = itemInfo.Index; i < itemInfo.AfterEndIndex; i++)
                            {
                                GridLength size = GetSize(i);
                                if (size.IsStar)
                                {
                                    if (size.Value > 0)
                                    {
                                        star2 += size.Value;
                                    }
                                }
                                else
                                {
                                    size2 += result[i - start];
                                }
                            }

                            if (star2 > 0)
                            {
                                var work = itemInfo.ItemSize - size2;
                                if (work > 0)
                                {
                                    var avg = work / star2;
                                    if (star < avg)
                                    {
                                        star = avg;
                                    }
                                }
                            }
                        }
                    }

                    // The unit is then set to share out the remaining space exactly when filling,
                    // or capped to that space when content asks for more. For example, with 200
                    // left over Star 1 and Star 2, filling gives 66.67 and 133.33, while a
                    // non-filling grid whose child needs 40 in the Star 1 track gives 40 and 80.
                    if (maximumHasAStar || star * beforeSize > freeSize)
                    {
                        star = freeSize / beforeSize;
                    }
                }
                else
                {
                    // No space is left, so star tracks collapse to zero.
                    star = 0.0;
                }
                //
                // Calc Star size
                //
                for (int i = 0; i < count; i++)
                {
                    // Unavailable star tracks keep their size of 0.
                    if (isAvailables != null && !isAvailables[i]) continue;
                    GridLength size = GetSize(i + start);
                    if (size.IsStar) result[i] = star * size.Value;
                }
            }

            // 
            // offsets
            //
            double[] offsets = null;
            // Offsets are prefix sums of the track sizes counted from start, so tracks before
            // start take no room. With a single track, every child gets offset 0.
            if (count > 1)
            {
                offsets = new double[count];
                double offset = 0.0;
                for (int i = 0; i < count; i++)
                {
                    offsets[i] = offset;
                    offset += result[i];
                }
            }

            //
            // Set Layout Value
            //
            foreach (ChildInfo itemInfo in items)
            {
                // Each child gets the sum of the sizes of the tracks it spans. In the column pass,
                // this SetLayout call also switches the child to the row context.
                double size = 0.0;
                for (int i = itemInfo.Index; i < itemInfo.AfterEndIndex; i++)
                {
                    size += result[i - start];
                }

                itemInfo.SetLayout(offsets is null ? 0 : offsets[itemInfo.Index - start], size);
            }

            // Count is set to end, the index after the last track, and OnMeasure loops up to that
            // index.
            return new CellInfo { StartIndex = start, Count = end, Sizes = result };
        }
        #endregion
        #region -- Layout --

        /// <inheritdoc />
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // As in OnSizeAllocated, layout during a batch is deferred until the outermost commit.
            if (DuringBatchUpdateLayout)
            {
                return;
            }
            try
            {
                var size = new Size(width, height);
                // Tracks are recomputed from the final bounds rather than reused from OnMeasure,
                // so children are measured again here.
                ChildrenInfo result = CalcChildrenInfo(width, height);

                WriteDebug($"{nameof(LayoutChildren)}.Size({size.Width},{size.Height})");
                // Both sizes are set to the bounds, and this result becomes what GetColumnWidth
                // and GetRowHeight report.
                result.SizeMinimum = size;
                result.SizeRequest = size;
                _lastLayoutInfo = result;
                WriteDebug($"{nameof(LayoutChildren)}.Result(Size({size.Width},{size.Height}),MinimumSize({size.Width},{size.Height}))");
                for (var i = 0; i < result.Items.Count; i++)
                {
                    ChildInfo itemInfo = result.Items[i];
                    double left = itemInfo.LayoutLeft + x;
                    double top = itemInfo.LayoutTop + y;
                    var rect = new Rectangle(left, top, itemInfo.LayoutWidth, itemInfo.LayoutHeight);
                    // Offsets are relative to the content area, so x and y are added;
                    // LayoutChildIntoBoundingRegion then places the child within that rectangle.
                    LayoutChildIntoBoundingRegion(itemInfo.View, rect);
                    WriteDebug($"{i})X={left},Y={top},W={itemInfo.LayoutWidth},H={itemInfo.LayoutHeight}");
                }
            }
            catch (Exception e)
            {
                // The exception is logged and the log flushed before it is rethrown unchanged.
                Log.Error(e, "LayoutChildren");
                NLog.LogManager.Flush();
                throw;
            }
        }
        #endregion

        #region -- Layout debug info --
        /// <summary>
        /// Get ColumnWidth from last Layout
        /// </summary>
        /// <param name="i">Column Index</param>
        /// <returns>Column Width</returns>
        public double GetColumnWidth(int i)
        {
            // Takes the absolute column index. It returns 0 before the first layout, for columns
            // before the first sized one and for columns past the last.
            return _lastLayoutInfo?.ColumnSizes?.GetSize(i) ?? 0;
        }

        /// <summary>
        /// Get Row Height form last Layout
        /// </summary>
        /// <param name="i">Row Index</param>
        /// <returns>Row Height</returns>
        public double GetRowHeight(int i)
        {
            // Uses the same rules as GetColumnWidth, applied to rows.
            return _lastLayoutInfo?.RowSizes?.GetSize(i) ?? 0;
        }
        #endregion
        #region -- Statics --
        /// <summary>
        /// Create Grid
        /// </summary>
        /// <param name="ls">Layout settings</param>
        /// <returns>Grid</returns>
        public static SmartGrid? Create(Views.Common.LayoutSettings? ls = null, View? content = null)
        {
            // ReSharper disable once ConvertIfStatementToNullCoalescingExpression
            if (ls == null)
            {
                // With no settings given, LayoutSettings.Default supplies the default column width
                // and row height; the returned grid is never null.
                ls = Views.Common.LayoutSettings.Default;
            }
            var g = new SmartGrid
            {
                DefaultColumnWidth = ls.ColumnWidth,
                DefaultRowHeight = ls.RowHeight
            };
            if (content != null)
            {
                // A null content leaves the new grid empty.
                g.Content = content;
            }
            return g;
        }
        #endregion
        /// <summary>
        /// Add <see cref="View"/> into the <see cref="SmartGrid"/>
        /// </summary>
        /// <param name="view"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="rowSpan"></param>
        /// <param name="columnSpan"></param>
        public void Add(View view, int row, int column, int rowSpan = 1, int columnSpan = 1)
        {
            // Position and spans are stored as Grid attached properties, the same ones ChildInfo
            // reads. They can be changed later through Grid's setters or through SetRow and
            // SetColumn here.
            Grid.SetRow(view, row);
            Grid.SetColumn(view, column);
            Grid.SetRowSpan(view, rowSpan);
            Grid.SetColumnSpan(view, columnSpan);
            Children.Add(view);
        }

        /// <summary>
        /// Appends a row and puts the child added last into it, so children added one after
        /// another with a row each stack downwards.
        /// </summary>
        public void AddRow(RowDefinition rd)
        {
            RowDefinitions.Add(rd);
            // With no children, only the definition is added, and the last child's row span is
            // left as it is.
            if (Children.Count > 0)
            {
                Grid.SetRow(Children[Children.Count - 1], RowDefinitions.Count - 1);
            }
        }

        /// <summary>
        /// Empties the grid of its children; the row and column definitions stay, so the grid can
        /// be filled again in the same tracks.
        /// </summary>
        public void Clear()
        {
            Children.Clear();
        }

        /// <summary>
        /// These forward to Grid's attached properties, which this grid reads at its next measure
        /// or layout.
        /// </summary>
        public static void SetRow(View view, int row) => Grid.SetRow(view, row);
        public static void SetColumn(View view, int column) => Grid.SetColumn(view, column);

        /// <summary>
        /// Attached flag of a child: whether it takes the size its cell gives it (true, the
        /// default). Views that lay out media bars set it to false; the arrangement here does not
        /// read it.
        /// </summary>
        public static readonly BindableProperty IsStrongLayoutProperty =
            BindableProperty.CreateAttached("IsStrongLayout", typeof(bool), typeof(SmartGrid), true);
        public static bool GetIsStrongLayout(BindableObject view) => (bool)view.GetValue(IsStrongLayoutProperty);
        public static void SetIsStrongLayout(BindableObject view, bool value) => view.SetValue(IsStrongLayoutProperty, value);

        #region -- BackgroundView --
        /// <summary>
        /// Each of the three colour setters stores its value and then calls CalcBackgroundColor,
        /// even when the value is unchanged.
        /// </summary>
        private Color _backgroundColorFromMouseOver;
        /// <inheritdoc />
        public Color BackgroundColorFromMouseOver
        {
            get => _backgroundColorFromMouseOver;
            set
            {
                _backgroundColorFromMouseOver = value;
                this.CalcBackgroundColor();
            }
        }

        private Color _backgroundColorFromSelection;
        /// <inheritdoc />
        public Color BackgroundColorFromSelection
        {
            get => _backgroundColorFromSelection;
            set
            {
                _backgroundColorFromSelection = value;
                this.CalcBackgroundColor();
            }
        }

        private Color _backgroundColorFromStyle;
        /// <inheritdoc />
        public Color BackgroundColorFromStyle
        {
            get => _backgroundColorFromStyle;
            set
            {
                _backgroundColorFromStyle = value;
                this.CalcBackgroundColor();
            }
        }
        #endregion
    }

    /// <summary>
    /// Base layout with support for maximum size requests and batched layout updates.
    /// </summary>
    public abstract class SmartLayout : Layout<View>, IMaximumSizeRequest
    {
        #region ---== MaximumSizeRequest ==--- 
        /// <summary>
        /// Infinity means no cap. A finite value caps both the measurement constraints and the size
        /// request after padding is subtracted.
        /// </summary>
        private double _maximumWidthRequest = double.PositiveInfinity;
        private double _maximumHeightRequest = double.PositiveInfinity;

        /// <inheritdoc />
        public double MaximumWidthRequest
        {
            get => _maximumWidthRequest;
            set
            {
                // An equal value is ignored; any change invalidates layout.
                if (_maximumWidthRequest == value)
                    return;
                _maximumWidthRequest = value;
                InvalidateLayout();
            }
        }

        /// <inheritdoc />
        public double MaximumHeightRequest
        {
            get => _maximumHeightRequest;
            set
            {
                if (_maximumHeightRequest == value)
                {
                    return;
                }

                _maximumHeightRequest = value;
                InvalidateLayout();
            }
        }
        #endregion
        #region -- Singles --
        /// <summary>
        /// _batchUpdateLayout counts the nested open batches, and _invokeLayout records whether a
        /// layout was skipped while any batch was open.
        /// </summary>
        private bool _invokeLayout;
        private int _batchUpdateLayout;
        /// <summary>
        /// Check DuringBatchUpdate Layout
        /// </summary>
        public bool DuringBatchUpdateLayout
        {
            // Reading this property while a batch is open has a side effect: it marks a layout as
            // pending. It should therefore be read only where layout work is about to be skipped.
            get
            {
                if (_batchUpdateLayout <= 0)
                    return false;
                _invokeLayout = true;
                return true;

            }
        }

        /// <summary>
        /// Begin Batch Update Layout
        /// </summary>
        public void BatchUpdateLayoutBegin()
        {
            // Only the outermost Begin clears the pending flag, so skips recorded inside nested
            // batches are kept.
            if (_batchUpdateLayout == 0)
            {
                _invokeLayout = false;
            }

            _batchUpdateLayout++;
        }
        /// <summary>
        /// Commit Batch Update Layout
        /// </summary>
        /// <exception cref="InvalidOperationException">Too many commit Batch Update Layout</exception>
        public void BatchUpdateLayoutCommit()
        {
            // Each Commit must match an earlier Begin. Only the commit that closes the outermost
            // batch invalidates, and only if a layout was skipped in between. For example, Begin,
            // Begin, a skipped layout, Commit, Commit gives one InvalidateLayout, on the second
            // Commit.
            if (_batchUpdateLayout == 0)
            {
                throw new InvalidOperationException($"Too many {nameof(BatchUpdateLayoutCommit)}");
            }

            _batchUpdateLayout--;
            if (_batchUpdateLayout == 0 && _invokeLayout)
            {
                InvalidateLayout();
            }
        }
        #endregion
        #region -- Methods --
        /// <summary>
        /// Subsidise size request with "Maximum" values
        /// </summary>
        /// <param name="size">Should request size</param>
        protected void UseMaximumSizeRequest(ref Size size)
        {
            // The cap is the maximum request less padding, never below 0. For example, a
            // MaximumWidthRequest of 200 and a horizontal padding of 10 on each side cap the width
            // at 180.
            if (ClassExtensions.IsFiniteNumber(MaximumWidthRequest))
            {
                var maximumWidthRequest = Math.Max(0, MaximumWidthRequest - Padding.HorizontalThickness);
                if (size.Width > maximumWidthRequest)
                {
                    size.Width = maximumWidthRequest;
                }
            }

            // Height follows the same rule, using the vertical padding.
            if (!ClassExtensions.IsFiniteNumber(MaximumHeightRequest))
            {
                return;
            }

            var maximumHeightRequest = Math.Max(0, MaximumHeightRequest - Padding.VerticalThickness);
            if (size.Height > maximumHeightRequest)
            {
                size.Height = maximumHeightRequest;
            }
        }

        /// <summary>
        /// Subsidy constraint size with "Maximum" values
        /// </summary>
        /// <param name="widthConstraint">Width constraint size</param>
        /// <param name="heightConstraint"></param>
        protected void PrepareConstraintForMaximumSizeRequest(ref double widthConstraint, ref double heightConstraint)
        {
            // Only finite constraints are capped, so an infinite constraint stays infinite and the
            // measure remains unconstrained on that axis.
            if (ClassExtensions.IsFiniteNumber(MaximumWidthRequest) && ClassExtensions.IsFiniteNumber(widthConstraint))
            {
                var maximumWidthRequest = Math.Max(0, MaximumWidthRequest - Padding.HorizontalThickness);
                if (widthConstraint > maximumWidthRequest)
                {
                    widthConstraint = maximumWidthRequest;
                }
            }

            if (!ClassExtensions.IsFiniteNumber(MaximumHeightRequest) || !ClassExtensions.IsFiniteNumber(heightConstraint))
            {
                return;
            }
            var maximumHeightRequest = Math.Max(0, MaximumHeightRequest - Padding.VerticalThickness);
            if (heightConstraint > maximumHeightRequest)
            {
                heightConstraint = maximumHeightRequest;
            }
        }
        #endregion
    }
}
