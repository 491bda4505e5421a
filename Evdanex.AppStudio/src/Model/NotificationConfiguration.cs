using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A query checked periodically to raise notifications, limited to the allowed and denied
    /// roles.
    /// </summary>
    [DataContract]
    public class NotificationConfiguration : IRolePermissionConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string NotifiedAction { get; set; }

        [DataMember]
        public MobileQuery Query { get; set; }

        /// <summary>
        /// The period in seconds between each check
        /// </summary>
        [DataMember]
        public int Interval { get; set; } = 3600; //default value = 0x0E10; //An hour (3600) seconds

        /// <summary>
        /// The maximum number of objects to be returned from Query, 0= SHOW ALL OBJECTS, Default value = 0
        /// </summary>
        [DataMember]
        public int MaxCount { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public NotificationTriggerType TriggerType { get; set; }

        [DataMember]
        public string ViewNameForToast { get; set; }

        [DataMember]
        public NotificationToastType ToastType { get; set; }

        /// <summary>
        /// Delay before the first check after the app starts.
        /// </summary>
        [DataMember]
        public int DelayAfterStart { get; set; } //default=0

        /// <summary>
        /// Delay before the first check after log-on.
        /// </summary>
        [DataMember]
        public int DelayAfterLogOn { get; set; } //default=0

        [DataMember]
        public string ViewNameForNavigation { get; set; }

        /// <summary>
        /// If this notification check requires network connection
        /// </summary>
        [DataMember]
        public bool? IsOnline { get; set; }

        /// <summary>
        /// Property which controls when the toast notification should be displayed
        /// </summary>
        [DataMember]
        public string NotifyTimePropertyName { get; set; }

        [DataMember]
        public bool IsActiveDuringSuspended { get; set; } //default = false

        [DataMember]
        public System.Collections.Generic.List<MobileUserRole> AllowedRoles { get; set; }

        [DataMember]
        public System.Collections.Generic.List<MobileUserRole> DeniedRoles { get; set; }
    }
}
