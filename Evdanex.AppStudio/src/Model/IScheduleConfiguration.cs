namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The three schedule times are get-only MobileParameter values.
    /// </summary>
    public interface IScheduleConfiguration
    {
        /// <summary>
        /// Początkowa godzina rysowania na harmonogramie.
        /// </summary>
        MobileParameter WorkStartTime { get; }
        /// <summary>
        /// Końcowa godzina rysowania na harmonogramie.
        /// </summary>
        MobileParameter WorkEndTime { get; }
        /// <summary>
        /// Interwał do kroków siatki harmonogramu
        /// </summary>
        MobileParameter TimeScaleInterval { get; }
        /// <summary>
        /// The default units are plain ints, with no enum to limit their values.
        /// </summary>
        int StartTimeDefaultUnit { get; set; }
        int EndTimeDefaultUnit { get; set; }
        int DurationDefaultUnit { get; set; }
    }
}
