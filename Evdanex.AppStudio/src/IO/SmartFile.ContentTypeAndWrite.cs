using System.Linq;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.IO
{
    public partial class SmartFile
    {
        /// <summary>
        /// The content type known for the extension of the name, else application/octet-stream.
        /// </summary>
        public string ContentType => ContentTypeInfo.GetContentTypesFromFileExtension(Extension).FirstOrDefault() ?? ContentTypeInfo.DefaultContentType;

        /// <summary>
        /// Replaces the content of the file with the bytes.
        /// </summary>
        public void Write(byte[] data)
        {
            using (var stream = OpenStreamForCreate())
                stream.Write(data, 0, data.Length);
        }
    }
}
