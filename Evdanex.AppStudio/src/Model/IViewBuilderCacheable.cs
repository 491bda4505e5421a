using System.Collections.Generic;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// ViewBuilderCache is typed object and settable, so readers must cast it back to the type that
    /// was stored.
    /// </summary>
    public interface IViewBuilderCacheable
    {
        /// <summary>
        /// Skojarzony styl
        /// </summary>
        MobileStyle Style { get; }

        /// <summary>
        /// Wskazówki dla budowania widoków
        /// </summary>
        List<ViewHint> ViewHints { get; }

        /// <summary>
        /// View Builder Cache.
        /// </summary>
        object ViewBuilderCache { get; set; }
    }
}
