namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Where the content of an image given by a source (new MobileImage(type, source)) is read
    /// from: Url, a resource name or a file path.
    /// </summary>
    public enum ImageType
    {
        Url
    }
}
