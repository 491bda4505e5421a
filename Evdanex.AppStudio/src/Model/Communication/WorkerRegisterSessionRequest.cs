/*
 * Describes a worker session registration as a data contract: the controller address, application
 * and session identifiers, the log-on type, an attached data item and another data source's
 * identifier.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class WorkerRegisterSessionRequest
    {
        [DataMember]
        public string ControllerAddress { get; set; }

        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public byte[] SessionId { get; set; }

        [DataMember]
        public LogOnType Type { get; set; }
        
        [DataMember]
        public DataItemContract Data { get; set; }

        [DataMember]
        public string OtherDataSourceId { get; set; }
    }
}
