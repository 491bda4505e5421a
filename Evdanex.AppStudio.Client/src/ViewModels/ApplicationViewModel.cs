/*
 * Builds a read-only card for one application's settings. CreateAsync copies the title, the
 * description, an optional controller address and a logo into a new view model, and CreateView
 * lays those values out in a fixed-size grid. Instances must come from CreateAsync, because the
 * constructor is private and CreateView only reads the properties that CreateAsync fills.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using System.ComponentModel;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Model;
using TimeZoneConverter;
using Evdanex.AppStudio.Extensions;
using ZXing;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Extensions;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public class ApplicationViewModel : ViewModelBase
    {
        public ApplicationSettings ApplicationSettings { get; private set; }

        private ApplicationViewModel() { }

        public string Title { get; set; }
        public string Description { get; set; }
        public string ControllerAddress { get; set; }
        public MobileImage MobileImage { get; set; }

        /// <summary>
        /// The logo is fetched from the application service only when none is passed and LocalId is
        /// nonzero. If that still gives null, the system mobile app icon is used. The controller
        /// address is kept only when forced visible or when it differs from the system default, so
        /// a default address leaves ControllerAddress null and its label empty.
        /// </summary>
        internal static async Task<ApplicationViewModel> CreateAsync(ApplicationSettings app, MobileImage logo = null, bool isKnownControllerVisible = false)
        {
            if (logo == null && app.LocalId != 0)
                logo = ApplicationService.GetApplicationLogoImage(app.LocalId);
            var avm = new ApplicationViewModel { ApplicationSettings = app, Title = app.DescriptionHeader, Description = app.DescriptionDetails };
            if (isKnownControllerVisible || app.ControllerAddress != SettingsContext.Current.System.DefaultControllerAddress)
                avm.ControllerAddress = app.ControllerAddress.ToString();
            avm.MobileImage = logo ?? ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.MobileAppIcon);
            return avm;
        }

        public View CreateView()
        {
            var g = new Layouts.SmartGrid() { WidthRequest = 400, HeightRequest = 150 }; // 400  

            g.BackgroundColor = MobileView.SystemBackgroundColor.GetColor();

            // There are three columns: a 150-wide image column, a 2-unit spacer and a star-sized
            // text column. The five rows alternate auto-height text rows with 2-unit spacers, so
            // the labels land in rows 0, 2 and 4 while the image spans all five rows in column 0.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = 2 });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = 2 });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = 2 });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var image = new Views.Image { Source = MobileImage };
            Grid.SetRowSpan(image, 5);
            g.Children.Add(image);

            var labelh = new Views.Label { Text = Title ?? "" };
            Grid.SetColumn(labelh, 2);
            g.Children.Add(labelh);

            var labeld = new Views.Label { Text = Description ?? "" };
            Grid.SetColumn(labeld, 2);
            Grid.SetRow(labeld, 2);
            g.Children.Add(labeld);

            var labelc = new Views.Label { Text = ControllerAddress ?? "" };
            Grid.SetColumn(labelc, 2);
            Grid.SetRow(labelc, 4);
            g.Children.Add(labelc);
            return g;
        }
    }
}
