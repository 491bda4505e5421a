using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Worker;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Services of a host used by the runtime only: requests run on the application's worker.
    /// </summary>
    public interface IMobileHostServicesInternal
    {
        Task<WorkerResult> ExecuteWorkerAsync(GetDataRequest request);
    }

    /// <summary>
    /// Reply of a worker request; for a data request its content is the IGetDataContext.
    /// </summary>
    public class WorkerResult
    {
        public object Content { get; set; }
    }
}
