/*
 * Turns rows from an open DbDataReader into DataItem objects for this cache's data queries. One
 * method reads synchronization rows by fixed column position. Another branches on each row's id: a
 * zero id builds a new item from the row's columns, union queries only record the id under its
 * object name, and any other id is passed to GetData_ReadFromDataReaderAsync.
 */
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    public partial class LocalCache : IDataCache, IDataFactory
    {
        #region GetDataAsync

        /// <summary>
        /// Expects five columns in this order: object id, call id, state, name and message; the
        /// name and message columns may be null.
        /// </summary>
        private async Task<DataItem> GetData_ReadSynchronizationRowAsync(AppStudio.Model.Database.Metadata.Object queryObjectInfo, int objCallId, DbDataReader dataReader)
        {
            var objId = dataReader.GetInt32(0);
            var rowCallId = dataReader.GetInt32(1);
            var objState = dataReader.GetInt32(2);
            var objName = dataReader.GetNullableString(3);
            var objMessage = dataReader.GetNullableString(4);

            var diLocal = await queryObjectInfo.MobileObject.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
            await diLocal["ItemId", false].SetValueAsync(objId).ConfigureAwait(false);
            await diLocal["Name", false].SetValueAsync(objName).ConfigureAwait(false);
            await diLocal["SynchronizationState", false].SetValueAsync(objState).ConfigureAwait(false);
            await diLocal["SynchronizationMessage", false].SetValueAsync(objMessage).ConfigureAwait(false);

            // A row whose call id equals objCallId describes a call, so the item is relabelled and
            // re-identified by the call's target. For example, objId 7 loads a call whose
            // GetItemIdAsync gives 42, so Id becomes 42 and Name comes from item 42's name.
            if (rowCallId == objCallId)
            {
                var callItem = await GetDataItemAsync(objId).ConfigureAwait(false);
                var itemId1 = await new MobileCall(callItem).GetItemIdAsync().ConfigureAwait(false);

                var di1 = await GetDataItemAsync(itemId1).ConfigureAwait(false);
                await diLocal["Name", false].SetValueAsync(MobileHost.Translator["!Function{1}", di1.Name]).ConfigureAwait(false);
                diLocal.Id = itemId1;
            }
            else
            {
                await diLocal["Name", false].SetValueAsync(objName).ConfigureAwait(false);
                diLocal.Id = objId;
            }

            return diLocal;
        }

        private async Task<DataItem> GetData_ReadRowAsync(bool allowImport, MobileQuery dq, SqlBuilder queryBuilder, Dictionary<int, string> indexToName, Dictionary<string, List<int>> mapaFiltrowania, DbDataReader dataReader)
        {
            int itemId = queryBuilder.GetRowIdAsInt32(dataReader);

            // A zero id means the row maps to no stored item, so the property map is built from
            // this row before a new item is filled from the reader.
            if (itemId == 0)
            {
                var o = queryBuilder.GetMobileObject(dataReader);

                GetData_CreateDataItem_SetPropertyMap(indexToName, dq, queryBuilder, dataReader);

                var di = await o.CreateDataItemAsync(false, MobileHost).ConfigureAwait(false);
                // Calculations are suspended before filling and are not resumed in this method.
                di.SuspendCalculations();
                await GetData_FillItemAsync(di, queryBuilder, indexToName, dataReader).ConfigureAwait(false);
                return di;
            }

            // For union queries the id is grouped by object name in mapaFiltrowania, creating the
            // list on first use, and only an Id-only placeholder is returned.
            if (queryBuilder.ReturnsRowIdForUnion)
            {
                var o = queryBuilder.GetMobileObject(dataReader);
                mapaFiltrowania.GetValueOrCreateNew(o.Name).Add(itemId);

                return new DataItem()
                {
                    Id = itemId
                };
            }

            return await GetData_ReadFromDataReaderAsync(allowImport, dq, queryBuilder, indexToName, dataReader, itemId).ConfigureAwait(false);
        }

        private static Task GetData_RefreshFromServerAsync(DataItem diLocal)
        {
            return diLocal.RefreshFromServerAsync(false, false);
        }

        #endregion
    }
}
