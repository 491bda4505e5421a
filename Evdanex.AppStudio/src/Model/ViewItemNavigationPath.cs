using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The records related through the navigation path PathName: a button or tile that opens
    /// their list, or a list embedded in the view (when the item has a DataItemListViewHint).
    /// </summary>
    [DataContract]
    public class ViewItemNavigationPath : HeaderedViewItem, IViewItemNavigation
    {
        /// <summary>
        /// The style of an item without one: a button, or a list when the item is an embedded
        /// list (has a DataItemListViewHint).
        /// </summary>
        public const string ButtonStyleName = "Button";
        public const string ListStyleName = "List";

        [DataMember]
        public string PathName { get; set; }

        /// <summary>
        /// View the related records are listed with.
        /// </summary>
        [DataMember]
        public string ViewName { get; set; }

        [DataMember]
        public string ViewNameForCreating { get; set; }

        [DataMember]
        public string ViewNameForEditing { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public string tidShortDisplayName { get; set; }

        [DataMember]
        public string tidDescription { get; set; }

        [DataMember]
        public string ImageName { get; set; }

        /// <summary>
        /// A new related record can be created from the embedded list.
        /// </summary>
        [DataMember, DefaultValue(true)]
        public bool IsCreateAllowed { get; set; } = true;

        /// <summary>
        /// The embedded list is left out while there are no related records.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsHiddenWhenEmpty { get; set; }

        private MobileParametersSettings _parameters;
        [DataMember]
        public MobileParametersSettings Parameters
        {
            get { return LazyInitializer.EnsureInitialized(ref _parameters, () => new MobileParametersSettings()); }
            set { _parameters = value; }
        }

        /// <summary>
        /// The style the item is shown with: StyleName, else a list for an embedded list and a
        /// button for any other item.
        /// </summary>
        public string ActualStyleName
        {
            get
            {
                if (!string.IsNullOrEmpty(StyleName))
                {
                    return StyleName;
                }
                return this.GetViewHint<DataItemListViewHint>() != null ? ListStyleName : ButtonStyleName;
            }
            set { StyleName = value; }
        }

        /// <summary>
        /// The navigation item this item was turned into in the designer.
        /// </summary>
        public ViewItemNavigation ConvertedViewItemNavigation { get; set; }

        /// <summary>
        /// Also checks that the view's object has the path, and the item's parameters.
        /// </summary>
        public override void Validate(MobileApplicationValidation mav, bool isFilter)
        {
            base.Validate(mav, isFilter);
            if (mav.MobileObject != null && mav.MobileObject.GetNavigationPath(PathName) == null)
            {
                AddValidationItem(mav, new MobileApplicationValidationResultItem
                {
                    Code = MobileApplicationValidationCode.Missing,
                    Message = PathName,
                });
            }
            Parameters.Validate(mav, vri => AddValidationItem(mav, vri), isFilter);
        }

        /// <summary>
        /// The item's caption id: its own, else the path's, else the path's name as a literal text.
        /// </summary>
        public string GetActualTidDisplayName(NavigationPath np)
        {
            if (!string.IsNullOrEmpty(tidDisplayName))
            {
                return tidDisplayName;
            }
            if (!string.IsNullOrEmpty(np?.tidDisplayName))
            {
                return np.tidDisplayName;
            }
            return "=" + (np?.Name ?? PathName);
        }

        public string GetActualImageName(MobileHost mh, bool useDefault = true)
        {
            return GetActualImageName(ImageName, mh, useDefault);
        }

        /// <summary>
        /// imageName when the application has that image; else the default button image, or null
        /// without useDefault.
        /// </summary>
        internal static string GetActualImageName(string imageName, MobileHost mh, bool useDefault)
        {
            if (!string.IsNullOrEmpty(imageName) && (mh?.Application == null || mh.Application.GetImage(imageName, false) != null))
            {
                return imageName;
            }
            return useDefault ? MobileImage.Name_DefaultButton : null;
        }

        /// <summary>
        /// Fills the data item of a tile (a system menu record) with the item's texts and image.
        /// </summary>
        public Task FillTileAsync(DataItem nItem, NavigationPath np)
        {
            var mh = nItem.MobileHost;
            return FillTileAsync(nItem,
                mh.Translator[GetActualTidDisplayName(np)],
                tidShortDisplayName != null ? mh.Translator[tidShortDisplayName] : null,
                tidDescription != null ? mh.Translator[tidDescription] : null,
                GetActualImageName(mh));
        }

        /// <summary>
        /// Sets the tile properties (those of the default tile views: Name, ShortName,
        /// Description, ImageName) that the tile's object has; a missing short name is the name.
        /// </summary>
        internal static async Task FillTileAsync(DataItem nItem, string name, string shortName, string description, string imageName)
        {
            await SetTileValueAsync(nItem, "Name", name).ConfigureAwait(false);
            await SetTileValueAsync(nItem, "ShortName", shortName ?? name).ConfigureAwait(false);
            await SetTileValueAsync(nItem, "Description", description).ConfigureAwait(false);
            await SetTileValueAsync(nItem, "ImageName", imageName).ConfigureAwait(false);
        }

        static Task SetTileValueAsync(DataItem nItem, string propertyName, string value)
        {
            var dip = nItem.GetProperty(propertyName, false);
            return dip == null ? Task.CompletedTask : dip.SetValueAsync(value);
        }

        /// <summary>
        /// Sets the item up with the style viStyle: an embedded list (any style other than a button
        /// or a tile) gets its list hint. Returns the item.
        /// </summary>
        public ViewItemNavigationPath SetDefaultEmbeddedList(MobileObject obj, string viStyle)
        {
            StyleName = viStyle;
            bool embedded = viStyle != null && viStyle != ButtonStyleName && !MobileObjectView.IsTileStyle(viStyle);
            if (embedded)
            {
                this.GetViewHint<DataItemListViewHint>(true);
                if (tidHeader == null)
                {
                    tidHeader = obj?.GetNavigationPath(PathName)?.tidDisplayName;
                }
            }
            return this;
        }

        /// <summary>
        /// A new grid section named after the path, for the item to be put in alone.
        /// </summary>
        public ViewSection BuildBoundingSection()
        {
            var vs = new ViewSection { Name = PathName };
            vs.GetLayout<GridLayout>(true);
            return vs;
        }

        /// <summary>
        /// The same item as a navigation item (for the designer's conversion); kept once made.
        /// </summary>
        public ViewItemNavigation GetViewItemNavigation()
        {
            if (ConvertedViewItemNavigation == null)
            {
                ConvertedViewItemNavigation = new ViewItemNavigation
                {
                    Style = Style,
                    StyleName = StyleName,
                    ViewHints = ViewHints,
                    VisibilityScope = VisibilityScope,
                    TapAction = TapAction,
                    RightTapAction = RightTapAction,
                    ContextMenuName = ContextMenuName,
                    ContextMenuLimit = ContextMenuLimit,
                    tidDisplayName = tidDisplayName,
                    tidShortDisplayName = tidShortDisplayName,
                    tidDescription = tidDescription,
                    ImageName = ImageName,
                    Parameters = Parameters,
                    ConvertedViewItemNavigationPath = this,
                };
            }
            return ConvertedViewItemNavigation;
        }
    }
}
