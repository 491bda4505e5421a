using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime.Model
{
  /// <summary>
  /// Extended version of NetMailAttachment.
  /// </summary>
  public class DocumentAttachment
  {
    /// <summary>
    /// ctor
    /// </summary>
    public DocumentAttachment() : base() { }

    public DocumentAttachment(string mediaType, string data)
    {
      MediaType = mediaType;
      // The stream is read-only and wraps the UTF-8 bytes of the text.
      ContentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data), false);
      var ext = ContentTypeInfo.GetFileExtensionsFromContentTypes(MediaType);
      // First() throws when the media type maps to no extension.
      FileName = "data" + ext.First();
    }

    public DocumentAttachment(string mediaType, byte[] data)
    {
      MediaType = mediaType;
      ContentStream = new MemoryStream(data, false);
      var ext = ContentTypeInfo.GetFileExtensionsFromContentTypes(MediaType);
      FileName = "data" + ext.First();
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="a">A <see cref="System.Net.Mail.Attachment" />.</param>
    public DocumentAttachment(Attachment a)
    {
      // Shares the attachment's stream, so disposing either one affects both.
      ContentStream = a.ContentStream;
      MediaType = a.ContentType.MediaType;
      FileName = GetFileName(a);
    }

    /// <summary>
    /// ctor
    /// </summary>
    public DocumentAttachment(string mediaType, Stream data, string filename)
    {
      MediaType = mediaType;
      ContentStream = data;
      FileName = filename;
    }
    public static string GetFileName(Attachment a)
    {
      var mediaType = a.ContentType.MediaType;
      // Disposition filename wins over the content-type name; encoded words are decoded.
      var fileName = MimeHelper.DecodeString(a.ContentDisposition?.FileName ?? a.ContentType.Name);
      if(string.IsNullOrEmpty(fileName))
      {
        var ext = ContentTypeInfo.GetFileExtensionsFromContentTypes(mediaType);
        // With no name, "unknown" plus the first extension for the type is used.
        fileName = "unknown" + ext.First();
      }
      else
        fileName = PathBuilder.RemoveReserved(fileName);
      return fileName;
    }
    /// <summary>
    /// Gets or sets the content stream.
    /// </summary>
    /// <value>The content stream.</value>
    public Stream ContentStream { get; set; }

    /// <summary>
    /// Gets or sets the data item.
    /// </summary>
    /// <value>The data item.</value>
    public DataItem DataItem { get; set; }

    /// <summary>
    /// Gets or sets the type of the MIME.
    /// </summary>
    /// <value>The type of the MIME.</value>
    public string MediaType { get; set; }

    /// <summary>
    /// Gets or sets the name of this instance.
    /// </summary>
    /// <value>The name.</value>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the name of this instance.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>
    /// Needs a seekable ContentStream; position is reset before and after so the content can be
    /// read again.
    /// </summary>
    public async Task WriteToFileAsync(string path)
    {
      using(var fs = File.Create(path))
      {
        ContentStream.Position = 0;
        await ContentStream.CopyToAsync(fs).ConfigureAwait(false);
        ContentStream.Position = 0;
      }
    }

  }
}
