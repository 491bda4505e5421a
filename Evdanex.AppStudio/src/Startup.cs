using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio
{
    /// <summary>
    /// Start-up of the core; the platform's start-up calls Initialize first, before it applies
    /// its settings and registers its services.
    /// </summary>
    public static class Startup
    {
        private static bool _wasInitialized;

        /// <summary>
        /// Runs once per process: the client side of actions runs on this device, and the default
        /// translations are read from the core's resources.
        /// </summary>
        public static void Initialize()
        {
            if (_wasInitialized)
                return;
            _wasInitialized = true;

            MobileAction.DefaultMobileHostSide = MobileHostSide.Client;
            _ = MobileApplicationLocalization.Default;
        }
    }
}
