/*
 * Links a nested MobileObject to its parent through a name-to-name property map, plus a union key
 * made of an action name and an index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileSubObject
    {
        Dictionary<String, String> _propertyBinding;

        [DataMember]
        public MobileObject Object { get; set; }

        [DataMember]
        public Dictionary<String, String> PropertyBinding { get { return _propertyBinding ?? (_propertyBinding = new Dictionary<String, String>()); } set { _propertyBinding = value; } }

        /// <summary>
        /// Replaces the map with one entry per name that both objects have, each mapped to itself;
        /// Intersect drops duplicate names, so ToDictionary cannot fail.
        /// </summary>
        public void InitializePropertyBindingByName(MobileObject objParent)
        {
            PropertyBinding = objParent.Properties.Select(p => p.Name).Intersect(Object.Properties.Select(p => p.Name)).ToList().ToDictionary(name => name, name => name);
        }

        [DataMember]
        public String UnionKeyAction { get; set; }
        // The name this member had in older definitions; the binary serializer maps it on reading.
        public const string UnionKeyScript = nameof(UnionKeyScript);

        [DataMember]
        public Int32 UnionKeyIndex { get; set; }
    }
}
