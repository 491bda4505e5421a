/*
 * Holds an image name with its ItemLocation, width, height and spacing, for elements that show an
 * image.
 */
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Model
{
    public interface IImageContainer
    {
        string ImageName { get; set; }
        ItemLocation ImageLocation { get; set; }
        double ImageWidth { get; set; }
        double ImageHeight { get; set; }
        double Spacing { get; set; }
    }
}
