/*
 * Serializable request carrying a task id, the mobile application, credentials, one definition
 * part and build settings, both credentials and settings as DataItemContract. As an
 * IMobileTaskSource it gets its signature by passing the whole instance to
 * DataCryptor.GetSignatureAsync and returning that task without awaiting it.
 */
namespace Evdanex.AppStudio.Model.Communication
{
    using System.Runtime.Serialization;
    using System.Threading.Tasks;
    using Evdanex.AppStudio.Security;

    [DataContract]
    public class GetApplicationDefinitionRequest : IMobileTaskSource
    {
        #region Properties

        [DataMember]
        public string TaskId { get; set; }

        [DataMember]
        public MobileApplication MobileApplication { get; set; }

        [DataMember]
        public DataItemContract Credentials { get; set; }

        [DataMember]
        public ApplicationDefinitionPart ApplicationDefinitionPart { get; set; }

        [DataMember]
        public DataItemContract BuildApplicationSettings { get; set; }

        #endregion

        #region IMobileTaskSource members

        public Task<string> GetRequestSignatureAsync()
        {
            return DataCryptor.GetSignatureAsync(this);
        }

        #endregion
    }
}
