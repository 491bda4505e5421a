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
        DataSetFromOffset=4,

        /// <summary>
        /// Marks the result types from which on a result ends with EndOfData instead of a
        /// continuation token; itself no result type.
        /// </summary>
        [EnumMember]
        NewVersion = 5,

        /// <summary>
        /// The first part of all data, read without paging; the next part continues at its size.
        /// </summary>
        [EnumMember]
        AllDataFirstPartAvailableUnpaged = 6,

        /// <summary>
        /// A part of all data read at an offset; the next part continues after it.
        /// </summary>
        [EnumMember]
        AllDataFirstPartAvailablePagedWithOffset = 7
    }

}
