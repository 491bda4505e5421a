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
    }
}
