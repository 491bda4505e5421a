/*
 * Holds one party of a document, such as its issuer or recipient: names, date of birth, tax and
 * registry numbers such as NIP, PESEL and REGON, identity document numbers, external id data,
 * contact data and a saving action. Sex, Contact and ContactConfiguration are created on first
 * read and never read as null. The other members are plain strings with no validation here.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class EntityConfiguration
    {
        EntityConfiguration _guardianConfiguration;

        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string ExternalId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        MobileParameter _sex;

        [DataMember]
        public MobileParameter Sex
        {
            get { return System.Threading.LazyInitializer.EnsureInitialized(ref _sex); }
            set { _sex = value; }
        }
        [DataMember]
        public string DateOfBirth { get; set; }
        [DataMember]
        public string NIP { get; set; }
        /// <summary>
        /// When PESEL is null, DocumentServiceConfiguration.Validate requires ExternalIdType,
        /// ExternalIdCountry and ExternalId together for the recipient.
        /// </summary>
        [DataMember]
        public string PESEL { get; set; }
        [DataMember]
        public string REGON { get; set; }
        [DataMember]
        public string IdentityCardNumber { get; set; }
        [DataMember]
        public string PassportNumber { get; set; }
        [DataMember]
        public string DriversLicenseNumber { get; set; }
        /// <summary>
        /// Contact is a binding, while ContactConfiguration holds the individual address and phone
        /// fields; each is created separately on first read.
        /// </summary>
        BindingReference _contact;

        [DataMember]
        public BindingReference Contact
        {
            get { return System.Threading.LazyInitializer.EnsureInitialized(ref _contact); }
            set { _contact = value; }
        }
        EntityContactConfiguration _contactConfiguration;

        [DataMember]
        public EntityContactConfiguration ContactConfiguration
        {
            get { return System.Threading.LazyInitializer.EnsureInitialized(ref _contactConfiguration); }
            set { _contactConfiguration = value; }
        }

        [DataMember]
        public string SavingAction { get; set; }

        [DataMember]
        public string Prefix { get; set; }

        [DataMember]
        public string Suffix { get; set; }

        [DataMember]
        public string Function { get; set; }

        [DataMember]
        public string NumerPrawaWykonywaniaZawodu { get; set; }

        [DataMember]
        public string InsuranceCompany { get; set; }

        [DataMember]
        public string SeamansBookNumber { get; set; }

        /// <summary>
        /// ExternalIdType and ExternalIdCountry go with ExternalId, and the three only satisfy
        /// validation when all are set.
        /// </summary>
        [DataMember]
        public string ExternalIdType { get; set; }

        [DataMember]
        public string ExternalIdCountry { get; set; }
    }
}
