/*
 * Exposes a settable DateTime ApplicationTimestamp, and the whole interface is marked obsolete.
 */
using System;

namespace Evdanex.AppStudio.Model.Communication {
    [Obsolete("Use ApplicationHubClient")]
    public interface IRequestWithApplicationTimestamp {
        DateTime ApplicationTimestamp { get; set; }
    }
}
