/*
 * Gives callers read-only access to an implementer's SemaphoreSafe through one getter.
 */
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Model.Communication {
    public interface IManipulationSemaphore {
        SemaphoreSafe ManipulationSemaphore { get; }
    }
}
