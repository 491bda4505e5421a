/*
 * Draws a horizontal progress bar bound to a data item property. A two-column grid holds a colored
 * box in the first column. The bound value is mapped to a fraction p in 0..1, and the two columns
 * get star widths p and 1 − p, so the box fills that share of the width. SetBinding picks the
 * range from the property's metadata by type and returns the inverse mapping from a fraction back
 * to a value on the same scale.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Layouts;
using static Evdanex.AppStudio.Model.Activities.Expression;
using Evdanex.AppStudio.Client.Builders;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    class LasProgressBar : ContentView
    {
        readonly BoxView _box;

        public Color Color
        {
            get => _box.Color;
            set => _box.Color = value;
        }

        public LasProgressBar(DataItemProperty dip)
        {
            // Keeps at least 24 by 24 units when the layout has to shrink the bar.
            MinimumWidthRequest = 24;
            MinimumHeightRequest = 24;

            // create a grid with two columns

            SmartGrid grid = new SmartGrid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Starts at zero width so the bar shows empty until the binding delivers a value.
            var columnDefinitionBox = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            grid.ColumnDefinitions.Add(columnDefinitionBox);
            var columnDefinitionRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            grid.ColumnDefinitions.Add(columnDefinitionRest);

            // progress box
            _box = new BoxView { WidthRequest = 0, HeightRequest = 0 };
            grid.Children.Add(_box);
            // Each change of the bound value resets both column widths; e.g. value 30 in 0..100
            // gives p = 0.3, star widths 0.3 and 0.7, so the box takes 30% of the width.
            SetBinding(dip, grid, proc => {
                columnDefinitionBox.Width = new GridLength(proc, GridUnitType.Star);
                columnDefinitionRest.Width = new GridLength(1 - proc, GridUnitType.Star);

            });

            // Bar and track share one color; the track is the same color at 30% alpha so the
            // unfilled part stays visible.
            var evdanexColor = ViewBuilder.EvdanexColor;
            Color = evdanexColor;
            BackgroundColor = evdanexColor.MultiplyAlpha(0.3); 

            Content = grid;
        }

        /// <summary>
        /// Computes (value − min) / (max − min) with the expression calculator, so the bounds and
        /// the value may be of different numeric types; a null value counts as min and gives 0.
        /// Results outside 0..1 are clamped, e.g. 150 in 0..100 gives 1 and −10 gives 0.
        /// </summary>
        static double ToPercent(object min, object max, object value)
        {
            // if value is out of bounds, go to ends of the scale
            var x = Calculate(value ?? min, "-", min);
            var maxMin = Calculate(max, "-", min);
            double proc = Convert.ToDouble(Calculate(x, "/", maxMin));
            if (proc < 0) proc = 0;
            if (proc > 1) proc = 1;
            return proc;
        }


        /// <summary>
        /// Inverse of ToPercent, without clamping: min + value × (max − min), e.g. 0.25 in 0..100
        /// gives 25.
        /// </summary>
        static object FromPercent(object min, object max, double value)
        {
            var maxMin = Calculate(max, "-", min);
            var x = Calculate(value, "*", maxMin);
            return Calculate(min, "+", x);
        }

        /// <summary>
        /// Binds the view to dip with a nullable binding typed by the metadata type and calls
        /// setPercentValue with the fraction on each change. Missing bounds default to 0..100 for
        /// long and int and to 0..1 for double and decimal; any other type throws
        /// InvalidOperationException.
        /// </summary>
        public static Func<double, object> SetBinding(DataItemProperty dip, View view, Action<double> setPercentValue)
        {
            var dipType = dip.Metadata.Type;
            switch (dipType)
            {
                case Model.MobileObjectType.LongInteger:
                    var liMin = dip.Metadata.TypeInfoAsLongInteger.MinimumValue ?? 0;
                    var liMax = dip.Metadata.TypeInfoAsLongInteger.MaximumValue ?? 100;
                    ViewBuilder.SetBindingNullable<long>(dip, view, (v) => setPercentValue(ToPercent(liMin, liMax, v)));
                    return (value) => FromPercent(liMin, liMax, value);

                case Model.MobileObjectType.Integer:
                    var iMin = dip.Metadata.TypeInfoAsInteger.MinimumValue ?? 0;
                    var iMax = dip.Metadata.TypeInfoAsInteger.MaximumValue ?? 100;
                    ViewBuilder.SetBindingNullable<int>(dip, view, (v) => setPercentValue(ToPercent(iMin, iMax, v)));
                    return (value) => FromPercent(iMin, iMax, value);

                case Model.MobileObjectType.Double:
                    var dMin = dip.Metadata.TypeInfoAsDouble.MinimumValue ?? 0;
                    var dMax = dip.Metadata.TypeInfoAsDouble.MaximumValue ?? 1;
                    ViewBuilder.SetBindingNullable<double>(dip, view, (v) => setPercentValue(ToPercent(dMin, dMax, v)));
                    return (value) => FromPercent(dMin, dMax, value);

                case Model.MobileObjectType.Decimal:
                    // Decimal bounds are turned into doubles here, while the bound value itself
                    // stays decimal.
                    var deMin = (double)(dip.Metadata.TypeInfoAsDecimal.MinimumValue ?? 0);
                    var deMax = (double)(dip.Metadata.TypeInfoAsDecimal.MaximumValue ?? 1);
                    ViewBuilder.SetBindingNullable<decimal>(dip, view, (v) => setPercentValue(ToPercent(deMin, deMax, v)));
                    return (value) => FromPercent(deMin, deMax, value);

                // Booleans map straight to 0 or 1, and a null value counts as false, so the bar is
                // either empty or full.
                case Model.MobileObjectType.Boolean:
                    var bMin = 0;
                    var bMax = 1;
                    ViewBuilder.SetBindingNullable<bool>(dip, view, (v) => setPercentValue(ToPercent(bMin, bMax, v.GetValueOrDefault() ? 1 : 0)));
                    return (value) => FromPercent(bMin, bMax, value);

                default:
                    throw new InvalidOperationException($"Type '{dipType}' not supported");
            }
        }
    }
}
