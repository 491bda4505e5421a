/*
 * Adds a style name, display, short display and description tids, and an image name to the
 * parameters from IViewItemParameters.
 */
using Evdanex.AppStudio.Model.Database;

namespace Evdanex.AppStudio.Model
{
    public interface IViewItemNavigation : IViewItemParameters
    {
        string StyleName { get; }
        string tidDisplayName { get; set; }
        string tidShortDisplayName { get; set; }
        string tidDescription { get; set; }
        string ImageName { get; set; }
    }
}
