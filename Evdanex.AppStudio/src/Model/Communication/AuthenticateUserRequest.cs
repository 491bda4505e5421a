/*
 * Request contract that pairs an application id with a DataItemContract payload.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class AuthenticateUserRequest
    {
        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public DataItemContract Data { get; set; }
    }
}
