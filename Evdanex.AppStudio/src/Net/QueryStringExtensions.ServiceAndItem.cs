using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Net
{
    public static partial class QueryStringExtensions
    {
        /// <summary>
        /// Names the service's application (controller, application id, user), from which the
        /// target page finds or opens the service. The browser service has no application and
        /// leaves the query string as it is. A service run inside another one (the designer) is
        /// found by its id among the registered services.
        /// </summary>
        public static QueryString SetValue(this QueryString qs, ApplicationService service)
        {
            if (service?.ParentService != null)
                return qs.SetValue("ServiceId", service.Id);
            if (service?.Application == null || service.IsBrowser)
                return qs;
            return qs.SetApplicationService(service.ControllerAddress, service.Application.Id, service.CurrentUserName);
        }

        /// <summary>
        /// Names <paramref name="di"/> as the page's own record: its id, whether it exists only in
        /// memory, and for a stored record its key, which finds it again after the ids changed.
        /// </summary>
        public static async Task<QueryString> SetDataItemAsync(this QueryString qs, DataItem di)
        {
            qs.SetValue(ItemId, di.Id);
            if (!di.IsPersistent)
            {
                qs.SetValue(IsTemporarySuffix, "1");
                return qs;
            }
            qs.SetValue(IsTemporarySuffix, null);
            var key = await di.GetDataItemKeyAsync().ConfigureAwait(false);
            if (key?.Values != null && key.Values.Length > 0 && key.Values.All(v => v != null))
                qs.SetValue(ItemKey, key.GetSerializedValue(true));
            return qs;
        }

        /// <summary>
        /// The key stored by <see cref="SetDataItemAsync"/>; null when there is none.
        /// </summary>
        public static DataItemKey GetKey(this QueryString qs) => DataItemKey.Deserialize(qs[ItemKey]);
    }
}
