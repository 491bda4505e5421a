/*
 * Request contract that picks an application by id. It also carries a read-write flag, a transform
 * target and a NewerThanVersion value of type System.Version.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class GetApplicationRequest
    {
        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public bool ReadWrite { get; set; }

        [DataMember]
        public MobileApplicationTransformTarget Target { get; set; }

        [DataMember]
        public Version NewerThanVersion { get; set; }
    }
}
