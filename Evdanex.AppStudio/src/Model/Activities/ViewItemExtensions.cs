using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// The views around a view item, as expressions (vi.View, vi.MainView, vi.ParentDataItem) and
    /// ShowLookup reach them.
    /// </summary>
    internal static class ViewItemExtensions
    {
        /// <summary>
        /// The view the item is shown in (through its section and tab); null when it is not placed.
        /// </summary>
        public static IView GetView(this IViewItem viewItem)
        {
            return viewItem?.Section?.Tab?.View;
        }

        /// <summary>
        /// The outermost view that still shows the same record as the item's view: an item of an
        /// embedded view of the record leads to the record's own view. A view of another record
        /// (a parent) ends the walk.
        /// </summary>
        public static IView GetMainView(this IViewItem viewItem)
        {
            var view = viewItem.GetView();
            while (view != null)
            {
                var parentView = view.ParentViewItem.GetView();
                if (parentView == null || parentView.DataItem != view.DataItem)
                    break;
                view = parentView;
            }
            return view;
        }
    }
}
