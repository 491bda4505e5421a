// Stand-in for SkiaSharp.Views.Forms (SKCanvasView and its event arguments): the package is not
// served here. The view draws for real: on each InvalidateSurface (and size change) it raises
// PaintSurface on an SKSurface of the served SkiaSharp sized to the view, and keeps the picture
// drawn in Snapshot (not part of the library). Touches come in through ISKCanvasViewController,
// as from a platform renderer. Only the members the program calls.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public enum SKTouchAction
	{
		Entered,
		Pressed,
		Moved,
		Released,
		Cancelled,
		Exited,
		WheelChanged,
	}

	public class SKTouchEventArgs : EventArgs
	{
		public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location, bool inContact)
		{
			Id = id;
			ActionType = type;
			Location = location;
			InContact = inContact;
		}

		public long Id { get; }
		public SKTouchAction ActionType { get; }
		public SKPoint Location { get; }
		public bool InContact { get; }
		public bool Handled { get; set; }
	}

	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			Surface = surface;
			Info = info;
		}

		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	/// <summary>The side of the view a platform renderer talks to.</summary>
	public interface ISKCanvasViewController
	{
		void OnTouch(SKTouchEventArgs e);
	}

	public class SKCanvasView : View, ISKCanvasViewController
	{
		private bool _isPainting;
		private bool _isInvalid;

		public SKCanvasView()
		{
			SizeChanged += (s, e) => InvalidateSurface();
		}

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		public event EventHandler<SKTouchEventArgs> Touch;

		public bool EnableTouchEvents { get; set; }

		public SKSize CanvasSize { get; private set; }

		/// <summary>The picture of the last paint; null before the view has a size.</summary>
		public SKImage Snapshot { get; private set; }

		public void InvalidateSurface()
		{
			_isInvalid = true;
			// A repaint asked for while painting runs once the paint ends.
			if (_isPainting)
				return;
			_isPainting = true;
			try
			{
				while (_isInvalid)
				{
					_isInvalid = false;
					var width = (int)Math.Ceiling(Width);
					var height = (int)Math.Ceiling(Height);
					if (width <= 0 || height <= 0)
						return;
					var info = new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
					using (var surface = SKSurface.Create(info))
					{
						CanvasSize = new SKSize(width, height);
						OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
						var old = Snapshot;
						Snapshot = surface.Snapshot();
						old?.Dispose();
					}
				}
			}
			finally
			{
				_isPainting = false;
			}
		}

		protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			PaintSurface?.Invoke(this, e);
		}

		protected virtual void OnTouch(SKTouchEventArgs e)
		{
			Touch?.Invoke(this, e);
		}

		void ISKCanvasViewController.OnTouch(SKTouchEventArgs e)
		{
			if (EnableTouchEvents)
				OnTouch(e);
		}
	}

	public static class Extensions
	{
		public static SKColor ToSKColor(this Color color)
		{
			return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
		}
	}
}
