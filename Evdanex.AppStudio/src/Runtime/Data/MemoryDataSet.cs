/*
 * Builds an in-memory list of data items from a loose collection and reads it back in pages.
 * CreateAsync fills the list through FillAsync, which keeps plain DataItem entries and the
 * DataItem wrapped in each CalendarItem, checks they all share the query's object name, lets the
 * query process the list and then caps it. Read and ReadNext return slices and move a shared
 * cursor that HasMore compares with the item count.
 */
using Evdanex.AppStudio.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class MemoryDataSet
    {
        private List<DataItem> _items = new List<DataItem>();
        /// <summary>
        /// Offset where ReadNext starts; every Read call resets it.
        /// </summary>
        private int _index;

        private MemoryDataSet()
        {
        }

        private async Task FillAsync(IEnumerable items, MobileQuery query, int maxCount = -1)
        {
            // A null source or a maxCount of 0 leaves the set empty without calling the query; a
            // negative maxCount means no cap.
            if (items == null || maxCount == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                var calendarItem = item as CalendarItem;
                if (calendarItem == null)
                {
                    var dataItem = item as DataItem;
                    if (dataItem != null)
                    {
                        _items.Add(dataItem);
                    }
                }
                else if (calendarItem.DataItem != null)
                {
                    _items.Add(calendarItem.DataItem);
                }
            }

            string objectName = query.ObjectName;
            // Items from another object make the fill throw before the query sees them.
            var invalidDataItem = _items.FirstOrDefault(di => di.ObjectName != objectName);
            if (invalidDataItem != null)
            {
                throw new Exception($"Expected '{objectName}', but found '{invalidDataItem.ObjectName}'");
            }

            _items = await query.ProcessDataAsync(_items).ConfigureAwait(false);

            if (maxCount > 0)
            {
                if (_items.Count > maxCount)
                {
                    // The cap applies after processing: 50 items filtered to 30 with maxCount 20
                    // keep the first 20.
                    _items = _items.Take(maxCount).ToList();
                }
            }
        }

        public DataItem[] ReadNext(int maxCount = -1)
        {
            return Read(_index, maxCount);
        }

        public DataItem[] Read(int offset, int maxCount = -1)
        {
            var items = _items.Skip(offset);
            // A negative maxCount reads to the end.
            if (maxCount >= 0)
            {
                items = items.Take(maxCount);
            }

            var array = items.ToArray();

            // With 10 items, Read(8, 5) returns 2 and sets the cursor to 10. An offset past the
            // end is clamped to the count, so HasMore turns false.
            _index = Math.Min(offset + array.Length, _items.Count);

            return array;
        }

        public bool HasMore
        {
            get
            {
                return _index < _items.Count;
            }
        }

        public static async Task<MemoryDataSet> CreateAsync(IEnumerable items, MobileQuery query, int maxCount = -1)
        {
            MemoryDataSet mds = new MemoryDataSet();
            await mds.FillAsync(items, query, maxCount).ConfigureAwait(false);
            return mds;
        }

    }
}
