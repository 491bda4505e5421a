using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A button: runs its TapAction or opens the menu MenuName.
    /// </summary>
    [DataContract]
    public class ViewItemButton : ViewItem
    {
        [DataMember]
        public string MenuName { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public string tidToolTip { get; set; }

        [DataMember]
        public string ImageName { get; set; }
    }
}
