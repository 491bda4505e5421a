/*
 * Sets up an image page whose state object exists before the XAML loads and is then handed the
 * page's root, title and two separators; loading that state only applies styles.
 */
using Evdanex.AppStudio.Client.Pages.Common;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Evdanex.AppStudio.Client.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePage : PageWithState
    {
        public ImagePage()
        {
            PageState = new ImageScannerPageState(this);
            InitializeComponent();
            // Must follow InitializeComponent, since the XAML-named Root, PageTitle and separators
            // are only assigned there.
            PageState.SetRoot(Root, PageTitle, new View[] { RootSeparator, RootSeparator2 });
        }

        public class ImageScannerPageState : PageState<ImagePage>
        {
            public ImageScannerPageState(ImagePage page) : base(page)
            {
            }

            /// <summary>
            /// Has no await, so it runs InitStyles synchronously and returns an already completed
            /// task.
            /// </summary>
            protected override async Task OnLoadStateAsync()
            {
                InitStyles();
            }
        }

    }
}
