using Evdanex.AppStudio.IO;

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// Copies a file to a temporary place the device can open and returns its path.
    /// </summary>
    public interface ITemporaryFileManager
    {
        string CreateTemporaryFile(SmartFile file);
    }
}
