using System.Collections.Generic;
using System.Linq;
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
        /// Translation id of the item's header (for a text item, of its text); null means the
        /// kind's default header.
        /// </summary>
        [DataMember]
        public string tidHeader { get; set; }

        private MobileStyle _headerStyle;
        [DataMember]
        public MobileStyle HeaderStyle
        {
            get { return LazyInitializer.EnsureInitialized(ref _headerStyle, () => new MobileStyle()); }
            set { _headerStyle = value; }
        }

        /// <summary>
        /// The header id of the item alone: its tidHeader, else its caption (for a button, a
        /// navigation or a file), else its name as a literal text.
        /// </summary>
        public string GetTidHeader()
        {
            if (!string.IsNullOrEmpty(tidHeader))
            {
                return tidHeader;
            }
            string caption = null;
            switch (this)
            {
                case ViewItemButton vib: caption = vib.tidDisplayName; break;
                case ViewItemNavigation vin: caption = vin.tidDisplayName; break;
                case ViewItemNavigationPath vinp: caption = vinp.tidDisplayName; break;
                case ViewItemFile vif: caption = vif.tidDisplayName; break;
            }
            if (!string.IsNullOrEmpty(caption))
            {
                return caption;
            }
            return Name == null ? null : "=" + Name;
        }

        /// <summary>
        /// The item can be shown with a header (the kinds deriving from HeaderedViewItem).
        /// </summary>
        public virtual bool IsHeaderSupported => false;

        /// <summary>
        /// The header is shown unless a header hint places it nowhere (HeaderLocation.None).
        /// </summary>
        public bool IsHeaderVisible => this.GetViewHint<HeaderViewHint>()?.Location != HeaderLocation.None;

        /// <summary>
        /// The kind of the item.
        /// </summary>
        public MobileObjectViewItemType Type
        {
            get
            {
                switch (this)
                {
                    case ViewItemData _: return MobileObjectViewItemType.Data;
                    case ViewItemButton _: return MobileObjectViewItemType.Button;
                    case ViewItemNavigation _: return MobileObjectViewItemType.Navigation;
                    case ViewItemNavigationPath _: return MobileObjectViewItemType.NavigationPath;
                    case ViewItemText _: return MobileObjectViewItemType.Text;
                    case ViewItemImage _: return MobileObjectViewItemType.Image;
                    case ViewItemPartialView _: return MobileObjectViewItemType.PartialView;
                    case ViewItemFile _: return MobileObjectViewItemType.File;
                    default: return MobileObjectViewItemType.RichText;
                }
            }
        }

        /// <summary>
        /// What the item shows, by its kind: the property, path, object, file binding, menu or
        /// view name; null for a text or an image.
        /// </summary>
        public string Name
        {
            get
            {
                switch (this)
                {
                    case ViewItemData vid: return vid.PropertyName;
                    case ViewItemNavigationPath vinp: return vinp.PathName;
                    case ViewItemNavigation vin: return vin.ObjectName;
                    case ViewItemFile vif: return vif.BindingName;
                    case ViewItemButton vib: return vib.MenuName;
                    case ViewItemPartialView vipv: return vipv.ViewName;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Name of a style of the theme (or a "Tile:"/"Grid:" view style) the item is shown with.
        /// </summary>
        [DataMember]
        public virtual string StyleName { get; set; }

        /// <summary>
        /// The style names this item can be given, sorted: the styles of the application's default
        /// theme; a navigation (ViewItemNavigation, ViewItemNavigationPath) adds the tile styles
        /// ("Tile:" and a tile view of the Navigator object), and a navigation path its button and
        /// list styles and the grid styles ("Grid:" and a grid view of the object its path from
        /// <paramref name="obj"/> leads to). <paramref name="isNew"/> is taken so the callers stand
        /// as written: a new item is offered the same list.
        /// </summary>
        public List<string> GetAvailableStyles(MobileApplication app, MobileObject obj, bool isNew)
        {
            var names = new List<string>();
            var theme = app?.GetDefaultTheme();
            if (theme != null)
                names.AddRange(theme.Styles.Keys);
            if (this is ViewItemNavigation || this is ViewItemNavigationPath)
            {
                var tiles = app?.GetObject(MobileSystemObjectName.Navigator, false);
                if (tiles != null)
                    names.AddRange(tiles.Views.Where(v => v.ViewType == MobileObjectViewType.Tile && v.Name != null).Select(v => MobileObjectView.DefaultView_TilePrefix + v.Name));
            }
            if (this is ViewItemNavigationPath vinp)
            {
                names.Add(ViewItemNavigationPath.ButtonStyleName);
                names.Add(ViewItemNavigationPath.ListStyleName);
                var finalName = obj?.GetNavigationPath(vinp.PathName)?.GetFinalObjectInfo()?.Name;
                var final = finalName == null ? null : app?.GetObject(finalName, false);
                if (final != null)
                    names.AddRange(final.Views.Where(v => v.ViewType == MobileObjectViewType.GridRow && v.Name != null).Select(v => MobileObjectView.DefaultView_GridPrefix + v.Name));
            }
            return names.Distinct().OrderBy(n => n).ToList();
        }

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
        /// Checks the item against the application (mav.Application) and the object of its view
        /// (mav.MobileObject); problems are added to mav.Items. isFilter: the view is a filter
        /// view, whose items may show the object's filter properties.
        /// </summary>
        public virtual void Validate(MobileApplicationValidation mav, bool isFilter)
        {
            Style.Validate(mav, this, nameof(Style));
            HeaderStyle.Validate(mav, this, nameof(HeaderStyle));
        }

        /// <summary>
        /// Reports a problem found by a validation of something the item refers to, as a problem
        /// of the item.
        /// </summary>
        protected void AddValidationItem(MobileApplicationValidation mav, MobileApplicationValidationResultItem vri)
        {
            vri.Object = this;
            vri.ObjectRoot = vri.ObjectRoot ?? mav.MobileObject;
            mav.Items.Add(vri);
        }

        /// <summary>
        /// Built by the view builder; not serialized.
        /// </summary>
        public object ViewBuilderCache { get; set; }
    }
}
