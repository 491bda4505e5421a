namespace Evdanex.AppStudio.Client.Views.Common
{
    /// <summary>
    /// How a view built from ViewSettings shows its source: Detail lays out the fields of one
    /// record (an edit section's field grid).
    /// </summary>
    public enum ViewMode
    {
        Detail,
    }
}
