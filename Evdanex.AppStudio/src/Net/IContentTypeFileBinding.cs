/*
 * Exposes four read-only MobileParameter values: content type, file name, name without extension,
 * and extension.
 */
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Net {
    public interface IContentTypeFileBinding {
        MobileParameter ContentType { get; }
        MobileParameter FileName { get; }
        MobileParameter FileNameWithoutExtension { get; }
        MobileParameter FileExtension { get; }
    }
}
