/*
 * Horizontal and vertical layout options applied to a view's inner content.
 */
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    internal interface IContentOptions
    {
        LayoutOptions HorizontalContentOptions { get; set; }
        LayoutOptions VerticalContentOptions { get; set; }
    }
}
