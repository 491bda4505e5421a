/*
 * Converts the optional padding and margin values of a MobileStyleLayout into Xamarin.Forms
 * Thickness values. Any side that is not a finite number falls back to 0, or to the matching side
 * of a supplied base margin.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Extensions
{
    /// <summary>
    /// Макет
    /// </summary>
    internal static class MobileStyleLayoutExtensions
    {
        #region Методи розширення

        /// <summary>
        /// Внутрішні відступи
        /// </summary>
        public static Thickness GetPadding(this MobileStyleLayout layout)
        {
            // Each side is handled on its own: a LeftPadding of 8 with the other sides NaN gives
            // Thickness(8, 0, 0, 0).
            return new Thickness(
                layout.LeftPadding.ToFiniteNumber(0),
                layout.TopPadding.ToFiniteNumber(0),
                layout.RightPadding.ToFiniteNumber(0),
                layout.BottomPadding.ToFiniteNumber(0));
        }

        /// <summary>
        /// Зовнішні відступи
        /// </summary>
        public static Thickness GetMargin(this MobileStyleLayout layout)
        {
            return new Thickness(
                layout.LeftMargin.ToFiniteNumber(0),
                layout.TopMargin.ToFiniteNumber(0),
                layout.RightMargin.ToFiniteNumber(0),
                layout.BottomMargin.ToFiniteNumber(0));
        }

        /// <summary>
        /// Зовнішні відступи
        /// </summary>
        public static Thickness GetMargin(this MobileStyleLayout layout, Thickness baseMargin)
        {
            // Only non-finite sides take the base value: a TopMargin of 4 with base (10, 10, 10,
            // 10) and the rest NaN gives (10, 4, 10, 10).
            return new Thickness(
                layout.LeftMargin.ToFiniteNumber(baseMargin.Left),
                layout.TopMargin.ToFiniteNumber(baseMargin.Top),
                layout.RightMargin.ToFiniteNumber(baseMargin.Right),
                layout.BottomMargin.ToFiniteNumber(baseMargin.Bottom));
        }

        #endregion
    }
}
