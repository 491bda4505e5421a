using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Worker {

    /// <summary>
    /// Stored as a byte; values start at 2, so zero is not a defined result.
    /// </summary>
    [DataContract]
    public enum GetDataResultType:byte {
        [EnumMember]
        GetDataResultWithCount = 2,
        
        [EnumMember]
        DataSetFromStart = 3,
        
        [EnumMember]
        DataSetFromOffset=4
    }

}
