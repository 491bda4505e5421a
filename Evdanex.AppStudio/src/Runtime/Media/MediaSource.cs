/*
 * Runs a filling loop and a reading path over a CircularBuffer. StartBuffering repeatedly fills
 * write buffers through the overridable FillBufferAsync and enqueues them. FillOutputBuffer copies
 * one sample at a time into the caller's array and blocks when nothing is buffered. Fully read
 * buffers are not recycled at once: they wait in _buffersToReturn until AdvanceSample has counted
 * out their length, so ResetBuffersAsync can queue them for reading again after a seek.
 * _bufferSize counts unread samples across the queued buffers and the partly read current one, and
 * the _circularBuffer lock guards it together with the queue. MediaInfo must be set before
 * StartBuffering, because setting it creates the circular buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class MediaSource
    {
        /// <summary>
        /// Held by FillOutputBuffer and ResetBuffersAsync, so a reset never runs in the middle of a
        /// read.
        /// </summary>
        private readonly SemaphoreSlim _bufferRead = new SemaphoreSlim(1);
        /// <summary>
        /// Set once at least _bufferReadyMinSize buffers are queued. FillOutputBuffer blocks on it
        /// after _bufferSize drops to zero.
        /// </summary>
        private readonly ManualResetEvent _bufferReady=new ManualResetEvent(false);
        private readonly AsyncAutoResetEvent _bufferSignalFill=new AsyncAutoResetEvent(true);
        private CircularBuffer<float> _circularBuffer;
        /// <summary>
        /// Held around each fill, so ResetBuffersAsync cannot rearrange the buffers while
        /// FillBufferAsync is writing.
        /// </summary>
        private readonly AsyncAutoResetEvent _whenBuffering =new AsyncAutoResetEvent(true);
        /// <summary>
        /// This threshold and _bufferPreFillMinSize are compared with _circularBuffer.Count, a
        /// number of queued buffers rather than samples.
        /// </summary>
        private int _bufferReadyMinSize = 3;
        private int _bufferPreFillMinSize = 10;
        private int _bufferSize;
        private int _bufferIndex;

        private readonly List<float[]> _buffersToReturn=new List<float[]>();
        private float[] _currentBuffer;
        private bool _isBuffering;
        private MediaInfo _mediaInfo;

        public MediaInfo MediaInfo
        {
            get => _mediaInfo;
            protected set
            {
                _mediaInfo = value;
                // For example, stereo at 44100 Hz gives 88200 samples per second, and the circular
                // buffer is constructed with 22050.
                _samplesPerSecond = (int)(value.ChannelCount * value.SampleRate);
                _circularBuffer = new CircularBuffer<float>(_samplesPerSecond/4);
            }
        }

        public string Name { get; set; }

        public TimeSpan Duration => MediaInfo?.Duration ?? TimeSpan.Zero;

        public int DurationInSamples { get; protected set; }

        public TimeSpan Position { get; set; }

        protected virtual Task FillBufferAsync(float[] buffer)
        {
            return Task.CompletedTask;
        }

        private int _bufferReturnCounter;
        /// <summary>
        /// Stays at int.MaxValue until MediaInfo is set.
        /// </summary>
        private int _samplesPerSecond=int.MaxValue;

        /// <summary>
        /// Start buffering signal
        /// </summary>
        public async void StartBuffering()
        {
            // Only one loop runs; later calls return at once. The loop has no exit condition.
            if (_isBuffering)return;
            _isBuffering = true;
            while (true)
            {
                await _bufferSignalFill.WaitAsync().ConfigureAwait(false);
                await _whenBuffering.WaitAsync().ConfigureAwait(false);
                try
                {
                    var buf = _circularBuffer.GetWriteBuffer();

                    await FillBufferAsync(buf).ConfigureAwait(false);

                    lock (_circularBuffer)
                    {
                        _circularBuffer.EnqueueWriteBuffer(buf);
                        _bufferSize += buf.Length;

                        var circularBufferCount = _circularBuffer.Count;
                        // Readers are released once enough buffers are queued, and another fill is
                        // requested while fewer than _bufferPreFillMinSize are queued.
                        if (circularBufferCount >= _bufferReadyMinSize)
                        {
                            _bufferReady.Set();
                        }
                        if (circularBufferCount < _bufferPreFillMinSize)
                        {
                            _bufferSignalFill.Set();
                        }
                    }
                }
                finally
                {
                    _whenBuffering.Set();
                }
            }
        }

        /// <summary>
        /// Reset playback position to the start
        /// </summary>
        public virtual void Reset()
        {
            // Buffers still waiting to be played go to EnqueueReadBuffer, the same call
            // AdvanceSample makes once a buffer has been fully played.
            _advanceCounter = 0;
            Position=TimeSpan.Zero;
            lock (_buffersToReturn)
            {
                foreach (var dataBuffer in _buffersToReturn)
                {
                    _circularBuffer.EnqueueReadBuffer(dataBuffer);
                }
                _bufferReturnCounter = 0;
                _buffersToReturn.Clear();
            }
        }

        public async Task ResetBuffersAsync(bool fromStart)
        {
            // Nothing has been buffered before StartBuffering runs, so there is nothing to reset.
            if (!_isBuffering)return;

            // The read lock is taken before the fill lock, so neither the reader nor the filler
            // touches the buffers during the reset.
            await _bufferRead.WaitAsync().ConfigureAwait(false);
            try
            {
                await _whenBuffering.WaitAsync().ConfigureAwait(false);
                try
                {
                    lock (_circularBuffer)
                    {
                        if (_currentBuffer != null)
                        {
                            // Trace with a 1024-sample buffer read up to index 100: the counter
                            // moves back 100, and _bufferSize drops by 924 here. It then gains
                            // 1024 when the buffer is re-inserted below, a net gain of the 100
                            // samples already read.
                            _advanceCounter -= _bufferIndex;

                            _bufferSize += _bufferIndex - _currentBuffer.Length;

                            EnqueueCurrentReadBuffer();
                        }

                        
                        // With fromStart, Reset has already emptied _buffersToReturn, so after
                        // Clear the insert below adds nothing and the count restarts at zero.
                        if (fromStart)
                        {
                            Reset();

                            _circularBuffer.Clear();
                            _bufferSize = 0;
                        }
                        _bufferIndex = 0;
                        lock (_buffersToReturn)
                        {
                            // Without fromStart, buffers that were read but not yet played are
                            // queued for reading again, and their lengths count as unread once
                            // more.
                            _circularBuffer.InsertReadBuffers(_buffersToReturn);
                            foreach (var dataBuffer in _buffersToReturn)
                            {
                                _bufferSize += dataBuffer.Length;
                            }
                            _bufferReturnCounter = 0;
                            _buffersToReturn.Clear();
                        }
                    }
                    _bufferSignalFill.Set();
                }
                finally {
                    _whenBuffering.Set();
                }
            }
            finally
            {
                _bufferRead.Release();
            }
        }

        public void FillOutputBuffer(float[] buffer, int size)
        {
            _bufferRead.Wait();  //synchronize when resetting buffer due to seek or file change
            try
            {
                bool waitForBuffer = false;
                int bufferPosition = 0;

                while (size > 0)
                {
                    if (waitForBuffer)
                    {
                        waitForBuffer = false;
                        _bufferReady.WaitOne();
                    }

                    // Copy from circular buffer to output
                    lock (_circularBuffer)
                    {
                        // Copies one sample per pass, taking the lock again each time.
                        if (_bufferSize > 0) // Data available in circular buffer
                        {
                            if (_currentBuffer == null)
                            {
                                _currentBuffer = _circularBuffer.GetReadBuffer();
                                _bufferIndex = 0;
                            }

                            buffer[bufferPosition] = _currentBuffer[_bufferIndex];
                            _bufferIndex++;
                            _bufferSize--;
                            // A fully read buffer moves to _buffersToReturn rather than straight
                            // back to the circular buffer.
                            if (_bufferIndex == _currentBuffer.Length)
                            {
                                EnqueueCurrentReadBuffer();
                                _bufferIndex = 0;
                            }

                            bufferPosition++;
                            size--;
                        }
                        else // No data available in the circular buffer
                        {
                            waitForBuffer = true;
                            //we need to update Buffer.ready state because now it says we are Ready
                            _bufferReady.Reset();
                        }

                        if (waitForBuffer || _circularBuffer.Count < _bufferPreFillMinSize)
                        {
                            _bufferSignalFill.Set(); // Signals to the filler thread saying it needs to make more buffer if it can
                        }
                    }
                }
            }
            finally
            {
                _bufferRead.Release();
            }

        }

        private void EnqueueCurrentReadBuffer()
        {
            if (_currentBuffer == null)
            {
                return;
            }
            lock(_buffersToReturn){
                _buffersToReturn.Add(_currentBuffer);
            }
            _currentBuffer = null;
        }

        private int _advanceCounter;

        /// <summary>
        /// Called once per played sample. When the count covers the oldest returned buffer, that
        /// buffer is recycled and its length is carried off the count. Returns true when the
        /// counter wraps past DurationInSamples or lands on a whole second.
        /// </summary>
        public bool AdvanceSample()
        {
            lock (_buffersToReturn)
            {
                _bufferReturnCounter++;
                var firstBuffer = _buffersToReturn.FirstOrDefault();
                if (firstBuffer != null && _bufferReturnCounter >= firstBuffer.Length)
                {
                    _bufferReturnCounter -= firstBuffer.Length;
                    _buffersToReturn.RemoveAt(0);
                    _circularBuffer.EnqueueReadBuffer(firstBuffer);
                }
            }

            bool ret = false;

            _advanceCounter++;
            if (_advanceCounter >= DurationInSamples)
            {
                // For example, with DurationInSamples = 88200 the 88200th call brings the counter
                // back to 0 and returns true.
                _advanceCounter -= DurationInSamples;
                ret = true;
            }
            // For stereo at 44100 Hz this fires every 88200 samples. The integer division keeps
            // Position in whole seconds, and a counter of 0 after a wrap sets Position back to
            // zero.
            if (_advanceCounter % _samplesPerSecond == 0)
            {
                Position= TimeSpan.FromSeconds(_advanceCounter / _samplesPerSecond);
                ret = true;
            }
            return ret;
        }
    }
}
