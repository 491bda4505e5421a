using System;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Runtime
{
  public class MobileCall
  {
    /// <summary>
    /// It should not be used for people not familiar with AppStudio internals. 
    /// For persistent properties System ObjectProperties can be used - call (item) is serialized in data cache
    /// </summary>
    public DataItem BaseItem { get; private set; }

    public MobileCall(DataItem baseItem)
    {
      BaseItem = baseItem;
    }

    #nullable enable
    DataItem? _item;
    #nullable disable

    /// <summary>
    /// Unique database identifier for this call.
    /// </summary>
    public int Id => BaseItem.Id;

    public async Task<int> GetOrdinalAsync()
    {
      return await BaseItem.GetIntegerAsync("Ordinal").ConfigureAwait(false);
    }

    public async Task SetOrdinalAsync(int value)
    {
      await BaseItem["Ordinal"].SetValueAsync(value).ConfigureAwait(false);
    }

    public async Task<int> GetItemIdAsync()
    {
      return await BaseItem.GetIntegerAsync("ItemId").ConfigureAwait(false);
    }

    public async Task SetItemIdAsync(int value)
    {
      await BaseItem["ItemId"].SetValueAsync(value).ConfigureAwait(false);
    }

    public async Task<string> GetNameAsync()
    {
      return await BaseItem.GetStringAsync("Name").ConfigureAwait(false);
    }

    public async Task SetNameAsync(string value)
    {
      await BaseItem["Name"].SetValueAsync(value).ConfigureAwait(false);
    }

    public async Task<string[]> GetParametersAsync()
    {
      var binValue = await BaseItem.GetBinaryAsync("Parameters").ConfigureAwait(false);

      return binValue.Deserialize<string[]>();
    }

    public async Task SetParametersAsync(string[] value)
    {
      await BaseItem["Parameters"].SetValueAsync(value.Serialize()).ConfigureAwait(false);
    }

    public async Task<bool> GetIsInitialAsync()
    {
      return await BaseItem.GetBooleanAsync("IsInitial").ConfigureAwait(false);
    }

    public async Task SetIsInitialAsync(bool value)
    {
      await BaseItem["IsInitial"].SetValueAsync(value).ConfigureAwait(false);
    }

    public async Task<string> GetResultAsync()
    {
      return await BaseItem.GetStringAsync("Result").ConfigureAwait(false);
    }

    public async Task SetResultAsync(string value)
    {
      await BaseItem["Result"].SetValueAsync(value).ConfigureAwait(false);
    }

    public async Task<DataItem> GetItemAsync()
    {
      return await GetDataItemAsync().ConfigureAwait(false);
    }

    public async Task SetItemAsync(DataItem value)
    {
      _item = value;
      await SetItemIdAsync(_item?.Id ?? 0).ConfigureAwait(false);
    }

    public async Task<DataItem> GetDataItemAsync()
    {
      if (_item != null)
        return _item;
      var id = await GetItemIdAsync().ConfigureAwait(false);
      if (id == 0)
        return null;
      var item = await BaseItem.MobileHost.Data.GetDataItemAsync(id).ConfigureAwait(false);
      _item = item;
      if (_item == null)
        throw MobileException.CreateDataItemNotFound(id, "GetDataItemAsync");

      return _item;
    }

#if !UNITTEST
    /// <summary>
    /// This method is order dependable. It should be last thing called on every data item instance, or it should be called on instance which was not modified before.
    /// If it is called on call instance which was modified before, while offline, next synchronization round (when going online) will try to update data item with NULL key that was previously set. 
    /// If later you do some changes on same data item instance, those changes will not show up online. 
    /// </summary>
#endif
    public Task DeleteAsync()
    {
      return BaseItem.DeleteAsync();
    }

    public Task EndEditAsync()
    {
      return BaseItem.EndEditAsync();
    }

    /// <summary>
    /// Returns whether last synchronization was successful.
    /// </summary>
    public bool IsSynchronized => BaseItem.IsSynchronized;

    /// <summary>
    /// Get synchronization state of last action.
    /// </summary>
    public SynchronizationState SynchronizationState => BaseItem.SynchronizationState;

    /// <summary>
    /// Wait for data to start synchronization and finalize synchronization with success. Can be used for example to wait that all (previously much longer running) synchronization steps on local thread background is complete before continuing action. Only use in background thread!
    /// </summary>
    public Task WhenSynchronized(CancellationToken ct)
    {
      return BaseItem.WhenSynchronized(ct);
    }

    /// <summary>
    /// Wait for data to start synchronization and finalize synchronization with success. Can be used for example to wait that all (previously much longer running) synchronization steps on local thread background is complete before continuing action. Only use in background thread!
    /// </summary>
    public Task WhenSynchronized(TimeSpan delay)
    {
      return BaseItem.WhenSynchronized(delay);
    }
  }
}
