using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A fixed text (a label) of the view: tidHeader is the translation id of the text, which is
    /// not shown as a header.
    /// </summary>
    [DataContract]
    public class ViewItemText : ViewItem
    {

        [DataMember, DefaultValue(true)]
        public bool IsHeaderTextSelectionEnabled { get; set; } = true;
    }
}
