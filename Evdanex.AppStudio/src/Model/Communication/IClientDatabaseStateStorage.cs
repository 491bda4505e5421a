/*
 * Exposes a settable ClientDatabaseState, and the whole interface is marked obsolete.
 */
using System;

namespace Evdanex.AppStudio.Model.Communication {
    [Obsolete("Use ApplicationHubClient")]
    public interface IClientDatabaseStateStorage {
        ClientDatabaseState ClientDatabaseState { get; set; }
    }
}
