/*
 * Configures a document exchange service: the gateway, credential and permission parameters, an
 * Interval, action names for import, export and export failure, TLS and WSS certificate paths, and
 * the document mapping. Credential, permission and document members are created empty on first
 * read through LazyInitializer, so they never read as null. Gateway alone decides the computed
 * enablement flags and whether Validate checks anything.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class DocumentServiceConfiguration
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public DocumentGateway Gateway { get; set; }

        /// <summary>
        /// DEPRECATED and will be removed in the future!
        /// </summary>
        [DataMember]
        public MobileQuery Query { get; set; }

        /// <summary>
        /// The credential parameters below follow the same lazy pattern; setting one to null only
        /// lasts until the next read.
        /// </summary>
        MobileParameter _userName;

        [DataMember]
        public MobileParameter UserName
        {
            get { return LazyInitializer.EnsureInitialized(ref _userName); }
            set { _userName = value; }
        }

        MobileParameter _password;

        [DataMember]
        public MobileParameter Password
        {
            get { return LazyInitializer.EnsureInitialized(ref _password); }
            set { _password = value; }
        }
        MobileParameter _token;

        [DataMember]
        public MobileParameter Token
        {
            get { return LazyInitializer.EnsureInitialized(ref _token); }
            set { _token = value; }
        }
        MobileParameter _tokenSecret;

        [DataMember]
        public MobileParameter TokenSecret
        {
            get { return LazyInitializer.EnsureInitialized(ref _tokenSecret); }
            set { _tokenSecret = value; }
        }

        /// <summary>
        /// Internal property
        /// </summary>
        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string Error { get; set; }

        DocumentConfiguration _document;

        MobileParameter _allowImport;

        [DataMember]
        public MobileParameter AllowImport
        {
            get { return LazyInitializer.EnsureInitialized(ref _allowImport); }
            set { _allowImport = value; }
        }

        MobileParameter _allowExport;

        [DataMember]
        public MobileParameter AllowExport
        {
            get { return LazyInitializer.EnsureInitialized(ref _allowExport); }
            set { _allowExport = value; }
        }

        /// <summary>
        /// Starts at 3600 for instances made with new; a deserialized object lacking this member
        /// keeps 0, since the serializer skips initializers.
        /// </summary>
        [DataMember]
        public int Interval { get; set; } = 3600;

        [DataMember]
        public string ExportedAction { get; set; }

        [DataMember]
        public string ExportFailureAction { get; set; }

        [DataMember]
        public string ImportedAction { get; set; }

        [DataMember]
        public DocumentConfiguration Document
        {
            get { return LazyInitializer.EnsureInitialized(ref _document); }
            set { _document = value; }
        }

        /// <summary>
        /// Always true, whatever the gateway.
        /// </summary>
        public bool IsImportEnabled
        {
            get { return true; }
        }
        /// <summary>
        /// Export and IsEnabled use different gateway sets. Custom and Synevo are in both, Shoplo
        /// only counts for IsEnabled, and CezRecepta and ZusZla only count for export.
        /// </summary>
        public bool IsExportEnabled
        {
            get { return Gateway == DocumentGateway.Custom || Gateway == DocumentGateway.Synevo || Gateway == DocumentGateway.CezRecepta || Gateway == DocumentGateway.ZusZla; }
        }
        public bool IsEnabled
        {
            get { return Gateway == DocumentGateway.Custom || this.Gateway == DocumentGateway.Shoplo || this.Gateway == DocumentGateway.Synevo; }
        }

        /// <summary>
        /// Relativní cesta k certifikátu pro validaci certifikátu TLS pro REST volání 
        /// (uploaduje se během stejného requestu)
        /// </summary>
        [DataMember]
        public string CertificateTls { get; set; }

        /// <summary>
        /// Relativní cesta k certifikátu pro validaci certifikátu WSS pro websockety
        /// (uploaduje se během stejného requestu)
        /// </summary>
        [DataMember]
        public string CertificateWss { get; set; }

        /// <summary>
        /// Checks only Custom and Synevo gateways. Reading Document.RecipientConfiguration creates
        /// empty objects if none were set, so an unconfigured recipient fails. The recipient passes
        /// with any non-null PESEL, or else with ExternalIdType, ExternalIdCountry and ExternalId
        /// all non-null; empty strings count as set. For example, a null PESEL with only
        /// ExternalIdType set adds one BadDefinition item, with its message taken from the
        /// translator and Object set to this configuration.
        /// </summary>
        public void Validate(MobileApplicationValidation mav)
        {
            if (Gateway == DocumentGateway.Custom || this.Gateway == DocumentGateway.Synevo)
            {
                EntityConfiguration ec = this.Document.RecipientConfiguration;
                if (ec.PESEL == null)
                {
                    if (ec.ExternalIdType == null || ec.ExternalIdCountry == null || ec.ExternalId == null)
                    {
                        mav.Items.Add(new MobileApplicationValidationResultItem
                        {
                            Code = MobileApplicationValidationCode.BadDefinition,
                            Message = mav.Host.Translator["!Application.Validation.Missing.Properties"],
                            Details = "PESEL / ExternalIdType + ExternalIdCountry + ExternalId",
                            Object = this
                        });
                    }
                }
            }
        }
    }
}
