/*
 * Serializable request naming a task, a worker address, an application id, an adapter id,
 * credentials, a language, and customer and application names. As an IMobileTaskSource it builds
 * its signature by handing the whole instance to DataCryptor.GetSignatureAsync. It returns that
 * task directly rather than awaiting it.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class MobileAgentGetApplicationRequest : IMobileTaskSource
    {
        [DataMember]
        public string TaskId { get; set; }

        [DataMember]
        public string WorkerAddress { get; set; }

        [DataMember]
        public Guid ApplicationId { get; set; }

        [DataMember]
        public string AdapterId { get; set; }

        [DataMember]
        public DataItemContract Credentials { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string ApplicationName { get; set; }

        public Task<string> GetRequestSignatureAsync()
        {
            return DataCryptor.GetSignatureAsync(this);
        }
    }
}
