using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Communication {
    [DataContract]
    public enum LogOnType {
        /// <summary>
        /// Data contract members serialize by name, so renaming any value changes the wire format.
        /// </summary>
        [EnumMember]
        Default,

        /// <summary>
        /// Wymusza logowanie. Stosowane, gdy przyczyną logowania jest fakt, że hasło użytkownika mogło
        /// zostać zmienione przez administratora.
        /// </summary>
        [EnumMember]
        Force,

        /// <summary>
        /// Używany przy logowaniu w trakcie rejestracji.
        /// </summary>
        [EnumMember]
        Registration,

        /// <summary>
        /// Używany przy logowaniu w trakcie przywracania loginu i/lub hasła.
        /// </summary>
        [EnumMember]
        PasswordRecovery,

        /// <summary>
        /// Używany przy logowaniu poprzez zewnętrzny token.
        /// Dane logowania (login i hasło) muszą być puste.
        /// </summary>
        [EnumMember]
        Token
    }
}
