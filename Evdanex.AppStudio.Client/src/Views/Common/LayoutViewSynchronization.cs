/*
 * Keeps a layout's children in step with an item list. Between fixed leading ("near") and trailing
 * ("far") views, it holds one view per item in list order. Views are built with CreateView and the
 * supplied builder, and reused through a map keyed by item. Collection changes are batched through
 * a 50 ms delayed aggregator that runs SynchronizeList, which also runs once at construction. When
 * SelectedItem and a selection callback are set, it picks a replacement selection once the
 * selected item's view leaves the layout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using static Evdanex.AppStudio.Client.Layouts.ListVirtualizer;


namespace Evdanex.AppStudio.Client.Views.Common
{
    class LayoutViewSynchronization
    {
        public object SelectedItem { get; set; }

        private readonly Layout<View> _lv;
        private readonly IList _currentItemsSource;
        private readonly ViewBuilderAsyncDelegate _buildViewItemAsync;
        private readonly System.Action<object> _onViewSelected;
        private readonly double _dividerHeight;
        /// <summary>
        /// Maps each item to its view. This class never removes entries, so an item that comes back
        /// reuses its old view.
        /// </summary>
        private readonly Dictionary<object, View> _mapLayout = new Dictionary<object, View>();

        /// <summary>
        /// Near views sit before the item views and far views after them. These counts offset every
        /// item index into the layout's children.
        /// </summary>
        private readonly int _nearViewsCount;
        private readonly int _farViewsCount;

        public LayoutViewSynchronization(Layout<View> lv, IList items, ViewBuilderAsyncDelegate buildViewItemAsync,
            System.Action<object> onViewSelected = null, View[] nearViews = null, View[] farViews = null, double dividerHeight = 0)
        {
            _lv = lv;
            _currentItemsSource = items;
            _buildViewItemAsync = buildViewItemAsync;
            _onViewSelected = onViewSelected;
            _dividerHeight = dividerHeight;
            if (nearViews != null)
            {
                foreach (var i in nearViews)
                {
                    _lv.Children.Add(i);
                }
                _nearViewsCount = nearViews.Length;
            }
            if (farViews != null)
            {
                foreach (var i in farViews)
                {
                    _lv.Children.Add(i);
                }
                _farViewsCount = farViews.Length;
            }

            var dtaSynchronizeList = new Threading.DelayedTaskAggregator(System.TimeSpan.FromMilliseconds(50), SynchronizeList, true);
            var incc = _currentItemsSource as INotifyCollectionChanged;
            if (incc != null)
            {
                incc.SubscribeToCollectionChanged(() => dtaSynchronizeList.Execute(false))
                    .Stick(this, false);
            }
            dtaSynchronizeList.Execute(false);
        }

        /// <summary>
        /// For each item index ii, the target child index is ii plus the near count. A mapped view
        /// elsewhere is moved there, and an unmapped item gets a new view. Example with one near
        /// view, items [A, B] and children [N, B, A, F]: A moves to index 1, giving [N, A, B, F].
        /// </summary>
        void SynchronizeList()
        {
            if (_lv == null)
            {
                return;
            }
            var cviews = _lv.Children;
            var newSource = new List<object>(_currentItemsSource.OfType<object>());
            int newCount = newSource.Count;
            int ii = 0;
            bool hasSelection = false;
            int selectedPos = -1;
            View selectedCView = null;
            // The selected view's position is recorded before any reordering, so a replacement can
            // be picked from where it was.
            if (SelectedItem != null && _onViewSelected != null)
            {
                hasSelection = true;
                _mapLayout.TryGetValue(SelectedItem, out selectedCView);
                if (selectedCView != null)
                {
                    selectedPos = cviews.IndexOf(selectedCView);
                }
            }
            while (ii < newCount)
            {
                var newItem = newSource[ii];
                bool insert = false;
                int cviewsPos = ii + _nearViewsCount;
                View cview;
                _mapLayout.TryGetValue(newItem, out cview);
                if (cview != null)
                {
                    if (cviews.Count <= cviewsPos || !ReferenceEquals(cviews[cviewsPos], cview))
                    {
                        int index = cviews.IndexOf(cview);
                        if (index >= 0)
                        {
                            cviews.RemoveAt(index);
                        }
                        insert = true;
                    }
                }
                else
                {
                    cview = CreateView(newItem, ScrollOrientation.Vertical,
                        _dividerHeight, null, _buildViewItemAsync);
                    _mapLayout[newItem] = cview;
                    insert = true;
                }
                if (insert)
                {
                    cviews.Insert(cviewsPos, cview);
                }
                ++ii;
            }
            // Surplus item views are removed from just before the far views.
            while (cviews.Count - _nearViewsCount - _farViewsCount > newCount)
            {
                cviews.RemoveAt(cviews.Count - _farViewsCount - 1);
            }

            // If the selected view is gone, the item at its old position is chosen, limited to the
            // last real item and skipping a trailing loading placeholder. Example: selectedPos 5
            // and one near view give newPos 4. Four items ending in a placeholder give endPos 3,
            // so newPos becomes 2.
            if (selectedPos >= 0)
            {
                if (cviews.IndexOf(selectedCView) == -1)
                {
                    int endPos = newCount;
                    if (endPos > 0)
                    {
                        var endMarker = newSource.Last() as DataItem;
                        if (endMarker != null && endMarker.ObjectName == "System.Item.Loading")
                        {
                            endPos--;
                        }
                    }
                    int newPos = selectedPos - _nearViewsCount;
                    if (newPos >= endPos)
                    {
                        newPos = endPos - 1;
                    }
                    _onViewSelected.Invoke((newPos >= 0) ? newSource[newPos] : null);
                }
            }
            else if (hasSelection)
            {
                _onViewSelected.Invoke(null);
            }
        }
    }
}
