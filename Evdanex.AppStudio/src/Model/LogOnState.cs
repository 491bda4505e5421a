namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Enum stanu procesu logowania.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public enum LogOnState
    {
        /// <summary>
        /// Użytkownik nie jest zalogowany.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        SignedOut = 0,
        /// <summary>
        /// Proces logowania użytkownika.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        SigningIn = 1,
        /// <summary>
        /// Użytkownik zalogowany.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        SignedIn = 2,
        /// <summary>
        /// Proces wylogowywania użytkownika.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute]
        SigningOut = 3,
    }
}
