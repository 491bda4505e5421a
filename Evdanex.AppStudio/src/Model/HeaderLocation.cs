namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Enum lokalizacji nagłówka listy.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public enum HeaderLocation
    {
        /// <summary>
        /// Nagłówek u góry
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        Top,
        /// <summary>
        /// Nagłówek z boku
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        Beside,
        /// <summary>
        /// Nagłówek oddzielony się od listy
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        FreeStanding,
        /// <summary>
        /// Nagłówek umieszczony pod tabelą
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        After,

        // Values the client's views and pages name.
        [System.Runtime.Serialization.EnumMemberAttribute]
        Above,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Embedded,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Left,
        [System.Runtime.Serialization.EnumMemberAttribute]
        None,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Position1,
        [System.Runtime.Serialization.EnumMemberAttribute]
        Right,
    }
}
