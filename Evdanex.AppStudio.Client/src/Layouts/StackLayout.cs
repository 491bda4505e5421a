/*
 * A stack layout that measures its visible children once per constraint pair and lays them out
 * from the cached result. On a cache miss, OnMeasure and LayoutChildren both call CalcChildrenInfo
 * and store a ChildrenInfo keyed by the size they received, so a layout pass at a measured size
 * reuses the child sizes and offsets. Changing Orientation or Spacing, adding or removing a child,
 * or a child's measure invalidation clears the cache.
 */
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Xamarin.Forms;
using View = Xamarin.Forms.View;

namespace Evdanex.AppStudio.Client.Layouts
{
    /// <summary>
    /// Same as StackLayout but it stores OnSizeRequest data and reuses it when layouting.
    /// </summary>
    public class StackLayout : SmartLayout
    {
        public StackLayout()
        {
            // The layout itself takes no touches, but with CascadeInputTransparent false its
            // children still do, and children outside its bounds are clipped.
            InputTransparent = true;
            CascadeInputTransparent = false;
            IsClippedToBounds = true;
        }

        /// <summary>
        /// Keyed by the width and height constraint pair, or by the arranged size from
        /// LayoutChildren; each entry holds child measurements and stacking offsets.
        /// </summary>
        private readonly Dictionary<Size, ChildrenInfo> _sizeCache = new Dictionary<Size, ChildrenInfo>();
        private double _spacing = 0d;
        private StackOrientation _orientation = StackOrientation.Vertical;

        public StackOrientation Orientation
        {
            get => _orientation;
            set
            {
                if (_orientation == value) return;
                _orientation = value;
                // Offsets depend on orientation and spacing, so cached entries are stale after a
                // change.
                ClearCache();
                InvalidateLayout();
            }
        }

        public double Spacing
        {
            get => _spacing;
            set
            {
                if (_spacing == value) return;
                _spacing = value;
                ClearCache();
                InvalidateLayout();
            }
        }

        public bool IsDebug { get; set; }

        /// <inheritdoc />
        protected override void OnChildAdded(Element child)
        {
            ClearCache();

            base.OnChildAdded(child);
        }

        private void ClearCache() => _sizeCache.Clear();

        /// <inheritdoc />
        protected override void OnChildRemoved(Element child)
        {
            ClearCache();

            base.OnChildRemoved(child);
        }


        /// <inheritdoc />
        protected override void OnChildMeasureInvalidated()
        {
            ClearCache();

            base.OnChildMeasureInvalidated();
        }

        /// <inheritdoc />
        protected override SizeRequest OnMeasure(
            double widthConstraint,
            double heightConstraint)
        {
            // A hidden stack requests zero size and leaves the cache untouched.
            if (!IsVisible)
            {
                return new SizeRequest(Size.Zero);
            }

            var key = new Size(widthConstraint, heightConstraint);
            if (_sizeCache.TryGetValue(key, out var ci))
            {
                return new SizeRequest
                {
                    Minimum = ci.SizeMinimum,
                    Request = ci.SizeRequest
                };
            }

            ci = CalcChildrenInfo(widthConstraint, heightConstraint);
            var calcSize = new Size(0d, 0d);
            var last = ci.Items.LastOrDefault();
            if (last != null)
            {
                if (_orientation == StackOrientation.Vertical)
                {
                    // Vertically, the width is the widest child and the height ends at the last
                    // child's bottom. Example: heights 20 and 30 with Spacing 5 give offsets 0 and
                    // 25, so the height is 25 + 30 = 55, with no spacing after the last child.
                    calcSize = new Size(ci.Items.Max(i => i.Size.Width), last.LayoutOffset + last.Size.Height);
                }
                else
                {
                    calcSize = new Size(last.LayoutOffset + last.Size.Width, ci.Items.Max(i => i.Size.Height));
                }
            }

            UseMaximumSizeRequest(ref calcSize);
            // The minimum is zero, so the parent may give the stack less than its request.
            ci.SizeMinimum = new Size(0d, 0d);
            ci.SizeRequest = calcSize;

            _sizeCache[key] = ci;

            return new SizeRequest
            {
                Minimum = ci.SizeMinimum,
                Request = ci.SizeRequest
            };
        }

