/*
 * Request carrying a MobileApplication and an AsNew flag, which defaults to false when unset.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication
{
    [DataContract]
    public class ImportApplicationRequest
    {
        [DataMember]
        public MobileApplication MobileApplication { get; set; }

        [DataMember]
        public bool AsNew { get; set; }
    }
}
