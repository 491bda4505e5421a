namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Border thickness, corner rounding and colour shared by bordered views.
    /// </summary>
    public interface IBorderView
    {
        double BorderWidth { get; set; }
        float CornerRadius { get; set; }
        Xamarin.Forms.Color BorderColor { set; }
    }
}
