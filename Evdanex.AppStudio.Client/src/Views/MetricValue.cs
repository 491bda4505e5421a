using Evdanex.AppStudio.Client.Builders;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// A size in view pixels that grows and shrinks with the application's scale
    /// (ViewBuilder.Scale), as the builder's text and controls do.
    /// </summary>
    public readonly struct MetricValue
    {
        readonly double _viewPixels;

        MetricValue(double viewPixels)
        {
            _viewPixels = viewPixels;
        }

        /// <summary>
        /// The font size of a list item's text: the 15 view pixels the builder gives text at
        /// scale 1 (ViewBuilder.ConfigureFontSize).
        /// </summary>
        public static MetricValue ListItemFont { get; } = new MetricValue(15);

        /// <summary>
        /// The size in view pixels at the current scale; for example 15 at scale 1.5 gives 22.5.
        /// </summary>
        public double ToViewPixelsScaled() => ViewBuilder.GetScaledValue(_viewPixels, false);
    }
}
