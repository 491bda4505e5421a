/*
 * Accepts a status string through a single Write method that returns nothing.
 */
namespace Evdanex.AppStudio.Runtime.Serialization {
    public interface IRemoteStatus {
        void Write(string status);
    }
}
