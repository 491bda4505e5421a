/*
 * Holds a user's preferred language; a shallow Clone is enough because the only field is a string.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class MobileUserLocalization
    {
        [DataMember]
        public string Language { get; set; }

        public MobileUserLocalization Clone()
        {
            return this.MemberwiseClone() as MobileUserLocalization;
        }
    }
}
