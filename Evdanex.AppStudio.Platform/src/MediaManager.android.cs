/*
 * Decodes an audio file on a background thread into interleaved float samples and hands them to
 * the player through two fixed-size buffers. The constructor starts the decode task and blocks
 * until it reports the stream format through FinalizeInit or a failure through
 * FinalizeInitException, and it rethrows that failure. The decoding thread fills buffers with
 * AddSample and the player drains them with FillBufferAsync. Two semaphores count free and filled
 * buffers, so decoding stalls whenever both buffers are waiting to be played. Reset empties the
 * buffers under the lock that AddSample uses and raises DropChunk, which makes the decoding loop
 * rewind the extractor and flush the codec.
 */
using System;
using System.Threading.Tasks;
using Android.Media;
using Java.Nio;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Media;

namespace Evdanex.AppStudio.Platform.Extensions
{
    /// <summary>
    /// Subclasses must call FinalizeInit or FinalizeInitException from BackgroundExtract, or the
    /// constructor waits forever. FinalizeInit must also come before the first AddSample, since it
    /// is what creates _decodeBuffers.
    /// </summary>
    abstract class FileMediaSourceBase : MediaSource
    {
        /// <summary>
        /// Only the constructor reads this, and only once, so an error raised after FinalizeInit is
        /// stored but never thrown.
        /// </summary>
        private Exception _initException;


        /// <summary>
        /// Set by either finalize method and never reset, so any later wait passes straight
        /// through.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim _whenReady = new System.Threading.ManualResetEventSlim();

        private CircularBuffer<float> _decodeBuffers;
        /// <summary>
        /// Counts buffers the decoder may fill; it starts at DecodeBufferCount, so both buffers
        /// begin free.
        /// </summary>
        private readonly Threading.SemaphoreSafe _bufferInput = new Threading.SemaphoreSafe(DecodeBufferCount, DecodeBufferCount);
        /// <summary>
        /// Counts filled buffers waiting for the reader; it starts at zero.
        /// </summary>
        private readonly Threading.SemaphoreSafe _bufferOutput = new Threading.SemaphoreSafe(0, DecodeBufferCount);
        private const int DecodeBufferCount = 2;
        /// <summary>
        /// The buffer the reader is part way through, or null when it must wait for the next filled
        /// one; _readIndex is the next float to take from it.
        /// </summary>
        private float[] _readBuffer;
        private int _readIndex;

        private readonly object _lockAddSample = new object();
        /// <summary>
        /// The buffer the decoder is filling, or null between buffers; _writeIndex is its next free
        /// slot.
        /// </summary>
        private float[] _writeBuffer;
        private int _writeIndex = 0;
        /// <summary>
        /// Raised by ResetDecodeBuffers. While it is set, AddSample discards samples, and the
        /// subclass clears it once it has rewound.
        /// </summary>
        protected bool DropChunk;

        protected FileMediaSourceBase(SmartFile smartFile)
        {
            Name = smartFile.Name;

            Threading.SmartDispatcher.RunDetachedTask(() =>
            {
                BackgroundExtract(smartFile);
            });

            // Blocks the caller with no timeout until the background task reports either its
            // format or its error.
            _whenReady.Wait();

            if (_initException != null)
            {
                throw _initException;
            }
        }

        protected abstract void BackgroundExtract(SmartFile smartFile);

        /// <summary>
        /// Copies samples one at a time and moves to the next filled buffer as each one runs out,
        /// so a single buffer can span several calls. Example: with 4410-float buffers and
        /// 1024-float requests, four requests are served in full and the fifth takes the last 314
        /// before the buffer goes back.
        /// </summary>
        protected override async Task FillBufferAsync(float[] buffer)
        {
            for (int n = 0; n < buffer.Length; n++)
            {
                if (_readBuffer == null)
                {
                    // Waits asynchronously until the decoder has released a filled buffer.
                    await _bufferOutput.WaitAsync().ConfigureAwait(false);
                    _readBuffer = _decodeBuffers.GetReadBuffer();
                }

                buffer[n] = _readBuffer[_readIndex++];

                if (_readIndex == _readBuffer.Length)
                {
                    // A fully read buffer goes back for writing, and the slot released on
                    // _bufferInput lets a blocked AddSample go on.
                    _decodeBuffers.EnqueueReadBuffer(_readBuffer);

                    _bufferInput.Release();
                    _readBuffer = null;

                    _readIndex = 0;
                }
            }
        }

