/*
 * Request contract that names an application, a user name and a language. It also carries
 * credentials held in a DataItemContract.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class LogOnInternalUserRequest
    {
        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public DataItemContract Credentials { get; set; }
    }
}
