/*
 * Describes one mail or message server connection, with its type, host, port, TLS options,
 * timeout, credentials, read-only flag, search defaults and sender, and keeps per-mailbox read
 * progress in a record. IsSend is derived from Type rather than stored. GetLastSinceAsync and
 * SetLastSinceAsync read and write a "since" timestamp inside an XML document kept in the box
 * record under the field named by State. Both load that document through GetStateElementAsync and
 * locate the entry for a service id and mailbox name through GetMailBoxElement. SetErrorAsync
 * writes a message into the field named by Error inside an edit of the box record.
 */
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Extensions;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class EmailServerConfiguration
    {
        [DataMember]
        public EmailServerType Type { get; set; }

        /// <summary>
        /// Computed, not serialized: true only for the Smtp and SmsApi server types, false for
        /// every other type.
        /// </summary>
        public bool IsSend
        {
            get { return Type == EmailServerType.Smtp || Type == EmailServerType.SmsApi; }
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public MobileQuery Query { get; set; }

        MobileParameter _host;

        [DataMember]
        public MobileParameter Host
        {
            // Each MobileParameter property here is created through its parameterless constructor
            // on first read while null, so reads never yield null.
            get { return LazyInitializer.EnsureInitialized(ref _host); }
            set { _host = value; }
        }

        MobileParameter _port;

        [DataMember]
        public MobileParameter Port
        {
            get { return LazyInitializer.EnsureInitialized(ref _port); }
            set { _port = value; }
        }

        MobileParameter _isSsl;

        [DataMember]
        public MobileParameter IsSsl
        {
            get { return LazyInitializer.EnsureInitialized(ref _isSsl); }
            set { _isSsl = value; }
        }

        MobileParameter _isStartTls;

        [DataMember]
        public MobileParameter IsStartTls
        {
            get { return LazyInitializer.EnsureInitialized(ref _isStartTls); }
            set { _isStartTls = value; }
        }

        MobileParameter _timeout;

        [DataMember]
        public MobileParameter Timeout
        {
            get { return LazyInitializer.EnsureInitialized(ref _timeout); }
            set { _timeout = value; }
        }

        MobileParameter _userName;

        [DataMember]
        public MobileParameter UserName
        {
            get { return LazyInitializer.EnsureInitialized(ref _userName); }
            set { _userName = value; }
        }

        MobileParameter _password;

        [DataMember]
        public MobileParameter Password
        {
            get { return LazyInitializer.EnsureInitialized(ref _password); }
            set { _password = value; }
        }

        MobileParameter _isReadOnly;

        [DataMember]
        public MobileParameter IsReadOnly
        {
            get { return LazyInitializer.EnsureInitialized(ref _isReadOnly); }
            set { _isReadOnly = value; }
        }

        MobileParameter _defaultSearchCriteria;

        [DataMember]
        public MobileParameter DefaultSearchCriteria
        {
            get { return LazyInitializer.EnsureInitialized(ref _defaultSearchCriteria); }
            set { _defaultSearchCriteria = value; }
        }

        /// <summary>
        /// State ($(Preferences.State)) contains the time-and-date stamp of the most recently read item server-side.
        /// It is used to find items that come in since the most recent read.
        /// </summary>
        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string Error { get; set; }

        MobileParameter _sender;

        [DataMember]
        public MobileParameter Sender {
            get { return LazyInitializer.EnsureInitialized(ref _sender); }
            set { _sender = value; }
        }

        MobileParameter _senderName;

        [DataMember]
        public MobileParameter SenderName
        {
            get { return LazyInitializer.EnsureInitialized(ref _senderName); }
            set { _senderName = value; }
        }

        [DataMember]
        public bool IsDefault { get; set; }

        public async Task<DateTime?> GetLastSinceAsync(DataItem diBox, string serviceId, string mailBox)
        {
            // An empty State means there is no field to keep progress in, so no timestamp is known
            // and the record is not read.
            if (String.IsNullOrEmpty(this.State))
            {
                return null;
            }
            XElement xState = await GetStateElementAsync(diBox).ConfigureAwait(false);
            XElement xMailBox = GetMailBoxElement(xState, serviceId, mailBox);
            // Both a matching mailbox entry and its since attribute must exist; a mailbox that was
            // never written has neither, giving null.
            if (xMailBox != null && xMailBox.GetAttributeValue("since") != null)
            {
                // Parses the round-trip "O" text written by SetLastSinceAsync; DateTime.Parse
                // throws FormatException on text it cannot read.
                return DateTime.Parse(xMailBox.GetAttributeValue("since"));
            }
            return null;
        }

        public async Task SetLastSinceAsync(DataItem diBox, string serviceId, string mailBox, DateTime? dt)
        {
            // Without a State field there is nowhere to store progress, so the call does nothing.
            if (String.IsNullOrEmpty(this.State))
            {
                return;
            }

            XElement xState = await GetStateElementAsync(diBox).ConfigureAwait(false);
            XElement xMailBox = GetMailBoxElement(xState, serviceId, mailBox);
            // The first write for a service id and mailbox pair appends a new mailbox element
            // carrying both keys, so later GetMailBoxElement lookups find it.
            if (xMailBox == null)
            {
                xMailBox = new XElement("mailbox");
                xMailBox.SetAttributeValue("serviceid", serviceId);
                xMailBox.SetAttributeValue("name", mailBox);
                xState.Add(xMailBox);
            }
            // A null dt makes SetAttributeValue remove the since attribute, so the next
            // GetLastSinceAsync returns null; otherwise the "O" format keeps full precision and
            // the DateTimeKind marker.
            xMailBox.SetAttributeValue("since", dt?.ToString("O"));
            // The whole document is written back into the State field, so entries for other
            // mailboxes are kept as they were.
            await diBox.SetValueAsync(State, xState.ToString()).ConfigureAwait(false);
        }

        async Task<XElement> GetStateElementAsync(DataItem diBox)
        {
            string sState = await diBox.GetStringAsync(this.State).ConfigureAwait(false);
            XElement xState = null;
            // Text that is not well-formed XML is caught here, so the state falls back to an empty
            // root instead of failing the read.
            try
            {
                if (!String.IsNullOrEmpty(sState))
                {
                    xState = XDocument.Parse(sState).Root;
                }
            }
            catch { }
            // Missing, empty or unreadable state all yield a new empty <state/> root, which
            // SetLastSinceAsync then fills and saves.
            return xState ?? XDocument.Parse("<state/>").Root;
        }

        static XElement GetMailBoxElement(XElement xState, string serviceId, string mailBox)
        {
            // Both attributes must equal the arguments exactly, using ordinal case-sensitive
            // string comparison; if duplicates exist the first match wins, and null means no
            // entry.
            XElement xMailBox = xState.Elements("mailbox")
                .FirstOrDefault(
                    item => item.GetAttributeValue("serviceid") == serviceId &&
                    item.GetAttributeValue("name") == mailBox
                    );
            return xMailBox;
        }

        public async Task SetErrorAsync(DataItem diBox, string msg)
        {
            // Without a record there is nowhere to write the message, so nothing happens.
            if (diBox == null)
                return;
            // An empty Error name means there is no field to write into.
            if (String.IsNullOrEmpty(this.Error))
                return;
            // The value is set inside EditAsync on the box record, with the lambda assigning msg
            // to the Error field.
            await diBox.EditAsync(async (di) =>
            {
                await di.SetValueAsync(this.Error, msg).ConfigureAwait(false);
            }, true).ConfigureAwait(false);
        }
    }
}
