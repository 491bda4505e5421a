using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A view item shown with a header (the caption beside or above it, see tidHeader and
    /// HeaderStyle).
    /// </summary>
    [DataContract]
    public abstract class HeaderedViewItem : ViewItem
    {
        public override bool IsHeaderSupported => true;

        [DataMember, DefaultValue(true)]
        public bool IsHeaderTextSelectionEnabled { get; set; } = true;
    }
}
