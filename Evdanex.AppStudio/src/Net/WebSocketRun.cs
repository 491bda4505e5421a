/*
 * Wraps one request on a WebSocketConnection: it hands out the incoming request stream once, sends
 * the response on the paired response channel, and carries a cancellation token that Cancel or
 * Dispose trips. WasResponse records whether anything has been sent. OnExceptionAsync uses it to
 * decide whether an exception can still be sent back as the response.
 */
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Security;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Runtime.Serialization.Json;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Net
{
    public class WebSocketRun : IDisposable
    {
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly WebSocketConnection _connection;
        readonly WebSocketChannel _responseChannel;
        readonly Stream _requestStream;
        bool _wasReaderUsed;

        public CancellationToken CancellationToken { get; }

        public void Cancel()
        {
            try
            {
                // Calling Cancel after Dispose does nothing, because the disposed-source exception
                // is swallowed.
                _cts.Cancel();
            }
            catch (ObjectDisposedException) { }
        }

        public WebSocketRun(WebSocketConnection connection, WebSocketChannel responseChannel, Stream requestStream)
        {
            _connection = connection;
            _responseChannel = responseChannel;
            _requestStream = requestStream;
            CancellationToken = _cts.Token;
        }

        #region Tell the Request part

        public Stream GetRequestStream()
        {
            // The stream can be handed out only once; GetRequestObjectAsync also goes through
            // here, so reading the request object and taking the stream exclude each other.
            if (_wasReaderUsed)
                throw new InvalidOperationException("Reader already used");
            _wasReaderUsed = true;
            return _requestStream;
        }

        #endregion

        #region Response sending

        /// <summary>
        /// Send the result of request as JSON method
        /// </summary>
        public Task SendObjectAsync(object data)
        {
            // WasResponse is set before the send starts, so it stays true even if the send fails
            // or is cancelled.
            WasResponse = true;
            return _responseChannel.SendObjectAsync(data, CancellationToken);
        }

        /// <summary>
        /// Send empty result of the request as JSON
        /// </summary>
        public Task SendNullAsync()
        {
            return SendObjectAsync(null);
        }

        /// <summary>
        /// Pokud volající kód opravdu zprávu nepřerušíl a udělal
        /// to co měl udělat tak metoda vrací informaci že má udělat break.
        /// V opačném případě vrací informaci že ošetřil a že nemá další akci udělat.
        /// </summary>
        public async Task<bool> OnExceptionAsync(Exception ex)
        {
            // Once a response has been sent, nothing more is sent and true is returned; otherwise
            // the exception is converted to a MobileException and sent as the response, and false
            // is returned.
            if (WasResponse)
            {
                return true;
            }

            var mobileException = Runtime.MobileException.CreateException(ex, true);
            await SendObjectAsync(mobileException).ConfigureAwait(false);
            return false;
        }

        #endregion

        #region Tell request info

        public Task<object> GetRequestObjectAsync()
        {
            return DataCryptor.ReadObjectAsync(null, GetRequestStream(), null);
        }

        public ushort ResponseChannelNumber
        {
            get { return _responseChannel.Number; }
        }

        public int ConnectionNumber
        {
            get { return _responseChannel.ConnectionNumber; }
        }


        #endregion

        #region  Request channel number

        public ushort RequestChannelNumber
        {
            // The request channel is numbered one below the response channel; for example,
            // response 6 gives request 5. The subtraction is done as int, so response 0 wraps to
            // 65535 when cast.
            get { return (ushort)(ResponseChannelNumber - 1); }
        }


        #endregion

        public bool WasResponse { get; private set; }

        public bool HasContinuation { get; set; }

        public Task SendStreamAsync(MemoryStream data)
        {
            WasResponse = true;
            return _responseChannel.SendAsync(data, CancellationToken, null);
        }

        public void Dispose()
        {
            // Cancelling before disposing signals any operation still holding the token; calls to
            // Cancel afterwards are ignored.
            if (_cts.IsCancellationRequested == false)
                _cts.Cancel();

            _cts.Dispose();
        }

        public void RegisterContinuation(WebSocketConnection.RequestStreamContinuationDelegate handler)
        {
            _connection.RegisterContinuation(this, handler);
        }
    }
}
