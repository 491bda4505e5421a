/*
 * Holds four serializable flags for an object list's search, filter, advanced filter and ordering.
 * Each is false on a new instance, and DefaultValue(false) lets serializers that honor it leave
 * false values out.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ObjectListConfiguration
    {
        [DataMember, DefaultValue(false)]
        public bool IsSearchVisible { get; set; } //default = false

        [DataMember, DefaultValue(false)]
        public bool IsFilterVisible { get; set; } //default = false

        [DataMember, DefaultValue(false)]
        public bool IsAdvancedFilterVisible { get; set; } //default = false

        [DataMember, DefaultValue(false)]
        public bool IsOrderVisible { get; set; } //default = false
    }
}
