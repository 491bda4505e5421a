namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// The values of Creator's FileSource: where the files of new records come from.
    /// </summary>
    public static class FileSourceSources
    {
        /// <summary>One file the user picks.</summary>
        public const string AskSingle = Creator.FileSourceAskSingle;
        /// <summary>A file handed over by the system (a SmartFile value).</summary>
        public const string System = "System";
        /// <summary>Files from the device storage; the default.</summary>
        public const string Storage = "Storage";
        /// <summary>Pages from the document scanner.</summary>
        public const string Scanner = "Scanner";
    }
}
