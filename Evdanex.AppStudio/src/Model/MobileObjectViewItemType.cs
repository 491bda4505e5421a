namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The kind of a view item (ViewItem.Type): what the view builder builds for it.
    /// </summary>
    public enum MobileObjectViewItemType
    {
        Data,
        Button,
        Navigation,
        NavigationPath,
        Text,
        Image,
        PartialView,
        File,
        RichText
    }
}
