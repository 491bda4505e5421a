namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// How a designed element is marked in the designer: as it is, not configured yet, optional,
    /// highlighted (selected), or carrying an error or a warning.
    /// </summary>
    public enum DesignerState
    {
        None,
        NotConfigured,
        Optional,
        Highlight,
        Error,
        Warning,
    }
}
