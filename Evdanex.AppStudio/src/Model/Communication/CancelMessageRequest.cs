/*
 * Request carrying one channel number, an unsigned 16-bit value from 0 to 65535.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class CancelMessageRequest
    {
        [DataMember]
        public ushort ChannelNumber { get; set; }
    }
}
