/*
 * Styles the selector's header, first with a style named in the browser's current theme and then,
 * when the binding context becomes an ObjectListViewModel, with the selected object's own header
 * style if one is present.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObjectListObjectSelector
    {
        public ObjectListObjectSelector()
        {
            InitializeComponent();

            ApplyDefaultHeaderStyle(tbObject, "ViewHeader");

            // Hooked after the default style is applied, so a view-model style replaces it.
            BindingContextChanged += OnBindingContextChanged;
        }

        public void ApplyDefaultHeaderStyle(View header, string styleName = "ViewHeader")
        {
            var tabHeaderStyle = ApplicationService.Browser.CurrentTheme.Styles[styleName];

            header.ApplyStyle(tabHeaderStyle, ApplicationService.Browser.MobileHost);
        }
        
        private void OnBindingContextChanged(object sender, EventArgs eventArgs)
        {
            if (BindingContext is ObjectListViewModel viewModel)
            {
                // With no selected object this yields null, and the theme's default header style
                // stays in place.
                var headerStyle = viewModel.SelectedObject?.MobileObject.HeaderStyle.WithDesigner(null, viewModel.MobileHost, "CollectionHeader");
                if (headerStyle != null)
                {
                    tbObject.ApplyStyle(headerStyle, viewModel.MobileHost);
                }
            }
        }
    }
}
