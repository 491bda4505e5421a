using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.IO
{
    /// <summary>
    /// Wraps a stream and reports the bytes read and written through it. The read and write
    /// delegates get the running count and the length of the wrapped stream (0 when it has none);
    /// the read-count action gets the size of each read, so 0 tells that the end was reached.
    /// </summary>
    public class ProgressStream : Stream
    {
        public delegate void ProgressDelegate(long current, long total);

        private Stream _streamBase;
        private readonly ProgressDelegate _readProgress;
        private readonly ProgressDelegate _writeProgress;
        private readonly Action<int> _readCount;
        private long _read;
        private long _written;

        public ProgressStream(Stream streamBase, ProgressDelegate readProgress = null, Action<int> readCount = null, ProgressDelegate writeProgress = null)
        {
            _streamBase = streamBase ?? throw new ArgumentNullException(nameof(streamBase));
            _readProgress = readProgress;
            _readCount = readCount;
            _writeProgress = writeProgress;
        }

        private Stream SafeStreamBase => _streamBase ?? throw new ObjectDisposedException(GetType().Name);

        private long TotalSafe
        {
            get
            {
                try
                {
                    return _streamBase?.Length ?? 0;
                }
                catch (NotSupportedException)
                {
                    return 0;
                }
            }
        }

        public override bool CanRead => _streamBase?.CanRead ?? false;
        public override bool CanSeek => _streamBase?.CanSeek ?? false;
        public override bool CanWrite => _streamBase?.CanWrite ?? false;
        public override long Length => SafeStreamBase.Length;

        public override long Position
        {
            get => SafeStreamBase.Position;
            set => SafeStreamBase.Position = value;
        }

        private int OnRead(int count)
        {
            _read += count;
            _readProgress?.Invoke(_read, TotalSafe);
            _readCount?.Invoke(count);
            return count;
        }

        private void OnWritten(int count)
        {
            _written += count;
            _writeProgress?.Invoke(_written, TotalSafe);
        }

        public override int Read(byte[] buffer, int offset, int count) => OnRead(SafeStreamBase.Read(buffer, offset, count));

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => OnRead(await SafeStreamBase.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false));

        public override void Write(byte[] buffer, int offset, int count)
        {
            SafeStreamBase.Write(buffer, offset, count);
            OnWritten(count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await SafeStreamBase.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            OnWritten(count);
        }

        public override void Flush() => SafeStreamBase.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => SafeStreamBase.FlushAsync(cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => SafeStreamBase.Seek(offset, origin);
        public override void SetLength(long value) => SafeStreamBase.SetLength(value);

        protected override void Dispose(bool disposing)
        {
            if (disposing && _streamBase != null)
            {
                _streamBase.Dispose();
                _streamBase = null;
            }
            base.Dispose(disposing);
        }
    }
}
