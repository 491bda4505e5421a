using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Client.Extensions;
using Xamarin.Forms;
using View = Xamarin.Forms.View;

namespace Evdanex.AppStudio.Client.Layouts
{
    /// <summary>
    /// Places its visible children left to right and starts a new row when the next child
    /// does not fit the width; <see cref="Spacing"/> separates children and rows.
    /// </summary>
    public class WrapLayout : Layout<View>
    {
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(
            nameof(Spacing), typeof(double), typeof(WrapLayout), 0d,
            propertyChanged: (b, o, n) => ((WrapLayout)b).InvalidateLayout());

        public double Spacing
        {
            get => (double)GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        /// <summary>
        /// Returns the position and size of each visible child for the given width, and the
        /// size all of them take.
        /// </summary>
        private List<(View View, Rectangle Bounds)> Arrange(double width, out Size total)
        {
            var result = new List<(View, Rectangle)>();
            double x = 0, y = 0, rowHeight = 0, maxWidth = 0;
            foreach (var child in Children)
            {
                if (!child.IsVisible)
                    continue;
                // A child takes its own width (a star-sized grid would take all it is offered);
                // one wider than the row is measured again at the row's width.
                var size = child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                if (size.Width > width)
                    size = child.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                if (x > 0 && x + size.Width > width)
                {
                    x = 0;
                    y += rowHeight + Spacing;
                    rowHeight = 0;
                }

                result.Add((child, new Rectangle(x, y, size.Width, size.Height)));
                x += size.Width + Spacing;
                rowHeight = Math.Max(rowHeight, size.Height);
                maxWidth = Math.Max(maxWidth, x - Spacing);
            }

            total = new Size(maxWidth, result.Count == 0 ? 0 : y + rowHeight);
            return result;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            Arrange(widthConstraint, out var total);
            return new SizeRequest(total);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var (view, bounds) in Arrange(width, out _))
                LayoutChildIntoBoundingRegion(view, new Rectangle(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height));
        }
    }
}
