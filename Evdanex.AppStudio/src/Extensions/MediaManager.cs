/*
 * Hands out one MediaPlayer per name, creating it on first request through the overridable
 * CreateMediaPlayer.
 */
using System.Collections.Generic;

namespace Evdanex.AppStudio.Extensions
{
    public abstract class MediaManager
    {
        /// <summary>
        /// Static, so all MediaManager instances share it: a name maps to one player for the whole
        /// process, created by whichever manager asked first.
        /// </summary>
        private static readonly Dictionary<string, MediaPlayer> Players =
            new Dictionary<string, MediaPlayer>();

        public MediaPlayer GetPlayer(string name)
        {
            MediaPlayer player;
            lock (Players)
            {
                if (!Players.TryGetValue(name, out player))
                    Players[name] = player = CreateMediaPlayer(name);
            }
            return player;
        }
        protected virtual MediaPlayer CreateMediaPlayer(string name)
        {
            return new MediaPlayer(this, name);
        }
    }
}
