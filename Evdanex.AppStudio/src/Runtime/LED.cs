namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Translation ids of the runtime's own messages.
    /// </summary>
    public static class LED
    {
        public static class Base
        {
            public const string View_WrongViewItemType = "!View.WrongViewItemType";
            public const string View_Analyzing = "!View.Analyzing";
        }
    }
}
