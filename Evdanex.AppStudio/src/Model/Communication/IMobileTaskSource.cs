/*
 * Carries a settable TaskId and an async signature getter; the interface and the getter are both
 * marked obsolete.
 */
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Communication {
    [Obsolete("Use ApplicationHubClient")]
    public interface IMobileTaskSource {
        [Obsolete("Use TaskId")]
        Task<String> GetRequestSignatureAsync();
        String TaskId { get; set; }
    }
}
