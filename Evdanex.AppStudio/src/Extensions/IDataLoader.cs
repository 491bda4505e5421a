/*
 * Describes a loader that fills the Items list of DataItem objects, either in full or from the
 * start, and exposes the host, query and filter behind that list. AddToList and RemoveFromList
 * change the list directly.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Extensions
{
    public interface IDataLoader
    {
        IList<DataItem> Items { get; }
        Task LoadAllItemsAsync();
        Task LoadFromStartAsync();

        MobileHost MobileHost { get; }
        MobileQuery CurrentQuery { get; }
        DataItemContract CurrentFilter { get; }
        bool IsCurrentQueryOnline { get; }
        bool IsPushMonitored { get; }
        /// <summary>
        /// Takes an array, so one call can add several items, while RemoveFromList takes one item
        /// at a time.
        /// </summary>
        void AddToList(DataItem[] di);
        void RemoveFromList(DataItem di);
    }
}
