using Evdanex.AppStudio.Model.Communication;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Progress of a long task: a status with a percentage, or the percentage alone.
    /// </summary>
    public interface IProgress
    {
        void Report(MobileTaskProgress value);
        void Report(byte value);
    }
}