        private ChildrenInfo CalcChildrenInfo(double widthConstraint, double heightConstraint)
        {
            PrepareConstraintForMaximumSizeRequest(ref widthConstraint, ref heightConstraint);

            var ci = new ChildrenInfo();
            if (_orientation == StackOrientation.Vertical)
                heightConstraint = double.PositiveInfinity;
            else
                widthConstraint = double.PositiveInfinity;

            var children = LogicalChildren;
            var childrenCount = children.Count;

            ci.Items = new List<ChildInfo>(childrenCount);
            for (var i = 0; i < childrenCount; i++)
            {
                // Hidden children get no slot and no spacing.
                if (children[i] is View child && child.IsVisible)
                {
                    var childInfo = new ChildInfo(child)
                    {
                        Size = child.MeasureSafe(widthConstraint, heightConstraint)
                    };

                    ci.Items.Add(childInfo);
                }
            }

            var offset = 0d;
            if (_orientation == StackOrientation.Vertical)
            {
                for (var i = 0; i < ci.Items.Count; i++)
                {
                    var childInfo = ci.Items[i];
                    // Each offset is the running sum of the earlier child lengths plus one Spacing
                    // per earlier child.
                    childInfo.LayoutOffset = offset;
                    offset += childInfo.Size.Height + Spacing;
                }
            }
            else
            {
                for (var i = 0; i < ci.Items.Count; i++)
                {
                    var childInfo = ci.Items[i];
                    childInfo.LayoutOffset = offset;
                    offset += childInfo.Size.Width + Spacing;
                }
            }

            return ci;
        }

        /// <inheritdoc />
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // While a batch update is in progress, no children are placed.
            if (DuringBatchUpdateLayout)
                return;

            var key = new Size(width, height);
            // A miss means the arranged size matches no measured constraint, so the children are
            // measured against it and the entry records that size as both minimum and request; a
            // later OnMeasure with the same pair returns it.
            if (!_sizeCache.TryGetValue(key, out var ci))
            {
                ci = CalcChildrenInfo(width, height);

                ci.SizeMinimum = key;
                ci.SizeRequest = key;
                _sizeCache[key] = ci;
            }

            if (_orientation == StackOrientation.Vertical)
            {
                for (var i = 0; i < ci.Items.Count; i++)
                {
                    var childInfo = ci.Items[i];

                    // Each child spans the full width and gets its measured height at its offset
                    // below y, and LayoutChildIntoBoundingRegion positions the child within that
                    // box.
                    var region = new Rectangle(x,
                                               childInfo.LayoutOffset + y,
                                               width,
                                               childInfo.Size.Height);

                    Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(childInfo.View, region);
                }
            }
            else
            {
                for (var i = 0; i < ci.Items.Count; i++)
                {
                    var childInfo = ci.Items[i];

                    // The horizontal mirror: each child gets its measured width at its offset from
                    // x and the full height.
                    var region = new Rectangle(childInfo.LayoutOffset + x,
                                               y,
                                               childInfo.Size.Width,
                                               height);

                    Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(childInfo.View, region);
                }
            }
        }

        /// <summary>
        /// One visible child's measured size and its start along the stacking axis.
        /// </summary>
        private class ChildInfo
        {
            public ChildInfo(View child)
            {
                View = child;
            }

            public View View { get; }
            public Size Size { get; set; }
            public double LayoutOffset { get; set; }
        }

        /// <summary>
        /// One cached measurement: the size pair reported to the parent and the children in
        /// stacking order.
        /// </summary>
        private class ChildrenInfo
        {
            public Size SizeMinimum { get; set; }
            public Size SizeRequest { get; set; }
            public List<ChildInfo> Items { get; set; } = new List<ChildInfo>();
        }
    }
}
