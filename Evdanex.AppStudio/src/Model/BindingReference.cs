using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class BindingReference
    {
        [DataMember]
        public string Property { get; set; }

        [DataMember]
        public string Relation { get; set; }

        [DataMember]
        public string File { get; set; }

        /// <summary>
        /// The returned value could be "Property" or "Relation" or "File"
        /// Can be null if inconsistent value
        /// </summary>
        public string GetDataType()
        {
            // Checked in the order Property, Relation, File, so if several are set the first one
            // wins; GetDataValue uses the same order so the two stay paired.
            if (this.Property != null) return "Property";
            if (this.Relation != null) return "Relation";
            if (this.File != null) return "File";
            return null;
        }

        /// <summary>
        /// Returned value is the name of the property or relation
        /// Can be null if inconsistent value
        /// </summary>
        public string GetDataValue()
        {
            if (this.Property != null) return this.Property;
            if (this.Relation != null) return this.Relation;
            if (this.File != null) return this.File;
            return null;
        }

        /// <summary>
        /// Property yields every object its reference metadata points to, Relation yields the final
        /// object of the navigation path, and File yields none; a name that cannot be resolved
        /// gives an empty list, never null.
        /// </summary>
        public List<string> GetReferencedObjectNames(MobileObject obj)
        {
            var ret = new List<string>();
            if (Property != null)
            {
                var prop = obj.GetProperty(Property, false);
                var meta = prop?.ReferenceInfo;
                var names = meta?.ReferencedObjects?.Select(ro => ro.ObjectName).ToList();
                if (names != null) ret.AddRange(names);
            }
            else if (Relation != null)
            {
                var mp = obj.GetNavigationPath(Relation);
                var name = mp?.GetFinalObjectInfo()?.Name;
                if (name != null)
                {
                    ret.Add(name);
                }
            }
            else if (File != null)
            {
                // do nothing, no object names
            }
            return ret;
        }
    }
}
