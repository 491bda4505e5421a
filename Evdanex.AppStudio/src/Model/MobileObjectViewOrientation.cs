/*
 * Orientation values for object views, serialized by member name under the data contract.
 */
namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Enum MobileObjectViewOrientation.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public enum MobileObjectViewOrientation
    {
        [System.Runtime.Serialization.EnumMemberAttribute]
        Default = 0,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Vertical = 1,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Horizontal = 2,

        // Values the client's views and pages name.
        [System.Runtime.Serialization.EnumMemberAttribute]
        Grid,
        /// <summary>
        /// Numbering continues from Horizontal: Grid is 3, this is 4 and WrappedHorizontal is 5, so
        /// casts from stored ints depend on this order.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        Undefined,
        [System.Runtime.Serialization.EnumMemberAttribute]
        WrappedHorizontal,
    }
}
