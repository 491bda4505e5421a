/*
 * Only the nested Config is a data contract. It carries the session id as bytes, an application id
 * and definition, and credentials. The outer class adds no members.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    public class ActiveWorkerResponse
    {
        [DataContract]
        public class Config
        {
            [DataMember]
            public byte[] SessionId { get; set; }

            [DataMember]
            public Guid ApplicationId { get; set; }

            [DataMember]
            public MobileApplication Application { get; set; }

            [DataMember]
            public DataItemContract Credentials { get; set; }
        }
    }
}
