/*
 * A serializable description of an error, with its id, type, assertion kind, message and details.
 * IsVisibleInTelemetry defaults to true for new instances.
 */
namespace Evdanex.AppStudio.Model
{
    using Model;
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class MobileExceptionContract
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public MobileExceptionType Type { get; set; }
        [DataMember]
        public AssertionErrorType Assertion { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Details { get; set; }
        [DataMember]
        public bool IsVisibleInTelemetry { get; set; } = true;
    }
}