        protected void FinalizeInit(double sampleRate, short channelCount, TimeSpan duration)
        {
            MediaInfo = new MediaInfo
            {
                SampleRate = sampleRate,
                ChannelCount = channelCount,
                Duration = duration
            };

            // Counts interleaved samples, not frames. Example: 44100 Hz, 2 channels and 3 s give
            // 44100 * 2 * 3 = 264600.
            DurationInSamples = (int)(MediaInfo.SampleRate * MediaInfo.ChannelCount * Duration.TotalSeconds);
            // Each buffer holds a twentieth of a second of interleaved samples; 44100 Hz stereo
            // gives 44100 * 2 / 20 = 4410 floats.
            _decodeBuffers = new CircularBuffer<float>((int)(MediaInfo.SampleRate * MediaInfo.ChannelCount / 20.0));
            // This comes after _decodeBuffers exists, because the constructor returns here and the
            // reader may call FillBufferAsync at once.
            _whenReady.Set();
        }

        protected void FinalizeInitException(Exception ex)
        {
            _initException = ex;
            _whenReady.Set();
        }

        /// <summary>
        /// Runs once per decoded sample on the decoding thread. It blocks while both buffers are
        /// full and waits for the reader to free one, which holds decoding back to the pace of
        /// playback.
        /// </summary>
        protected void AddSample(float s)
        {
            // A free buffer is awaited outside the lock: ResetDecodeBuffers takes the lock while
            // it holds up the reader that frees the buffers.
            var waited = _writeBuffer == null;
            if (waited)
                _bufferInput.Wait();
            lock (_lockAddSample)
            {
                if (_writeBuffer == null)
                {
                    // A reset took the buffer back in between and released its place.
                    if (!waited)
                        _bufferInput.Wait();
                    _writeBuffer = _decodeBuffers.GetWriteBuffer();
                }
                // After a reset, the write buffer is held but left empty until the decoding loop
                // clears DropChunk.
                if (DropChunk)
                    return;

                _writeBuffer[_writeIndex++] = s;

                // A full buffer is queued for the reader and counted on _bufferOutput.
                if (_writeIndex == _writeBuffer.Length)
                {
                    _decodeBuffers.EnqueueWriteBuffer(_writeBuffer);
                    _bufferOutput.Release();
                    _writeBuffer = null;
                    _writeIndex = 0;
                }
            }
        }

        /// <summary>
        /// Runs on the thread that calls Reset, not on the decoding thread. It returns each buffer
        /// it finds to the free side and releases one _bufferInput slot for each.
        /// </summary>
        protected void ResetDecodeBuffers()
        {
            lock (_lockAddSample)
            {
                if (_writeBuffer != null)
                {
                    _decodeBuffers.EnqueueReadBuffer(_writeBuffer);

                    _bufferInput.Release();
                    _writeBuffer = null;

                    _writeIndex = 0;
                }
                // What was decoded before the reset is not played: the reader's part-read buffer,
                // the filled ones and what the decoder gives until it starts again from the start.
                _decodeBuffers.EnqueueReadBuffer(_readBuffer);
                if (_readBuffer != null)
                    _bufferInput.Release();
                _readBuffer = null;
                _readIndex = 0;
                // Takes each filled buffer the reader has not started, without blocking, and puts
                // it back as free.
                while (_bufferOutput.AcquireWithoutWait())
                {
                    _decodeBuffers.EnqueueReadBuffer(_decodeBuffers.GetReadBuffer());
                    _bufferInput.Release();
                }
                DropChunk = true;
            }
        }
    }

