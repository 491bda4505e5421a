/*
 * Sends audio to a named remote filter through a MediaHubClient and overwrites the buffer with the
 * reply. The client is created on the first ProcessAsync using the format recorded by the last
 * Reset, so Reset must come first. A later reset to a different sample rate or channel count drops
 * the client, and the next call reconnects. Each call writes the samples as 32-bit floats, sends
 * them on the push channel, then reads the same number of floats back into the array.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class RemoteMediaFilter : MediaFilter
    {
        private readonly MobileHost _mh;
        private readonly string _name;
        private MediaHubClient _hubClient;
        private MediaInfo _mi;

        protected Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        public RemoteMediaFilter(MobileHost mh, string name)
        {
            _mh = mh;
            _name = name;
        }

        protected override void OnReset(MediaInfo mi)
        {
            // A new format needs a new connection; a reset in the same format keeps the one there is.
            if (_mi != null && (_mi.SampleRate != mi.SampleRate || _mi.ChannelCount != mi.ChannelCount))
                _hubClient = null;
            _mi = mi;
        }


        private void Connect()
        {
            // Subclasses must fill Parameters before the first ProcessAsync, because they are
            // handed over only here.
            _hubClient= new MediaHubClient(_mh.ApplicationService, "AudioFilter", _name, "PcmFloat", (int)_mi.SampleRate, _mi.ChannelCount, Parameters);
        }

        public override double Process(double data, short channel)
        {
            // Samples can only go through the buffer-based path, since every exchange with the hub
            // carries a whole buffer.
            throw new System.NotImplementedException("Use ProcessAsync(float[])");
        }

        public override async Task ProcessAsync(float[] data)
        {
            if (_hubClient == null)
            {
                Connect();
                _hubClient.StartConnectionMonitor();
            }
            var ch = _hubClient.PushChannel;
            using (var mem = new MemoryStream())
            {
                // leaveOpen is true so that disposing the writer flushes it without closing mem,
                // which is still sent below.
                using (var bw = new BinaryWriter(mem, Encoding.ASCII, true))
                {
                    foreach (var sample in data)
                    {
                        bw.Write(sample);
                    }
                }
                // Rewound so that SendAsync reads from the first byte.
                mem.Position = 0;
                await ch.SendAsync(mem, CancellationToken.None).ConfigureAwait(false);
            }

            var stream = await ch.GetReceiveStreamAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                using (var br = new BinaryReader(stream))
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        // BinaryReader.ReadSingle throws EndOfStreamException if the reply holds
                        // fewer floats than were sent.
                        data[i] = br.ReadSingle();
                    }
                }
            }
            finally {
                stream?.Dispose();
            }

        }

    }
}
