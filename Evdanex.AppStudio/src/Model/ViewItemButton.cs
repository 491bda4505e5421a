using System.ComponentModel;
using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A button: runs its TapAction or opens the menu MenuName.
    /// </summary>
    [DataContract]
    public class ViewItemButton : ViewItem, IImageContainer
    {
        [DataMember]
        public string MenuName { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        /// <summary>The menu set as the button's sub-menu in the designer.</summary>
        [DataMember]
        public string SubMenuName { get; set; }


        [DataMember]
        public string ImageName { get; set; }

        /// <summary>
        /// Where the image stands beside the text, and its size (NaN: the image's own); Spacing
        /// is the gap between image and text.
        /// </summary>
        [DataMember, DefaultValue(ItemLocation.Left)]
        public ItemLocation ImageLocation { get; set; }

        [DataMember]
        public double ImageWidth { get; set; } = double.NaN;

        [DataMember]
        public double ImageHeight { get; set; } = double.NaN;

        [DataMember]
        public double Spacing { get; set; }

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
