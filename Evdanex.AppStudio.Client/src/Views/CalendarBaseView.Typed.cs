/*
 * Holds a subclass-built item list and redraws the view when it changes. Fill converts calendar
 * items through OnFill, stores them and invalidates the view, while InvalidateItems passes a copy
 * of any non-empty list to OnInvalidateItems.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using SkiaSharp;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Views
{
    public abstract class CalendarBaseView<TItem> : CalendarBaseView where TItem : CalendarBaseView.ItemBase
    {
        protected CalendarBaseView(ScheduleBox sb) : base(sb) { }
        private List<TItem> _items;

        protected abstract void OnInvalidateItems(List<TItem> items);
        protected override void InvalidateItems()
        {
            base.InvalidateItems();
            var items = _items;
            // A null or empty list skips the subclass hook, though base invalidation has already
            // run.
            if (items == null || items.Count == 0)
                return;
            // The subclass gets a copy, so changing it leaves the stored items untouched.
            items = new List<TItem>(items);
            OnInvalidateItems(items);
        }

        protected int ItemsCount => _items?.Count ?? 0;
        public void Fill(List<CalendarItem> calendarItems)
        {
            Log.Info($"Fill: Count:{calendarItems?.Count}");
            // If OnFill returns null, ItemsCount reports 0.
            _items = OnFill(calendarItems);
            Log.Info($"Fill: NewCount:{_items?.Count}");
            InvalidateView(true);
        }
        protected abstract List<TItem> OnFill(IEnumerable<CalendarItem> calendarItems);

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    }

}
