/*
 * Four interfaces chain read-only links: item to Section, section to Tab, tab to View, and view to
 * ParentViewItem.
 */
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.View {

    /// <summary>
    /// Also exposes a DataItem, a view type and a view name.
    /// </summary>
    public interface IView {
        DataItem DataItem { get; }
        IViewItem ParentViewItem { get; }
        MobileObjectViewType ViewType { get; }
        string ViewName { get; }
    }

    public interface IViewItem {
        IViewSection Section { get; }
    }

    public interface IViewSection {
        IViewTab Tab { get; }
    }

    public interface IViewTab {
        IView View { get; }
    }

}
