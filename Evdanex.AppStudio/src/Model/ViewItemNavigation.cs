using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A button or tile that opens the list of the object ObjectName.
    /// </summary>
    [DataContract]
    public class ViewItemNavigation : ViewItem, IViewItemNavigation
    {
        [DataMember]
        public string ObjectName { get; set; }

        [DataMember]
        public string tidDisplayName { get; set; }

        [DataMember]
        public string tidShortDisplayName { get; set; }

        [DataMember]
        public string tidDescription { get; set; }

        [DataMember]
        public string ImageName { get; set; }

        private MobileParametersSettings _parameters;
        [DataMember]
        public MobileParametersSettings Parameters
        {
            get { return LazyInitializer.EnsureInitialized(ref _parameters, () => new MobileParametersSettings()); }
            set { _parameters = value; }
        }

        /// <summary>
        /// The path item this item was turned into in the designer.
        /// </summary>
        public ViewItemNavigationPath ConvertedViewItemNavigationPath { get; set; }

        /// <summary>
        /// Also checks that the application has the object, and the item's parameters.
        /// </summary>
        public override void Validate(MobileApplicationValidation mav, bool isFilter)
        {
            base.Validate(mav, isFilter);
            mav.Application?.GetObjectForValidate(ObjectName, vri => AddValidationItem(mav, vri));
            Parameters.Validate(mav, vri => AddValidationItem(mav, vri), isFilter);
        }

        /// <summary>
        /// The item's caption id: its own, else the object's list name, else the object's name as
        /// a literal text.
        /// </summary>
        public string GetActualTidDisplayName(MobileHost mh)
        {
            if (!string.IsNullOrEmpty(tidDisplayName))
            {
                return tidDisplayName;
            }
            var obj = mh?.Application?.GetObject(ObjectName, false);
            if (!string.IsNullOrEmpty(obj?.tidDisplayCollectionName))
            {
                return obj.tidDisplayCollectionName;
            }
            if (!string.IsNullOrEmpty(obj?.tidDisplayName))
            {
                return obj.tidDisplayName;
            }
            return "=" + ObjectName;
        }

        /// <summary>
        /// The item's image when the application has it, else the default button image.
        /// </summary>
        public string GetActualImageName(MobileHost mh)
        {
            return ViewItemNavigationPath.GetActualImageName(ImageName, mh, true);
        }

        /// <summary>
        /// Fills the data item of a tile (a system menu record) with the item's texts and image.
        /// </summary>
        public Task FillTileAsync(DataItem nItem)
        {
            var mh = nItem.MobileHost;
            return ViewItemNavigationPath.FillTileAsync(nItem,
                mh.Translator[GetActualTidDisplayName(mh)],
                tidShortDisplayName != null ? mh.Translator[tidShortDisplayName] : null,
                tidDescription != null ? mh.Translator[tidDescription] : null,
                GetActualImageName(mh));
        }

        /// <summary>
        /// The same item as a path item (for the designer's conversion); kept once made.
        /// </summary>
        public ViewItemNavigationPath GetViewItemNavigationPath()
        {
            if (ConvertedViewItemNavigationPath == null)
            {
                ConvertedViewItemNavigationPath = new ViewItemNavigationPath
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
                    ConvertedViewItemNavigation = this,
                };
            }
            return ConvertedViewItemNavigationPath;
        }
    }
}
