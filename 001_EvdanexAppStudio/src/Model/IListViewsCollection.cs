using System.Collections.Generic;

namespace Evdanex.AppStudio.Model
{
    public interface IListViewsCollection
    {
        List<MobileObjectListView> ListViews { get; set; }
        string DefaultListViewName { get; set; }
        /// <summary>
        /// Nullable, so null means no default view type is set. This differs from View, which is 0.
        /// </summary>
        MobileObjectViewType? DefaultViewType { get; set; }
        string DefaultViewName { get; set; }
    }
}
