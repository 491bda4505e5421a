/*
 * Describes one sort key, a property name plus a direction, with value equality and cloning so
 * orders can be compared and copied independently.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ViewOrder
    {
        /// <summary>
        /// Leaves PropertyName null and Descending false, which means ascending.
        /// </summary>
        public ViewOrder()
        {
        }

        public ViewOrder(string propertyName, bool descending = false)
        {
            this.PropertyName = propertyName;
            this.Descending = descending;
        }

        [DataMember]
        public string PropertyName { get; set; }
        [DataMember]
        public bool Descending { get; set; }

        public ViewOrder Clone()
        {
            return new ViewOrder(this.PropertyName, this.Descending);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ViewOrder;
            return other != null && other.PropertyName == this.PropertyName && other.Descending == this.Descending;
        }

        public override int GetHashCode()
        {
            // Equal orders give equal hashes because both inputs match; with a null name only the
            // direction counts, e.g. 1 when descending and 0 otherwise.
            int hash = this.Descending.GetHashCode();
            if (this.PropertyName != null)
            {
                hash |= this.PropertyName.GetHashCode();
            }
            return hash;
        }
    }
}
