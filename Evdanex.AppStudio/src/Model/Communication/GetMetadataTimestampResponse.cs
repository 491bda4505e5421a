/*
 * Response with a single timestamp member, carried as a string rather than a DateTime.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class GetMetadataTimestampResponse
    {
        [DataMember]
        public string MetadataTimestamp { get; set; }
    }
}
