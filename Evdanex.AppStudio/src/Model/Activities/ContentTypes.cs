namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// How StringInterpolation reads its Content: as a template, or as an expression whose text
    /// result is the template.
    /// </summary>
    public enum ContentTypes
    {
        Interpolation,
        Expression,
    }
}
