/*
 * Reports the outcome of synchronizing one data item as a data contract: its id, three version
 * counters, an optional exception, and raw new-key and result bytes.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Worker
{
    [DataContract]
    public class DataItemSynchronizationResult 
    {
        [DataMember]
        public byte[] NewKey { get; set; }
        [DataMember]
        public MobileExceptionContract Exception { get; set; }
        [DataMember]
        public Int32 ItemId { get; set; }
        /// <summary>
        /// The three version numbers travel separately; this class applies no rule that links them.
        /// </summary>
        [DataMember]
        public Int32 Version { get; set; }
        [DataMember]
        public Int32 ClientVersion { get; set; }
        [DataMember]
        public Int32 BaseVersion { get; set; }
        [DataMember]
        public byte[] Result { get; set; }
    }
}
