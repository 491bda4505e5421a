/*
 * Defines eleven members with implicit values counting from zero, so General is 0 and
 * BuildApplication is 10.
 */
using System;

namespace Evdanex.AppStudio.Model.Communication {
    public enum ActiveWorkerResponseType {
        /// <summary>
        /// General keeps value 0, but any use of it raises an obsolete warning.
        /// </summary>
        [Obsolete("Wysyłane jako osobne żądanie")]
        General,
        ServiceRegister,
        ServiceRemove,
        GetDataItem,
        UpdateDataItem,
        RegisterNewUser,
        RecoverCredentials,
        GetData,
        GetContinuedData,
        CreateDataItem,
        BuildApplication
    }
}
