/*
 * Log-on reply carrying a welcome message, registration credentials, the user and the application
 * version.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class LogOnResponse
    {
        /// <summary>
        /// This member and ModifiedDate are marked obsolete but stay data members. They still
        /// serialize, and code that uses them gets compiler warnings.
        /// </summary>
        [DataMember]
        [Obsolete("Sesja jest w ramach połączenia")]
        public byte[] SessionId { get; set; }

        [DataMember]
        [Obsolete("Use ApplicationVersion gdy będzie komunikacja po WebSocket")]
        public DateTime ModifiedDate { get; set; }

        [DataMember]
        public string WelcomeMessage { get; set; }

        [DataMember]
        public DataItemContract RegistrationCredentials { get; set; }

        [DataMember]
        public MobileUser User { get; set; }

        [DataMember]
        public Version ApplicationVersion { get; set; }
    }
}
