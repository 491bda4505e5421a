using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The file of a file binding of the record (BindingName); PartialView, when set, shows the
    /// file's details with another view.
    /// </summary>
    [DataContract]
    public class ViewItemFile : HeaderedViewItem
    {
        [DataMember]
        public string BindingName { get; set; }

        [DataMember]
        public ViewItemPartialView PartialView { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        /// <summary>
        /// The synchronization state of the file is shown.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsStateVisible { get; set; }

        /// <summary>
        /// A file can be added (uploaded) from the item.
        /// </summary>
        [DataMember, DefaultValue(true)]
        public bool IsAddingAllowed { get; set; } = true;
    }
}
