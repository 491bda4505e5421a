/*
 * Turns a MobileBrush into a Xamarin.Forms Color through its solid-color form, resolved against
 * the given host or, when null, the browser's host.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Extensions
{
    public static class MobileBrushExtensions
    {
        public static Color GetColor(this MobileBrush br, MobileHost? mh = null)
        {
            var scb = br.ToMobileSolidColorBrush(mh ?? ApplicationService.Browser.MobileHost);
            return Color.FromUint(scb.Color);
        }
    }
}
