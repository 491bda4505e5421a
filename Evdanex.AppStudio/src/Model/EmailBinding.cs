/*
 * Holds the serializable mapping between an e-mail message and a record: the bindings for mailbox,
 * identifiers, headers, subject, body, delivery date, sender, recipients and attachments, plus
 * per-message options such as priority and delivery notifications. Every MobileParameter,
 * BindingReference and list property is backed by a field that LazyInitializer fills on first
 * read, so callers can read and fill these without null checks. The nested AddressBinding type
 * describes a recipient set and is collected in AddressBindings. IsCollectRawEmail, IsIncoming and
 * IsOutgoing start as true for an instance built with new.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// DataContract serializers read and write only the DataMember properties, going through their
    /// accessors; since the getters create missing objects, serializing a fresh binding writes
    /// empty default instances rather than nulls.
    /// </summary>
    [DataContract]
    public class EmailBinding : IDocumentWithAttachments
    {
        [DataMember]
        public string Box { get; set; }

        [DataMember]
        public string MessageId { get; set; }

        [DataMember]
        public string MessageHash { get; set; }

        [DataMember]
        public string ServiceMessage { get; set; }

        [DataMember]
        public string Headers
        {
            get;
            set;
        }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public string DeliveryDate { get; set; }

        /// <summary>
        /// Backing fields for the recipient and attachment references; they stay null until the
        /// matching property is first read or assigned.
        /// </summary>
        BindingReference _to;
        BindingReference _cc;
        BindingReference _bcc;

        BindingReference _attachments;

        [DataMember]
        public MobileParameter Priority
        {
            // EnsureInitialized without a factory builds the object through its parameterless
            // constructor when the field is null, so the getter never returns null; assigning null
            // only makes the next read create a fresh instance.
            get { return LazyInitializer.EnsureInitialized(ref _priority); }
            set { _priority = value; }
        }
        MobileParameter _priority;

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public BindingReference To
        {
            // Same lazy creation as Priority; To, Cc and Bcc each have their own field, so a
            // reference created on read for one is never shared with another.
            get { return LazyInitializer.EnsureInitialized(ref _to); }
            set { _to = value; }
        }

        [DataMember]
        public BindingReference Cc
        {
            get { return LazyInitializer.EnsureInitialized(ref _cc); }
            set { _cc = value; }
        }

        [DataMember]
        public BindingReference Bcc
        {
            get { return LazyInitializer.EnsureInitialized(ref _bcc); }
            set { _bcc = value; }
        }

        [DataMember]
        public BindingReference Attachments
        {
            get { return LazyInitializer.EnsureInitialized(ref _attachments); }
            set { _attachments = value; }
        }

        MobileParameter _isDeliveryNotificationOnSuccess;

        [DataMember]
        public MobileParameter IsDeliveryNotificationOnSuccess
        {
            // The three delivery-notification settings are MobileParameters rather than plain
            // flags and are created lazily in the same way.
            get { return LazyInitializer.EnsureInitialized(ref _isDeliveryNotificationOnSuccess); }
            set { _isDeliveryNotificationOnSuccess = value; }
        }

        MobileParameter _isDeliveryNotificationOnFailure;

        [DataMember]
        public MobileParameter IsDeliveryNotificationOnFailure
        {
            get { return LazyInitializer.EnsureInitialized(ref _isDeliveryNotificationOnFailure); }
            set { _isDeliveryNotificationOnFailure = value; }
        }

        MobileParameter _isDeliveryNotificationOnDelay;

        [DataMember]
        public MobileParameter IsDeliveryNotificationOnDelay
        {
            get { return LazyInitializer.EnsureInitialized(ref _isDeliveryNotificationOnDelay); }
            set { _isDeliveryNotificationOnDelay = value; }
        }

        /// <summary>
        /// empty post body workaround (setting it to &quot;&amp;nbsp;&quot; does not seem to work)
        /// </summary>
        [DataMember]
        public string tidNoBody
        {
            get;
            set;
        }

        /// <summary>
        /// empty subject workaround
        /// </summary>
        [DataMember]
        public string tidNoSubject
        {
            get;
            set;
        }

        [DataMember]
        public List<AttachmentConfiguration> AttachmentConfigurations
        {
            // Without a factory, EnsureInitialized creates an empty List<AttachmentConfiguration>
            // on first read, so callers can Add to it directly.
            get { return LazyInitializer.EnsureInitialized(ref _attachmentConfigurations); }
            set { _attachmentConfigurations = value; }
        }
        List<AttachmentConfiguration> _attachmentConfigurations;

        // The name AttachmentConfigurations had in older definitions; the binary serializer maps it on reading.
        public const string AttachmentBindings = nameof(AttachmentBindings);

        /// <summary>
        /// Nested contract used by AddressBindings on this class and by
        /// EmailServiceConfiguration.BlockedSenders, so any change to its members affects both.
        /// </summary>
        [DataContract]
        public class AddressBinding
        {
            [DataMember]
            public string ObjectName { get; set; }

            [DataMember]
            public string Box { get; set; }

            [DataMember]
            public string DisplayName { get; set; }

            [DataMember]
            public string IsDirectDelivery { get; set; }

            List<string> _emails;

            [DataMember]
            public List<string> Emails
            {
                get
                {
                    // The explicit factory gives the same result as the parameterless form: an
                    // empty list created on first read while the field is null.
                    return LazyInitializer.EnsureInitialized<List<string>>(ref _emails
                        , () => new List<string>()
                        );
                }
                set { _emails = value; }
            }

            List<string> _phoneNumbers;

            [DataMember]
            public List<string> PhoneNumbers
            {
                get
                {
                    return LazyInitializer.EnsureInitialized<List<string>>(ref _phoneNumbers
                        , () => new List<string>()
                        );
                }
                set { _phoneNumbers = value; }
            }

            [DataMember]
            public bool IsCreateAllowed { get; set; }

            [DataMember]
            public string SavingAction { get; set; }
        }

        List<AddressBinding> _addressBindings;

        [DataMember]
        public List<AddressBinding> AddressBindings
        {
            // Reads as an empty list until items are added or a list is assigned.
            get { return LazyInitializer.EnsureInitialized(ref _addressBindings); }
            set { _addressBindings = value; }
        }

        List<string> _messageLinkProperties;

        [DataMember]
        public List<string> MessageLinkProperties
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _messageLinkProperties
                    , () => new List<string>()
                    );
            }
            set { _messageLinkProperties = value; }
        }

        /// <summary>
        /// Should raw email (SimpleMail) be collected
        /// when reading incoming mail
        /// </summary>
        [DataMember]
        public bool IsCollectRawEmail { get; set; } = true;

        /// <summary>
        /// Like IsCollectRawEmail, starts true when the object is built with new; IsOutgoing below
        /// does the same.
        /// </summary>
        [DataMember]
        public bool IsIncoming { get; set; } = true;

        [DataMember]
        public bool IsOutgoing { get; set; } = true;
    }
}
