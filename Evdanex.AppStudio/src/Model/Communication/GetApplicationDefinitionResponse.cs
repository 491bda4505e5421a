/*
 * Response contract whose only member returns a single MobileApplication.
 */
namespace Evdanex.AppStudio.Model.Communication
{
    using System.Runtime.Serialization;

    [DataContract]
    public class GetApplicationDefinitionResponse
    {
        [DataMember]
        public MobileApplication MobileApplication { get; set; }
    }
}
