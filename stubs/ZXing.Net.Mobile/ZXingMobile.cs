// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms: the packages are not served here.
// ZXingBarcodeImageView draws the code for real with the served ZXing.Net (encoding) and
// SkiaSharp (the PNG it shows). MobileBarcodeScanner is the device's camera: the code it reads
// comes from the settable source StandInDevice.ScanCode (not part of the library), which a
// headless device fills with a typed code; with no source set, the scan is cancelled (null).
// Only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
	}

	/// <summary>Where the stand-in camera gets the code it reads (not part of ZXing.Net.Mobile).</summary>
	public static class StandInDevice
	{
		/// <summary>Reads a code with the options given; null when the user cancels.</summary>
		public static Func<MobileBarcodeScanningOptions, Task<Result>> ScanCode { get; set; }
	}

	public class MobileBarcodeScanner
	{
		public Task<Result> Scan() => Scan(new MobileBarcodeScanningOptions());

		public async Task<Result> Scan(MobileBarcodeScanningOptions options)
		{
			var source = StandInDevice.ScanCode;
			var result = source == null ? null : await source(options).ConfigureAwait(false);
			// The camera only reports the formats it was asked for.
			if (result != null && options.PossibleFormats != null && options.PossibleFormats.Count > 0 && !options.PossibleFormats.Contains(result.BarcodeFormat))
				return null;
			return result;
		}
	}
}

namespace ZXing.Net.Mobile.Forms
{
	public class ZXingBarcodeImageView : Image
	{
		public static readonly BindableProperty BarcodeFormatProperty =
			BindableProperty.Create(nameof(BarcodeFormat), typeof(BarcodeFormat), typeof(ZXingBarcodeImageView), BarcodeFormat.QR_CODE, propertyChanged: OnBarcodeChanged);

		public static readonly BindableProperty BarcodeValueProperty =
			BindableProperty.Create(nameof(BarcodeValue), typeof(string), typeof(ZXingBarcodeImageView), null, propertyChanged: OnBarcodeChanged);

		public static readonly BindableProperty BarcodeOptionsProperty =
			BindableProperty.Create(nameof(BarcodeOptions), typeof(EncodingOptions), typeof(ZXingBarcodeImageView), null, propertyChanged: OnBarcodeChanged);

		public ZXingBarcodeImageView()
		{
			BarcodeOptions = new EncodingOptions();
		}

		public BarcodeFormat BarcodeFormat
		{
			get => (BarcodeFormat)GetValue(BarcodeFormatProperty);
			set => SetValue(BarcodeFormatProperty, value);
		}

		public string BarcodeValue
		{
			get => (string)GetValue(BarcodeValueProperty);
			set => SetValue(BarcodeValueProperty, value);
		}

		public EncodingOptions BarcodeOptions
		{
			get => (EncodingOptions)GetValue(BarcodeOptionsProperty);
			set => SetValue(BarcodeOptionsProperty, value);
		}

		private static void OnBarcodeChanged(BindableObject bindable, object oldValue, object newValue)
		{
			((ZXingBarcodeImageView)bindable).Regenerate();
		}

		private void Regenerate()
		{
			var png = DrawPng(BarcodeValue, BarcodeFormat, BarcodeOptions ?? new EncodingOptions());
			Source = png == null ? null : ImageSource.FromStream(() => new MemoryStream(png));
		}

		/// <summary>The code as a PNG; null when there is no value, or one the format cannot hold.</summary>
		private static byte[] DrawPng(string value, BarcodeFormat format, EncodingOptions options)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			PixelData pixels;
			try
			{
				pixels = new BarcodeWriterPixelData { Format = format, Options = options }.Write(value);
			}
			catch (ArgumentException)
			{
				return null;
			}
			catch (WriterException)
			{
				return null;
			}
			var info = new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
			using (var bitmap = new SKBitmap(info))
			{
				System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
				using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
					return data.ToArray();
			}
		}
	}
}
