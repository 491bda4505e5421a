/*
 * Draws a MobileImage, possibly animated, on a SkiaSharp canvas through an ImagePainter. The image
 * drawn is Source tailored with the Tailor's frame properties, cached in _lastSource until Source
 * or the frame properties change; ClearCache also resets the pixel size cached for OnMeasure.
 * OnMeasure sizes the view from the aspect ratio when that is finite, and otherwise from the pixel
 * size scaled to fit the constraints. The painter is created on the first paint, disposed when
 * Source changes, and redraws the surface whenever its frame changes.
 */
using System;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using System.Linq;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Views
{
    public class Image : SKCanvasView
    {
        /// <summary>
        /// Read only when a painter is created; changing it later does not affect the current
        /// painter.
        /// </summary>
        public bool AutoStartAnimation { get; set; } = true;

        MobileImage _source;

        /// <summary>
        /// Cached tailored image; null means it must be rebuilt from Source.
        /// </summary>
        MobileImage _lastSource;

        Tailor _tailor;

        ImagePainter _painter;

        /// <summary>
        /// Kept so that a painter created later starts at the same position.
        /// </summary>
        double _animationPositionPercent;

        public Image()
        {

        }

        public MobileImage Source
        {
            get
            {
                return this._source;
            }

            set
            {
                if (_source == value)
                    return;

                _source = value;

                // The cache and painter are dropped so the next measure and paint are built from
                // the new source.
                ClearCache();

                _painter?.Dispose();
                _painter = null;

                InvalidateSurface();
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// -1 marks the pixel size as unknown, so OnMeasure computes it again.
        /// </summary>
        void ClearCache()
        {
            _lastSource = null;
            _imageWidth = -1;
            _imageHeight = -1;
        }

        double _imageWidth = -1;

        double _imageHeight = -1;

        /// <summary>
        /// This method is called when the view is being measured within a layout, and returns the desired size of the image contents.
        /// </summary>
        /// <returns>The desired size of the image</returns>
        /// <param name="widthConstraint">The width constraint</param>
        /// <param name="heightConstraint">The height constraint</param>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            MobileImage source = GetCurrentSource();

            if (source != null)
            {
                //caclulate size based on constraint and aspect ratio

                double aspectRation = source.AspectRation;

                // The height is width times the ratio, so the ratio is height over width. Example:
                // width constraint 200, ratio 0.5 and no height limit give 200 by 100. When both
                // constraints are finite, they are used as they are.
                if (aspectRation.IsFiniteNumber())
                {
                    double width;
                    double height;

                    if (widthConstraint.IsFiniteNumber())
                    {
                        if (heightConstraint.IsFiniteNumber())
                        {
                            width = widthConstraint;
                            height = heightConstraint;
                        }
                        else
                        {
                            width = widthConstraint;
                            height = widthConstraint * aspectRation;
                        }
                    }
                    else if (heightConstraint.IsFiniteNumber())
                    {
                        width = heightConstraint / aspectRation;
                        height = heightConstraint;
                    }
                    else
                    {
                        return base.OnMeasure(widthConstraint, heightConstraint);
                    }

                    return new SizeRequest(new Size(width, height));
                }
            }

            // Without image data, and with no usable ratio, the base measurement applies.
            if (source?.Data == null)
            {
                //original
                return base.OnMeasure(widthConstraint, heightConstraint);
            }

            // The pixel size is computed once per source: from Width and Height when finite,
            // otherwise by decoding a bitmap. When SkiaSharp is disabled in DebugConfig, it is 0
            // by 0.
            if (_imageWidth < 0 || _imageHeight < 0)
            {
                if (DebugConfig.IsSkiaSharpEnabled)
                {
                    if (source.Width.IsFiniteNumber() && source.Height.IsFiniteNumber())
                    {
                        _imageWidth = source.Width;
                        _imageHeight = source.Height;
                    }
                    else
                    {
                        using (var bitmap = source.ToBitmap())
                        {
                            if (bitmap == null)
                            {
                                _imageHeight = 0;
                                _imageWidth = 0;
                            }
                            else
                            {
                                _imageWidth = bitmap.Width;
                                _imageHeight = bitmap.Height;
                            }
                        }
                    }
                }
                else
                {
                    _imageHeight = 0;
                    _imageWidth = 0;
                }
            }

            // Scales to fit the finite constraints, possibly enlarging. Example: a 400 by 200
            // image with width constraint 100 and no height limit gets scales 0.25 and infinity,
            // giving 100 by 50.
            if (_imageWidth > 0 && _imageHeight > 0)
            {
                if (widthConstraint.IsFiniteNumber() || heightConstraint.IsFiniteNumber())
                {
                    double widthScale = double.PositiveInfinity;

                    if (widthConstraint.IsFiniteNumber())
                    {
                        widthScale = widthConstraint / _imageWidth;
                    }

                    double heightScale = double.PositiveInfinity;

                    if (heightConstraint.IsFiniteNumber())
                    {
                        heightScale = heightConstraint / _imageHeight;
                    }

                    double scale = Math.Min(heightScale, widthScale);

                    return new SizeRequest(new Size(_imageWidth * scale, _imageHeight * scale));
                }
            }

            // With no finite constraint, or an unknown or zero pixel size, the natural pixel size
            // is requested.
            return new SizeRequest(new Size(_imageWidth, _imageHeight));
        }

        MobileImage GetCurrentSource()
        {
            if (_lastSource == null)
            {
                // A null Source leaves the cache null, so the lookup is repeated on each call.
                _lastSource = Source?.GetTailoredImage(Tailor?.FrameProperties);
            }

            return _lastSource;
        }

        public Tailor Tailor
        {
            get
            {
                // Falls back to the current page's tailor when none is set.
                return _tailor ?? PageState.Current?.Tailor;
            }

            set
            {
                if (_tailor == value)
                    return;

                _tailor = value;


                // A weak reference lets the subscription run without keeping this view alive. A
                // frame-property change is dispatched to clear the cache and redraw.
                var w = new WeakReference<Image>(this);

                if (value != null)
                {
                    value.WhenFramePropertiesChanged.Subscribe(_ =>
                    {
                        SmartDispatcher.BeginInvoke(() =>
                        {
                            w.TryGetTarget(out var @this);

                            if (@this == null)
                                return;

                            @this.ClearCache();

                            @this.InvalidateSurface();
                        }, false);
                    }).Stick(this);
                }
            }
        }

        public double AnimationPositionPercent
        {
            get
            {
                return _animationPositionPercent;
            }

            set
            {
                // Stored even without a painter, so the next painter starts from it.
                _animationPositionPercent = value;

                if (_painter != null)
                {
                    _painter.PositionPercent = value;
                }
            }
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);

            var source = GetCurrentSource();

            if (source == null)
            {
                return;
            }

            int width = e.Info.Width;
            int height = e.Info.Height;

            var canvas = e.Surface.Canvas;

            canvas.Clear();

            // The painter is built lazily. Each frame change invalidates the surface, and the
            // animation starts only for images with more than one frame.
            if (_painter == null)
            {
                _painter = new ImagePainter(source);

                _painter.WhenFrameChanged.Subscribe(i =>
                {
                    InvalidateSurface();

                }).Stick(_painter);

                _painter.PositionPercent = AnimationPositionPercent;

                if (AutoStartAnimation && _painter.FrameCount > 1)
                    _painter.StartAnimation(true, true);
            }

            // Paints at the surface's pixel size from e.Info, not in view units.
            _painter.Paint(canvas, width, height);

            canvas.Flush();
        }
    }
}
