/*
 * Xamarin.Forms content page whose layout is XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TestPage2 : ContentPage
    {
        public TestPage2()
        {
            // Builds the XAML-declared controls; they exist only after this call.
            InitializeComponent();
        }
    }
}
