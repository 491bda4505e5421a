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
    }
}
