using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client
{
    internal class DeveloperToolsConfiguration
    {
        public bool IsSelectionButtonVisible { get; }

        // Developer colours that paint the background of every dynamic view, tab view or section
        // view to show their bounds; Color.Default (the default) leaves the styled colour.
        public Color DynamicViewBackgroundColor { get; set; } = Color.Default;
        public Color TabViewBackgroundColor { get; set; } = Color.Default;
        public Color SectionViewBackgroundColor { get; set; } = Color.Default;

        public DeveloperToolsConfiguration()
        {
            // Windows and Web hide the selection button; every other platform shows it.
            switch (MobileHost.Configuration.Platform)
            {
                case MobilePlatform.Windows:
                case MobilePlatform.Web:
                    IsSelectionButtonVisible = false;
                    break;
                default:
                    IsSelectionButtonVisible = true;
                    break;
            }
        }
    }

    internal static class DeveloperTools
    {
        /// <summary>
        /// Built once, when DeveloperTools is first used, so MobileHost.Configuration.Platform must
        /// be set by then and is never re-read.
        /// </summary>
        public static DeveloperToolsConfiguration Configuration { get; } = new DeveloperToolsConfiguration();
    }
}
