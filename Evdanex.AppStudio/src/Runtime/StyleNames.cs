/*
 * Defines the style keys as shared string constants, each equal to its own identifier, so code can
 * refer to styles by constant rather than by repeated literals.
 */
namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Holds only constants. Style lookups compare against these exact strings, so changing a value
    /// renames that style key everywhere it is used.
    /// </summary>
    public class StyleNames
    {
        public const string Root                = "Root";
        public const string ViewHeader          = "ViewHeader";
        public const string CollectionHeader    = "CollectionHeader";
        public const string TabHeader           = "TabHeader";
        public const string SelectedTabHeader   = "SelectedTabHeader";
        public const string SectionHeader       = "SectionHeader";
        public const string Data                = "Data";
        public const string SubData             = "SubData";
        public const string Reference           = "Reference";
        public const string BoldData            = "BoldData";
        public const string SemiBoldData        = "SemiBoldData";
        public const string Tile                = "Tile";
        public const string TileDescription     = "TileDescription";
        public const string Tab                 = "Tab";
        public const string Grid                = "Grid";
        public const string GridView            = "GridView";
        /// <summary>
        /// Header is the general key, while Header1 to Header4 are separate, numbered keys.
        /// </summary>
        public const string Header              = "Header";
        public const string Header1             = "Header1";
        public const string Header2             = "Header2";
        public const string Header3             = "Header3";
        public const string Header4             = "Header4";
    }
}
