using System.Collections.Generic;
using System.Linq;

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

        /// <summary>
        /// The default list view; app lets a collection fall back to the list views of the object
        /// it leads to.
        /// </summary>
        MobileObjectListView GetDefaultListView(MobileApplication app);

        MobileObjectListView GetListView(string name) => ListViews.FirstOrDefault(lv => lv.Name == name);
    }
}
