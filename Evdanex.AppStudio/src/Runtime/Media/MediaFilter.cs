/*
 * Base for per-sample filters. Reset records the media format and the highest channel index before
 * calling the subclass hook. ProcessAsync then rewrites an interleaved buffer in place, passing
 * each sample to Process with a channel number that cycles from 0 to ChannelCount − 1.
 */
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime.Media
{
    public abstract class MediaFilter : IMediaFilter
    {
        private short _maxChannelNo;

        public MediaInfo MediaInfo { get; private set; }

        protected virtual void OnReset(MediaInfo mi)
        {
        }

        public void Reset(MediaInfo mi)
        {
            // Rejecting counts of zero or below keeps _maxChannelNo from becoming negative.
            if (mi.ChannelCount <= 0)
            {
                throw new InvalidOperationException($"Invalid number of channels: {mi.ChannelCount}");
            }
            MediaInfo = mi;
            _maxChannelNo = (short)(mi.ChannelCount-1);
            OnReset(mi);
        }

        public virtual Task ProcessAsync(float[] data)
        {
            short channel = 0;
            var l = data.Length;
            // With two channels, samples are tagged 0, 1, 0, 1 and so on. Before any Reset
            // _maxChannelNo is 0, so every sample is tagged channel 0.
            for (int bx = 0; bx < l; bx++)
            {
                data[bx] = (float)Process(data[bx],channel);
                if (channel < _maxChannelNo)
                {
                    channel++;
                }
                else
                {
                    channel = 0;
                }
            }
            return Task.CompletedTask;
        }

        public abstract double Process(double data,short channel);

        public virtual IMediaFilter GetDisabledFilter()
        {
            return null;
        }
    }
}
