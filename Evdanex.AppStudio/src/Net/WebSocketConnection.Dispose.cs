using System;
using Evdanex.AppStudio.Extensions.Counters;
using NLog;

namespace Evdanex.AppStudio.Net
{
    public partial class WebSocketConnection
    {
        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;
            IsDisposed = true;

            _whenStateChanged.Dispose();

            // Only the connecting side aborts and disposes its socket here. The accepting side's
            // socket came in through the constructor and is left untouched.
            if (_isClient)
            {
                _ws?.Abort();
                _ws?.Dispose();
            }
            // A disposed channel leaves the connection under its lock (DestroyChannel), and the
            // receiver ending on the abort takes that lock before the channels': the same order here.
            lock (_lockConnection)
            {
                _channels.Dispose();
                _runs.Dispose();
                _additionalStreamHandlers.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
