using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;

using NLog;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// DataItemCache is cache of Runtime.DataItem instances, looked up by data item id or by primary key.
	/// </summary>
	public class DataItemCache : IDisposable
	{
		static readonly Logger Log = LogManager.GetLogger("DataItemCache");
		#region DataItemInfo

		/// <summary>
		/// Owns one cached data item and the invalidation timestamps of its aggregate properties;
		/// disposing it also disposes the data item.
		/// </summary>
		class DataItemInfo : IDisposable
		{
			#region Construction

			public DataItemInfo(DataItem di)
			{
				DataItem = di;
			}

			#endregion

			public DataItem DataItem { get; }

			public bool IsRegistered { get; internal set; }

			#region Method: Dispose

			public void Dispose()
			{
				DataItem?.Dispose();
				_cdProperties.Dispose();
			}

			#endregion
			#region Invalidation

			readonly System.Reactive.Disposables.CompositeDisposable _cdProperties = new System.Reactive.Disposables.CompositeDisposable();
			readonly Dictionary<int, long> _propertyInvalidateTimestamps = new Dictionary<int, long>(); //It is used to store timestamp created together with the invalidation. 

			/// <summary>
			/// Without a local cache, nothing is stored or monitored.
			/// </summary>
			internal async Task MonitorPropertyAsync(DataItemProperty prop, ApplicationService service)
			{
				if (!service.HasLocalCache)
					return;

				var propId = prop.Metadata.PropertyId;
				// The stored timestamp is loaded first, so a later valid value writes back the
				// last known invalidation time.
				var ts = await service.LocalCache.DatabaseSynchronizer.GetInvalidateTimestampAsync(propId, DataItem.Id).ConfigureAwait(false);
				lock (_propertyInvalidateTimestamps)
					_propertyInvalidateTimestamps[propId] = ts;

				_cdProperties.Add(prop.SubscribeToPropertyChanged(nameof(DataItemProperty.IsValidCalculatedBindableValue), async () =>
				{
					try
					{
						// The timestamp is persisted only once the calculated value becomes valid
						// again.
						if (!prop.IsValidCalculatedBindableValue)
							return;

						long invalidateTimestamp;

						// A property with no recorded timestamp writes back 0.
						lock (_propertyInvalidateTimestamps)
							_propertyInvalidateTimestamps.TryGetValue(propId, out invalidateTimestamp);

						await service.LocalCache.DatabaseSynchronizer.SetInvalidateTimestampAsync(invalidateTimestamp, propId, DataItem.Id).ConfigureAwait(false);
					}
					catch (ObjectDisposedException)
					{
						// ignore object disposed exception
					}
					catch (Exception ex)
					{
						Log.Warn(ex);
					}
				}));
			}

			internal void SetInvalidateTimestamp(int propId, long invalidateTimestamp)
			{
				lock (_propertyInvalidateTimestamps)
					_propertyInvalidateTimestamps[propId] = invalidateTimestamp;
			}

			#endregion
		}

		#endregion

		readonly ApplicationService _service;
		/// <summary>
		/// Live items by id; deleted items are kept apart so they stay readable after removal.
		/// </summary>
		readonly DataCache<int, DataItemInfo> _cache = new DataCache<int, DataItemInfo>();
		readonly DataCache<int, DataItem> _cacheDeleted = new DataCache<int, DataItem>();
		readonly object _syncRoot = new object();

		/// <summary>
		/// These two maps mirror each other and must be changed together under _syncRoot.
		/// </summary>
		readonly Dictionary<string, int> _cacheObjectNameAndKey2Id = new Dictionary<string, int>();
		readonly Dictionary<int, string> _cacheId2ObjectNameAndKey = new Dictionary<int, string>();
		/// <summary>
		/// A pending entry marks an id being loaded; other readers wait on it until ReleaseLock.
		/// </summary>
		readonly Dictionary<int, TaskCompletionSource<DataItem>> _locks = new Dictionary<int, TaskCompletionSource<DataItem>>();


		public DataItemCache(ApplicationService service)
		{
			_service = service;
		}


		#region Method: Dispose

		public void Dispose()
		{
			_cache.Dispose();
			_cacheDeleted.Dispose();
		}

		#endregion
		#region Invalidation

		/// <summary>
		/// Invalidates calculated values of the cached data items whose object is objectName (all objects, if objectName == null),
		/// restricted to the calculated properties named propertyName (all calculated properties, if propertyName == null).
		/// </summary>
		/// <param name="objectName">Optional object name whose data items will be looked at for candidate properties to be invalidated.</param>
		/// <param name="propertyName">Optional property name of the calculated properties to be invalidated.</param>
		/// <param name="invalidateTimestamp">If not 0, stored as invalidation timestamp of the invalidated aggregate properties.</param>
		internal void InvalidateCalculatedValues(string objectName, string propertyName, long invalidateTimestamp = 0)
		{
			List<DataItemInfo> dataItemInfo = new List<DataItemInfo>();
			lock (_syncRoot)
			{
				// Candidates are collected under the lock and invalidated outside it, so slow
				// invalidation does not block the cache.
				foreach (var key in _cache.Keys)
				{
					DataItemInfo di = _cache.GetItem(key);
					if (di?.DataItem != null)
					{
						if (objectName == null || di.DataItem.ObjectName == objectName) // Case objectName is null means that we invalidate all calculated values with property name.
						{
							dataItemInfo.Add(di);
						}

					}
				}
			}

			// The reason loops were separated to two is that InvalidateCalculatedValues may take some time.
			foreach (DataItemInfo dti in dataItemInfo)
			{
				foreach (DataItemProperty dp in dti.DataItem.Properties)
				{
					if (dp.Metadata.IsCalculated)
					{
						if (propertyName == null || dp.Metadata.Name == propertyName) // Case propertyName is null means that we invalidate all calculated values of the collected data items.
						{
							// A timestamp of 0 means no timestamp is recorded.
							if (invalidateTimestamp != 0 && dp.Metadata.CalculationDefinition.IsAggregate)
							{
								dti.SetInvalidateTimestamp(dp.Metadata.PropertyId, invalidateTimestamp);
							}

							dp.InvalidateCalculatedValue();
						}
					}
				}
			}
		}

		#endregion
		#region Method: RegisterItemId

		/// <summary>
		/// Takes care that data item id is associated to data item instance. It allows detection of different properties
		/// (versions of the same item).
		/// </summary>
		public void RegisterItemId(DataItem di)
		{
			int id = di.Id;
			// Items with id 0 and local-change items are never cached by id.
			if (id == 0)
				return;
			var mob = di.MobileHost?.Application.GetObject(di.ObjectName);
			if (mob == null)
				return;
			if (mob.SystemName == MobileSystemObjectName.LocalChange)
				return;

			// An existing live entry is kept, so the first instance registered for an id wins.
			if (GetDataItemInfo(id)?.DataItem == null)
				_cache[id] = new DataItemInfo(di);
		}

		public async Task RegisterAsync(DataItem di)
		{
			if (di.MobileHost == null)
				return;

			// This is minimalistic statement which ensures that data item is registered in the first level cache only.
			RegisterItemId(di);

			var mob = di.MobileHost.Application.GetObject(di.ObjectName);
			if (mob.SystemName == MobileSystemObjectName.LocalChange)
				return;

			DataItemInfo dti = null;
			bool pobranoJuzDataItemInfo = false;


			var itemId = di.Id;
			// A short-lived server copy never replaces a cached instance that is not short-lived.
			if (itemId != 0 && di.IsShortLivedFromServer)
			{
				dti = GetDataItemInfo(itemId);
				pobranoJuzDataItemInfo = true;
				if (dti != null)
				{

					if (!dti.DataItem.IsShortLivedFromServer)
						return;
				}
			}

			var key = await di.GetDataItemKeyAsync().ConfigureAwait(false);

			// An object with no key properties is an error, while a key whose values are all null
			// is just not indexed.
			if (key.Values.Length == 0)
				throw MobileException.CreateError("No primary key", null);

			if (key.Values.All(k => k == null))
				key = null;

			#region Dodajanje v cache

			lock (_syncRoot)
			{
				// Bug AS-1469: it must be ensured that correct item is obtained with the primary key, that is, the set of values of key properties.
				if (key != null)
				{
					var id = itemId;
					var serKey = key.GetSerializedValue(true);

					_cacheObjectNameAndKey2Id[serKey] = id;
					_cacheId2ObjectNameAndKey[id] = serKey;
				}

				// Takes care that data item id is associated to data item instance. It allows detection of different properties
				// (versions of the same item).
				
				if (itemId != 0)
				{
					if (!pobranoJuzDataItemInfo)
						dti = GetDataItemInfo(itemId);

					// A different instance with the same id replaces the entry, and its monitoring
					// is set up again below.
					if (dti?.DataItem != di)
					{
						dti = new DataItemInfo(di);
						_cache[itemId] = dti;
					}
				}

			}
			#endregion
			#region Slušanje sprememb DataItem

			// IsRegistered makes sure each entry subscribes its aggregate properties only once.
			if (dti != null)
				if (!dti.IsRegistered)
				{
					dti.IsRegistered = true;

					foreach (DataItemProperty p in di.Properties) 
					{
						if (p.Metadata.IsPersistent)
							if (p.Metadata.IsCalculated && p.Metadata.CalculationDefinition.IsAggregate)
								await dti.MonitorPropertyAsync(p, _service).ConfigureAwait(false);
					}
				}

			#endregion
		}

		/// <summary>
		/// With lockWhenAbsent, a miss reserves the id, and the caller must call ReleaseLock or
		/// later readers wait forever. Waiters loop while the released result is still null.
		/// </summary>
		public async Task<DataItem> GetDataItemAsync(int itemId, bool lockWhenAbsent = false)
		{
			TaskCompletionSource<DataItem> tcs;
			DataItem result;

			do
			{
				lock (_syncRoot)
				{
					if (!_locks.TryGetValue(itemId, out tcs))
					{
						result = _cache.GetItem(itemId)?.DataItem;
						if (lockWhenAbsent && result == null)
							_locks[itemId] = new TaskCompletionSource<DataItem>(TaskCreationOptions.RunContinuationsAsynchronously);
						return result;
					}
				}

				// A waiter with lockWhenAbsent loops again and may take the reservation itself.
				result = await tcs.Task.ConfigureAwait(false);

			} while (lockWhenAbsent && result == null);

			return result;
		}

		public void ReleaseLock(int itemId)
		{
			DataItem result = null;
			TaskCompletionSource<DataItem> tcs;

			lock (_syncRoot)
			{
				if (_locks.TryGetValue(itemId, out tcs))
				{
					_locks.Remove(itemId);
					result = _cache.GetItem(itemId)?.DataItem;
				}
			}
			// The result is set outside the lock because RunContinuationsAsynchronously keeps
			// waiters from running inline.
			tcs?.TrySetResult(result);
		}

		DataItemInfo GetDataItemInfo(int itemId)
		{
			lock (_syncRoot)
				return _cache.GetItem(itemId);
		}

		internal void SetInvalidateTimestamp(int itemId, int propId, long invalidateTimestamp)
		{
			GetDataItemInfo(itemId)?.SetInvalidateTimestamp(propId, invalidateTimestamp);
		}

		public DataItem GetDeletedDataItem(int itemId)
		{
			lock (_syncRoot)
				return _cacheDeleted.GetItem(itemId, false);
		}

		public List<DataItem> GetDeletedDataItems()
		{
			lock (_syncRoot)
				return _cacheDeleted.Keys.Select(key => _cacheDeleted.GetItem(key, false)).Where(di => di != null).ToList();
		}

		public async Task<DataItem> GetDataItemByKeyAsync(DataItemKey key)
		{
			DataItem result;
			MobileObject mob;

			if (key.PropertyNames != null)
			{
				mob = _service.Application.GetObject(key.ObjectName);
				if (mob == null)
					return null;
				// A key built with different key property names than the object's current ones
				// never matches.
				if (!ClassExtensions.ArraysEqual(mob.KeyProperties.Select(p => p.Name).ToArray(), key.PropertyNames))
					return null;
			}

			var serKey = key.GetSerializedValue(true);

			int id;

			lock (_syncRoot)
			{
				if (!_cacheObjectNameAndKey2Id.TryGetValue(serKey, out id))
					return null;
			}

			result = await GetDataItemAsync(id).ConfigureAwait(false);

			if (result != null)
				return result;

			// The key maps to an id that is no longer cached, so the stale mapping is dropped.
			lock (_syncRoot)
			{
				_cacheObjectNameAndKey2Id.Remove(serKey);
				_cacheId2ObjectNameAndKey.Remove(id);
			}

			return null;
		}

		internal void RemoveDataItem(int itemId, bool keepInDeletedCache)
		{
			lock (_syncRoot)
			{
				// Remove from cache.
				var result = _cache.GetItem(itemId)?.DataItem;

				// The non-short-circuit & evaluates both operands; the effect is the same as &&.
				if (result != null & keepInDeletedCache)
					_cacheDeleted[itemId] = result;

				string serKey;

				// Key mappings are removed only when a live entry was actually removed.
				if (_cache.RemoveItem(itemId))
					if (_cacheId2ObjectNameAndKey.TryGetValue(itemId, out serKey))
					{
						_cacheObjectNameAndKey2Id.Remove(serKey);
						_cacheId2ObjectNameAndKey.Remove(itemId);
					}
			}
		}

		#endregion

		/// <summary>
		/// Pending locks are not cleared, so waiters still need ReleaseLock.
		/// </summary>
		internal void Clear()
		{
			lock (_syncRoot)
			{
				_cache.Clear();
				_cacheDeleted.Clear();
				_cacheObjectNameAndKey2Id.Clear();
				_cacheId2ObjectNameAndKey.Clear();
			}
		} // Clear

		internal void InvalidateSchema(string objectName)
		{
			foreach (DataItem di in GetDataItemsByObjectName(objectName))
			{
				di.InvalidateSchema();
			}
		}

		public List<DataItem> GetDataItemsByObjectName(string objectName)
		{
			List<DataItem> result = new List<DataItem>();

			lock (_syncRoot)
				result.AddRange(_cache.Keys.Select(key => _cache[key]?.DataItem).Where(di => di != null && di.ObjectName == objectName));

			return result;
		}
	} // class DataItemCache
}
