/*
 * With DataContract, a serializer such as DataContractSerializer writes only the DataMember
 * properties; here every property is one, each a plain settable string with no checks, so one
 * instance can hold both the provider's sign-in settings and the token and user that come back.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Runtime.Model
{
    /// <summary>
    /// Request and result of an OAuth sign-in with an outside provider (IAuthService).
    /// </summary>
    [DataContract]
    public class AuthData
    {
        [DataMember]
        public string Provider { get; set; }
        [DataMember]
        public string ClientId { get; set; }
        [DataMember]
        public string ClientSecret { get; set; }
        [DataMember]
        public string Scope { get; set; }
        [DataMember]
        public string AuthorizeUrl { get; set; }
        [DataMember]
        public string AccessTokenUrl { get; set; }
        [DataMember]
        public string RequestTokenUrl { get; set; }
        [DataMember]
        public string Token { get; set; }
        [DataMember]
        public string TokenSecret { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string ScreenName { get; set; }
    }
}
