/*
 * Holds rich-text XAML; marked obsolete, yet its data contract still serializes it.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [System.Obsolete]
    public class ViewItemRichText : ViewItem
    {
        [DataMember]
        public string Xaml { get; set; }
    }
}
