/*
 * Declares a cache over DataItem records keyed by int id. It can refresh a record, check whether a
 * record changed, fetch a record from memory, and calculate references for one DataItemProperty.
 * It also exposes its database Metadata read-only.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Interfejs klasy obsługującej buforowanie kolekcji danych.
    /// </summary>
    public interface IDataCache
    {
        System.Threading.Tasks.Task CalculateReferencesFromValueAsync(Evdanex.AppStudio.Runtime.DataItemProperty dip);
        Evdanex.AppStudio.Model.Database.Metadata Metadata { get; }
        System.Threading.Tasks.Task RefreshDataItemAsync(int itemId);
        System.Threading.Tasks.Task<bool> AssertItemNotChangedAsync(int itemId);
        System.Threading.Tasks.Task<Evdanex.AppStudio.Runtime.DataItem> GetDataItemFromMemoryCacheAsync(int id);
    }
}
