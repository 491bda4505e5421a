using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// An image of the application (ImageName) shown in the view; sizes not set are NaN.
    /// </summary>
    [DataContract]
    public class ViewItemImage : ViewItem
    {
        [DataMember]
        public string ImageName { get; set; }

        [DataMember, DefaultValue(Double.NaN)]
        public double Width { get; set; } = double.NaN;

        [DataMember, DefaultValue(Double.NaN)]
        public double Height { get; set; } = double.NaN;

    }
}
