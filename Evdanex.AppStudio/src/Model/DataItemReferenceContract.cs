/*
 * Serializable form of a DataItemReference that holds its key, item id and name. Create copies a
 * reference into this form, and ToDataItemReference builds a new reference back from it.
 */
using Evdanex.AppStudio.Runtime;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class DataItemReferenceContract
    {
        public static DataItemReferenceContract Create(DataItemReference dir)
        {
            return new DataItemReferenceContract() { Key = dir.Key, ItemId = dir.ItemId, Name = dir.Name };
        }
        [DataMember]
        public int ItemId { get; set; }
        [DataMember]
        public DataItemKey Key { get; set; }
        [DataMember]
        public string Name { get; set; }
        public DataItemReference ToDataItemReference()
        {
            return new DataItemReference(this.Key) { ItemId = ItemId, Name = Name };
        }
        public DataItemReferenceContract Clone()
        {
            // MemberwiseClone shares the Key object, so the key is cloned separately to keep the
            // copy independent; a null key stays null.
            DataItemReferenceContract result = (DataItemReferenceContract)MemberwiseClone();
            if (Key != null)
                result.Key = Key.Clone();
            return result;
        }
    }
}
