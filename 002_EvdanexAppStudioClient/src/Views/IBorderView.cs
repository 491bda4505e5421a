namespace Evdanex.AppStudio.Client.Views
{
    /// <summary>
    /// Border thickness and corner rounding shared by bordered views.
    /// </summary>
    public interface IBorderView
    {
        double BorderWidth { get; set; }
        float CornerRadius { get; set; }
    }
}
