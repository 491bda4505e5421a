/*
 * Groups asynchronous begin, cancel and end edit calls on a DataItem, with end returning an
 * EndEditResult, plus delete with string tokens, undo, and an editing check on an untyped data
 * context.
 */
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Interfejs do odczytywania i aktualizowania danych.
    /// </summary>
    public interface IDataFactory
    {
        Task BeginEditAsync(DataItem item);
        Task CancelEditAsync(DataItem item);
        Task<EndEditResult> EndEditAsync(DataItem item);
        Task DeleteAsync(DataItem item, string[] tokens);
        Task UndoAsync(DataItem item);
        Task<bool> GetIsEditingAndHasPersistentChangesAsync(object dataContext);
    }
}
