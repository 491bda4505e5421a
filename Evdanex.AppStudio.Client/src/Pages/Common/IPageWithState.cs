/*
 * Lets a page expose and receive its saved PageState.
 */
namespace Evdanex.AppStudio.Client.Pages.Common
{
    public interface IPageWithState
    {
        PageState PageState { get; set; }
    }
}
