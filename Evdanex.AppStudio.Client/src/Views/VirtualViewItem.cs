/*
 * View item that only holds a settable section reference.
 */
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Client.Views
{
    internal class VirtualViewItem : IViewItem
    {
        public IViewSection Section { get; set; }
    }
}
