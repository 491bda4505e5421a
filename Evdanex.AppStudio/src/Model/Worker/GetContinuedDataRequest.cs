/*
 * Request carrying a continuation token plus two flags, IsPublic and IsDataCache. DefaultValue
 * marks both flags as false, which is also the bool default.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Worker
{
    [DataContract]
    public class GetContinuedDataRequest
    {
        #region Properties

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsPublic { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsDataCache { get; set; }

        #endregion
    }
}
