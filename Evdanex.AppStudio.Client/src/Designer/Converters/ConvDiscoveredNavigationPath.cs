/*
 * Resolves a discovered navigation path for the designer. It finds the source object by name, then
 * takes the named path on that object.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvDiscoveredNavigationPath : ConvBase
    {
        #region "ToDataItemAsync"

        public async override Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            MobileApplication app = this.Service.DesignedApplication;
            // The object lookup is not guarded, so the source object name must resolve for the
            // path lookup that follows.
            MobileObject o = app.GetObject(await diKey.GetStringAsync("SourceObjectName").ConfigureAwait(false), false);
            return await this.Factory.ConvertToDataItemAsync(o.GetNavigationPath(await diKey.GetStringAsync("Name").ConfigureAwait(false))).ConfigureAwait(false);
        }

        #endregion

        #region "Update/Delete DataItem"

        public override Task InternalEndEditAsync(DataItem di)
        {
            throw new NotImplementedException();
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
