namespace Evdanex.AppStudio.Model
{
    using System;
    using System.Runtime.Serialization;

    using Evdanex.AppStudio.Runtime;

    /// <summary>
    /// IsEnabled starts true only on instances built with new. The serializer skips the
    /// initializer, so data without that member deserializes as disabled.
    /// </summary>
    [DataContract]
    public class EmailServiceConfiguration
    {
        [DataMember]
        public string EmailServerId { get; set; }

        [DataMember]
        public string MessageObjectName { get; set; }

        [DataMember]
        public MobileQuery FetchDataQuery { get; set; }

        [DataMember]
        public string SavingAction { get; set; }

        /// <summary>
        /// Action executed when download of ALL messages is sucessful 
        /// (savingAction is not executed for EACH message!)
        /// </summary>
        [DataMember]
        public string SuccessAction { get; set; }

        /// <summary>
        /// Action executed when download of messages is NOT sucessful
        /// </summary>
        [DataMember]
        public string FailureAction { get; set; }

        [DataMember]
        public string FetchDataViewName { get; set; }

        [DataMember]
        public int Interval { get; set; }

        [DataMember]
        public DataItemContract Credentials { get; set; }

        /// <summary>
        /// Parameter used by future to detect bounced messages
        /// </summary>
        [DataMember]
        public string AdministratorMailAddress { get; set; }

        [DataMember]
        public string MailBoxes { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Can create list of the blocked senders
        /// </summary>
        [DataMember]
        public EmailBinding.AddressBinding BlockedSenders { get; set; }
    }
}
