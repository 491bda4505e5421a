/*
 * A content page that lets an optional PageState handle the back button before default navigation,
 * and keeps its content inside the iOS safe area.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Evdanex.AppStudio.Client.Pages.Common
{
  public class PageWithState : ContentPage, IPageWithState
  {
    public PageState PageState { get; set; }

    protected override bool OnBackButtonPressed()
    {
      // The default back handling runs only when PageState is null or its handler returns false;
      // returning true tells Xamarin.Forms the press was consumed.
      return (this.PageState?.SendBackButtonPressed() ?? false) || base.OnBackButtonPressed();
    }

    public PageWithState()
    {
      // Pads content away from the iOS status bar and screen edges.
      this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
    }

  }
}
