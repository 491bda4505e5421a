/*
 * Upper height and width limits a layout element can request.
 */
namespace Evdanex.AppStudio.Client.Layouts
{
    public interface IMaximumSizeRequest
    {
        double MaximumHeightRequest { get; set; }
        double MaximumWidthRequest { get; set; }
    }
}
