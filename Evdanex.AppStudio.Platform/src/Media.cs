using SkiaSharp;

namespace Evdanex.AppStudio.Platform.Extensions
{
	/// <summary>
	/// Image helpers of the platform.
	/// </summary>
	internal static class Media
	{
		/// <summary>
		/// Encodes raw pixels (4 bytes per pixel, RGBA, row by row) of the given size as a PNG
		/// file.
		/// </summary>
		public static byte[] GetImageBytes(int width, int height, byte[] data)
		{
			var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
			using (var bitmap = new SKBitmap(info))
			{
				System.Runtime.InteropServices.Marshal.Copy(data, 0, bitmap.GetPixels(), width * height * 4);
				using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
					return png.ToArray();
			}
		}
	}
}
