/*
 * Describes a headered view item that embeds another view by type and name, with two flags, all
 * serialized through its data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ViewItemPartialView : HeaderedViewItem
    {
        [DataMember]
        public MobileObjectViewType ViewType { get; set; }

        [DataMember]
        public String ViewName { get; set; }

        /// <summary>
        /// DefaultValue only declares false as the default for tools and serializers; it does not
        /// set the property.
        /// </summary>
        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsDesigner { get; set; }

        [DataMember]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsMainView { get; set; }
    }
}
