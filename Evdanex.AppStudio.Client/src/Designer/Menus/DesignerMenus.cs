namespace Evdanex.AppStudio.Client.Designer.Menus
{
    /// <summary>
    /// Menus of the designer, imported with <c>using static</c> by the binding designers.
    /// </summary>
    public static class DesignerMenus
    {
    }
}
