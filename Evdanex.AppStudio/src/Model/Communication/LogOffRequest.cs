/*
 * Request carrying a session id as a string, unlike the byte-array ids elsewhere.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class LogOffRequest
    {
        [DataMember]
        public String SessionId { get; set; }
    }
}
