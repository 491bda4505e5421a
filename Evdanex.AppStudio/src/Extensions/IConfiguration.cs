using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Extensions
{
    public interface IConfiguration
    {
        /// <summary>
        /// Identifier for the current device.
        /// </summary>
        string DeviceId { get; }

        /// <summary>
        /// Friendly name of the current device.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Physical path to the root directory in local storage.
        /// </summary>
        string StorageRootDirectory { get; }

        /// <summary>
        /// Physical path, relative to the StorageRootDirectory, to the file storage for this application.
        /// </summary>
        string StorageDocumentsDirectory { get; }

        /// <summary>
        /// Physical path, relative to the StorageRootDirectory, to the resource directory for this application.
        /// </summary>
        string ResourceDirectory { get; }

        /// <summary>
        /// Gets the <see cref="MobilePlatform"/> for the current platform.
        /// </summary>
        MobilePlatform Platform { get; }

        /// <summary>
        /// Ratio of raw to view pixels; at 1.5 a 100-pixel view element covers 150 raw pixels.
        /// </summary>
        double RawPixelsPerViewPixel { get; }
        /// <summary>
        /// Control has a setter but Shift does not, so only the Control state can be set through
        /// this interface.
        /// </summary>
        bool IsControlKeyDown { get; set; }
        bool IsShiftKeyDown { get; }

        /// <summary>
        /// Dictionary of key-value pairs that might influence the way the application functions.
        /// </summary>
        QueryString Options { get; }

        /// <summary>
        /// Options has only a getter; this is the member for writing an option.
        /// </summary>
        void SetOption(string name, string value);
    }
}
