using System.Threading.Tasks;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Device-wide settings of outside services (maps, location source) and a debug log.
    /// </summary>
    public static class MobileEnvironment
    {
        private static readonly Logger Log = LogManager.GetLogger("MobileEnvironment");

        public class GoogleMapsSettings
        {
            public string ApiKey { get; set; }
        }

        public class EnvironmentSettings
        {
            public GoogleMapsSettings GoogleMaps { get; set; }

            /// <summary>
            /// Location source; "Native" refuses mock locations.
            /// </summary>
            public string GPS { get; set; }
        }

        public static EnvironmentSettings Settings { get; } = new EnvironmentSettings();

        public static Task LogDebugAsync(string message, string category, int level, string source)
        {
            Log.Debug($"[{source}/{category}/{level}] {message}");
            return Task.CompletedTask;
        }
    }
}
