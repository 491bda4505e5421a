/*
 * Opens a WebSocket connection for a named media stream by building the connection address from
 * fixed stream settings. The base address depends on whether the service's controller host is
 * exactly "localhost"; the type, name, encoding, sample rate and channel count always go into the
 * query string, followed by any extra parameters.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// All settings are fixed at construction and read only when the address is requested.
    /// </summary>
    public class MediaHubClient : WebSocketConnection
    {
        private readonly ApplicationService _service;

        private readonly String _type;
        private readonly String _name;
        private readonly String _encoding;
        private readonly int _sampleRate;
        private readonly int _channelCount;
        private readonly Dictionary<String, String> _parameters;

        public const string TypeAudioFilter = "AudioFilter";

        public const string EncodingPcmFloat = "PcmFloat";

        public MediaHubClient(ApplicationService service, string type, string name, string encoding, int sampleRate,
            int channelCount, Dictionary<string, string> parameters) : base(false)
        {
            _service = service;

            _type = type;
            _name = name;
            _encoding = encoding;
            _sampleRate = sampleRate;
            _channelCount = channelCount;
            _parameters = parameters;
        }

        protected override Task<Uri> OnGetConnectionMonitorAddressAsync(bool allowFromCache, CancellationToken ct)
        {
            Uri baseAddress;

            if (_service.ControllerAddress.Host == "localhost")
            {
                baseAddress = new Uri("ws://localhost:51247/");
            }
            else
            {
                baseAddress = new Uri("wss://media-relay.example/");
            }

            var path = $"Type={_type}&Name={_name}&Encoding={_encoding}&SampleRate={_sampleRate}&ChannelCount={_channelCount}";

            if (_parameters != null)
            {
                foreach (var k in _parameters.Keys)
                {
                    // Extra parameter keys and values are escaped with Uri.EscapeDataString and
                    // appended in the dictionary's enumeration order.
                    path += $"&{Uri.EscapeDataString(k)}={Uri.EscapeDataString(_parameters[k])}";
                }
            }

            // The relative "media?..." part is resolved against the base address, so the base's
            // trailing slash makes "media" its last path segment, followed by the query built
            // above.
            baseAddress = new Uri(baseAddress, $"media?{path}");

            return Task.FromResult(baseAddress);
        }
    }
}
