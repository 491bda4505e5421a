/*
 * Describes a mobile theme: named styles and button appearances keyed by string, a color mode, and
 * default number alignments for view, list and grid contexts. GetStyleName and GetNumberAlignment
 * choose per-item presentation from these settings and the view type. GetFastLookupItemsCountLimit
 * supplies a fallback limit. The collections are created on first read, so readers never get null
 * for them.
 */
using Evdanex.AppStudio.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [DebuggerDisplay("{Name}")]
    public class MobileTheme
    {
        /// <summary>
        /// Backing fields for Styles and Buttons. They stay null until first read, or after a null
        /// assignment; at that read the getter creates an empty dictionary.
        /// </summary>
        private Dictionary<string, MobileStyle> _styles;
        private Dictionary<string, ButtonAppearance> _buttons;

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The DefaultValue attribute only describes a default and does not assign the property, so
        /// it starts at the enum's zero value.
        /// </summary>
        [DataMember]
        [DefaultValue(ThemeColorMode.System)]
        public ThemeColorMode ColorMode { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public Dictionary<string, MobileStyle> Styles { get => LazyInitializer.EnsureInitialized(ref _styles, () => new Dictionary<string, MobileStyle>()); set => _styles = value; }

        [DataMember]
        [DefaultValue(MobileStyleText.TextAlignmentEnum.Default)]
        public MobileStyleText.TextAlignmentEnum DefaultNumberAlignmentInView { get; set; }

        [DataMember]
        [DefaultValue(MobileStyleText.TextAlignmentEnum.Default)]
        public MobileStyleText.TextAlignmentEnum DefaultNumberAlignmentInList { get; set; }

        [DataMember]
        [DefaultValue(MobileStyleText.TextAlignmentEnum.Default)]
        public MobileStyleText.TextAlignmentEnum DefaultNumberAlignmentInGrid { get; set; }
        
        public string GetStyleName(MobileObjectViewType viewType, ViewItemData vi, string defStyle = null)
        {
            // An explicit item style wins over defStyle. Only when both are null or empty does a
            // List view fall back to the item's grid layout hint: row 0 maps to "Data" and any
            // other row to "SubData". Example: no style, List view and hint.Row 2 give "SubData";
            // with no hint the result stays null or empty.
            string styleName = vi.StyleName ?? defStyle;

            if (String.IsNullOrEmpty(styleName) && viewType == MobileObjectViewType.List)
            {
                GridLayoutHint hint = vi.GetViewHint<GridLayoutHint>(false);
                if (hint != null)
                {
                    styleName = hint.Row == 0 ? "Data" : "SubData";
                }
            }
            return styleName;
        }

        [DataMember]
        public Dictionary<string, ButtonAppearance> Buttons { get => LazyInitializer.EnsureInitialized(ref _buttons, () => new Dictionary<string, ButtonAppearance>()); set => _buttons = value; }

        /// <summary>
        /// A zero limit becomes 30; any other value, negative ones included, is returned unchanged.
        /// </summary>
        public int GetFastLookupItemsCountLimit(int limit)
        {
            if (limit == 0)
            {
                return 30;
            }
            return limit;
        }

        public MobileStyleText.TextAlignmentEnum GetNumberAlignment(MobileObjectViewType vt)
        {
            // List and tile variants share the list alignment and GridRow uses the grid alignment.
            // Every other view type falls back to the view alignment.
            switch (vt)
            {
                case MobileObjectViewType.List:
                case MobileObjectViewType.ListToolbar:
                case MobileObjectViewType.ListSelected:
                case MobileObjectViewType.TileHeader:
                case MobileObjectViewType.Tile:
                case MobileObjectViewType.TileMinimized:
                case MobileObjectViewType.TileMaximized:
                    return DefaultNumberAlignmentInList;

                case MobileObjectViewType.GridRow:
                    return DefaultNumberAlignmentInGrid;

                default:
                    return DefaultNumberAlignmentInView;
            }
        }
    }
}
