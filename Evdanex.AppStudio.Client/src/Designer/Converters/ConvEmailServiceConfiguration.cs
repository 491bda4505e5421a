/*
 * Manages email service configurations of the designed application. These are keyed by their
 * position in the list, not by a stored name. New items are appended, and their list index is
 * written back as "Id". Updates go to the bound object through GetDataContextAsync. Deleting one
 * shifts the index of every item after it.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvEmailServiceConfiguration : ConvBase
    {
        #region "ToDataItemAsync"

        public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var i = await diKey.GetIntegerAsync("Id").ConfigureAwait(false);
            // Id is the list index, so an out-of-range value makes the indexer throw.
            return await this.Factory.ConvertToDataItemAsync(this.Service.DesignedApplication.EmailServiceConfigurations[i]).ConfigureAwait(false);
        }

        #endregion

        #region "Begin/End/Delete DataItem"

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                var items = this.Service.DesignedApplication.EmailServiceConfigurations;
                EmailServiceConfiguration di1 = new EmailServiceConfiguration();
                await SetItemAsync(di, di1).ConfigureAwait(false);
                items.Add(di1);
                // The index is known only after Add, e.g. appending to a list of two gives Id 2.
                await di.SetValueAsync("Id", items.IndexOf(di1));
                di.DataContext = di1;
            }
            else
            {
                var di1 = (await GetDataContextAsync(di).ConfigureAwait(false)) as EmailServiceConfiguration;
                await SetItemAsync(di, di1).ConfigureAwait(false);
            }
        }

        private async static Task SetItemAsync(DataItem di, EmailServiceConfiguration di1)
        {
            // The edited time span is stored as whole seconds, truncated. For example, 1 min 30 s
            // becomes 90 and 1.9 s becomes 1.
            di1.Interval = (int)(await di.GetTimeAsync(nameof(EmailServiceConfiguration.Interval)).ConfigureAwait(false)).TotalSeconds;
            di1.EmailServerId = await di.GetStringAsync(nameof(EmailServiceConfiguration.EmailServerId)).ConfigureAwait(false);
            di1.MessageObjectName = await di.GetStringAsync(nameof(EmailServiceConfiguration.MessageObjectName)).ConfigureAwait(false);
        }

        public async override Task InternalDeleteAsync(DataItem di)
        {
            var di1 = di.DataContext as EmailServiceConfiguration;
            if (di1 != null)
            {
                var items = this.Service.DesignedApplication.EmailServiceConfigurations;
                // After a removal, the items that followed move down one index, and each remaining
                // item is converted again through the factory.
                if (items.Remove(di1))
                {
                    foreach (var i in items)
                    {
                        await this.Factory.ConvertToDataItemAsync(i).ConfigureAwait(false);
                    }
                }
            }
        }

        #endregion
    }
}
