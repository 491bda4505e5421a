/*
 * Holds the last object id and the last property id issued, which Metadata uses as the base for
 * new ids.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Database
{
    [DataContract]
    public class MetadataCounter
    {
        [DataMember]
        [DefaultValue(0)]
        public int ObjectIdCounter { get; set; }

        [DataMember]
        [DefaultValue(0)]
        public int PropertyIdCounter { get; set; }
    }
}
