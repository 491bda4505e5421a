/*
 * Request contract that pairs a MobileApplication with credentials held in a DataItemContract.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class GetMetadataTimestampRequest
    {
        [DataMember]
        public MobileApplication MobileApplication { get; set; }

        [DataMember]
        public DataItemContract Credentials { get; set; }
    }
}
