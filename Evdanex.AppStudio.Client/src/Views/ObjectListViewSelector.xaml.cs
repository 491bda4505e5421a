/*
 * A Xamarin.Forms content view whose layout comes entirely from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObjectListViewSelector : ContentView
    {
        public ObjectListViewSelector()
        {
            // Builds the XAML-defined children; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
