namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// Type names of the non-data results an activity can give (ActivityVariableInfo.SystemType).
    /// </summary>
    public static class SystemTypes
    {
        /// <summary>An activity held in a variable (Definition).</summary>
        public const string Activity = "Activity";
        /// <summary>A file of a record (Runtime.DataItemFile).</summary>
        public const string DataItemFile = "DataItemFile";
        /// <summary>A device position (Runtime.Model.Location).</summary>
        public const string Location = "Location";
    }
}
