using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Media {

    /// <summary>
    /// Audio filter that supports filtering of PCM 16bit samples
    /// </summary>
    public interface IMediaFilter {

        /// <summary>
        /// Reset the filter to a specific media
        /// </summary>
        /// <param name="mi">Media informations</param>
        void Reset(MediaInfo mi);

        /// <summary>
        /// Processes filter on single sample
        /// </summary>
        /// <param name="data">Sample data to filter (double format)</param>
        /// <param name="channel">Sample channel</param>
        /// <returns>Filtered sample data</returns>
        double Process(double data, short channel);

        /// <summary>
        /// Processes several samples in one step - asynchronously.
        /// Async filter is needed when the application must wait for the filter
        /// to complete processing (because of a hardware wait).
        /// </summary>
        /// <param name="data">Data to process</param>
        /// <returns><see cref="Task"/> required for async operation</returns>
        Task ProcessAsync(float[] data);

        /// <summary>
        /// Creates a 'disabled' filter which does nothing, because <see cref="Process"/> just returns the original data.
        /// </summary>
        /// <returns>Created filter</returns>
        IMediaFilter GetDisabledFilter();
    }
}
