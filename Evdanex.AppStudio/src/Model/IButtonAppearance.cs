/*
 * Declares the image name and caption id that set a button's look.
 */
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    public interface IButtonAppearance
    {
        string ImageName { get; set; }
        string tidDisplayName { get; set; }
    }
}
