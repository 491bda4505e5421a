using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// The editor (or display) of one property of the record: PropertyName names it.
    /// </summary>
    [DataContract]
    public class ViewItemData : HeaderedViewItem
    {
        /// <summary>
        /// Header id that asks for the property's own header (see GetPropertyTidHeader).
        /// </summary>
        public const string DefaultTidHeader = "!*";

        public ViewItemData()
        {
        }

        public ViewItemData(string propertyName)
        {
            PropertyName = propertyName;
        }

        /// <summary>
        /// An item placed in a grid section at the given column and row.
        /// </summary>
        public ViewItemData(string propertyName, int column, int row)
            : this(propertyName)
        {
            ViewHints.Add(new GridLayoutHint { Column = column, Row = row });
        }

        /// <summary>
        /// As above, spanning columnSpan columns (less than 1 counts as 1).
        /// </summary>
        public ViewItemData(string propertyName, int column, int row, int columnSpan)
            : this(propertyName)
        {
            ViewHints.Add(new GridLayoutHint { Column = column, Row = row, ColumnSpan = columnSpan });
        }

        [DataMember]
        public string PropertyName { get; set; }

        private MobileStyle _dataStyle;
        /// <summary>
        /// Style of the value part (the header part has HeaderStyle, the whole item Style).
        /// </summary>
        [DataMember]
        public MobileStyle DataStyle
        {
            get { return LazyInitializer.EnsureInitialized(ref _dataStyle, () => new MobileStyle()); }
            set { _dataStyle = value; }
        }

        /// <summary>
        /// Display format of the value (a .NET format string).
        /// </summary>
        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public string ImageName { get; set; }

        /// <summary>
        /// The item edits a setting of the application rather than a field of the record, so it is
        /// never made read-only by the view type.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsSettings { get; set; }

        /// <summary>
        /// The item is left out while its value is null or empty.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsHiddenWhenEmpty { get; set; }

        [DataMember, DefaultValue(true)]
        public bool IsDataTextSelectionEnabled { get; set; } = true;

        /// <summary>
        /// A reference value can be opened (navigated to).
        /// </summary>
        [DataMember, DefaultValue(true)]
        public bool IsReferenceNavigable { get; set; } = true;

        [DataMember, DefaultValue(true)]
        public bool IsReferenceDeletable { get; set; } = true;

        [DataMember, DefaultValue(false)]
        public bool IsReferenceInlineEditing { get; set; }

        [DataMember]
        public MobileObjectViewOrientation ReferenceListOrientation { get; set; }

        [DataMember]
        public string tidReferenceHorizontalListSeparator { get; set; }

        /// <summary>
        /// How many items a fast lookup lists at most; 0 means the theme's limit.
        /// </summary>
        [DataMember, DefaultValue(0)]
        public int FastLookupItemsCountLimit { get; set; }

        /// <summary>
        /// Property that gets the context (the text around the cursor) of a text editor.
        /// </summary>
        [DataMember]
        public string ContextPropertyName { get; set; }

        /// <summary>
        /// Property that gets the word under the cursor of a text editor.
        /// </summary>
        [DataMember]
        public string CurrentWordPropertyName { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsDownloadingAllowed { get; set; }

        [DataMember, DefaultValue(false)]
        public bool IsScrollable { get; set; }

        /// <summary>
        /// The tap action runs also while the value is empty.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool IsTapActionWhenEmpty { get; set; }


        /// <summary>
        /// The list of a fast lookup of the reference (filter shown …).
        /// </summary>
        [DataMember]
        public ObjectListConfiguration FastLookupObjectListConfiguration { get; set; }

        /// <summary>
        /// A fast lookup lists the records with the reference view.
        /// </summary>
        [DataMember, DefaultValue(false)]
        public bool ShowReferencesInFastLookup { get; set; }

        /// <summary>
        /// Kind of total computed for the column in a list (empty for none).
        /// </summary>
        [DataMember]
        public string TotalType { get; set; }

        /// <summary>
        /// Calculation of the object whose result the item shows.
        /// </summary>
        [DataMember]
        public string CalculationName { get; set; }

        private Dictionary<string, string> _referenceViewNames;
        /// <summary>
        /// Reference view used to show a referenced record, by the referenced object's name.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ReferenceViewNames
        {
            get { return LazyInitializer.EnsureInitialized(ref _referenceViewNames, () => new Dictionary<string, string>()); }
            set { _referenceViewNames = value; }
        }

        private List<string> _referenceViewOnListObjectNames;
        /// <summary>
        /// Referenced objects whose lists (lookups) show their records with the reference view.
        /// </summary>
        [DataMember]
        public List<string> ReferenceViewOnListObjectNames
        {
            get { return LazyInitializer.EnsureInitialized(ref _referenceViewOnListObjectNames, () => new List<string>()); }
            set { _referenceViewOnListObjectNames = value; }
        }

        /// <summary>
        /// The reference view chosen for records of the object; null means the object's default.
        /// </summary>
        public string GetReferenceViewName(string objectName)
        {
            if (objectName == null)
            {
                return null;
            }
            ReferenceViewNames.TryGetValue(objectName, out string viewName);
            return viewName;
        }

        public string GetReferenceViewName(DataItemReference dir)
        {
            return GetReferenceViewName(dir?.Key?.ObjectName);
        }

        /// <summary>
        /// A null view name goes back to the object's default reference view.
        /// </summary>
        public void SetReferenceViewName(string viewName, string objectName)
        {
            if (viewName == null)
            {
                ReferenceViewNames.Remove(objectName);
            }
            else
            {
                ReferenceViewNames[objectName] = viewName;
            }
        }

        public bool GetUseReferenceViewOnList(string objectName)
        {
            return ReferenceViewOnListObjectNames.Contains(objectName);
        }

        public void SetUseReferenceViewOnList(string objectName, bool use)
        {
            ReferenceViewOnListObjectNames.Remove(objectName);
            if (use)
            {
                ReferenceViewOnListObjectNames.Add(objectName);
            }
        }

        /// <summary>
        /// The view a record of the object is shown with in the item's lists: the reference view
        /// when it is to be used on lists, else null (the list's own default).
        /// </summary>
        public DataTemplateSettings GetDataTemplate(string objectName)
        {
            if (objectName == null || !GetUseReferenceViewOnList(objectName))
            {
                return null;
            }
            return new DataTemplateSettings
            {
                ViewType = MobileObjectViewType.Reference,
                ViewName = GetReferenceViewName(objectName)
            };
        }

        /// <summary>
        /// The header of the item for the property: its own tidHeader, else the property's.
        /// </summary>
        public string GetPropertyTidHeader(MobileObjectProperty mop)
        {
            return GetPropertyTidHeader(tidHeader, mop);
        }

        public string GetPropertyTidHeader(MobileObject obj)
        {
            return GetPropertyTidHeader(obj?.GetProperty(PropertyName, false));
        }

        /// <summary>
        /// headerId, unless it is empty or "!*": then the property's default header.
        /// </summary>
        public static string GetPropertyTidHeader(string headerId, MobileObjectProperty mop)
        {
            if (string.IsNullOrEmpty(headerId) || headerId == DefaultTidHeader)
            {
                return GetPropertyDefaultTidHeader(mop);
            }
            return headerId;
        }

        /// <summary>
        /// The property's display name id, or its name when it has none.
        /// </summary>
        public static string GetPropertyDefaultTidHeader(MobileObjectProperty mop)
        {
            if (mop == null)
            {
                return null;
            }
            return string.IsNullOrEmpty(mop.tidDisplayName) ? mop.Name : mop.tidDisplayName;
        }

        /// <summary>
        /// The item's style makes it read-only.
        /// </summary>
        public bool IsReadOnly => Style.IsReadOnly == true;

        /// <summary>
        /// The item is shown: its style does not hide it.
        /// </summary>
        public bool IsEnabled => Style.IsVisible != false;

        /// <summary>
        /// Also checks that the property exists: in the Settings object for a settings item, else
        /// in the view's object (among its filter properties on a filter view).
        /// </summary>
        public override void Validate(MobileApplicationValidation mav, bool isFilter)
        {
            base.Validate(mav, isFilter);
            DataStyle.Validate(mav, this, nameof(DataStyle));
            var obj = IsSettings ? mav.Application?.GetObject(MobileSystemObjectName.Settings, false) : mav.MobileObject;
            obj?.GetPropertyForValidate(PropertyName, vri => AddValidationItem(mav, vri), isFilter && !IsSettings);
        }

        /// <summary>
        /// Makes the item's style follow the property: a read-only (calculated, not always
        /// editable) property gives a read-only item unless the style says otherwise.
        /// </summary>
        public void UpdateStyleFromProperty(MobileObjectProperty op)
        {
            if (op == null)
            {
                return;
            }
            if (Style.IsReadOnly == null && op.IsCalculated && !op.IsAlwaysEditable)
            {
                Style.IsReadOnly = true;
            }
        }

        /// <summary>
        /// Completes a new item of the view: on a list the value is read-only and its texts are
        /// not selectable (as in the default list view); the style follows the property.
        /// </summary>
        public void SetDefault(MobileObject obj, MobileObjectView mov)
        {
            if (mov != null && mov.ViewType == MobileObjectViewType.List)
            {
                Style.IsReadOnly = true;
                IsHeaderTextSelectionEnabled = false;
                IsDataTextSelectionEnabled = false;
            }
            UpdateStyleFromProperty(obj?.GetProperty(PropertyName, false));
        }

        /// <summary>
        /// The view (type and name) a related record is shown with.
        /// </summary>
        [DataContract]
        public class DataTemplateSettings
        {
            [DataMember]
            public MobileObjectViewType ViewType { get; set; }

            [DataMember]
            public string ViewName { get; set; }
        }
    }
}
