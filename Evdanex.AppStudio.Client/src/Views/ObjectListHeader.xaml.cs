/*
 * Header view with add and reload buttons for an object list. The constructor sizes both buttons
 * and takes their icons from the browser's user experience. Each time the binding context becomes
 * an ObjectListViewModel, the add button gets its behavior and the reload button gets its tooltip
 * and command.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObjectListHeader : ContentView
    {
        /// <summary>
        /// Read only when the binding context changes, so it must be set before then.
        /// </summary>
        public bool IsAddVisible { get; set; } = true;

        public ObjectListHeader ()
        {
            this.InitializeComponent();

            this.BindingContextChanged += this.OnBindingContextChanged;

            IUserExperience _UserExperience = ApplicationService.Browser.UserExperience;

            this.bAdd.ItemSize = 32;
            this.bAdd.Image = _UserExperience.GetSystemImage(SystemImage.Add);

            this.bReload.ItemSize = 32;
            this.bReload.Image = _UserExperience.GetSystemImage(SystemImage.Reload);
        }

        private void OnBindingContextChanged (object sender, EventArgs eventArgs)
        {
            bool _IsVisible = this.IsAddVisible;

            if (this.BindingContext is ObjectListViewModel viewModel)
            {
                // Both flags must hold; a true header flag with a false view model flag hides add.
                _IsVisible = this.IsAddVisible && viewModel.IsAddVisible;

                if (_IsVisible)
                {
                    viewModel.CreateAddBehavior(this.bAdd, null, null);
                }

                this.bReload.ToolTip = viewModel.MobileHost.Translator["!Menu.Refresh"];
                // Each context change replaces the command with one bound to the new view model.
                this.bReload.Command = DelegateCommand.CreateWeak(_ => viewModel.LoadData(true), true, viewModel.MobileHost, null, null);
            }

            // Nothing here makes the button visible again, so once hidden it stays hidden for
            // later contexts.
            if (_IsVisible == false)
            {
                this.bAdd.IsVisible = false;
            }
        }
    }
}
