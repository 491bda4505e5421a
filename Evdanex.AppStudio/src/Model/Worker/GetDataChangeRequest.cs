/*
 * Request contract with no members, so it serializes as an empty object.
 */
namespace Evdanex.AppStudio.Model.Worker
{
    using System.Runtime.Serialization;

    [DataContract]
    public class GetDataChangeRequest
    {
    }
}
