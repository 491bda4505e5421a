using System.Collections.Generic;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// IDocumentWithAttachments - wymagania dla funkcji związanych z załącznikami.
    /// </summary>
    public interface IDocumentWithAttachments
    {
        /// <summary>
        /// Holds a BindingReference to the attachments, not the attachment items themselves.
        /// </summary>
        BindingReference Attachments { get; set; }
        /// <summary>
        /// Konfiguracja załączników i ich funkcji.
        /// </summary>
        List<AttachmentConfiguration> AttachmentConfigurations { get; set; }
    }
}
