using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A view item shown with a header (the caption beside or above it).
    /// </summary>
    [DataContract]
    public abstract class HeaderedViewItem : ViewItem
    {
        /// <summary>
        /// Translation id of the header; null means the kind's default header.
        /// </summary>
        [DataMember]
        public string tidHeader { get; set; }

        private MobileStyle _headerStyle;
        [DataMember]
        public MobileStyle HeaderStyle
        {
            get { return LazyInitializer.EnsureInitialized(ref _headerStyle, () => new MobileStyle()); }
            set { _headerStyle = value; }
        }

        [DataMember, DefaultValue(true)]
        public bool IsHeaderTextSelectionEnabled { get; set; } = true;
    }
}
