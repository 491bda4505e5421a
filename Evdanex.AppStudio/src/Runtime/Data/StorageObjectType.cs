namespace Evdanex.AppStudio.Runtime.Data {
    /// <summary>
    /// Type of data stored in StorageObject
    /// </summary>
    public enum StorageObjectType {
        /// <summary>
        /// None and Null are distinct members; None is the default value zero.
        /// </summary>
        None,
        LongInteger,
        Integer,
        Double,
        Decimal,
        Boolean,
        Guid,
        Text,
        Binary,
        Null
    }
}
