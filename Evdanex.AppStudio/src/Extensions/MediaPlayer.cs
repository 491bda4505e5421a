/*
 * Plays audio from a MediaSource through a producer and consumer that share a circular buffer of
 * float sample blocks. StartBuffering runs an endless loop that, when signalled, fills a block
 * from the source, passes it through the configured filters and queues it, while FillOutputBuffer
 * copies queued samples one at a time into an output array and blocks when none are ready.
 * ResetBuffersAsync holds the consumer's semaphore and then the producer's event while it discards
 * queued audio. Loading, stopping and toggling filters all flush, and changes are reported to an
 * optional listener DataItem.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Media;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Extensions
{
    public class MediaPlayer
    {
        private readonly MediaManager _mm;
        public string Name { get; }

        public MediaInfo MediaInfo { get; private set; }

        /// <summary>
        /// The listener is notified at once, so it sees the current state without waiting for a
        /// change.
        /// </summary>
        public void SetEventListener(DataItem di)
        {
            _eventListener = di;
            InvokeEvent();
        }

        /// <summary>
        /// The listener is read once, and errors from it are swallowed, so a notification cannot
        /// throw into callers such as the sample loop.
        /// </summary>
        private async void InvokeEvent()
        {
            var dia = _eventListener;
            if (dia == null)
                return;
            var p = new Dictionary<string, object>
            {
                ["mediaPlayer"] = this
            };
            try
            {
                await dia.InvokeInteractiveActionAsync(
                    "System.MediaPlayerChanged", p)
                    .ConfigureAwait(false);
            }
            catch { }
        }

        private DataItem _eventListener;

        public MediaSource Source { get; set; } = new MediaSource();

        private readonly object _lockObject = new object();
        private IMediaFilter[] _filters;

        /// <summary>
        /// Once the queue holds 3 blocks the consumer is released; the producer keeps filling until
        /// it holds 10.
        /// </summary>
        private int _bufferReadyMinSize = 3;
        private int _bufferPreFillMinSize = 10;
        /// <summary>
        /// _bufferReady releases the consumer after it ran dry; _bufferSignalFill wakes the
        /// producer for one more block; _whenBuffering lets one producer step or one reset run at a
        /// time; _bufferRead does the same for the consumer and a reset. Both async events start
        /// set, so the first producer step runs at once.
        /// </summary>
        private readonly ManualResetEvent _bufferReady = new ManualResetEvent(false);
        private readonly AsyncAutoResetEvent _bufferSignalFill = new AsyncAutoResetEvent(true);
        private readonly AsyncAutoResetEvent _whenBuffering = new AsyncAutoResetEvent(true);
        private readonly SemaphoreSlim _bufferRead = new SemaphoreSlim(1);
        private const int SingleBufferSize = 44100 * 2;
        private readonly CircularBuffer<float> _circularBuffer
            = new CircularBuffer<float>(SingleBufferSize);
        /// <summary>
        /// _bufferSize counts unread samples across all queued blocks and the current one;
        /// _currentBuffer is the block being read and _bufferIndex the next position in it.
        /// </summary>
        private int _bufferSize;
        private int _bufferIndex;
        private float[] _currentBuffer;
        private bool _isBuffering;

        private bool _filtersEnabled = true;

        public MediaPlayer(MediaManager mm, string name)
        {
            Name = name;
            _mm = mm;
        }
        /// <summary>
        /// Unlike LoadAsync, the flush runs on a detached task that is not awaited, and the
        /// listener is notified when it completes.
        /// </summary>
        public void LoadAudio(byte[] data)
        {
            this.Source = new WaveMediaSource(data);
            lock (_lockObject)
            {
                this.MediaInfo = this.Source.MediaInfo;
                ResetFilters();
            }
            OnLoaded();
            ResetBuffersFromStart();
        }

        /// <summary>
        /// The base class supports no files, so LoadAsync works only in subclasses that override
        /// this.
        /// </summary>
        protected virtual Task<MediaSource> ConvertFileAsync(SmartFile smartFile)
        {
            throw new NotSupportedException();
        }

        public async Task LoadAsync(SmartFile smartFile)
        {
            var ms = await ConvertFileAsync(smartFile).ConfigureAwait(false);
            this.Source = ms;
            lock (_lockObject)
            {
                this.MediaInfo = this.Source.MediaInfo;
                ResetFilters();
            }
            OnLoaded();
            // The flush ends before a Play that follows starts the new source buffering.
            await ResetBuffersAsync(true).ConfigureAwait(false);
            InvokeEvent();
        }

        /// <summary>
        /// Maps the 16-bit range onto -1 to 1: -32768 gives (-32768 + 0.5) / 32767.5 = -1, and
        /// 32767 gives 1.
        /// </summary>
        public static float Pcm16ToFloat(short pcm16)
        {
            return (pcm16 + 0.5f) / 32767.5f;
        }
        /// <summary>
        /// Unsigned 8-bit samples center on 127.5: 0 gives -1 and 255 gives 1.
        /// </summary>
        public static float Pcm8ToFloat(byte pcm8)
        {
            return (pcm8 - 127.5f) / 127.5f;
        }
        /// <summary>
        /// Signed 8-bit samples: -128 gives -1 and 127 gives 1.
        /// </summary>
        public static float Pcm8ToFloat(sbyte pcm8)
        {
            return (pcm8 + 0.5f) / 127.5f;
        }
        /// <summary>
        /// The source is told to buffer on every call, but the loop starts only once; each pass
        /// waits for a fill signal and then for exclusive use against a reset.
        /// </summary>
        protected async void StartBuffering()
        {
            Source.StartBuffering();
            if (_isBuffering)
                return;
            _isBuffering = true;
            while (true)
            {
                await _bufferSignalFill.WaitAsync()
                    .ConfigureAwait(false);
                await _whenBuffering.WaitAsync()
                    .ConfigureAwait(false);
                try
                {
                    // The block is filled and filtered outside the lock, so the consumer can keep
                    // reading meanwhile.
                    var buf = _circularBuffer.GetWriteBuffer();
                    await FillBufferAsync(buf)
                        .ConfigureAwait(false);
                    lock (_circularBuffer)
                    {
                        _circularBuffer.EnqueueWriteBuffer(buf);
                        _bufferSize += buf.Length;
                        var count = _circularBuffer.Count;
                        // Below 10 blocks the producer signals itself again, so after a flush it
                        // fills back up to 10 without waiting for the consumer.
                        if (count >= _bufferReadyMinSize)
                            _bufferReady.Set();
                        if (count < _bufferPreFillMinSize)
                            _bufferSignalFill.Set();
                    }
                }
                finally
                {
                    _whenBuffering.Set();
                }
            }
        }

        /// <summary>
        /// Does nothing before buffering has started. It keeps the consumer out for the whole
        /// flush, then waits for any producer step in progress to finish before the source and
        /// queue are reset.
        /// </summary>
        private async Task ResetBuffersAsync(bool fromStart)
        {
            if (!_isBuffering)
                return;
            await _bufferRead.WaitAsync()
                .ConfigureAwait(false);
            try
            {
                await _whenBuffering.WaitAsync()
                    .ConfigureAwait(false);
                try
                {
                    await Source.ResetBuffersAsync(fromStart)
                        .ConfigureAwait(false);
                    lock (_circularBuffer)
                    {
                        _circularBuffer.Clear();
                        _bufferSize = 0;
                        _bufferIndex = 0;
                        _circularBuffer.EnqueueReadBuffer(_currentBuffer);
                        _currentBuffer = null;
                    }
                    // Wakes the producer so refilling from the reset source starts at once.
                    _bufferSignalFill.Set();
                }
                finally
                {
                    _whenBuffering.Set();
                }
            }
            finally
            {
                _bufferRead.Release();
            }
        }

        /// <summary>
        /// Blocking, not async: writes exactly size samples from the start of buffer and holds
        /// _bufferRead throughout, so a flush waits until the call returns. The lock is taken per
        /// sample, letting the producer enqueue between samples.
        /// </summary>
        protected void FillOutputBuffer(float[] buffer, int size)
        {
            _bufferRead.Wait();
            try
            {
                var emptyBuffer = false;
                int outIndex = 0;
                while (size > 0)
                {
                    if (emptyBuffer)
                    {
                        emptyBuffer = false;
                        // Reached only after a pass found no samples; waits until the producer has
                        // queued at least 3 blocks.
                        _bufferReady.WaitOne();
                    }
                    lock (_circularBuffer)
                    {
                        if (_bufferSize > 0)
                        {
                            if (_currentBuffer == null)
                            {
                                _currentBuffer = _circularBuffer.GetReadBuffer();
                                _bufferIndex = 0;
                            }
                            buffer[outIndex] = _currentBuffer[_bufferIndex];
                            _bufferIndex++;
                            _bufferSize--;
                            // A fully read block goes back to the circular buffer, and the next
                            // sample takes a new one.
                            if (_bufferIndex == _currentBuffer.Length)
                            {
                                _circularBuffer.EnqueueReadBuffer(_currentBuffer);
                                _currentBuffer = null;
                            }
                            outIndex++;
                            size--;
                            // When AdvanceSample returns true the listener is notified; the
                            // notification is not awaited, so the sample loop continues.
                            if (Source.AdvanceSample())
                                InvokeEvent();
                        }
                        else
                        {
                            emptyBuffer = true;
                            // Resetting before waiting makes the consumer block until the producer
                            // sets the event again after queuing enough blocks.
                            _bufferReady.Reset();
                        }
                        if (emptyBuffer || (_circularBuffer.Count < _bufferPreFillMinSize))
                            _bufferSignalFill.Set();
                    }
                }
            }
            finally
            {
                _bufferRead.Release();
            }
        }
        /// <summary>
        /// Filters run in array order on the same block, each awaited before the next; with filters
        /// turned off each is replaced by its GetDisabledFilter result, and a null result is
        /// skipped.
        /// </summary>
        protected async Task FillBufferAsync(float[] buffer)
        {
            Source.FillOutputBuffer(buffer, buffer.Length);
            IMediaFilter[] filters;
            // _filters stays null until ConfigureFilters is called; the sound then plays
            // unfiltered.
            lock(_lockObject)
                filters = _filters ?? new IMediaFilter[0];
            for (var i = 0; i < filters.Length; i++)
            {
                var filter = filters[i];
                if (!this.FiltersEnabled)
                    filter = filter?.GetDisabledFilter();
                if (filter != null)
                    await filter
                        .ProcessAsync(buffer)
                        .ConfigureAwait(false);
            }
        }

        public bool FiltersEnabled
        {
            get { return _filtersEnabled; }
            // Resets every filter and flushes queued audio with fromStart false, since queued
            // blocks were processed under the old setting; the flush is detached and can run after
            // the new value is stored.
            set
            {
                if (_filtersEnabled == value)
                    return;
                lock (_lockObject)
                {
                    if (_filters != null)
                        foreach (var filter in _filters)
                            filter.Reset(this.MediaInfo);
                }
                SmartDispatcher.RunDetachedTask(() => ResetBuffersAsync(false));
                _filtersEnabled = value;
            }
        }

        protected virtual void OnLoaded() { }

        /// <summary>
        /// No-op until both filters and media info exist; the lock is re-entrant, so
        /// ConfigureFilters can call this while holding it.
        /// </summary>
        private void ResetFilters()
        {
            lock (_lockObject)
            {
                if (_filters == null || this.MediaInfo == null)
                    return;
                foreach (var filter in _filters)
                    filter.Reset(this.MediaInfo);
            }
        }

        /// <summary>
        /// The new filters are reset against the current media info at once; if nothing is loaded
        /// yet, LoadAudio or LoadAsync resets them later.
        /// </summary>
        public void ConfigureFilters(IMediaFilter[] filters)
        {
            lock (_lockObject)
            {
                _filters = filters;
                ResetFilters();
            }
        }

        protected virtual void OnPlay(){}
        protected virtual void OnPause() {}

        protected virtual void OnStop() { }

        public PlayState PlayState { get; private set; }

        /// <summary>
        /// Requires loaded media only; anything that starts output belongs to the OnPlay override,
        /// and the state is recorded after it returns.
        /// </summary>
        public void Play()
        {
            if (this.MediaInfo == null)
                throw new InvalidOperationException("Media not loaded");
            OnPlay();
            this.PlayState = PlayState.Playing;
        }

        public void Pause()
        {
            OnPause();
            this.PlayState = PlayState.Paused;
        }

        /// <summary>
        /// Filters are reset and a detached flush from the start follows, notifying the listener
        /// once done.
        /// </summary>
        public void Stop()
        {
            OnStop();
            this.PlayState = PlayState.Stopped;
            ResetFilters();
            ResetBuffersFromStart();
        }

        private void ResetBuffersFromStart()
        {
            SmartDispatcher.RunDetachedTask(async () =>
            {
                await ResetBuffersAsync(true).ConfigureAwait(false);
                InvokeEvent();
            });
        }

        /// <summary>
        /// The base implementation reports no output device.
        /// </summary>
        public virtual Task<DeviceInfo> GetOutputDeviceAsync()
        {
            return Task.FromResult<DeviceInfo>(null);
        }
    }
}
