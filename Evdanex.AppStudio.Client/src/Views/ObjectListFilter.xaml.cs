/*
 * Code-behind for a Xamarin.Forms view whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObjectListFilter : ContentView
    {
        public ObjectListFilter()
        {
            // Loads the compiled XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
