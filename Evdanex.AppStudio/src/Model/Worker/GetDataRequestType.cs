using System;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Worker {

    /// <summary>
    /// Flags combine, so DataItems | TotalCount equals 3 and requests items together with their
    /// count.
    /// </summary>
    [DataContract]
    [Flags]
    public enum GetDataRequestType {
        [EnumMember]
        DataItems=1,

        [EnumMember]
        TotalCount = 2,

        [EnumMember]
        OnlyKeys = 4,
        
        [EnumMember]
        Internal=8,

        /// <summary>
        /// Asks for the total count along with the items; the same bit as TotalCount.
        /// </summary>
        [EnumMember]
        GetCount = TotalCount,

        /// <summary>
        /// Asks for the shape of the result only; alone it returns no items.
        /// </summary>
        [EnumMember]
        Schema = 16
    }

}
