namespace Evdanex.AppStudio.Runtime.Media {
    /// <summary>
    /// Filter type - processing algorithm
    /// </summary>
    public enum BiquadFilterImplementation {

        /// <summary>
        /// Direct form 1
        /// </summary>
        DirectForm1,

        /// <summary>
        /// Direct form 2 transposed
        /// </summary>
        DirectForm2Transposed
    }
}
