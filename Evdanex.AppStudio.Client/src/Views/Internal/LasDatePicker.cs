using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Runtime;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    public class LasDatePicker : DatePicker
    {
        /// <summary>
        /// Gets/sets the method to determine if date is blacked-out.
        /// </summary>
        /// <remarks>
        /// This Func is set from streamlayout metadata.
        /// </remarks>
        public Func<DateTimeOffset, Task<bool>> IsBlackoutActionAsync { get; set; }

        /// <summary>
        /// Gets/sets the method to determine color of density boxes.
        /// </summary>
        /// <remarks>
        /// This Func is set from streamlayout metadata.
        /// </remarks>
        public Func<DateTimeOffset, Task<string[]>> GetDensityColorsActionAsync { get; set; }
    }
}
