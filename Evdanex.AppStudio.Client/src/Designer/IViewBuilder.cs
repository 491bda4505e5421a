/*
 * Contract for producing a Xamarin.Forms view from a designer's MobileHost.
 */
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    public interface IViewBuilder
    {
        View GetView(MobileHost designerHost);
    }
}
