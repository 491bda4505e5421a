namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Process-wide switches fixed by the static constructor. AllowReferenceResolve gates lookups
    /// in DataItemReference.GetDataItemAsync.
    /// </summary>
    public static class DebugConfig
    {
        public static bool IsSkiaSharpEnabled { get; }
        public static bool AllowReferenceResolve { get; }

        static DebugConfig()
        {
            IsSkiaSharpEnabled = true;
            AllowReferenceResolve = true;
        }
    }
}