    class FileMediaSource : FileMediaSourceBase
    {

        public FileMediaSource(SmartFile smartFile) : base(smartFile)
        {

        }

        /// <summary>
        /// Opens the file, reports its format and then decodes in a loop until the codec signals
        /// end of stream. An exception at any stage goes to FinalizeInitException.
        /// </summary>
        protected override void BackgroundExtract(SmartFile smartFile)
        {
            try
            {
                using (MediaExtractor extractor = new MediaExtractor())
                {
                    string filePath = smartFile.Path;
                    // Without a file path, the content is copied to a uniquely named file under
                    // the storage root's tmp folder, because SetDataSource is given a path.
                    if (filePath == null)
                    {
                        string tmpDir = System.IO.Path.Combine(MobileHost.Configuration.StorageRootDirectory, "tmp");
                        if (!System.IO.Directory.Exists(tmpDir))
                        {
                            System.IO.Directory.CreateDirectory(tmpDir);
                        }

                        // Each source has a copy of its own: an extractor keeps reading the file it was given.
                        filePath = System.IO.Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".tmp");

                        using (var inputStream = smartFile.OpenStreamForRead())
                        using (var outputStream = System.IO.File.Create(filePath))
                        {
                            inputStream.CopyTo(outputStream);
                        }
                    }

                    try
                    {
                        extractor.SetDataSource(filePath);
                    }
                    finally
                    {
                        // The extractor holds the file open, so the copy leaves the folder at once.
                        if (filePath != smartFile.Path)
                            System.IO.File.Delete(filePath);
                    }

                    var codec = CreateMediaCodec(extractor, out var format);

                    // durationUs is in microseconds, and multiplying by 10 gives 100 ns ticks.
                    // Example: 3000000 us becomes 30000000 ticks, which is three seconds.
                    FinalizeInit(format.GetInteger("sample-rate"), (short) format.GetInteger("channel-count"), TimeSpan.FromTicks(format.GetLong("durationUs") * 10000L / 1000L));

                    // While this is true, running out of data rewinds the extractor instead of
                    // sending end of stream, so the track starts again.
                    bool firstLoop = true;

                    using (codec)
                    {
                        codec.Start();

                        // Turns true once end of stream has been queued; from then on the loop
                        // only drains output.
                        bool isExtracting = false;
                        for (;;)
                        {
                            if (DropChunk)
                            {
                                // A reset rewinds here, on the thread that reads the extractor, and
                                // the codec drops what it holds from before the reset.
                                DropChunk = false;
                                extractor.SeekTo(0, MediaExtractorSeekTo.ClosestSync);
                                codec.Flush();
                            }

                            if (!isExtracting)
                            {
                                // Waits up to 10000 us (10 ms) for a free input buffer. A negative
                                // index means none came, and the loop goes on to drain output.
                                int inBufIndex = codec.DequeueInputBuffer(10000);
                                if (inBufIndex >= 0)
                                {
                                    var inBuf = codec.GetInputBuffer(inBufIndex);
                                    int size = extractor.ReadSampleData(inBuf, 0);

                                    // A negative size means the extractor has no more samples.
                                    if (size < 0)
                                    {
                                        if (firstLoop)
                                        {
                                            extractor.SeekTo(0, MediaExtractorSeekTo.ClosestSync);
                                            // The dequeued input buffer goes back to the codec empty.
                                            codec.QueueInputBuffer(inBufIndex, 0, 0, 0, 0);
                                        }
                                        else
                                        {
                                            codec.QueueInputBuffer(inBufIndex, 0, 0, 0, MediaCodecBufferFlags.EndOfStream);
                                            isExtracting = true;
                                        }
                                    }
                                    else
                                    {
                                        // The sample's time in microseconds is passed along as its
                                        // presentation time.
                                        codec.QueueInputBuffer(inBufIndex, 0, size, extractor.SampleTime, 0);
                                        extractor.Advance();
                                    }
                                }
                            }

                            var info = new MediaCodec.BufferInfo();
                            // This also waits up to 10 ms; negative results, such as a timeout or
                            // a format change, are passed over.
                            int outIndex = codec.DequeueOutputBuffer(info, 10000);
                            if (outIndex >= 0)
                            {
                                // Only plain data buffers are converted; a buffer with any flag
                                // set, end of stream included, adds no samples.
                                if (info.Flags == 0 && info.Size > 0)
                                {
                                    ByteBuffer outBuf = codec.GetOutputBuffer(outIndex);
                                    MediaFormat outForamt = codec.GetOutputFormat(outIndex);

                                    // 16-bit PCM is assumed when the output format does not name
                                    // its encoding or the encoding cannot be read.
                                    Encoding encoding = Encoding.Pcm16bit;

                                    try
                                    {
                                        if (outForamt.ContainsKey("pcm-encoding"))
                                        {
                                            encoding = (Encoding) outForamt.GetInteger("pcm-encoding");
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // Each case steps through the buffer from info.Offset by its
                                    // sample width of 1, 2 or 4 bytes. An encoding outside these
                                    // three adds nothing, but the buffer is still released.
                                    switch (encoding)
                                    {
                                        case Encoding.Pcm8bit:
                                            for (int i = 0; i < info.Size; i++)
                                            {
                                                sbyte sample = outBuf.Get(info.Offset + i);
                                                AddSample(AppStudio.Extensions.MediaPlayer.Pcm8ToFloat(sample));
                                            }
                                            break;

                                        case Encoding.Pcm16bit:
                                            for (int i = 0; i < info.Size; i += 2)
                                            {
                                                short sample = outBuf.GetShort(info.Offset + i);
                                                AddSample(AppStudio.Extensions.MediaPlayer.Pcm16ToFloat(sample));
                                            }
                                            break;

                                        case Encoding.PcmFloat:
                                            for (int i = 0; i < info.Size; i += 4)
                                            {
                                                float sample = outBuf.GetFloat(info.Offset + i);
                                                AddSample(sample);
                                            }
                                            break;
                                    }

                                    // Hands the buffer back to the codec without rendering it,
                                    // since the codec was configured with no surface.
                                    codec.ReleaseOutputBuffer(outIndex, false);
                                }

                                // Leaves the decoding loop, after which the codec is stopped and
                                // the task ends.
                                if (info.Flags.HasFlag(MediaCodecBufferFlags.EndOfStream))
                                {
                                    break;
                                }
                            }
                        }

                        codec.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                FinalizeInitException(ex);
            }
        }

        /// <summary>
        /// Picks the first track whose MIME type starts with audio/, selects it for reading and
        /// configures a decoder for it with no surface, no crypto and no encoder flag. If no track
        /// is audio it throws, and format then holds the last track's format, or null when there
        /// are no tracks.
        /// </summary>
        private static MediaCodec CreateMediaCodec(MediaExtractor extractor, out MediaFormat format)
        {
            MediaCodec codec = null;

            format = null;

            for (var i = 0; i < extractor.TrackCount; ++i)
            {
                format = extractor.GetTrackFormat(i);
                string mime = format.GetString(MediaFormat.KeyMime);
                if (mime.StartsWith("audio/"))
                {
                    extractor.SelectTrack(i);
                    codec = MediaCodec.CreateDecoderByType(mime);
                    codec.Configure(format, null, null, 0);
                    break;
                }
            }

            if (codec == null)
            {
                throw new Exception("No decoder for file format");
            }

            return codec;
        }

        /// <summary>
        /// Resets the base source, then clears the decode buffers and raises DropChunk so the
        /// decoding thread rewinds to the start.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            ResetDecodeBuffers();
        }
    }
}
