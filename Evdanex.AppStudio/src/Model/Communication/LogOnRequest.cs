/*
 * Log-on request contract holding the controller address, the application, device details,
 * platform, language, log-on type and a DataItemContract payload.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class LogOnRequest
    {
        [DataMember]
        public String ControllerAddress { get; set; }

        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public MobilePlatform Platform { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public LogOnType Type { get; set; }

        [DataMember]
        public DataItemContract Data { get; set; }

        /// <summary>
        /// The initializer applies only to objects built with new. A serializer that skips
        /// constructors leaves this false when the member is absent.
        /// </summary>
        [DataMember]
        public bool LogOffFromOtherDevices { get; set; } = true;
    }
}
