/*
 * Hosts an item editor with an add button appended to Root; pressing it asks the
 * ViewItemDesignViewModel in the binding context to add an item at ViewItemLocation, passing this
 * box, and does nothing when the context is of another type.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views
{
    public sealed partial class ViewItemDesignBox : ContentView
    {
        /// <summary>
        /// Read when the add button is pressed, not at construction, so it can be set after the box
        /// is built.
        /// </summary>
        public ViewItemDesignViewModel.ViewItemLocation ViewItemLocation { get; set; }

		public ViewItemDesignBox()
        {
            this.InitializeComponent();
            Evdanex.AppStudio.Client.Builders.ViewBuilder.ConfigureEditorSize(this.RootEntry);

            MobileButton addButton = new MobileButton
            {
                SystemImage = SystemImage.Add,
                IsSquare = true,
                Command = DelegateCommand.CreateWeak(delegate (object _)
                {
                    ViewItemDesignViewModel viewItemDesignViewModel = base.BindingContext as ViewItemDesignViewModel;
                    bool flag = viewItemDesignViewModel != null;
                    if (flag)
                    {
                        viewItemDesignViewModel.Add(this, this.ViewItemLocation);
                    }
                }, false, null, null, null)
            };
            this.Root.Children.Add(addButton);
        }
    }
}
