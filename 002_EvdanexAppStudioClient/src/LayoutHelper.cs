using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client
{
    internal class DeveloperToolsConfiguration
    {
        public bool IsSelectionButtonVisible { get; }

        public DeveloperToolsConfiguration()
        {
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
        public static DeveloperToolsConfiguration Configuration { get; } = new DeveloperToolsConfiguration();
    }
}
