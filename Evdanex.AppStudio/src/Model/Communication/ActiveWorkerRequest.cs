/*
 * Carries a worker's request as a data contract: identity and token, controller and request
 * numbers, a raw result payload, the last known request number and an optional service flag.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class ActiveWorkerRequest
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Token { get; set; }
        
        [DataMember]
        public int ControllerId { get; set; }

        [DataMember]
        public int RequestId { get; set; }
        
        [DataMember]
        public byte[] Result { get; set; }
        
        [DataMember]
        public int KnownRequestId { get; set; }

        [DataMember]
        public bool? IsServiceEnabled { get; set; }
    }
}
