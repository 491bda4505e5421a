/*
 * Shares one growing byte array between one writer and a fixed number of reader streams, each
 * reading from its own position. Write appends under `_sync` and doubles the array when it runs
 * out of room. Every append or end of data calls SignalChanged, which wakes blocked synchronous
 * readers through Monitor and waiting async readers through a completion source. A normal run is
 * to take readers with GetReader, then Write, then FinishWriting(true). The array is dropped only
 * once the writer is disposed and reader disposals reach the configured count.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.IO
{
    /// <summary>
    /// A memory buffer written once by a single writer and read, each from the start, by a fixed
    /// number of readers (<see cref="GetReader"/>). Readers may run while the data still arrives:
    /// a read waits until the writer adds bytes or calls <see cref="FinishWriting"/>. A reader of a
    /// message finished as incomplete gets an <see cref="EndOfStreamException"/> at the end of
    /// the received bytes instead of a normal end of stream.
    /// Disposing the writer does not take the data from readers already handed out or still to be
    /// handed out; the buffer is dropped when the writer and all the readers are disposed.
    /// </summary>
    public class MultiReadSingleWriteMemoryStream : Stream
    {
        /// <summary>
        /// Starting size when no length is given; Write grows it from there.
        /// </summary>
        private const int DefaultCapacity = 16 * 1024;

        private readonly object _sync = new object();
        private readonly int _readerCount;
        private readonly long _expectedLength;
        private byte[] _buffer;
        private long _written;
        /// <summary>
        /// Counts handed-out readers so that GetReader stops at `_readerCount`. `_readersDisposed`
        /// is checked against the same count before the buffer is released.
        /// </summary>
        private int _readersCreated;
        private int _readersDisposed;
        private bool _isFinished;
        private bool _isComplete;
        private bool _isDisposed;
        /// <summary>
        /// Async continuations run asynchronously because SignalChanged completes this source while
        /// holding `_sync`. Otherwise an awaiting reader would resume inside the writer's lock.
        /// </summary>
        private TaskCompletionSource<bool> _whenChanged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <param name="readers">How many readers <see cref="GetReader"/> hands out.</param>
        /// <param name="length">The expected length, or a negative value when unknown.</param>
        public MultiReadSingleWriteMemoryStream(int readers, long length = -1)
        {
            if (readers < 1)
                throw new ArgumentOutOfRangeException(nameof(readers));
            _readerCount = readers;
            _expectedLength = length;
            // A known length sizes the array exactly, capped at int.MaxValue. For example, length
            // 100 gives a 100-byte array that never resizes if 100 bytes arrive. Length 0 gives an
            // empty array, which the first write resizes.
            _buffer = new byte[length >= 0 ? (int)Math.Min(length, int.MaxValue) : DefaultCapacity];
        }

        public bool IsFinished
        {
            get { lock (_sync) return _isFinished; }
        }

        /// <summary>
        /// The writer itself cannot be read. Reads go through the streams from GetReader.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite
        {
            get { lock (_sync) return !_isFinished; }
        }

        /// <summary>
        /// The expected length when it was given, else the bytes written so far.
        /// </summary>
        public override long Length
        {
            get
            {
                // `_expectedLength` is readonly, so it is read without the lock.
                if (_expectedLength >= 0)
                    return _expectedLength;
                lock (_sync) return _written;
            }
        }

        public override long Position
        {
            get { lock (_sync) return _written; }
            set => throw new NotSupportedException();
        }

        public Stream GetReader()
        {
            lock (_sync)
            {
                // With readers = 2, the third call throws.
                if (_readersCreated >= _readerCount)
                    throw new InvalidOperationException($"All {_readerCount} readers were already taken");
                _readersCreated++;
                return new Reader(this);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
            lock (_sync)
            {
                if (_isFinished)
                    throw new InvalidOperationException("Writing was already finished");
                // An empty write is still refused after finishing, but it changes nothing and
                // wakes no reader.
                if (count == 0)
                    return;
                long needed = _written + count;
                if (needed > _buffer.Length)
                {
                    // Example: array 16384, written 16000, count 1000 gives needed 17000 and
                    // doubles to 32768. With count 40000, needed 56000 exceeds 32768, so the array
                    // becomes exactly 56000.
                    long size = Math.Max(needed, Math.Min((long)_buffer.Length * 2, int.MaxValue));
                    if (size > int.MaxValue)
                        throw new IOException("Stream too long");
                    Array.Resize(ref _buffer, (int)size);
                }
                // `_written` never exceeds the array length, which is at most int.MaxValue, so the
                // int cast holds.
                Buffer.BlockCopy(buffer, offset, _buffer, (int)_written, count);
                _written = needed;
                SignalChanged();
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the data. With <paramref name="isComplete"/> false the readers fail at the end of
        /// what was written. Later calls change nothing.
        /// </summary>
        public void FinishWriting(bool isComplete)
        {
            lock (_sync)
            {
                if (_isFinished)
                    return;
                _isFinished = true;
                _isComplete = isComplete;
                SignalChanged();
            }
        }

        private void SignalChanged()
        {
            // The source is replaced before it is completed. Readers that wake and still find no
            // data then wait on the fresh one rather than on an already completed task.
            var tcs = _whenChanged;
            _whenChanged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            tcs.TrySetResult(true);
            // Wakes every reader blocked in ReadAt's Monitor.Wait. Callers hold `_sync`, as
            // Monitor requires.
            Monitor.PulseAll(_sync);
        }

        /// <summary>
        /// Copies what is there at <paramref name="position"/>; returns -1 when the reader has to
        /// wait for more data.
        /// </summary>
        private int TryReadAt(long position, byte[] buffer, int offset, int count)
        {
            if (_buffer == null)
                throw new ObjectDisposedException(GetType().Name);
            // Returns whatever is there, up to count, instead of waiting for a full buffer. For
            // example, written 10, position 6, count 8 returns 4.
            if (position < _written)
            {
                int n = (int)Math.Min(count, _written - position);
                Buffer.BlockCopy(_buffer, (int)position, buffer, offset, n);
                return n;
            }
            // A zero-byte read at the end returns at once rather than waiting for data.
            if (count == 0)
                return 0;
            if (_isFinished)
            {
                // Each read at the end of an incomplete message throws again; the position does
                // not move.
                if (!_isComplete)
                    throw new EndOfStreamException("The stream was finished before all its data was written");
                return 0;
            }
            // -1 means "wait", kept apart from 0, which means normal end of stream.
            return -1;
        }

        private int ReadAt(long position, byte[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                while (true)
                {
                    int n = TryReadAt(position, buffer, offset, count);
                    if (n >= 0)
                        return n;
                    // Wait releases `_sync` and takes it back after a PulseAll from SignalChanged,
                    // then retries.
                    Monitor.Wait(_sync);
                }
            }
        }

        private async Task<int> ReadAtAsync(long position, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            while (true)
            {
                Task whenChanged;
                lock (_sync)
                {
                    int n = TryReadAt(position, buffer, offset, count);
                    if (n >= 0)
                        return n;
                    // The task is captured under the lock. A signal arriving between leaving the
                    // lock and awaiting still completes this task, so no wake-up is missed.
                    whenChanged = _whenChanged.Task;
                }
                // Cancellation ends the wait with an OperationCanceledException, and the reader's
                // position is unchanged.
                await whenChanged.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private void ReleaseReader()
        {
            lock (_sync)
            {
                _readersDisposed++;
                ReleaseBufferIfUnused();
            }
        }

        /// <summary>
        /// Runs under `_sync` from both the writer's Dispose and ReleaseReader, so the last of the
        /// two to happen drops the array.
        /// </summary>
        private void ReleaseBufferIfUnused()
        {
            if (_isDisposed && _readersDisposed >= _readerCount)
                _buffer = null;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException("Read through GetReader()");
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the writer without FinishWriting ends the data as incomplete. Readers
                // then get EndOfStreamException instead of waiting forever.
                lock (_sync)
                {
                    // A writer disposed before FinishWriting leaves an incomplete message.
                    if (!_isFinished)
                    {
                        _isFinished = true;
                        _isComplete = false;
                        SignalChanged();
                    }
                    _isDisposed = true;
                    ReleaseBufferIfUnused();
                }
            }
            base.Dispose(disposing);
        }

        private sealed class Reader : Stream
        {
            /// <summary>
            /// Set to null on dispose, which makes CanRead false and SafeOwner throw
            /// ObjectDisposedException.
            /// </summary>
            private MultiReadSingleWriteMemoryStream _owner;
            /// <summary>
            /// Each reader keeps its own position, so readers progress independently and each
            /// starts at byte 0.
            /// </summary>
            private long _position;

            public Reader(MultiReadSingleWriteMemoryStream owner)
            {
                _owner = owner;
            }

            private MultiReadSingleWriteMemoryStream SafeOwner => _owner ?? throw new ObjectDisposedException(GetType().Name);

            public override bool CanRead => _owner != null;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => SafeOwner.Length;

            public override long Position
            {
                get => _position;
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = SafeOwner.ReadAt(_position, buffer, offset, count);
                // A return of 0 at the end leaves the position where it is.
                _position += n;
                return n;
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                int n = await SafeOwner.ReadAtAsync(_position, buffer, offset, count, cancellationToken).ConfigureAwait(false);
                _position += n;
                return n;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                // Clearing `_owner` makes a second Dispose skip ReleaseReader, so each reader
                // counts once toward `_readersDisposed`.
                if (disposing && _owner != null)
                {
                    _owner.ReleaseReader();
                    _owner = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
