/*
 * Gives an item a settable MobileParametersSettings; ViewItemNavigation creates it lazily on first
 * read.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Interfejs z parametrami.
    /// </summary>
    public interface IViewItemParameters
    {
        MobileParametersSettings Parameters { get; set; }
    }
}
