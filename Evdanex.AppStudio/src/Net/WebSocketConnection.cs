/*
 * Multiplexes request and response streams over one WebSocket: channels this side creates get even
 * numbers, channels for the peer's requests get odd numbers, and a single receiver loop routes
 * each incoming message to its channel. In multi-channel mode each message starts with a two-byte
 * channel number, and at a channel's message start a four-byte size may follow. A server instance
 * starts receiving when constructed; a client connects through ConnectAsync, usually driven by the
 * connection monitor, which reconnects after each disconnect. ConnectionNumber is a generation
 * stamp raised at every client disconnect; channels, runs and continuations carry it, and work
 * with a stale stamp is dropped or fails with OperationCanceledException. _lockConnection guards
 * the channel table, runs, continuations and the stamp, while _allowSend lets one send through at
 * a time.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Net
{
    public partial class WebSocketConnection : IDisposable
    {
        public delegate Task OnProcessRequestAsyncDelegate(WebSocketRun wsr);

        public delegate Task RequestStreamContinuationDelegate(
            WebSocketRun wsr);

        /// <summary>
        /// Receive buffer size; a larger data frame arrives over several ReceiveAsync calls, each
        /// passed to the channel in turn.
        /// </summary>
        private const int BufferSize = 1024*16;
        /// <summary>
        /// Ping period; ConnectAsync sets the client keep-alive to twice this, 30 seconds.
        /// </summary>
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Filled by RegisterContinuation and keyed by request channel number; ProcessRequest takes
        /// and removes an entry to handle the next request on that number.
        /// </summary>
        private readonly DataCache<int, RequestStreamContinuationDelegate> _additionalStreamHandlers;
        private readonly bool _isClient;
        private readonly object _lockConnection = new object();
        private readonly SemaphoreSafe _allowSend;
        private readonly string _listenerUrl;
        /// <summary>
        /// Runs of incoming requests keyed by the peer's even request number, from ProcessRequest
        /// until the run ends, is cancelled or the client disconnects.
        /// </summary>
        private readonly DataCache<int, WebSocketRun> _runs;
        /// <summary>
        /// Next number CreateChannel tries; it starts at 0 and moves in steps of two, so it stays
        /// even.
        /// </summary>
        private ushort _channelCounter;
        private WebSocketConnection.OnProcessRequestAsyncDelegate _onProcessRequestAsync;
        /// <summary>
        /// Completed the first time OnProcessRequestAsync is set; runs wait on it, so requests that
        /// arrive earlier are held rather than lost.
        /// </summary>
        private readonly TaskCompletionSource<int> _tcsWhenOnProcessRequestAsyncSet;
        private WebSocket _ws;
        /// <summary>
        /// StartConnectionMonitor copies this, so a change applies from the next start.
        /// </summary>
        public TimeSpan ConnectionMonitorDelay = TimeSpan.FromSeconds(3);

        private WebSocketConnection(bool isClient, bool isMultiChannel)
        {
            _isClient = isClient;
            IsMultiChannel = isMultiChannel;
            KnownMessageSize = isMultiChannel;
            // One send permit: a client starts with none, so SendAsync waits until ConnectAsync
            // has a socket, while a server already has its socket and starts with the permit free.
            _allowSend = new SemaphoreSafe(_isClient ? 0 : 1, 1);
            // Created first, so it gets number 0; the client's disconnect cleanup keeps only
            // channel 0, so this channel lasts across reconnects.
            PushChannel = CreateChannel(ConnectionNumber);
            _runs = new DataCache<int, WebSocketRun>(TimeSpan.FromHours(4), ExpirationType.Sliding);
            _additionalStreamHandlers = new DataCache<int, RequestStreamContinuationDelegate>(
                TimeSpan.FromMinutes(5), ExpirationType.Sliding);
            _tcsWhenOnProcessRequestAsyncSet =
                new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public WebSocketConnection(WebSocket ws, bool isMultiChannel, string listenerUrl) : this(false, isMultiChannel)
        {
            _ws = ws;
            _listenerUrl = listenerUrl;
            // WhenClosed is set however the receiver ends, so waiters learn the connection is
            // gone.
            SmartDispatcher.RunDetachedTask(async () =>
            {
                try
                {
                    await StartReceiverAsync(ws, CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    WhenClosed.Set();
                }
            });
        }

        public WebSocketConnection(bool multiChannel) : this(true, multiChannel)
        {
        }

        /// <summary>
        /// connectionNumber only guards the call: 0 accepts any generation, another value must
        /// equal ConnectionNumber or OperationCanceledException is thrown; the new channel always
        /// gets the current ConnectionNumber.
        /// </summary>
        public WebSocketChannel CreateChannel(int connectionNumber = 0)
        {
            lock (_lockConnection)
            {
                ValidateConnectionNumber(connectionNumber, true);
                var loopAboutDone = false;
                // Example: counter 65534 taken → wrap to 0 and keep scanning; finding 65534 taken
                // a second time means every even number is in use.
                while (_channels[_channelCounter] != null)
                {
                    if (_channelCounter < MaxChannelNumber)
                    {
                        _channelCounter += 2;
                    }
                    else
                    {
                        if (loopAboutDone)
                            throw new InvalidOperationException("No free channels");
                        loopAboutDone = true;
                        _channelCounter = 0;
                    }
                }
                var ch = new WebSocketChannel(this, _channelCounter, false, ConnectionNumber);
                _channels[_channelCounter] = ch;
                // Past 65534 the ushort wraps to 0.
                _channelCounter += 2;
                return ch;
            }
        }

        internal void DestroyChannel(WebSocketChannel ch)
        {
            lock (_lockConnection)
            {
                ushort number = ch.Number;
                // Compares identity, not just number, so a stale channel whose number has since
                // been reused (after a reconnect, or after the receiver removed a finished request
                // channel) cannot remove the newer one.
                if (_channels[number] != ch)
                    return; // Channel is already destroyed
                _channels.ChangeItemOwnership(number, false);
                _channels.RemoveItem(number);
            }
        }

        /// <summary>
        /// Only odd numbers, which belong to peer requests, are created on demand; an absent even
        /// number is one of this side's channels that is already gone, so null is returned.
        /// </summary>
        private WebSocketChannel GetChannel(ushort number)
        {
            lock (_lockConnection)
            {
                var result = _channels[number];
                if (result != null)
                    return result;
                var isClientChannel = ((number & 1) == 1);
                if (!isClientChannel)
                    return null;
                result = new WebSocketChannel(this, number, true, ConnectionNumber);
                _channels[number] = result;
                return result;
            }
        }

        /// <summary>
        /// Runs beside the receiver for multi-channel clients. A failed ping is logged and the loop
        /// goes on; only cancellation or a socket that is no longer Open ends it.
        /// </summary>
        private async Task StartPingSenderAsync(WebSocket ws, CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    await Task.Delay(PingInterval, cancellationToken).ConfigureAwait(false);
                    var state = ws.State;
                    if (state != WebSocketState.Open)
                    {
                        Log.Info($"Ping terminated - state: {state}");
                        break;
                    }

                    using (new TimeCounter("SendPing", LogLevel.Info, false, Log, null, 10000))
                    {
                        await PushChannel.SendPingAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch when (cancellationToken.IsCancellationRequested)
                {
                    Log.Info("Ping cancelled");
                    break;
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Ping error");
                }
            }
        }

        protected DateTime StartTime { get; } = DateTime.UtcNow;
        /// <summary>
        /// Starts at 1 and ConnectAsync raises it at every disconnect, so every stamp taken earlier
        /// becomes stale.
        /// </summary>
        protected int ConnectionNumber { get; private set; } = 1;
        protected DateTime ConnectionStartTime { get; private set; }

        public string GetSpeedStatus()
        {
            // "#,#" groups digits, e.g. 1234567 → 1,234,567 with a comma culture, and prints zero
            // as an empty string.
            return
                $"Sent {SentMessagesMeter.Count:#,#} ({SentBytesMeter.Count:#,#} bytes), received {ReceivedMessagesMeter.Count:#,#} ({ReceivedBytesMeter.Count:#,#} bytes)";
        }

        internal async Task SendAsync(ArraySegment<byte> buffer, int connectionNumber, bool endOfMessage,
            CancellationToken cancellationToken)
        {
            // Sends are serialised on the shared socket. The generation check comes after the
            // wait, so a send queued before a disconnect fails rather than going out on the next
            // socket. The token limits only the wait, not the send.
            await _allowSend.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ValidateConnectionNumber(connectionNumber, true);
                await _ws.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage, CancellationToken.None).ConfigureAwait(false);
                SentBytesMeter.Add(buffer.Count);
                SentMessagesMeter.Add(1);
            }
            finally
            {
                _allowSend.Release();
            }
        }

        public bool ValidateConnectionNumber(int connectionNumber, bool throwException)
        {
            // Read under the lock because ConnectAsync changes ConnectionNumber under it.
            if (connectionNumber != 0)
                lock (_lockConnection)
                {
                    if (connectionNumber != ConnectionNumber)
                    {
                        if (throwException)
                            throw new OperationCanceledException("ConnectionChanged");
                        return false;
                    }
                }

            return true;
        }

        /// <summary>
        /// Exceptions inside the loop are logged and end it, as do a close message and a short
        /// channel-number header; nothing is thrown to the caller.
        /// </summary>
        private async Task StartReceiverAsync(WebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[BufferSize];
            var arraySegment = new ArraySegment<byte>(buffer);
            // Every receive pushes the deadline a minute ahead, so a minute without incoming data
            // cancels the pending read and ends the loop.
            var ctsWatchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var ctWatchdog = ctsWatchdog.Token;
            while (true)
            {
                try
                {
                    WebSocketReceiveResult result = null;

                    // Reads exactly size header bytes into the start of buffer, across frames if
                    // needed, and returns how many are still missing. Example: Receive(2) on a
                    // message ending after 1 byte returns 1.
                    async Task<int> Receive(int size)
                    {
                        var offset = 0;
                        do
                        {
                            ctsWatchdog.CancelAfter(TimeSpan.FromMinutes(1));
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, offset, size), ctWatchdog)
                                .ConfigureAwait(false);
                            var count = result.Count;
                            ReceivedBytesMeter.Add(count);
                            offset += count;
                            size -= count;
                        } while (!result.EndOfMessage && size > 0);

                        return size;
                    }

                    ushort channelNo;
                    if (IsMultiChannel)
                    {
                        System.Diagnostics.Trace.WriteLine("WebSocket. Receiving channel number");
                        // A message too short to hold a channel number, such as a close frame with
                        // no data, ends the receiver.
                        if (await Receive(2).ConfigureAwait(false) > 0)
                            break;
                        channelNo = BitConverter.ToUInt16(buffer, 0);
                    }
                    else
                    {
                        // With no header, a client treats every message as a reply to its push
                        // channel (1 maps to 0 below), a server as a request answered on channel
                        // 1.
                        channelNo = (ushort) (_isClient ? 1 : 0);
                    }

                    // Even numbers are peer requests and odd ones replies to this side's requests;
                    // the local channel is the partner number. Example: incoming 4 → channel 5,
                    // created if new; incoming 5 → channel 4, this side's own.
                    var isRequest = (channelNo & 1) == 0;
                    WebSocketChannel ch;
                    if (isRequest)
                    {
                        ch = GetChannel((ushort)(channelNo + 1));
                    }
                    else
                    {
                        ch = GetChannel((ushort)(channelNo - 1));
                        if (ch == null)
                        {
                            Log.Error($"Channel {channelNo - 1} not found");
                        }
                    }

                    // result is null in single-channel mode, so the size is read only in
                    // multi-channel mode and only when the header frame did not already end the
                    // message; a short size read is skipped without signalling.
                    if (ch != null && ch.IsMessageStart && result != null && !result.EndOfMessage && KnownMessageSize)
                    {
                        System.Diagnostics.Trace.WriteLine($"WebSocket. Receiving size #{channelNo}");
                        if (await Receive(4).ConfigureAwait(false) == 0)
                        {
                            var size = BitConverter.ToUInt32(buffer, 0);
                            System.Diagnostics.Trace.WriteLine($"WebSocket. Received size={size} #{channelNo}");
                            ch.SignalSize(size);
                        }
                    }

                    // A message that ended inside its header has no data, so the channel gets zero
                    // bytes and the end flag.
                    if (result != null && result.EndOfMessage)
                        ch?.Signal(buffer, 0, true);
                    else
                    {
                        // Each frame is read into the buffer from offset 0. Frames for an unknown
                        // channel are still read and dropped, so the next message starts in step.
                        do
                        {
                            System.Diagnostics.Trace.WriteLine(
                                $"WebSocket. Receiving data #{channelNo}");
                            ctsWatchdog.CancelAfter(TimeSpan.FromMinutes(1));

                            result = await ws.ReceiveAsync(arraySegment, ctWatchdog)
                                .ConfigureAwait(false);
                            var count = result.Count;
                            ReceivedBytesMeter.Add(count);
                            System.Diagnostics.Trace.WriteLine(
                                $"WebSocket. Received data #{channelNo} (count={count})");
                            switch (result.MessageType)
                            {
                                // A close ends the receiver; a text frame throws into the general
                                // catch, which also ends it.
                                case WebSocketMessageType.Close:
                                    return;
                                case WebSocketMessageType.Binary:
                                    ch?.Signal(buffer, count, result.EndOfMessage);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        } while (!result.EndOfMessage);
                    }

                    // Once a peer request has fully arrived, its channel leaves the table, so a
                    // later request on the same number gets a fresh channel.
                    if (isRequest && ch != null && ch.EndOfMessage)
                        lock (_lockConnection)
                        {
                            _channels.ChangeItemOwnership(ch.Number, false);
                            _channels.RemoveItem(ch.Number);
                        }

                    ReceivedMessagesMeter.Add(1);
                }
                catch when (IsDisposed)
                {
                    // Errors caused by Dispose aborting the socket end the loop without logging.
                    break;
                }
                catch (WebSocketException e) when (e.HResult == unchecked((int) 0x80004005))
                {
                    // This HResult is logged at Info as a routine end, with details at Trace; any
                    // other exception is logged as an error.
                    Log.Info($"Receiver terminated: {e.Message} (watchdog:{ctWatchdog.IsCancellationRequested}, ct:{ct.IsCancellationRequested}), listenerUrl: {_listenerUrl}");
                    Log.Trace(e, "Receiver terminated");
                    break;
                }
                catch (Exception e)
                {
                    Log.Error(e,
                        $"Receiver terminated (watchdog:{ctWatchdog.IsCancellationRequested}, ct:{ct.IsCancellationRequested}), listenerUrl: {_listenerUrl}");
                    break;
                }
            }
        }

        /// <summary>
        /// Covers one client connection from connect to disconnect, returning or throwing only
        /// after the socket is gone and the state reset; the monitor then calls it again.
        /// </summary>
        protected async Task ConnectAsync(Uri uri, CancellationToken ct)
        {
            if (_isClient)
            {
                Log.Info($"Connecting: {uri}");
                // Plain ws is allowed only for the local host (localhost, 127.0.0.1, ::1).
                if (!uri.IsLoopback && uri.Scheme != "wss")
                    throw new InvalidOperationException($"Expected 'wss://'. Uri: {uri}");

                var ws = new ClientWebSocket();
                try
                {
                    ws.Options.KeepAliveInterval = PingInterval + PingInterval;
                    // Stays false if the connect throws, so the monitor's next address lookup is
                    // told not to use a cached address.
                    _allowAddressFromCache = false;
                    await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
                    _allowAddressFromCache = true;
                    ConnectionStartTime = DateTime.UtcNow;
                    // Runs before _ws is set and the permit released, so SendAsync callers stay
                    // blocked until it returns.
                    await OnConnectedAsync(ct).ConfigureAwait(false);
                    Log.Info($"Connected: {uri}");
                    _ws = ws;
                    _allowSend.Release();

                    Exception e = null;
                    try
                    {
                        using (var ctsPing = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            if (IsMultiChannel)
                                SmartDispatcher.RunDetachedTask(() => StartPingSenderAsync(ws, ctsPing.Token));

                            try
                            {
                                Log.Info($"Starting receiver: {uri}");
                                // Awaited here, so this method lasts as long as the connection.
                                await StartReceiverAsync(ws, ct).ConfigureAwait(false);
                            }
                            finally
                            {
                                // Stops the pinger and aborts the socket on every ending of the
                                // receiver.
                                ctsPing.Cancel();
                                ws.Abort();
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        // Kept and rethrown after cleanup, so the cleanup runs however the
                        // connection ended.
                        e = e1;
                    }

                    // Takes the permit back: waits out a send still in flight and keeps later
                    // sends blocked until the next connect releases it.
                    await _allowSend.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                    
                    _ws = null;
                    Log.Info($"Disconnected: {uri}");
                    lock (_lockConnection)
                    {
                        _additionalStreamHandlers.Clear();
                        _runs.Clear();
                        // From here, anything stamped with the old number fails its validation.
                        ConnectionNumber = ConnectionNumber + 1;
                        // The push channel is aborted with the rest but is the only one kept, then
                        // moved to the new generation.
                        foreach (var wsc in _channels.Keys)
                            _channels[wsc].AbortAfterDisconnect();
                        _channels.RemoveItems(wsc => wsc.Number != 0);
                        PushChannel.SetConnectionNumberAndCancelAbort(ConnectionNumber);
                    }

                    if (e != null)
                        ExceptionDispatchInfo.Capture(e).Throw();
                }
                finally
                {
                    if (ws != null)
                        ((IDisposable) ws).Dispose();
                }
            }
            else
            {
                throw new InvalidOperationException("Expected ClientWebSocket");
            }
        }

        protected virtual Task OnConnectedAsync(CancellationToken ct)
        {
            return Task.CompletedTask;
        }

        public static Uri ConvertUri(Uri uri)
        {
            switch (uri.Scheme)
            {
                case "ws":
                case "wss":
                    return uri;
                case "http":
                    return new UriBuilder(uri) {Scheme = "ws"}.Uri;
                case "https":
                    return new UriBuilder(uri) {Scheme = "wss"}.Uri;
            }

            throw new NotSupportedException($"Scheme {uri.Scheme} not supported");
        }

        /// <summary>
        ///     Channel number gives information what to do with stream.<br />
        ///     Even: request and data to send back to peer<br />
        ///     Odd: response and data from peer<br />
        ///     Even zero is mandatory request, peer responses with even zero, there is no more data, always disposable<br />
        ///     Odd zero is a response; peer may send more data after, disposable
        /// </summary>
        public void ProcessRequest(WebSocketChannel responseChannel, Stream requestStream)
        {
            WebSocketRun wsr = null;
            var responseChannelNumber = responseChannel.Number;
            // Example: response channel 7 → request channel 6. In multi-channel mode the peer's
            // request channel 0 is the control channel and bypasses runs and handlers.
            var requestChannelNumber = responseChannelNumber - 1;
            var isNotControlRequest = requestChannelNumber > 1 || !IsMultiChannel;
            if (isNotControlRequest)
            {
                wsr = new WebSocketRun(this, responseChannel, requestStream);
                lock (_lockConnection)
                {
                    // A response channel from an older connection is discarded with its stream.
                    if (responseChannel.ConnectionNumber != ConnectionNumber)
                    {
                        responseChannel.Dispose();
                        requestStream.Dispose();
                        return;
                    }

                    // Keyed by request number so a CancelMessageRequest naming it can cancel the
                    // run.
                    _runs[requestChannelNumber] = wsr;
                }
            }

            SmartDispatcher.RunDetachedTask(async () =>
            {
                using (responseChannel)
                using (requestStream)
                {
                    if (wsr == null)
                    {
                        await OnProcessControlRequestAsync(responseChannel, requestStream)
                            .ConfigureAwait(false);

                        return;
                    }

                    // Held here until OnProcessRequestAsync has been set once.
                    await _tcsWhenOnProcessRequestAsyncSet.Task.ConfigureAwait(false);
                    try
                    {
                        RequestStreamContinuationDelegate additionalStreamHandler;
                        lock (_lockConnection)
                        {
                            // After a reconnect this throws OperationCanceledException, and the
                            // catch below drops the request.
                            ValidateConnectionNumber(wsr.ConnectionNumber, true);
                            // A registered continuation takes this request instead of the general
                            // handler, and only once, since it is removed as it is taken.
                            additionalStreamHandler = _additionalStreamHandlers[requestChannelNumber];
                            if (additionalStreamHandler != null)
                                _additionalStreamHandlers.RemoveItem(requestChannelNumber);
                        }
                        if (additionalStreamHandler != null)
                            await additionalStreamHandler(wsr).ConfigureAwait(false);
                        else 
                            await OnProcessRequestAsync(wsr).ConfigureAwait(false);
                        // A handler that sent no reply still answers with null, so the peer gets a
                        // response.
                        if (!wsr.WasResponse)
                            await wsr.SendNullAsync().ConfigureAwait(false);
                    }
                    catch (Exception e) // User exception
                    {
                        // Errors after a reconnect or a cancellation are dropped; others go to the
                        // run, whose result decides whether to rethrow into the detached task.
                        lock (_lockConnection)
                            if (wsr.ConnectionNumber != ConnectionNumber)
                                return;
                        if (wsr.CancellationToken.IsCancellationRequested)
                            return;
                        if (await wsr.OnExceptionAsync(e).ConfigureAwait(false))
                            throw;
                    }
                    finally
                    {
                        // A run with a continuation stays registered for the follow-up request.
                        // Otherwise it is removed, but only in its own generation: after a
                        // disconnect the table was cleared and the number may hold a newer run.
                        if (!wsr.HasContinuation)
                            lock (_lockConnection)
                            {
                                if (wsr.ConnectionNumber == ConnectionNumber)
                                    _runs.RemoveItem(requestChannelNumber);
                            }
                    }
                }
            });
        }

        /// <exception cref="InvalidOperationException">WebSocketRun already has continuation</exception>
        /// <exception cref="OperationCanceledException">Connection changed</exception>
        internal void RegisterContinuation(WebSocketRun wsr, RequestStreamContinuationDelegate handler)
        {
            // Setting HasContinuation keeps the run in _runs after ProcessRequest finishes; the
            // handler waits under the run's request number for the next request.
            lock (_lockConnection)
            {
                if (wsr.HasContinuation)
                    throw new InvalidOperationException("WebSocketRun already has continuation");
                ValidateConnectionNumber(wsr.ConnectionNumber, true);
                wsr.HasContinuation = true;
                _additionalStreamHandlers[wsr.RequestChannelNumber] = handler;
            }
        }

        private async Task OnProcessControlRequestAsync(WebSocketChannel channel, Stream reader)
        {
            // Only a CancelMessageRequest is acted on; any other message is read and ignored.
            var message = await DataCryptor.ReadObjectAsync(null, reader, null).ConfigureAwait(false);
            if (message is CancelMessageRequest cr)
                lock (_lockConnection)
                {
                    if (channel.ConnectionNumber != ConnectionNumber)
                        return;
                    var channelNumber = cr.ChannelNumber;
                    // One number serves two lookups: a channel (GetChannel creates an absent odd
                    // number, returns null for an absent even one) and the run registered under
                    // it.
                    var peerChannel = GetChannel(channelNumber);
                    peerChannel?.SignalCancel();

                    var wsr = _runs[channelNumber];
                    if (wsr != null && wsr.ConnectionNumber == ConnectionNumber)
                    {
                        _runs.RemoveItem(channelNumber);
                        wsr.Cancel();
                    }
                }
        }

        public OnProcessRequestAsyncDelegate OnProcessRequestAsync
        {
            get => _onProcessRequestAsync;
            set
            {
                // Null throws; the first set releases waiting requests, and later sets only
                // replace the handler.
                _onProcessRequestAsync = value ?? throw new NullReferenceException();
                _tcsWhenOnProcessRequestAsyncSet.TrySetResult(0);
            }
        }

        public bool IsOpen => _ws?.State == WebSocketState.Open;

        public Task InvokeAsync(object data, CancellationToken ct = default, int connectionNumber = 0)
        {
            return InvokeAsync<object>(data, ct, connectionNumber);
        }

        /// <summary>
        /// Sends the request on a new channel and reads the reply from it. When the reply says
        /// access is denied and the request is not itself part of a log-on
        /// (logOnResponse_required), the connection logs on again and the request is repeated
        /// once on the current connection.
        /// </summary>
        public async Task<T> InvokeAsync<T>(object data, CancellationToken ct = default, int connectionNumber = 0, bool logOnResponse_required = true)
        {
            try
            {
                return await InvokeOnChannelAsync<T>(data, ct, connectionNumber).ConfigureAwait(false);
            }
            catch (Runtime.MobileException mex) when (logOnResponse_required && mex.IsAccessDenied)
            {
                if (!await OnLogOnRequiredAsync(ct).ConfigureAwait(false))
                    throw;
                // The retry accepts any current generation, so a number pinned before the log-on
                // cannot fail it; a denial on the retry propagates.
                return await InvokeOnChannelAsync<T>(data, ct, 0).ConfigureAwait(false);
            }
        }

        private async Task<T> InvokeOnChannelAsync<T>(object data, CancellationToken ct, int connectionNumber)
        {
            // Each call takes a fresh even channel, freed by the using block when the reply
            // arrives or the call fails.
            using (var channel = CreateChannel(connectionNumber))
            {
                return await channel.InvokeAsync<T>(data, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Logs on again after the server denied access; false when this connection cannot, and
        /// the denial goes to the caller.
        /// </summary>
        protected virtual Task<bool> OnLogOnRequiredAsync(CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        #region ConnectionMonitor

        private readonly object _lockConnectionMonitor = new object();
        public bool IsMonitorActive
        {
            get
            {
                lock (_lockConnectionMonitor)
                    return _ctsConnectionMonitor != null && !_ctsConnectionMonitor.IsCancellationRequested;
            }
        }

        public void StartConnectionMonitor()
        {
            Log.Info(nameof(StartConnectionMonitor));
            // Repeated starts while a monitor runs are ignored; each start has its own token
            // source, so an older loop sees it is no longer current and stops.
            if (!_isClient)
                throw new InvalidOperationException("Operation allowed in client");
            lock (_lockConnectionMonitor)
            {
                if (IsMonitorActive)
                    return;
                var cts = new CancellationTokenSource();
                _ctsConnectionMonitor = cts;
                OnStartConnectionMonitor();
                var d = ConnectionMonitorDelay;
                SmartDispatcher.RunDetachedTask(() =>
                {
                    return WebSocketConnectionMonitorAsync(d, cts);
                });
            }
        }

        protected virtual void OnStartConnectionMonitor()
        {
            
        }

        public void StopConnectionMonitor()
        {
            Log.Info(nameof(StopConnectionMonitor));
            if (!_isClient)
                throw new InvalidOperationException("Operation allowed in client");
            lock (_lockConnectionMonitor)
            {
                // The token also reaches the running ConnectAsync, so cancelling ends its receiver
                // and the connection.
                _ctsConnectionMonitor?.Cancel();
                _ctsConnectionMonitor = null;
            }
        }

        private CancellationTokenSource _ctsConnectionMonitor;
        private bool _allowAddressFromCache = true;

        protected virtual Task<Uri> OnGetConnectionMonitorAddressAsync(bool allowFromCache, CancellationToken ct)
        {
            // allowFromCache is false after a failed connect attempt.
            return null;
        }

        private async Task WebSocketConnectionMonitorAsync(TimeSpan delay, CancellationTokenSource cts)
        {
            while (ConnectionMonitorIsAlive())
            {
                var ctsDelay = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                // The timer starts before connecting, so attempts begin at most one delay apart.
                // Example: 3 s delay, connect fails after 1 s → about 2 s more wait; after a long
                // connection the token has already fired and reconnection is immediate.
                ctsDelay.CancelAfter(delay);
                try
                {
                    var uri = await OnGetConnectionMonitorAddressAsync(_allowAddressFromCache, cts.Token)
                        .ConfigureAwait(false);
                    if (!ConnectionMonitorIsAlive())
                        break;
                    if (uri == null)
                        throw new Exception("ConnectionMonitor Address is null");
                    // WhenStateChanged subscribers are told before each attempt and after it ends.
                    StateHasChanged();
                    await ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Exception");
                }

                if (!ConnectionMonitorIsAlive())
                    return;
                StateHasChanged();
                try
                {
                    await Task.Delay(delay, ctsDelay.Token).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Alive only while this token source is still current and uncancelled, so a stop ends
            // it even if a new start follows.
            bool ConnectionMonitorIsAlive() => _ctsConnectionMonitor == cts && !cts.IsCancellationRequested;
        }

        private readonly Subject<WebSocketConnection> _whenStateChanged = new Subject<WebSocketConnection>();
        public IObservable<WebSocketConnection> WhenStateChanged => _whenStateChanged;
        private void StateHasChanged() => _whenStateChanged.OnNext(this);

        #endregion
    }
}
