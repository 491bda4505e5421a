/*
 * Describes how a document and its parties map onto application data. It holds string settings for
 * dates, identifiers, parties, description and actions, plus nested configurations for each party,
 * the items, the content and the attachments. Each nested object sits behind a getter using
 * LazyInitializer.EnsureInitialized, which builds it with its parameterless constructor on first
 * read. These getters therefore never return null, and setting null only resets the value until
 * the next read. Because the serializer reads through the getters, every nested configuration is
 * written out, empty if it was never set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class DocumentConfiguration : IDocumentWithAttachments
    {
        /// <summary>
        /// DEPRECATED and will be removed in the future!
        /// </summary>
        [DataMember]
        public MobileQuery Query { get; set; }
        [DataMember]
        public string GatewayConfiguration { get; set; }
        [DataMember]
        public string Date { get; set; }
        [DataMember]
        public string SignatureDate { get; set; }
        /// <summary>
        /// Kept as a string like the date fields, so no parsing or flag logic happens in this
        /// class.
        /// </summary>
        [DataMember]
        public string IsHidden { get; set; }
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string ExternalId { get; set; }
        [DataMember]
        public string PIN { get; set; }
        [DataMember]
        public string Issuer { get; set; }

        /// <summary>
        /// Each party is stored twice: a string member such as Issuer, and a matching
        /// EntityConfiguration with that party's identity and contact details.
        /// </summary>
        EntityConfiguration _issuerConfiguration;

        [DataMember]
        public EntityConfiguration IssuerConfiguration
        {
            // If two threads read at once, both may construct an object, but EnsureInitialized
            // publishes one instance and returns it to both.
            get { return LazyInitializer.EnsureInitialized(ref _issuerConfiguration); }
            set { _issuerConfiguration = value; }
        }

        [DataMember]
        public string PersonAuthorizedToIssue { get; set; }

        EntityConfiguration _personAuthorizedToIssueConfiguration;

        [DataMember]
        public EntityConfiguration PersonAuthorizedToIssueConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _personAuthorizedToIssueConfiguration); }
            set { _personAuthorizedToIssueConfiguration = value; }
        }

        [DataMember]
        public string PlaceOfIssue { get; set; }
        [DataMember]
        public string Recipient { get; set; }
        /// <summary>
        /// For Custom and Synevo gateways, DocumentServiceConfiguration.Validate reads
        /// RecipientConfiguration and requires either a PESEL or the full external id triple here.
        /// </summary>
        EntityConfiguration _recipientConfiguration;

        [DataMember]
        public EntityConfiguration RecipientConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _recipientConfiguration); }
            set { _recipientConfiguration = value; }
        }

        [DataMember]
        public string Payer { get; set; }
        EntityConfiguration _payerConfiguration;

        [DataMember]
        public EntityConfiguration PayerConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _payerConfiguration); }
            set { _payerConfiguration = value; }
        }

        [DataMember]
        public string SubjectPerson { get; set; }
        EntityConfiguration _subjectPersonConfiguration;

        [DataMember]
        public EntityConfiguration SubjectPersonConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _subjectPersonConfiguration); }
            set { _subjectPersonConfiguration = value; }
        }

        [DataMember]
        public string Contractor { get; set; }
        EntityConfiguration _contractorConfiguration;

        [DataMember]
        public EntityConfiguration ContractorConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _contractorConfiguration); }
            set { _contractorConfiguration = value; }
        }

        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string ContractNumber { get; set; }
        [DataMember]
        public string Items { get; set; }

        DocumentItemConfiguration _itemConfiguration;

        [DataMember]
        public DocumentItemConfiguration ItemConfiguration
        {
            get { return LazyInitializer.EnsureInitialized(ref _itemConfiguration); }
            set { _itemConfiguration = value; }
        }
        BindingReference _content;

        [DataMember]
        public BindingReference Content
        {
            get { return LazyInitializer.EnsureInitialized(ref _content); }
            set { _content = value; }
        }
        BindingReference _attachments;

        [DataMember]
        public BindingReference Attachments
        {
            get { return LazyInitializer.EnsureInitialized(ref _attachments); }
            set { _attachments = value; }
        }

        /// <summary>
        /// The lazily created list is stored on the object, so callers can add attachment
        /// configurations straight to the returned list.
        /// </summary>
        List<AttachmentConfiguration> _attachmentConfigurations;

        [DataMember]
        public List<AttachmentConfiguration> AttachmentConfigurations
        {
            get { return LazyInitializer.EnsureInitialized(ref _attachmentConfigurations); }
            set { _attachmentConfigurations = value; }
        }

        [DataMember]
        public string ServiceMessage { get; set; }

        [DataMember]
        public string SavingAction { get; set; }

        [DataMember]
        public string ExternalUpdatedAt { get; set; }

        [DataMember]
        public string Document { get; set; }

        [DataMember]
        public string SourceDocument { get; set; }

        /// <summary>
        /// EffectiveDate and ExpirationDate, like Date and SignatureDate, are plain strings; any
        /// date format is decided outside this class.
        /// </summary>
        [DataMember]
        public string EffectiveDate { get; set; }

        [DataMember]
        public string ExpirationDate { get; set; }
    }
}
