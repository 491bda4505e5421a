using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Api
{
    /// <summary>
    /// One named value of a definition list, e.g. a property that triggers a history entry.
    /// </summary>
    [DataContract]
    public class MobileState
    {
        [DataMember]
        public string Value { get; set; }
    }
}
