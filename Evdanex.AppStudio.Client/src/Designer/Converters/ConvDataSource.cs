/*
 * Edits data sources of the designed application, either the main source or one of the other
 * sources found by Id. Editing also drives a nested editable set of persistent parameters on the
 * view model. Begin, cancel and end are forwarded to it in step with the outer item. At commit,
 * that set is turned into a contract on the data source. Deletion removes the source from the list
 * of other sources.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    internal class ConvDataSource : ConvBase
    {
        #region "ToDataItemAsync"

        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            DataSource ds;
            {
                var dsId = await diKey.GetStringAsync(nameof(DataSource.Id)).ConfigureAwait(false);
                // Compares against the main source first; otherwise First throws if no other
                // source has the Id.
                ds = (dsId == this.Service.DesignedApplication.DataSource.Id) ? this.Service.DesignedApplication.DataSource : this.Service.DesignedApplication.OtherDataSources.First(d => d.Id == dsId);
            }
            return await this.Factory.ConvertToDataItemAsync(ds).ConfigureAwait(false);
        }

        #endregion

        #region "Begin/End/Delete DataItem"

        internal async override Task InternalBeginEditAsync(DataItem di)
        {
            var dsvm = di.DataContext as DataSourceViewModel;
            _ = di.IsPersistent;
            if (dsvm != null)
            {
                // The parameters are prepared against the service and detached from their data
                // factory before editing begins.
                await dsvm.PreparePersistentParametersAsync(this.Service).ConfigureAwait(false);
                dsvm.PersistentParameters.DataFactory = null;
                dsvm.PersistentParameters.IsPersistent = true;
                await dsvm.PersistentParameters.BeginEditAsync(false).ConfigureAwait(false);
            }
        }

        internal async override Task InternalCancelEditAsync(DataItem di)
        {
            if (di.DataContext is DataSourceViewModel dsvm)
            {
                await dsvm.PersistentParameters.CancelEditAsync().ConfigureAwait(false);
            }
        }

        public async override Task InternalEndEditAsync(DataItem di)
        {
            if (di.DataContext is DataSourceViewModel dsvm)
            {
                // The Id, worker address and public flag are copied from the item onto the data
                // source. The worker address goes through GetRemoteWorkerAddress first.
                dsvm.DataSource.Id = await di.GetStringAsync(nameof(DataSource.Id)).ConfigureAwait(false);
                dsvm.DataSource.WorkerAddress = DataSource.GetRemoteWorkerAddress(await di.GetStringAsync(nameof(DataSource.WorkerAddress)).ConfigureAwait(false));
                dsvm.DataSource.IsPublic = await di.GetBooleanAsync(nameof(DataSource.IsPublic)).ConfigureAwait(false);
                // Parameter editing must end before conversion, so the contract holds the
                // committed values and not the pre-edit ones.
                await dsvm.PersistentParameters.EndEditAsync().ConfigureAwait(false);
                dsvm.DataSource.PersistentParameters = await dsvm.PersistentParameters.ToDataItemContractAsync(true, false, false, null).ConfigureAwait(false);
            }
        }

        public override Task InternalDeleteAsync(DataItem di)
        {
            if (di.DataContext is DataSourceViewModel dsvm)
            {
                // Only other sources can be removed here. If Remove finds nothing, the user sees
                // an error instead of a silent no-op.
                if (this.Service.DesignedApplication.OtherDataSources.Remove(dsvm.DataSource))
                {
                    return Task.CompletedTask;
                }
                else
                {
                    throw MobileException.CreateUserError("Can't remove DataSource", true, null);
                }
            }
            throw new NotImplementedException();
        }


        #endregion
    }
}
