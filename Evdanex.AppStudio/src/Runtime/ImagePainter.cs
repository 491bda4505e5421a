/*
 * Draws a MobileImage onto a SkiaSharp canvas, either as vector paths or as a decoded raster that
 * may have several frames. Construction reads the frame count and per-frame durations from an
 * SKCodec. The bitmap for the current frame is decoded only when painting, and it is discarded
 * whenever FrameIndex changes, which also publishes the new index on WhenFrameChanged. Animation
 * runs as a dispatcher loop gated by a manual-reset event: StartAnimation sets direction and
 * repeat and opens the gate, and StopAnimation closes it. Position and PositionPercent map a time
 * in milliseconds onto a frame index, and a shared painter for the system error image is drawn
 * when nothing else can be.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using SkiaSharp;
using System.Reactive.Subjects;


namespace Evdanex.AppStudio.Runtime
{
    public class ImagePainter : IDisposable
    {
        private readonly MobileImage _mi;
        /// <summary>
        /// This is the gate for the animation loop. Dispose also sets it, so a paused loop wakes,
        /// sees the disposed flag and exits.
        /// </summary>
        private readonly AsyncManualResetEvent _allowAnimate = new AsyncManualResetEvent(false);
        private readonly Subject<int> _whenFrameChanged = new Subject<int>();

        /// <summary>
        /// Shared by all instances and created on the first paint that falls through to the error
        /// image. It is never built from the error image itself.
        /// </summary>
        private static ImagePainter _errorPainter;

        private SKCodec _codec;
        private SKImageInfo _codecInfo;
        private SKBitmap _bitmap;

        private int _frameIndex;
        private bool _isDisposed;

        /// <summary>
        /// Keeps repeated StartAnimation calls from starting a second loop. Both the check and the
        /// set run inside the dispatcher callback.
        /// </summary>
        private bool _isAnimationStarted;

        /// <summary>
        /// Guards step and repeat, which StartAnimation may change while the loop is reading them.
        /// </summary>
        private readonly object _animationParamsLock = new object();
        private int _frameIndexStep;
        private bool _isRepeat;

        private double _positionPercent;
        private int _position;


        public ImagePainter(MobileImage mi)
        {
            _mi = mi;
            InitCodec();
        }


        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            _allowAnimate.Set();

            _bitmap?.Dispose();
            _bitmap = null;

            _codec?.Dispose();
            _codec = null;
        }


        public IObservable<int> WhenFrameChanged => _whenFrameChanged;

        /// <summary>
        /// Does nothing for images with FrameCount 0 or 1. If a loop is already running, a call
        /// only changes direction and repeat. The frame index is reset to the first or last frame
        /// only when a new loop starts.
        /// </summary>
        public void StartAnimation(bool isForward, bool repeat)
        {
            if (FrameCount > 1)
            {
                lock (_animationParamsLock)
                {
                    _frameIndexStep = isForward ? 1 : -1;
                    _isRepeat = repeat;
                }
                Animation();
                _allowAnimate.Set();
            }
        }


        private void Animation()
        {
            SmartDispatcher.BeginInvoke(async () =>
            {
                if (_isAnimationStarted) return;
                _isAnimationStarted = true;

                // Forward play starts at frame 0 and backward play at the last frame, for example
                // index 4 of 5.
                FrameIndex = _frameIndexStep > 0 ? 0 : FrameCount - 1;

                while (true)
                {
                    // While StopAnimation has reset the gate, the loop stays alive here and later
                    // resumes from the current frame.
                    await _allowAnimate.WaitAsync();
                    if (_isDisposed)
                    {
                        break;
                    }

                    // Waits for the duration of the frame now shown before advancing.
                    await Task.Delay(FrameDuration);

                    int i = FrameIndex;
                    int j = FrameCount;

                    // With 5 frames going forward, index 4 plus the step gives 5. When repeating
                    // this wraps to 0; otherwise the loop ends and frame 4 stays shown.
                    lock (_animationParamsLock)
                    {
                        i += _frameIndexStep;
                        if (i < 0)
                        {
                            if (_isRepeat)
                            {
                                i = j - 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (i >= j)
                        {
                            if (_isRepeat)
                            {
                                i = 0;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    FrameIndex = i;
                }

                // Once this loop has ended at the last frame or on dispose, a later StartAnimation
                // can start a new one.
                _isAnimationStarted = false;
            }, false);
        }


        public void StopAnimation()
        {
            _allowAnimate.Reset();
        }


        /// <summary>
        /// Path images count as a single frame and get no codec, durations or bitmap. For data
        /// images the codec is created once. An unrecognised format leaves FrameCount 0 and
        /// Durations empty, so Paint falls through to the error image.
        /// </summary>
        private void InitCodec()
        {
            if (_mi.Paths != null)
            {
                FrameCount = 1;
            }
            else if (_mi.Data != null)
            {
                if (_codec != null)
                {
                    return;
                }

                _codec = SKCodec.Create(new SKMemoryStream(_mi.Data));
                if (_codec == null)
                {
                    // slika je neznanega tipa
                    FrameCount = 0;
                    Durations = Array.Empty<int>();
                    return;
                }

                FrameCount = _codec.FrameCount;
                _codecInfo = _codec.Info;

                // The decode target uses premultiplied alpha and no color space, and GetPixels
                // converts into this info.
                if (_codecInfo.AlphaType == SKAlphaType.Unpremul)
                {
                    _codecInfo.AlphaType = SKAlphaType.Premul;
                }

                _codecInfo.ColorSpace = null;

                Durations = new int[FrameCount];

                for (int i = 0; i < FrameCount; i++)
                {
                    Durations[i] = _codec.FrameInfo[i].Duration;
                }
                // This is the total time of one pass through all frames, and Position is clamped
                // to it.
                Duration = Durations.Sum();
            }
        }


        public int[] Durations { get; private set; }


        /// <summary>
        /// Decodes only the current FrameIndex, and only when no bitmap is cached. Incomplete input
        /// keeps the partly decoded bitmap. Any other result leaves _bitmap null, so Paint falls
        /// back to the error image.
        /// </summary>
        private void InitBitmapFromCodec()
        {
            if (_bitmap != null || _codec == null)
            {
                return;
            }

            var options = new SKCodecOptions(FrameIndex);
            _bitmap = new SKBitmap(_codecInfo);
            var result = _codec.GetPixels(_codecInfo, _bitmap.GetPixels(out _), options);
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            {
                _bitmap.Dispose();
                _bitmap = null;
            }
        }


        public void Paint(SKCanvas canvas, int width, int height)
        {
            try
            {
                if (_mi.Paths != null)
                {
                    _mi.PaintPaths(canvas, width, height);
                    return;
                }

                if (_mi.Data != null)
                {
                    InitBitmapFromCodec();
                    if (_bitmap != null)
                    {
                        // When ResizeIfNeeded yields null, the cached bitmap is drawn unchanged.
                        // The using block disposes only the resized copy.
                        using (var bitmap = _bitmap.ResizeIfNeeded(width, height))
                        {
                            canvas.DrawBitmapCentered(bitmap ?? _bitmap, width, height);
                        }
                        return;
                    }
                }
            }
            catch
            {
            }

            // error image
            if (_errorPainter == null)
            {
                var errorImage = ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.Error);
                // The error painter is not created when this painter is itself showing the error
                // image.
                if (errorImage != null && _mi != errorImage)
                {
                    _errorPainter = new ImagePainter(errorImage);
                }
            }
            // Stops the error painter from painting itself when its own image fails.
            if (_errorPainter != this)
            {
                _errorPainter?.Paint(canvas, width, height);
            }
        }


        public int FrameCount { get; set; }

        public int FrameIndex
        {
            get => _frameIndex;
            set
            {
                // Setting the same index discards no bitmap and raises no event.
                if (_frameIndex == value)
                {
                    return;
                }
                _frameIndex = value;

                // Dropping the bitmap makes the next Paint decode the new frame.
                _bitmap?.Dispose();
                _bitmap = null;

                _whenFrameChanged.OnNext(value);
            }
        }

        /// <summary>
        /// Gives the milliseconds for the current frame, taken from the codec's frame info.
        /// </summary>
        public int FrameDuration => Durations[FrameIndex];


        public int Duration { get; private set; }

        public double PositionPercent
        {
            get => _positionPercent;
            set
            {
                if (_positionPercent == value)
                {
                    return;
                }
                _positionPercent = value;
                // For example, a Duration of 1000 and a value of 0.25 give Position 250; the
                // fractional part is truncated.
                Position = (int)(Duration * value);
            }
        }

        public int Position
        {
            get => _position;
            set
            {
                // The value is clamped to the range 0 to Duration before the comparison, so
                // out-of-range values that clamp to the current position change nothing.
                int pos = value;
                if (pos < 0)
                {
                    pos = 0;
                }
                else if (pos > Duration)
                {
                    pos = Duration;
                }

                if (_position == pos)
                {
                    return;
                }
                _position = pos;

                // Picks the first frame whose cumulative end time exceeds pos. With durations 100,
                // 100, 100, pos 150 reaches 200 at frame 1. Pos 300 equals Duration, matches no
                // frame and keeps the default, the last frame.
                int result = FrameCount - 1;
                int duration = 0;
                for (int i = 0; i < FrameCount; i++)
                {
                    duration += Durations[i];
                    if (pos < duration)
                    {
                        result = i;
                        break;
                    }
                }

                FrameIndex = result;
            }
        }
    }
}
