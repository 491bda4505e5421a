/*
 * Keeps three groups of scroll views in step, such as column headers, row headers and content.
 * Each registered view's Scrolled handler checks CheckSource, then pushes its offsets to the
 * dependent group: header scrolls move content on one axis, and content scrolls move both header
 * groups.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Helpers
{
    internal class ScrollSynchronizer
    {
        /// <summary>
        /// One list per ScrollSynchronizerType, with all three keys filled in the constructor so a
        /// lookup by any of the three types finds a list.
        /// </summary>
        private readonly Dictionary<ScrollSynchronizerType, List<Item>> _items;

        public ScrollSynchronizer()
        {
            _items = new Dictionary<ScrollSynchronizerType, List<Item>>
            { 
                [ScrollSynchronizerType.ColumnHeader] = new List<Item>(),
                [ScrollSynchronizerType.RowHeader] = new List<Item>(),
                [ScrollSynchronizerType.Content] = new List<Item>()
            };

        }

        public void RegisterScrollView(ScrollView sv, ScrollSynchronizerType type)
        {
            _items[type].Add(new Item
            {
                ScrollView = sv,
                Type = type
            });

            sv.Scrolled += Scrolled;

            void Scrolled(object s, ScrolledEventArgs e)
            {
                if (!CheckSource(sv))
                    return;

                switch (type)
                {
                    case ScrollSynchronizerType.ColumnHeader:
                        Sync(e.ScrollX, null, ScrollSynchronizerType.Content);
                        break;
                    case ScrollSynchronizerType.RowHeader:
                        Sync(null, e.ScrollY, ScrollSynchronizerType.Content);
                        break;
                    case ScrollSynchronizerType.Content:
                        // Column headers take only the horizontal offset with Y pinned to 0, and
                        // row headers take only the vertical one with X pinned to 0.
                        Sync(e.ScrollX, 0d, ScrollSynchronizerType.ColumnHeader);
                        Sync(0d, e.ScrollY, ScrollSynchronizerType.RowHeader);
                        break;
                    default:
                        break;
                }
            }

            // A null axis keeps the target's current offset, and an exception from one target is
            // swallowed so later targets still scroll.
            async void Sync(double? scrollX, double? scrollY, ScrollSynchronizerType dstType)
            {
                var list = _items[dstType];
                for (var i = 0; i < list.Count; i++)
                {
                    try
                    {
                        var target = list[i].ScrollView;
                        await target.ScrollToAsync(scrollX ?? target.ScrollX, scrollY ?? target.ScrollY, false);
                    }
                    catch { }
                }
            }
        }

        private DateTime _lastSourceTimout = DateTime.MinValue;
        private ScrollView? _svSource;
        /// <summary>
        /// The first view to scroll claims the source slot for 250 ms, and each of its events
        /// renews it; events from other views in that window are ignored. Example: content scrolls
        /// at 0 ms, the header it moves fires at 10 ms and gets false, so content is not moved
        /// back.
        /// </summary>
        private bool CheckSource(ScrollView sv)
        {
            var now = DateTime.UtcNow;
            if (_lastSourceTimout < now)
                _svSource = null;

            if (_svSource == null)
                _svSource = sv;

            if (_svSource == sv)
            {
                _lastSourceTimout = now.AddMilliseconds(250d);
                return true;
            }

            return false;
        }


        private class Item
        {
            public ScrollView ScrollView { get; set; }
            public ScrollSynchronizerType Type { get; set; }
        }
    }
}
