/*
 * Holds a root MobileQuery, a drill-down navigation path and an aggregation flag as one
 * serializable record; the debugger shows its path.
 */
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// With DataContract, only members marked DataMember are serialized, so a new property needs
    /// that attribute to persist.
    /// </summary>
    [DataContract]
    [System.Diagnostics.DebuggerDisplay("{DrillDownNavigationPath}")]
    public class MobileObjectTreeView
    {
        [DataMember]
        public MobileQuery Root { get; set; }

        [DataMember]
        public string DrillDownNavigationPath { get; set; }

        [DataMember]
        public bool IsAggregation { get; set; }
    }
}
