/*
 * Implements IDataCache as a no-op: both item lookups yield null, every operation returns an
 * already completed task, and the change check always reports true, so awaiting any member never
 * blocks.
 */
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// An IDataCache that holds no data. Refresh and reference calculation complete immediately,
	/// and Metadata is null.
	/// </summary>
	internal class DataCacheContract : IDataCache
	{
		public Task CalculateReferencesFromValueAsync(DataItemProperty dip)
		{
			return Task.CompletedTask;
		}

		public Metadata Metadata => null;

		/// <summary>
		/// Every argument, diProperties included, is ignored, so callers get a null item and must
		/// handle it.
		/// </summary>
		public Task<DataItem> GetDataItemAsync(int itemId, MobileObject mo, bool isFilled, string name, int Version,
			Dictionary<int, object> diProperties)
		{
			return Task.FromResult<DataItem>(null);
		}

		public Task RefreshDataItemAsync(int itemId)
		{
			return Task.CompletedTask;
		}

		public Task<bool> AssertItemNotChangedAsync(int ItemId)
		{
			// True for any id.
			return Task.FromResult(true);
		}

		public Task<DataItem> GetDataItemFromMemoryCacheAsync(int id)
		{
			return Task.FromResult<DataItem>(null);
		}
	}
}
