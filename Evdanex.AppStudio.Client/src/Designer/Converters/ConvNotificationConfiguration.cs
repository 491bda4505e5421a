/*
 * Keeps the designed application's notification configurations in step with their records, where a
 * record's Id is the configuration's position in the list. New configurations get fixed defaults
 * apart from the name, interval and query object taken from the record. Edits change only those
 * three values.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvNotificationConfiguration : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var items = Service.DesignedApplication.NotificationConfigurations;
            return await Factory.ConvertToDataItemAsync(items[await diKey.GetIntegerAsync("Id").ConfigureAwait(false)]).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            var objName = await di.GetStringAsync("ObjectName").ConfigureAwait(false);

            if (!di.IsPersistent)
            {
                var items = Service.DesignedApplication.NotificationConfigurations;

                // Interval arrives as a time span and is stored as whole seconds, truncated, so
                // 2.5 minutes becomes 150. The start delay is fixed at 300 seconds.
                var item = new NotificationConfiguration
                {
                    Name = await di.GetStringAsync("Name").ConfigureAwait(false),
                    Interval = (int)(await di.GetTimeAsync("Interval").ConfigureAwait(false)).TotalSeconds,
                    DelayAfterStart = (int)(TimeSpan.FromMinutes(5)).TotalSeconds,
                    IsOnline = true,
                    MaxCount = 15,
                    Query = new MobileQuery { ObjectName = objName },
                    ToastType = NotificationToastType.Bulk,
                    TriggerType = NotificationTriggerType.New
                };
                items.Add(item);

                // The item was just appended, so its Id is the last index, for example 3 when
                // three configurations already existed.
                await di.SetValueAsync("Id", items.IndexOf(item));
                di.DataContext = item;
            }
            else
            {
                var item = di.DataContext as NotificationConfiguration;
                item.Name = await di.GetStringAsync("Name").ConfigureAwait(false);
                item.Interval = (int)(await di.GetTimeAsync("Interval").ConfigureAwait(false)).TotalSeconds;

                // The query is replaced only when the object changes, so other settings on the
                // existing query survive an edit that keeps the same object.
                if (item.Query.ObjectName != objName)
                    item.Query = new MobileQuery { ObjectName = objName };
            }
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var item = di.DataContext as NotificationConfiguration;
            if (item != null)
            {
                var items = Service.DesignedApplication.NotificationConfigurations;
                // Ids are list positions, so removing index 1 of four moves the old index 3 down
                // to 2. Each remaining configuration is then passed through the factory again.
                if (items.Remove(item))
                    foreach (var i in items)
                        await Factory.ConvertToDataItemAsync(i).ConfigureAwait(false);
            }
        }
    }
}
