using System;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// The values pages pass in their query strings: the application service a page runs in
    /// (controller, application id, user) and the records it shows. A record is stored under a
    /// name — "Id" for the page's own record, e.g. "Dialog" or "Parent" for others — with
    /// name + "IsTemporary" set to "1" for a record that exists only in memory.
    /// </summary>
    public static partial class QueryStringExtensions
    {
        public const string ApplicationServiceControllerAddress = "ControllerAddress";
        public const string ApplicationServiceApplicationId = "AppId";
        public const string ApplicationServiceUserName = "UserName";

        /// <summary>
        /// The name of the page's own record.
        /// </summary>
        public const string ItemId = "Id";

        /// <summary>
        /// The serialized key (object name and key values) of the page's own record.
        /// </summary>
        public const string ItemKey = "Key";

        public const string IsTemporarySuffix = "IsTemporary";

        public static QueryString SetApplicationService(this QueryString qs, Uri controllerAddress, Guid applicationId, string userName)
        {
            return qs
                .SetValue(ApplicationServiceControllerAddress, controllerAddress?.ToString())
                .SetValue(ApplicationServiceApplicationId, applicationId.ToString("D"))
                .SetValue(ApplicationServiceUserName, userName);
        }

        /// <summary>
        /// The record id stored under <paramref name="name"/> (the page's own record when empty);
        /// 0 when there is none.
        /// </summary>
        public static int GetItemId(this QueryString qs, string name = null)
        {
            var value = qs[string.IsNullOrEmpty(name) ? ItemId : name];
            return int.TryParse(value, out var id) ? id : 0;
        }

        /// <summary>
        /// True when the record stored under <paramref name="name"/> exists only in memory.
        /// </summary>
        public static bool GetIsTemporary(this QueryString qs, string name = null)
        {
            return qs[(name ?? string.Empty) + IsTemporarySuffix] == "1";
        }
    }
}
