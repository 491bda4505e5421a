using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// A view whose background comes from three sources: mouse-over, selection and style
    /// (<see cref="Evdanex.AppStudio.Client.Extensions.ViewExtensions.CalcBackgroundColor{T}"/>
    /// picks the first that is set).
    /// </summary>
    public interface IBackgroundView
    {
        Color BackgroundColorFromMouseOver { get; set; }

        Color BackgroundColorFromSelection { get; set; }

        Color BackgroundColorFromStyle { get; set; }
    }
}
