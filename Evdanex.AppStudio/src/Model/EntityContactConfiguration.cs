/*
 * Plain serializable address and phone record for a party, with every field a string and no
 * validation. EntityConfiguration.ContactConfiguration creates an empty instance on first read, so
 * its fields start null.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class EntityContactConfiguration
    {
        [DataMember]
        public string PostalCode { get; set; }
        [DataMember]
        public string City { get; set; }
        [DataMember]
        public string Street { get; set; }
        [DataMember]
        public string HouseNo { get; set; }
        [DataMember]
        public string FlatNo { get; set; }
        [DataMember]
        public string MobilePhone { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string Country { get; set; }
        [DataMember]
        public string PostCity { get; set; }
        [DataMember]
        public string Phone { get; set; }
    }
}
