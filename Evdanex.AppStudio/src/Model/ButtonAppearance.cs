/*
 * Serializable data contract holding an image name and a tidDisplayName value for a button
 * appearance.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class ButtonAppearance : IButtonAppearance
    {
        [DataMember]
        public string ImageName { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }
    }
}
