/*
 * Adds, updates and deletes email server configurations of the designed application, which are
 * keyed by a string Id. New items are filled from the DataItem, rejected if the Id already exists
 * and then appended. Existing ones are updated in place through GetDataContextAsync. SetItemAsync
 * also parses the server type and links a query by object name.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvEmailServerConfiguration : ConvBase
    {
        #region "ToDataItemAsync"

        public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var id = await diKey.GetStringAsync(nameof(EmailServerConfiguration.Id)).ConfigureAwait(false);
            return await this.Factory.ConvertToDataItemAsync(this.Service.DesignedApplication.EmailServerConfigurations.First(i => i.Id == id)).ConfigureAwait(false);
        }

        #endregion

        #region "Begin/End/Delete DataItem"

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                EmailServerConfiguration di1 = new EmailServerConfiguration();
                await SetItemAsync(di, di1).ConfigureAwait(false);
                var items = this.Service.DesignedApplication.EmailServerConfigurations;
                // The duplicate check runs before Add, so a rejected Id leaves the list untouched.
                if (items.Any(i => i.Id == di1.Id))
                {
                    throw MobileException.CreateUserError(this.Service.Translator["!Error.Id.Exists"], true, null);
                }
                items.Add(di1);
                di.DataContext = di1;
            }
            else
            {
                var di1 = (await GetDataContextAsync(di).ConfigureAwait(false)) as EmailServerConfiguration;
                await SetItemAsync(di, di1).ConfigureAwait(false);
            }
        }

        private async static Task SetItemAsync(DataItem di, EmailServerConfiguration di1)
        {
            di1.Id = await di.GetStringAsync(nameof(EmailServerConfiguration.Id)).ConfigureAwait(false);
            // Enum.Parse is case-sensitive here, and it throws when the stored type string is null
            // or not an EmailServerType name.
            di1.Type = (EmailServerType)Enum.Parse(typeof(EmailServerType), await di.GetStringAsync(nameof(EmailServerConfiguration.Type)).ConfigureAwait(false));
            string name = await di.GetStringAsync("ObjectName").ConfigureAwait(false);
            if (name != null)
            {
                // A new query is built only when the object name differs, keeping an existing
                // query for the same object. A null name removes it.
                if (di1.Query == null || di1.Query.ObjectName != name)
                {
                    di1.Query = new Model.MobileQuery { ObjectName = name };
                }
            }
            else
            {
                di1.Query = null;
            }
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            // Delete is a no-op unless the item is bound to a server configuration.
            var di2 = di.DataContext as EmailServerConfiguration;
            if (di2 != null)
            {
                this.Service.DesignedApplication.EmailServerConfigurations.Remove(di2);
            }
            return Task.CompletedTask;
        }

        #endregion
    }
}
