/*
 * Bundles the style, data item, property, main view and designer flag that style code reads, as
 * one settable object.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Extensions
{
    public class StyleContext
    {
        public MobileStyle Style { get; set; }
        public DataItem DataItem { get; set; }
        public Xamarin.Forms.View MainView { get; set; }
        public DataItemProperty DataItemProperty { get; set; }
        public bool IsDesigner { get; set; }
    }
}
