/*
 * Keeps the designed application's payment service configurations in step with their records,
 * keyed by a string Id that must stay unique. Creation and editing share SetItemAsync, which
 * writes the Id and rebuilds the gateway and payment queries only when their object names change.
 * Lookups use First, so an Id that matches nothing throws rather than yielding null.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvPaymentServiceConfiguration : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var id = await diKey.GetStringAsync("Id").ConfigureAwait(false);
            return await Factory.ConvertToDataItemAsync(Service.DesignedApplication.PaymentServiceConfigurations.First(i => i.Id == id)).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                var item = new PaymentServiceConfiguration();
                // The new item is filled in before the check. Since it is not in the list yet, any
                // existing entry with the same Id counts as a clash.
                await SetItemAsync(di, item).ConfigureAwait(false);

                var items = Service.DesignedApplication.PaymentServiceConfigurations;
                // Ids must be unique across payment configurations.
                if (items.Any(i => i.Id == item.Id))
                    throw MobileException.CreateUserError(Service.Translator["!Error.Id.Exists"], true);

                items.Add(item);
                di.DataContext = item;
            }
            else
            {
                var item = await GetDataContextAsync(di).ConfigureAwait(false) as PaymentServiceConfiguration;
                var id = await di.GetStringAsync("Id").ConfigureAwait(false);
                // The check runs before SetItemAsync and skips the edited item by reference.
                // Keeping the same Id therefore passes, and a clash leaves the item untouched.
                if (Service.DesignedApplication.PaymentServiceConfigurations.Any(i => !ReferenceEquals(i, item) && i.Id == id))
                    throw MobileException.CreateUserError(Service.Translator["!Error.Id.Exists"], true);
                await SetItemAsync(di, item).ConfigureAwait(false);
            }
        }

        private static async Task SetItemAsync(DataItem di, PaymentServiceConfiguration item)
        {
            item.Id = await di.GetStringAsync("Id").ConfigureAwait(false);

            var objName = await di.GetStringAsync("GatewayObjectName").ConfigureAwait(false);
            if (objName != null)
            {
                // An existing query is kept when the object name is unchanged, so its other
                // settings survive, and a null name clears it. Changing the gateway object from A
                // to B builds a fresh query on B.
                if ((item.Query == null) || (item.Query.ObjectName != objName))
                    item.Query = new MobileQuery { ObjectName = objName };
            }
            else
                item.Query = null;

            objName = await di.GetStringAsync("PaymentObjectName").ConfigureAwait(false);
            var config = item.Payment;
            if (objName != null)
            {
                if ((config.Query == null) || (config.Query.ObjectName != objName))
                    config.Query = new MobileQuery { ObjectName = objName };
            }
            else
                config.Query = null;
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            var item = di.DataContext as PaymentServiceConfiguration;
            // A record with no bound configuration deletes nothing.
            if (item != null)
            {
                Service.DesignedApplication.PaymentServiceConfigurations.Remove(item);
            }

            return Task.CompletedTask;
        }
    }
}
