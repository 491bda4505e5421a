using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Holds the view of an item that is not a data item and whose header sits beside it
    /// (ItemHeaderAlignManager.Must), so that this header lines up with the section's other side
    /// headers, as DataBox does for data items. HeaderedView puts the header next to the port;
    /// once the port is laid out inside its section, and the section aligns its item headers
    /// (ViewSection.AreItemHeadersAligned), the header is registered with the manager in the grid
    /// column the item takes in the section.
    /// </summary>
    public class ItemHeaderAlignPort : ContentView
    {
        readonly ItemHeaderAlignManager _manager;
        bool _isRegistered;

        public ItemHeaderAlignPort(MobileHost mh, DataItem di, LayoutSettings ls, ItemHeaderAlignManager manager, View view)
        {
            _manager = manager;

            // The port takes the view's place in the headered grid, so it keeps the view's
            // placement there.
            HorizontalOptions = view.HorizontalOptions;
            VerticalOptions = view.VerticalOptions;
            Content = view;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The first layout comes once the item sits in its section, which is when the header,
            // the section and the item's column are all known.
            if (!_isRegistered)
            {
                Register();
            }
        }

        void Register()
        {
            if (!(Parent is Layout<View> headered))
            {
                return;
            }

            var section = this.TryFindParent<DynamicView.Section>();
            if (section == null)
            {
                return;
            }

            _isRegistered = true;

            if (section.ViewSection?.AreItemHeadersAligned != true)
            {
                return;
            }

            // The header is the view HeaderedView put beside the port, in the same row.
            var header = headered.Children.FirstOrDefault(c => c != this && Grid.GetRow(c) == Grid.GetRow(this));
            if (header == null)
            {
                return;
            }

            // The item's column is the one its outermost view takes in the section's content.
            Element item = headered;
            while (item.Parent != null && item.Parent != section.Content)
            {
                item = item.Parent;
            }

            _manager.RegisterHeader(this, header, item.Parent != null ? Grid.GetColumn(item) : 0);
        }
    }
}
