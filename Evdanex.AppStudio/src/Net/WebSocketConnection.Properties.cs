/*
 * Declares the channel table and the connection's public state: mode flags fixed at construction,
 * the push channel, the event set when a server's receiver ends, and four counters that the send
 * and receive paths add to.
 */
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Net
{
    public partial class WebSocketConnection
    {
        /// <summary>
        /// Top even number CreateChannel tries before wrapping back to 0.
        /// </summary>
        private const ushort MaxChannelNumber = 65534;

        private readonly DataCache<ushort, WebSocketChannel> _channels = new DataCache<ushort, WebSocketChannel>();

        public bool IsMultiChannel { get; }

        public bool KnownMessageSize { get; }

        public WebSocketChannel PushChannel { get; }

        public AsyncManualResetEvent WhenClosed { get; } = new AsyncManualResetEvent(false);

        public SpeedMeter SentBytesMeter { get; } = new SpeedMeter(0UL);

        public SpeedMeter ReceivedBytesMeter { get; } = new SpeedMeter(0UL);

        public SpeedMeter SentMessagesMeter { get; } = new SpeedMeter(0UL);

        public SpeedMeter ReceivedMessagesMeter { get; } = new SpeedMeter(0UL);
    }
}
