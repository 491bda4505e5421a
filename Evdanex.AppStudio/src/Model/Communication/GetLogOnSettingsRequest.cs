/*
 * Request naming a platform and an application id. ModifiedDate is nullable, so a caller may leave
 * it unset.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class GetLogOnSettingsRequest
    {
        [DataMember]
        public MobilePlatform Platform { get; set; }

        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public DateTime? ModifiedDate { get; set; }
    }
}
