/*
 * Code-behind for a XAML page whose constructor only loads its compiled markup.
 */
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages {

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TestPage {

		public TestPage() {
			InitializeComponent();
		}

	}
}
