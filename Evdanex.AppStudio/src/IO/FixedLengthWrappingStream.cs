/*
 * Exposes a window of a wrapped stream that starts at the wrapped stream's position when the
 * wrapper is built and spans at most a fixed number of bytes. Positions, seeks and lengths are
 * converted between local offsets and the wrapped stream by adding or subtracting the captured
 * start. Each access is checked or clamped against the window before it is passed on. Reads are
 * shortened to what remains in the window, while writes and seeks outside it throw
 * EndOfStreamException. After disposal the wrapped reference is dropped.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.IO
{
    public class FixedLengthWrappingStream: Stream 
    {
        /// <summary>
        /// Wrapped-stream offset of local position zero, fixed at construction.
        /// </summary>
        private long startPosition;
        private long fixedLength;
        private Stream m_streamBase;

        public FixedLengthWrappingStream(Stream streamBase, long fixedLength): base() {
            if (streamBase == null) {
                throw new ArgumentNullException("streamBase");
            }

            m_streamBase = streamBase;
            // The wrapped stream must already sit at the window's start, because its position is
            // read only once here.
            this.startPosition = m_streamBase.Position;
            this.fixedLength = fixedLength;
        }

        public override bool CanRead
        {
            get
            {
                var streamBase = m_streamBase;
                if (streamBase != null)
                {
                    return streamBase.CanRead;
                }                
                return false;
            }
        }



        public override bool CanSeek
        {
            get
            {
                var streamBase = m_streamBase;
                if (streamBase != null)
                {
                    return streamBase.CanSeek;
                }
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                var streamBase = m_streamBase;
                if (streamBase != null)
                {
                    return streamBase.CanWrite;
                }
                return false;
            }
        }


        public override long Length
        {
            get
            {                
                // The window can be shorter than fixedLength if the wrapped stream ends first:
                // start 100, fixedLength 50, wrapped length 130 gives 30.
                return Math.Min(this.fixedLength, this.SafeStreamBase.Length - this.startPosition);
            }
        }


        public override long Position
        {
            get
            {
                return this.SafeStreamBase.Position - this.startPosition;
            }
            set
            {                            
                CheckPositionRange(value);
                // Local 10 with start 100 moves the wrapped stream to 110.
                this.SafeStreamBase.Position = value + this.startPosition;
            }
        }

        /// <summary>
        /// Valid local positions run from 0 to fixedLength minus one; anything else throws
        /// EndOfStreamException.
        /// </summary>
        private void CheckPositionRange(long localPosition) {           
            if (localPosition < 0 || localPosition >=fixedLength) {
                throw new EndOfStreamException();
            }
        }
        private int GetMaxCountToRead(int count) {
            long position = this.Position;
            // At local position 45 in a 50-byte window, a request for 10 bytes becomes 5.
            return (int)Math.Min(count, this.fixedLength - position);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            count = GetMaxCountToRead(count);
            return SafeStreamBase.ReadAsync(buffer, offset, count, cancellationToken);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Checks the last byte the write would touch, so the whole write must fit inside the
            // window.
            CheckPositionRange(Position+count - 1);
            return SafeStreamBase.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override void Flush()
        {
            SafeStreamBase.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = GetMaxCountToRead(count);
            return SafeStreamBase.Read(buffer, offset, count);
        }

        public override int ReadByte()
        {
            // Reaching the window's end is reported as -1, like an ordinary end of stream, rather
            // than as an exception.
            try
            {                
                CheckPositionRange(Position);
            }
            catch {
                return -1;
            }            
            return SafeStreamBase.ReadByte();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin) {
                case SeekOrigin.Begin:
                    CheckPositionRange(offset);
                    break;
                case SeekOrigin.Current:
                    offset += Position;
                    CheckPositionRange(offset);
                    break;
                case SeekOrigin.End:
                    // End-relative offsets use the clamped Length, not fixedLength.
                    offset += Length;
                    CheckPositionRange(offset);
                    break;
                default:
                    return SafeStreamBase.Seek(offset, origin);
            }
            // The target is rebased onto the wrapped stream, and the result is converted back to a
            // local position.
            return SafeStreamBase.Seek(offset + startPosition, SeekOrigin.Begin) - startPosition;
        }

        public override void SetLength(long value)
        {
            // The new length must also be below fixedLength, and it is applied relative to the
            // window start.
            CheckPositionRange(value);
            SafeStreamBase.SetLength(value + startPosition);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Position 40 with count 10 ends at 49 and passes in a 50-byte window; a count of 11
            // ends at 50 and throws.
            CheckPositionRange(Position + count - 1);
            SafeStreamBase.Write(buffer, offset, count);
        }
        public override void WriteByte(byte value)
        {
            CheckPositionRange(Position);
            SafeStreamBase.WriteByte(value);
        }
      
        protected Stream WrappedStream
        {
            get { return this.m_streamBase; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the reference is cleared, so the wrapped stream is left open. Later calls
                // through SafeStreamBase throw ObjectDisposedException, and the Can properties
                // return false.
                this.m_streamBase = null;
            }
            base.Dispose(disposing);
        }

        private Stream SafeStreamBase
        {
            get
            {
                var streamBase = this.m_streamBase;
                if (streamBase == null)
                    throw new ObjectDisposedException(this.GetType().Name);
                return streamBase;
            }
        }
    }
}
