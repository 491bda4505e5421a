using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// One item of a view section (ViewSection.ViewItems): a property editor, a button, a text, an
    /// image, a navigation or an embedded list. Holds what every kind shares: its style, the hints
    /// for building it (grid position, header …), when it is shown and the actions of a tap.
    /// </summary>
    [DataContract]
    public abstract class ViewItem : IViewBuilderCacheable
    {
        private MobileStyle _style;
        [DataMember]
        public MobileStyle Style
        {
            get { return LazyInitializer.EnsureInitialized(ref _style, () => new MobileStyle()); }
            set { _style = value; }
        }

        /// <summary>
        /// Name of a style of the theme (or a "Tile:"/"Grid:" view style) the item is shown with.
        /// </summary>
        [DataMember]
        public virtual string StyleName { get; set; }

        private List<ViewHint> _viewHints;
        [DataMember]
        public List<ViewHint> ViewHints
        {
            get { return LazyInitializer.EnsureInitialized(ref _viewHints, () => new List<ViewHint>()); }
            set { _viewHints = value; }
        }

        [DataMember, DefaultValue(ViewItemVisibilityScope.ViewOrEdit)]
        public ViewItemVisibilityScope VisibilityScope { get; set; }

        /// <summary>
        /// Action (workflow) run on a tap of the item.
        /// </summary>
        [DataMember]
        public string TapAction { get; set; }

        [DataMember]
        public string RightTapAction { get; set; }

        /// <summary>
        /// Action run on a tap of the item's header.
        /// </summary>
        [DataMember]
        public string HeaderTapAction { get; set; }

        /// <summary>
        /// Actions run when the item's editor gets and loses the focus.
        /// </summary>
        [DataMember]
        public string FocusAction { get; set; }

        [DataMember]
        public string LostFocusAction { get; set; }

        /// <summary>
        /// Menu shown as the item's context menu.
        /// </summary>
        [DataMember]
        public string ContextMenuName { get; set; }

        /// <summary>
        /// How many menu items are shown at most before the rest go to "more"; 0 means no limit.
        /// </summary>
        [DataMember, DefaultValue(0)]
        public int ContextMenuLimit { get; set; }

        /// <summary>
        /// When set, the section is shown only while this item is visible.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsSectionVisibilitySource { get; set; }

        /// <summary>
        /// Translation id of the item's tool tip.
        /// </summary>
        [DataMember]
        public string tidToolTip { get; set; }

        /// <summary>
        /// The translated tool tip, or null when the item has none.
        /// </summary>
        public string GetToolTip(DataItem di)
        {
            if (string.IsNullOrEmpty(tidToolTip))
            {
                return null;
            }
            return di?.MobileHost?.Translator[tidToolTip] ?? tidToolTip;
        }

        /// <summary>
        /// Built by the view builder; not serialized.
        /// </summary>
        public object ViewBuilderCache { get; set; }
    }
}
