/*
 * View model for a list of objects, exposing its current IDataLoader, flags for schedule and tile
 * layouts, and selection state as DataItemReference items plus one selected IObjectItemViewModel.
 */
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Extensions
{
    public interface IObjectListViewModel
    {
        Task UpdateAsync(DataItemProperty dip);

        IDataLoader CurrentDataLoader { get; }

        bool IsSchedule { get; }
        bool IsTileList { get; }
        IList<DataItemReference> SelectedItems { get; }
        IObjectItemViewModel SelectedObject { get; }

        void ClearSelection();
        Task SelectAllAsync();

        void Reload();
        /// <summary>
        /// Select and Deselect take object, so the compiler accepts any item type here.
        /// </summary>
        void Select(object item);
        void Deselect(object item);

        Task<DataItem> CreateDataItemAsync();
    }
}
