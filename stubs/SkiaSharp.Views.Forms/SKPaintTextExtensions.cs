// The text settings the program keeps on SKPaint (size, bold): in the served SkiaSharp they moved
// to SKFont, and SKPaint.TextSize/FakeBoldText, SKPaint.MeasureText and
// SKCanvas.DrawText(string, x, y, SKPaint) no longer compile. Each paint gets one SKFont here
// (paint.Font), which the served SkiaSharp measures and draws with. Not part of the library.
using System.Runtime.CompilerServices;

namespace SkiaSharp
{
	public static class SKPaintTextExtensions
	{
		/// <summary>
		/// One font per paint, kept as long as the paint lives.
		/// </summary>
		private static readonly ConditionalWeakTable<SKPaint, SKFont> Fonts = new ConditionalWeakTable<SKPaint, SKFont>();

		extension(SKPaint paint)
		{
			/// <summary>
			/// The font the paint's text is measured and drawn with (Size for TextSize, Embolden
			/// for FakeBoldText); a paint starts with the default font.
			/// </summary>
			public SKFont Font => Fonts.GetValue(paint, _ => new SKFont());
		}

		/// <summary>
		/// The advance width of the text in the paint's font.
		/// </summary>
		public static float MeasureText(this SKPaint paint, string text) => paint.Font.MeasureText(text, paint);
	}
}
