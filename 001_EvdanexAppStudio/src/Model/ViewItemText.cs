using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A fixed text (a label) of the view: tidHeader is the translation id of the text.
    /// </summary>
    [DataContract]
    public class ViewItemText : ViewItem
    {
        [DataMember]
        public string tidHeader { get; set; }


        [DataMember, DefaultValue(true)]
        public bool IsHeaderTextSelectionEnabled { get; set; } = true;
    }
}
