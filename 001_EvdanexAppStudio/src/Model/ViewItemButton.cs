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
        public string ImageName { get; set; }

        /// <summary>
        /// The button's image from the application; null when it has none (or, with
        /// ignoreMissing, when the application lacks it).
        /// </summary>
        public MobileImage GetButtonImage(MobileHost mh, bool ignoreMissing)
        {
            if (string.IsNullOrEmpty(ImageName))
            {
                return null;
            }
            return mh.Application.GetImage(ImageName, !ignoreMissing);
        }
    }
}
