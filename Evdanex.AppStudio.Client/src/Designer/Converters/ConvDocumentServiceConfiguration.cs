/*
 * Adds, updates and deletes document service configurations in the designed application, which are
 * keyed by a string Id. A new item is built from the DataItem, checked for a duplicate Id and then
 * appended. An existing item is found through GetDataContextAsync and updated in place. Both paths
 * go through SetItemAsync. Each configuration links a gateway query and a document query by object
 * name.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvDocumentServiceConfiguration : ConvBase
    {
        #region "ToDataItemAsync"

        public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            var id = await diKey.GetStringAsync(nameof(DocumentServiceConfiguration.Id)).ConfigureAwait(false);
            return await this.Factory.ConvertToDataItemAsync(this.Service.DesignedApplication.DocumentServiceConfigurations.First(i => i.Id == id)).ConfigureAwait(false);
        }

        #endregion

        #region "Begin/End/Delete DataItem"

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (!di.IsPersistent)
            {
                DocumentServiceConfiguration di1 = new DocumentServiceConfiguration();
                await SetItemAsync(di, di1).ConfigureAwait(false);
                var items = this.Service.DesignedApplication.DocumentServiceConfigurations;
                // Checked after filling in the fields but before Add, so a duplicate Id leaves the
                // collection unchanged and surfaces as a translated user error.
                if (items.Any(i => i.Id == di1.Id))
                {
                    throw MobileException.CreateUserError(this.Service.Translator["!Error.Id.Exists"], true, null);
                }
                items.Add(di1);
                // Binds the item to the new object so later updates and deletes can find it
                // through DataContext.
                di.DataContext = di1;
            }
            else
            {
                var di1 = (await GetDataContextAsync(di).ConfigureAwait(false)) as DocumentServiceConfiguration;
                await SetItemAsync(di, di1).ConfigureAwait(false);
            }
        }

        private async static Task SetItemAsync(DataItem di, DocumentServiceConfiguration di1)
        {
            di1.Id = await di.GetStringAsync(nameof(DocumentServiceConfiguration.Id)).ConfigureAwait(false);
            string name = await di.GetStringAsync("GatewayObjectName").ConfigureAwait(false);
            if (name != null)
            {
                // The query is replaced only when the object name changes, so an unchanged name
                // keeps the existing query object. A null name clears the query.
                if (di1.Query == null || di1.Query.ObjectName != name)
                {
                    di1.Query = new Model.MobileQuery { ObjectName = name };
                }
            }
            else
            {
                di1.Query = null;
            }
            name = await di.GetStringAsync("DocumentObjectName").ConfigureAwait(false);
            // The document's query follows the same rule. The Document property must be non-null
            // here, because its Query is read and set directly.
            var c = di1.Document;
            if (name != null)
            {
                if (c.Query == null || c.Query.ObjectName != name)
                {
                    c.Query = new Model.MobileQuery { ObjectName = name };
                }
            }
            else
            {
                c.Query = null;
            }
        }



        public override Task InternalDeleteAsync(DataItem di)
        {
            // Removing does nothing if the item is not bound to a configuration.
            var di1 = di.DataContext as DocumentServiceConfiguration;
            if (di1 != null)
            {
                this.Service.DesignedApplication.DocumentServiceConfigurations.Remove(di1);
            }
            return Task.CompletedTask;
        }

        #endregion
    }
}
