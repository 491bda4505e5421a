/*
 * Carries one numbered logical channel over a WebSocket connection and turns byte streams into
 * frames and frames back into streams. Outgoing data is read into a shared 16 KiB buffer and sent
 * as frames. On a multi-channel connection each frame starts with the 2-byte channel number, and
 * when the connection uses known message sizes the first frame also carries a 4-byte total size.
 * Incoming frames are fed in through SignalSize and Signal and written into a
 * MultiReadSingleWriteMemoryStream. On a response channel its reader goes to the connection's
 * ProcessRequest; otherwise it is queued for GetReceiveStreamAsync. Channels 0 and 1 act as
 * control channels for pings and close-channel requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Bridge;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Net
{
    public class WebSocketChannel : IDisposable
    {
        /// <summary>
        /// Odd numbers are response channels and even numbers are not; the constructor enforces
        /// this parity against isResponse.
        /// </summary>
        public ushort Number { get; }

        public SpeedMeter SentBytesMeter { get; } = new SpeedMeter();
        public SpeedMeter ReceivedBytesMeter { get; } = new SpeedMeter();

        private readonly WebSocketConnection _connection;
        private readonly bool _isResponse;
        /// <summary>
        /// One slot, because every send path writes into the shared _buffer and must finish its
        /// frame before another send reuses it.
        /// </summary>
        private readonly SemaphoreSafe _allowSend = new SemaphoreSafe(1, 1);

        private const int HeaderSize = 2;
        private const int BufferSize = 16 * 1024;
        /// <summary>
        /// The constructor writes the channel number into the first two bytes once, and
        /// multi-channel frames reuse those bytes as their header without rewriting them.
        /// </summary>
        private readonly byte[] _buffer = new byte[BufferSize];
        private readonly AsyncAutoResetEvent _whenReceiveReady = new AsyncAutoResetEvent(false);
        private readonly Queue<MultiReadSingleWriteMemoryStream> _receiveQueue = new Queue<MultiReadSingleWriteMemoryStream>();

        /// <summary>
        /// Both counters track the incoming message. With known sizes _messageSize comes from
        /// SignalSize; otherwise it is set when the end-of-message frame arrives, and both are
        /// reset by FinalizeMessage.
        /// </summary>
        private UInt32 _messageSize;
        private UInt32 _messagePosition;
        /// <summary>
        /// While set with an empty queue, GetReceiveStreamAsync returns an empty stream instead of
        /// waiting; only SetConnectionNumberAndCancelAbort clears it.
        /// </summary>
        private Boolean _aborted;
        private MultiReadSingleWriteMemoryStream _currentMessage;

        public WebSocketChannel(WebSocketConnection connection, UInt16 number, bool isResponse, int connectionNumber)
        {
            // For example, number 3 gives a response channel and number 2 gives a request channel;
            // a mismatch with isResponse throws.
            bool isChannelResponse = (number & 1) == 1;
            if (isChannelResponse != isResponse)
            {
                throw new InvalidOperationException(string.Format("Channel {0} is response:{1}, but got server response:{2}", number, isChannelResponse, isResponse));
            }
            _connection = connection;
            _isResponse = isResponse;
            Number = number;
            ConnectionNumber = connectionNumber;

            // BitConverter uses machine byte order, so on little-endian hardware channel 5 is
            // stored as 05 00.
            BitConverter.GetBytes(Number).CopyTo(_buffer, 0);
        }

        public async Task SendAsync(Stream data, CancellationToken cancellationToken, ProgressStream.ProgressDelegate progress = null)
        {
            await _allowSend.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                bool firstFrame = true;
                try
                {
                    // The size is the bytes left from the current position, so the stream must
                    // support Length.
                    uint size = (uint)(data.Length - data.Position);
                    int count = 0;
                    progress?.Invoke(count, size);
                    while (true)
                    {
                        
                        // The header is rebuilt for every frame, and only the first frame gets the
                        // size prefix, so later frames carry just the channel number.
                        int headerSize = 0;
                        if (_connection.IsMultiChannel)
                        {
                            headerSize = HeaderSize;
                        }

                        if (_connection.KnownMessageSize)
                        {
                            if (firstFrame)
                            {
                                // Example: multi-channel with known size moves the header from 2
                                // to 6 bytes, so the first frame holds at most 16378 payload
                                // bytes.
                                headerSize = AppendSizeToBuffer(size, headerSize);
                            }
                        }

                        int dataSize = await data.ReadAsync(_buffer, headerSize, _buffer.Length - headerSize, cancellationToken).ConfigureAwait(false);
                        // The first read is sent even when it returns 0, so an empty stream still
                        // produces one header-only frame; an empty read after that ends the loop.
                        if (dataSize == 0 && !firstFrame)
                        {
                            break;
                        }

                        firstFrame = false;
                        count += dataSize;
                        // With known sizes every frame is flagged as end of message and the
                        // receiver relies on the size prefix instead. Otherwise, for 40000 bytes
                        // on a single channel, frames of 16384, 16384 and 7232 are sent and only
                        // the last is flagged.
                        bool endOfMessage = _connection.KnownMessageSize || count == size;

                        System.Diagnostics.Trace.WriteLine($"WebSocket. Sending #{Number} {dataSize} bytes");
                        await _connection.SendAsync(new ArraySegment<byte>(_buffer, 0, dataSize + headerSize), ConnectionNumber, endOfMessage, cancellationToken).ConfigureAwait(false);
                        System.Diagnostics.Trace.WriteLine($"WebSocket. Sent #{Number} {dataSize} bytes");
                        SentBytesMeter.Add(dataSize);
                        progress?.Invoke(count, size);
                    }
                }
                catch when (!firstFrame || _isResponse)
                {
                    // The close request is sent only after at least one frame went out, or on a
                    // response channel. It runs detached so the exception is rethrown at once, and
                    // failures of the close itself are swallowed.
                    SmartDispatcher.RunDetachedTask(async () =>
                    {
                        try
                        {
                            await  _connection.PushChannel.SendCloseChannelAsync(Number, ConnectionNumber).ConfigureAwait(false);
                        }
                        catch
                        {
                            // isn't important anymore
                        }
                    });
                    throw;
                }
            }
            finally
            {
                // Released on every path so a failed send does not block later sends on this
                // channel.
                _allowSend.Release();
            }
        }

        /// <summary>
        /// Writes the 4-byte size after the current header and returns the new header length, for
        /// example 2 becoming 6.
        /// </summary>
        private int AppendSizeToBuffer(uint size, int headerSize)
        {
            byte[] sizeBytes = BitConverter.GetBytes(size);
            sizeBytes.CopyTo(_buffer, headerSize);
            headerSize += sizeBytes.Length;
            return headerSize;
        }


        /// <summary>
        /// Does nothing unless the connection is multi-channel. The frame is the channel number,
        /// then a 4-byte length and the payload when there is one, and it is always flagged as end
        /// of message. A payload over 16378 bytes does not fit the buffer, and CopyTo throws.
        /// </summary>
        private async Task SendControlFrameAsync(byte[] data, int connectionNumber, CancellationToken cancellationToken)
        {
            if (!_connection.IsMultiChannel) return;

            if (Number > 1)
            {
                throw new InvalidOperationException("Control frame allowed only in channel 0 and 1");
            }

            await _allowSend.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                int headerSize = HeaderSize;
                int size = data?.Length ?? 0;
                // Null and empty data both give a header-only frame, which the receiving Signal
                // treats as a zero-byte control message.
                if (size > 0 && data != null)
                {
                    headerSize = AppendSizeToBuffer((uint)size, headerSize);
                    data.CopyTo(_buffer, headerSize);
                }

                System.Diagnostics.Trace.WriteLine($"WebSocket. Sending #{Number} {size} bytes");
                await _connection.SendAsync(new ArraySegment<byte>(_buffer, 0, headerSize + size), connectionNumber, true, cancellationToken).ConfigureAwait(false);
                System.Diagnostics.Trace.WriteLine($"WebSocket. Sent #{Number} {size} bytes");
            }
            finally
            {
                _allowSend.Release();
            }
        }

        public Task SendPingAsync(CancellationToken cancellationToken)
        {
            return SendControlFrameAsync(null, ConnectionNumber, cancellationToken);
        }

        /// <summary>
        /// Bounds the ping to 15 seconds, for use from detached tasks that have no caller token.
        /// </summary>
        private async Task SendPingAsync()
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                await SendPingAsync(cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Must run on channel 0 and may not target channel 0 or 1. It serializes a
        /// CancelMessageRequest for the target channel and sends it as a control frame without
        /// cancellation, and TimeCounter logs the time taken with a warning above 6000 ms.
        /// </summary>
        private async Task SendCloseChannelAsync(UInt16 number, int connectionNumber)
        {
            if (!_connection.IsMultiChannel) return;

            using (new TimeCounter("SendCloseChannel", LogLevel.Info, logger: Log, msg: string.Format("number: {0}", number), warnMilliseconds: 6000))
            {
                if (Number != 0)
                {
                    throw new InvalidOperationException("Close channel allowed only in channel 0");
                }

                if (number <= 1)
                {
                    throw new InvalidOperationException($"Cannot close control channel '{number}'");
                }

                byte[] data = await DataCryptor.SerializeAsync(new CancelMessageRequest() { ChannelNumber = number }).ConfigureAwait(false);
                await SendControlFrameAsync(data, connectionNumber, CancellationToken.None).ConfigureAwait(false);
            }
        }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checks the queue under the lock and, when nothing is ready, waits on the auto-reset
        /// event outside the lock, then loops to check again. Cancellation is checked on every
        /// pass.
        /// </summary>
        public async Task<Stream> GetReceiveStreamAsync(CancellationToken ct)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                lock (_receiveQueue)
                {
                    if (_receiveQueue.Count > 0 || _aborted)
                    {
                        // A queued message wins over the aborted flag; only an empty queue with
                        // the flag set yields DataCryptor.EmptyStream.
                        MultiReadSingleWriteMemoryStream stream = _receiveQueue.Count > 0 ? _receiveQueue.Dequeue() : null;
                        Stream reader;
                        if (stream != null)
                        {
                            // The message's write-side stream is disposed once the ProgressStream
                            // callback reports 0.
                            reader = new ProgressStream(stream.GetReader(), null,
                                progress => {
                                    if (progress == 0) stream.Dispose();
                                }
                            );
                        }
                        else
                        {
                            reader = DataCryptor.EmptyStream;
                        }

                        return reader;
                    }
                }

                await _whenReceiveReady.WaitAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes exactly one message, deserializes it and disposes the stream, even if
        /// deserialization throws.
        /// </summary>
        public async Task<T> ReceiveObjectAsync<T>(CancellationToken ct)
        {
            using (Stream s = await GetReceiveStreamAsync(ct).ConfigureAwait(false))
            {
                return await DataCryptor.ReadObjectAsync<T>(null, s).ConfigureAwait(false);
            }
        }

        public bool IsMessageStart => _currentMessage == null;

        public void SignalSize(UInt32 size)
        {
            _messageSize = size;
        }

        /// <summary>
        /// Before any frame both counters are 0, so this is true; that is how Signal spots a
        /// zero-byte message at its start.
        /// </summary>
        public bool EndOfMessage => _messagePosition == _messageSize;

        public int ConnectionNumber { get; private set; }

        public void SetConnectionNumberAndCancelAbort(int cn)
        {
            if (Number != 0)
            {
                throw new InvalidOperationException("Change ConnectionNumber allowed only in channel 0");
            }
            // Clearing _aborted lets GetReceiveStreamAsync wait for new messages again after a
            // reconnect.
            ConnectionNumber = cn;
            _aborted = false;
        }

        public void Signal(byte[] buffer, int dataCount, bool endOfMessage)
        {
            ReceivedBytesMeter.Add(dataCount);
            // Example with known size 100: frames of 60 and 40 reach 100 and finish the message,
            // while 60 then 50 reaches 110 and throws.
            _messagePosition += (uint)dataCount;
            if (_connection.KnownMessageSize)
            {
                if (_messagePosition > _messageSize)
                {
                    throw new InvalidOperationException("Too much data");
                }
            }
            else
            {
                if (endOfMessage)
                {
                    _messageSize = _messagePosition;
                }
            }

            if (IsMessageStart)
            {
                // A zero-byte message on channel 0 or 1 is never stored. A response channel
                // answers it with a ping and then disposes itself.
                if (_connection.IsMultiChannel && Number <= 1 && EndOfMessage && dataCount == 0)
                {
                    if (_isResponse)
                    {
                        SmartDispatcher.RunDetachedTask(async () =>
                        {
                            try
                            {
                                await SendPingAsync().ConfigureAwait(false);
                            }
                            finally
                            {
                                Dispose();
                            }
                        });
                    }
                    // Skip 0-byte ping and close messages to control channels
                    return;
                }
                // The stream is created and handed out on the first frame, so the consumer can
                // start reading while later frames are still arriving.
                StartNewMessage();
            }
            _currentMessage.Write(buffer, 0, dataCount);
            if (EndOfMessage)
            {
                FinalizeMessage(true);
            }
        }

        /// <summary>
        /// isComplete is false only from SignalCancel. The counters are reset so the next frame
        /// starts a new message.
        /// </summary>
        private void FinalizeMessage(bool isComplete)
        {
            _currentMessage.FinishWriting(isComplete);
            _currentMessage.Dispose();
            _currentMessage = null;
            _messageSize = 0;
            _messagePosition = 0;
        }

        private void StartNewMessage()
        {
            // With known sizes the stream is created with the announced total length.
            _currentMessage = _connection.KnownMessageSize ? new MultiReadSingleWriteMemoryStream(1, _messageSize) : new MultiReadSingleWriteMemoryStream(1);
            if (_isResponse)
            {
                // Response channels hand the reader straight to the connection instead of queueing
                // it, so GetReceiveStreamAsync never sees these messages.
                _connection.ProcessRequest(this, _currentMessage.GetReader());
            }
            else
            {
                lock (_receiveQueue)
                {
                    _receiveQueue.Enqueue(_currentMessage);
                }
            }
            // Wakes one waiter in GetReceiveStreamAsync, which then checks the queue again.
            _whenReceiveReady.Set();
        }


        private bool _isDisposed;

        /// <summary>
        /// Repeated calls do nothing. The semaphore and any still-queued streams are disposed, and
        /// the connection is told to drop this channel.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            _allowSend.Dispose();
            foreach (var q in _receiveQueue)
            {
                q.Dispose();
            }
            _connection?.DestroyChannel(this);
        }

        public async Task SendObjectAsync(object data, CancellationToken ct)
        {
            byte[] sd;
            // If the object exposes a manipulation semaphore, it is held only for serialization,
            // not for the send.
            if (data is IManipulationSemaphore ms)
            {
                await ms.ManipulationSemaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    sd = await DataCryptor.SerializeAsync(data).ConfigureAwait(false);
                }
                finally
                {
                    ms.ManipulationSemaphore.Release();
                }
            }
            else
            {
                sd = await DataCryptor.SerializeAsync(data).ConfigureAwait(false);
            }

            System.Diagnostics.Trace.WriteLine($"WebSocket. Sending #{Number} Type={data?.GetType().FullName}");
            // A MemoryStream supports Length and Position, which SendAsync needs to work out the
            // total size.
            using (MemoryStream mem = new MemoryStream(sd))
            {
                await SendAsync(mem, ct, null).ConfigureAwait(false);
            }
        }

        public async Task<T> InvokeAsync<T>(object data, CancellationToken ct)
        {
            // For a MobileApplication, an ApplicationInfo with its Id and Version is sent first
            // and its reply of type T is read and discarded. The application itself is then sent
            // in a second round trip.
            if (data is MobileApplication mob)
            {
                ApplicationInfo applicationInfo = new ApplicationInfo
                {
                    Id = mob.Id,
                    Version = mob.Version
                };
                await SendObjectAsync(applicationInfo, ct).ConfigureAwait(false);
                await ReceiveObjectAsync<T>(ct).ConfigureAwait(false);
            }
            await SendObjectAsync(data, ct).ConfigureAwait(false);
            return await ReceiveObjectAsync<T>(ct).ConfigureAwait(false);
        }

        public void SignalCancel()
        {
            System.Diagnostics.Trace.WriteLine($"WebSocket. Cancel #{Number}");
            // With no message in progress, an empty one is started first, so a consumer still
            // receives a stream, marked incomplete.
            if (IsMessageStart)
            {
                StartNewMessage();
            }
            FinalizeMessage(false);
        }

        public void AbortAfterDisconnect()
        {
            // Under the lock, the flag is set and queued streams are dropped together, so a
            // waiting reader sees the aborted state and gets an empty stream.
            lock (_receiveQueue)
            {
                _aborted = true;
                foreach (var q in _receiveQueue)
                {
                    q.Dispose();
                }
                _receiveQueue.Clear();
            }
            _whenReceiveReady.Set();
        }
    }
}
