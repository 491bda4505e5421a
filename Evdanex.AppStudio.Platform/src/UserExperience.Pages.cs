using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace Evdanex.AppStudio.Platform.Extensions
{
  internal partial class UserExperience
  {
    /// <summary>
    /// Joins the image files, in the order given, into one document of the format with a page
    /// per image: a multi-page TIFF ("image/tiff") or a PDF ("application/pdf"). Any other format,
    /// or a file that is not an image, throws.
    /// </summary>
    public async Task ConvertToMultiPageAsync(IEnumerable<string> inputFiles, string outputFile, string format)
    {
      await Task.Run(() =>
      {
        var pages = new List<SKBitmap>();
        try
        {
          foreach (var inputFile in inputFiles)
          {
            var bmp = SKBitmap.Decode(inputFile);
            if (bmp == null)
              throw new Exception("Not supported scan file: " + inputFile);
            pages.Add(bmp);
          }
          switch (format)
          {
            case "image/tiff":
              using (var output = File.Create(outputFile))
                WriteTiff(pages, output);
              break;
            case "application/pdf":
              WritePdf(pages, outputFile);
              break;
            default:
              throw new Exception("Multi page not supported in '" + format + "'");
          }
        }
        finally
        {
          foreach (var bmp in pages)
            bmp.Dispose();
        }
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// The image as a one-page TIFF; null when the data is not an image that can be read.
    /// </summary>
    private static async Task<MemoryStream> ConvertToTiffDataAsync(Stream data)
    {
      return await Task.Run(() =>
      {
        using (var bmp = SKBitmap.Decode(data))
        {
          if (bmp == null)
            return null;
          var output = new MemoryStream();
          WriteTiff(new[] { bmp }, output);
          return new MemoryStream(output.ToArray());
        }
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes each bitmap as a page (RGBA, LZW-compressed) of one TIFF file.
    /// </summary>
    private static void WriteTiff(IList<SKBitmap> pages, Stream output)
    {
      using (var tiff = Tiff.ClientOpen("image", "w", output, new TiffStream()))
      {
        for (var n = 0; n < pages.Count; n++)
        {
          var bmp = pages[n];
          var rgba = GetRgbaPixels(bmp);
          tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
          tiff.SetField(TiffTag.PAGENUMBER, n, pages.Count);
          tiff.SetField(TiffTag.IMAGEWIDTH, bmp.Width);
          tiff.SetField(TiffTag.IMAGELENGTH, bmp.Height);
          tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
          tiff.SetField(TiffTag.SAMPLESPERPIXEL, 4);
          tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
          tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
          tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
          tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
          tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
          tiff.SetField(TiffTag.ROWSPERSTRIP, bmp.Height);
          for (var row = 0; row < bmp.Height; row++)
            tiff.WriteScanline(rgba, row * bmp.Width * 4, row, 0);
          tiff.WriteDirectory();
        }
      }
    }

    /// <summary>
    /// Writes each bitmap as a page of one PDF file, the page the size of the image.
    /// </summary>
    private static void WritePdf(IList<SKBitmap> pages, string outputFile)
    {
      using (var doc = new PdfDocument())
      {
        foreach (var bmp in pages)
        {
          using (var png = bmp.Encode(SKEncodedImageFormat.Png, 100))
          using (var stream = new MemoryStream(png.ToArray()))
          using (var img = XImage.FromStream(stream))
          {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(img.PointWidth);
            page.Height = XUnit.FromPoint(img.PointHeight);
            using (var gfx = XGraphics.FromPdfPage(page))
              gfx.DrawImage(img, 0, 0, img.PointWidth, img.PointHeight);
          }
        }
        doc.Save(outputFile);
      }
    }

    /// <summary>
    /// The pixels as RGBA bytes (not premultiplied), row by row.
    /// </summary>
    private static byte[] GetRgbaPixels(SKBitmap bmp)
    {
      var info = new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
      var bytes = new byte[bmp.Width * bmp.Height * 4];
      var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
      try
      {
        using (var img = SKImage.FromBitmap(bmp))
          img.ReadPixels(info, handle.AddrOfPinnedObject(), bmp.Width * 4, 0, 0);
      }
      finally
      {
        handle.Free();
      }
      return bytes;
    }
  }
}
