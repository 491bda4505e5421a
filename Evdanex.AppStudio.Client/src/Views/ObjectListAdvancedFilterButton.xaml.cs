/*
 * Builds a filter button whose two image items, one for an empty and one for a filled filter, run
 * one shared command. A tap reads the filter of the bound list's selected object and either
 * navigates to it or, when it can undo, shows an edit-or-clean menu.
 */
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ObjectListAdvancedFilterButton : ContentView
  {
    public ObjectListAdvancedFilterButton()
    {
      //xaml init
      this.InitializeComponent();

      //custom init
      this.filterEmpty.ItemSize = 32;
      this.filterFilled.ItemSize = 32;

      var filterCommand = DelegateCommand.CreateWeak(_ =>
      {
        // The command acts only when the BindingContext is an ObjectListViewModel; with any other
        // context a tap does nothing.
        var vm = this.BindingContext as ObjectListViewModel;
        if (vm != null)
        {
          var filter = vm.SelectedObject.Filter;
          // With CanUndo set, a menu lets the user choose between editing and clearing the filter;
          // otherwise the tap goes straight to the filter item.
          if (filter.CanUndo)
          {
            var menu = new System.Collections.Generic.List<ActionItem> {
              new ActionItem() { 
                Text = vm.MobileHost.Translator["!Menu.Edit"], 
                Image = vm.MobileHost.GetSystemImage(AppStudio.Extensions.SystemImage.Edit),
                Command = DelegateCommand.CreateWeak((__) => {
                  vm.MobileHost.Task.NavigateToDataItem(filter);
                }, true)
              },
              new ActionItem() {
                Text = vm.MobileHost.Translator["!Menu.Clean"],
                Image = vm.MobileHost.GetSystemImage(AppStudio.Extensions.SystemImage.Clean),
                Command = DelegateCommand.CreateWeak(async (__) => {
                  await filter.CleanFilterAsync().ConfigureAwait(false);
                }, true)
              }
            };
            Evdanex.AppStudio.Client.Pages.Common.PageState.Current.RootFrame.ShowMenu(menu, true);
          }
          else
          {
            vm.MobileHost.Task.NavigateToDataItem(filter);
          }
        }
      }, false);

      // Images come from the application-wide user experience service rather than the view model,
      // so they are set before any binding context exists.
      var ui = ApplicationService.Browser.UserExperience;
      this.filterEmpty.Image = ui.GetSystemImage(AppStudio.Extensions.SystemImage.FilterEmpty);
      this.filterEmpty.Command = filterCommand;
      this.filterFilled.Image = ui.GetSystemImage(AppStudio.Extensions.SystemImage.FilterFilled);
      this.filterFilled.Command = filterCommand;
    }
  }
}
