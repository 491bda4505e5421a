namespace Evdanex.AppStudio.Runtime.Media {
    /// <summary>
    /// Filter type - set of coefficients
    /// </summary>
    public enum BiquadFilterType {

        /// <summary>
        /// Low pass type
        /// </summary>
        LowPass,

        /// <summary>
        /// High pass type
        /// </summary>
        HighPass,

        /// <summary>
        /// Band pass type
        /// </summary>
        BandPass,

        /// <summary>
        /// Notch type
        /// </summary>
        Notch,

        /// <summary>
        /// Peak type
        /// </summary>
        Peak,

        /// <summary>
        /// Low shelf type
        /// </summary>
        LowShelf,

        /// <summary>
        /// High shelf type
        /// </summary>
        HighShelf
    }
}
