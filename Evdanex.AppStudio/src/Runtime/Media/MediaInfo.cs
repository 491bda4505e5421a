/*
 * Holds a stream's sample rate, channel count, sample sizes, byte rate and duration, filled by
 * sources and read by filters.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class MediaInfo
    {
        public double SampleRate { get; set; }
        public short ChannelCount { get; set; }
        public short BitsPerSample { get; set; }
        public int BytesPerSecond { get; set; }
        public short BytesPerSample { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
