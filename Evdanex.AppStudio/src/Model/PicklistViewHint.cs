using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// How a picklist (options) value is shown: as text, as the option's image, or both, and the
    /// size of the image. Sizes not set are NaN.
    /// </summary>
    [DataContract]
    public class PicklistViewHint : ViewHint
    {
        [DataMember, DefaultValue(PicklistAppearance.Text)]
        public PicklistAppearance Appearance { get; set; }

        [DataMember, DefaultValue(Double.NaN)]
        public double ImageWidth { get; set; } = double.NaN;

        [DataMember, DefaultValue(Double.NaN)]
        public double ImageHeight { get; set; } = double.NaN;

        [DataMember]
        public bool? IsImageSizeFixed { get; set; }
    }
}
