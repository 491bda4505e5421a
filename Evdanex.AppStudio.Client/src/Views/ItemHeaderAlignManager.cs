using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Gives header views in the same grid column a shared minimum width equal to the widest header
    /// seen.
    /// </summary>
    public class ItemHeaderAlignManager
    {
        class CacheItem
        {
            public View View { get; set; }

            public int Column { get; set; }
        }

        readonly Dictionary<object, CacheItem> _cache = new Dictionary<object, CacheItem>();

        /// <summary>
        /// Only grows: a header shrinking never lowers a column's minimum width.
        /// </summary>
        readonly Dictionary<int, double> _minSizes = new Dictionary<int, double>();

        readonly Dictionary<int, DelayedTaskAggregator> _columnDelayedTaskAggregators = new Dictionary<int, DelayedTaskAggregator>();

        public void RegisterHeader(ViewItemData vid, View header)
        {
            if (vid is null)
                return;

            if (header is null)
                return;

            // Headers without a GridLayoutHint are grouped under column 0.
            var column = vid.GetViewHint<GridLayoutHint>(false)?.Column ?? 0;

            RegisterHeader(vid, header, column);
        }

        /// <summary>
        /// Registers the header of the item known by key (a ViewItemData, or the port of an item
        /// that is not a data item) in the given grid column.
        /// </summary>
        internal void RegisterHeader(object key, View header, int column)
        {
            if (_cache.TryGetValue(key, out var cacheItem))
            {
                // Re-registering the same view in the same column is ignored, avoiding duplicate
                // size subscriptions.
                if (ReferenceEquals(cacheItem.View, header) && cacheItem.Column == column)
                    return;
            }

            _cache[key] = new CacheItem
            {
                View = header,
                Column = column
            };

            if (!_columnDelayedTaskAggregators.TryGetValue(column, out var dta))
            {
                // One debouncer per column: width updates within 50 ms are applied to the column's
                // headers in one pass.
                _columnDelayedTaskAggregators[column] = dta = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () =>
                {
                    _minSizes.TryGetValue(column, out var minSize);

                    if (minSize <= 0)
                        return;

                    // Copies the matching items to a list first, because setting
                    // MinimumWidthRequest may trigger size events while the loop runs.
                    foreach (var ci in new List<CacheItem>(_cache.Values.Where(ci => ci.Column == column && ci.View.MinimumWidthRequest < minSize)))
                    {
                        ci.View.MinimumWidthRequest = minSize;
                    }
                });
            }

            void onSizeChanged(View h)
            {
                var width = h.Width;

                _minSizes.TryGetValue(column, out var minSize);

                if (width > minSize)
                {
                    _minSizes[column] = width;
                }

                dta.Execute(false);
            }

            header.SubscribeToSizeChangedEvent(s => onSizeChanged((View)s.Sender)).Stick(this);

            // Counts the header's current width immediately, without waiting for a size change.
            onSizeChanged(header);
        }

        /// <summary>
        /// The header of an item other than a data item must join the alignment when it sits
        /// beside the item (left or right), the headers DataBox aligns; headers above or below an
        /// item keep their own width. The item's view then goes through an ItemHeaderAlignPort.
        /// </summary>
        public bool Must(ViewItem vi)
        {
            var location = vi?.GetViewHint<HeaderViewHint>()?.Location;
            return location == HeaderLocation.Left || location == HeaderLocation.Right;
        }
    }
}
