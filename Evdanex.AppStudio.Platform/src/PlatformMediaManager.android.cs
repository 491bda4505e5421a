/*
 * Plugs the platform player into MediaManager: each requested name gets a new PlatformMediaPlayer
 * bound to this manager.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Platform.Extensions;

namespace Evdanex.AppStudio.Platform.Extensions
{
    class PlatformMediaManager : MediaManager
    {
        protected override MediaPlayer CreateMediaPlayer(string name)
        {
            return new PlatformMediaPlayer(this, name);
        }
    }
}
