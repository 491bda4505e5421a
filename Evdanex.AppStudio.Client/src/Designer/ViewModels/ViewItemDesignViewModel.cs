/*
 * Drives the designer panel that adds new items to a view under design. A user picks an item kind,
 * such as tab, section, data field, navigation, navigation path, partial view, image, button,
 * file, text or setting, and the panel then offers either a combo box of candidate names or a
 * free-text box. Assigning SelectedItemType runs OnSelectedItemTypeChanged, which rebuilds the
 * combo items and fills two lookup maps that Add and AddItemAsync later read back by the combo
 * text. Add inserts tabs and sections directly. Every other kind goes through AddItemAsync with a
 * factory lambda, which handles the "*" bulk lookup, creation through the add-new placeholder, or
 * a plain pick. AppendToSectionAsync then builds the control and places it in the grid or in the
 * item list, and each Add ends by scheduling a save.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using static Evdanex.AppStudio.Client.Views.DynamicView;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.ViewModels
{
    /// <summary>
    /// ViewItem ViewModel
    /// </summary>
    public class ViewItemDesignViewModel : ViewModelBase
    {
        #region Private fileds

        /// <summary>
        /// Designer whose view model, designed application and host supply every list and receive
        /// every inserted item.
        /// </summary>
        readonly ViewDesigner _vd;
        /// <summary>
        /// Host taken from the designer's DesignedHost; it supplies the Settings object listed for
        /// the Settings kind, the settings schema reset and the exception display in Add.
        /// </summary>
        readonly MobileHost _mh;
        /// <summary>
        /// Built in the constructor with a 100 ms span around vd.SaveChanges; Add calls
        /// Execute(false) after each insertion attempt.
        /// </summary>
        readonly DelayedTaskAggregator _dtaSave;
        /// <summary>
        /// Combo entry meaning "create new", matched by string value in AddItemAsync and kept off
        /// the initial selection whenever a real entry exists.
        /// </summary>
        readonly string _addNewPlaceholder;

        /// <summary>
        /// Maps the translated style text shown in SubTypeItems back to the raw style name. It is
        /// rebuilt each time NavigationPath is selected and indexed directly by
        /// SubTypeSelectedItem, so that value must be one of its keys.
        /// </summary>
        readonly Dictionary<string, string> _navigationPathSubTypeMap = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by combo text for the Data kind; a reference property can have two keys here, its
        /// plain name and "name (view display text)", both mapping to the same PropertyName.
        /// </summary>
        readonly Dictionary<string, DataInfo> _cacheDataInfo = new Dictionary<string, DataInfo>();

        #endregion

        #region Ctor

        /// <summary>
        /// Fails with NullReferenceException before any other setup when the designer has no
        /// DataItem, so a half-built panel is never bound.
        /// </summary>
        public ViewItemDesignViewModel(ViewDesigner vd)
        {
            _vd = vd;
            _mh = vd.DesignedHost;

            if (_vd.DataItem == null)
                throw new NullReferenceException("_vd.DataItem is null");

            ItemTypes = new List<ItemTypeWrapper>();
            SubTypeItems = new ObservableCollection<string>();
            ComboBoxItems = new ObservableCollection<string>();
            _addNewPlaceholder = "<" + vd.MobileHost.Translator["!Menu.AddNew"] + ">";

            // Default pick: the first allowed type, replaced by Data whenever Data is allowed,
            // otherwise by Navigation if allowed. Example: allowed Tab, Section, Navigation gives
            // Navigation; allowed Tab, Data, Navigation gives Data, because the Navigation check
            // sees Data already chosen.
            ItemTypeWrapper itDefault = null;
            foreach (ItemType it in Enum.GetValues(typeof(ItemType)).Cast<ItemType>())
                if (vd.GetIsItemTypeAllowed(it))
                {
                    ItemTypeWrapper w = new ItemTypeWrapper(vd.MobileHost.Translator[$"ViewItem.{it}"], it);
                    ItemTypes.Add(w);
                    if (itDefault == null)
                        itDefault = w;
                    if (it == ItemType.Data)
                        itDefault = w;
                    if (it == ItemType.Navigation && itDefault.It != ItemType.Data)
                        itDefault = w;
                }

            // Going through the setter runs OnSelectedItemTypeChanged, so the combo or text box is
            // populated before the view binds. If no type is allowed, itDefault is null, the
            // setter's Contains check fails, and nothing is selected.
            SelectedItemType = itDefault;
            _dtaSave = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), () => vd.SaveChanges(), "SaveChanges", false);
        }

        #endregion

        #region Public properties and methods

        /// <summary>
        /// Says where a new item goes. ViewSection and ViewTab locate it in the model, while Grid,
        /// when set, or else DesignerItems, locates it on screen for AppendToSectionAsync.
        /// </summary>
        public class ViewItemLocation
        {
            public ViewSection ViewSection => Section.ViewSection;

            internal Client.Views.DynamicView.Section Section { get; set; }
            public ViewTab ViewTab { get; set; }
            internal ObservableCollection<View> DesignerItems { get; set; }
            public SmartGrid Grid { get; set; }
        }

        /// <summary>
        /// Each member is a distinct power of two, but this class only uses single values, in
        /// switch statements and equality tests.
        /// </summary>
        [Flags]
        public enum ItemType
        {
            Tab = 1,
            Section = 2,
            Data = 4,
            Navigation = 8,
            NavigationPath = 16,
            PartialView = 32,
            Image = 64,
            Button = 128,
            File = 256,
            Text = 512,
            Settings = 1024,
        }

        /// <summary>
        /// Pairs a kind with its translated label; ToString returns the label so a picker bound to
        /// ItemTypes shows it.
        /// </summary>
        public class ItemTypeWrapper
        {
            public ItemType It { get; private set; }
            string _name;

            public ItemTypeWrapper(string name, ItemType it)
            {
                It = it;
                _name = name;
            }

            public override string ToString()
            {
                return _name;
            }
        }

        /// <summary>
        /// Remembers, for one Data combo entry, which property it names and, for reference entries,
        /// which object and dashboard-row view to show.
        /// </summary>
        class DataInfo
        {
            public string PropertyName { get; set; }
            public string ReferenceObjectName { get; set; }
            public string ReferenceViewName { get; set; }
        }

        public List<ItemTypeWrapper> ItemTypes { get; private set; }
        ItemTypeWrapper _selectedItemType;

        /// <summary>
        /// Ignores values not in ItemTypes, null included, and ignores re-assigning the current
        /// value, so the lists are only rebuilt on a real change.
        /// </summary>
        public ItemTypeWrapper SelectedItemType
        {
            get { return _selectedItemType; }
            set
            {
                if (_selectedItemType != value && ItemTypes.Contains(value))
                {
                    _selectedItemType = value;
                    OnPropertyChanged(nameof(SelectedItemType));

                    OnSelectedItemTypeChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the inputs for the current kind. A non-empty item list shows the combo box.
        /// Otherwise a non-null textItem, left empty for Tab, Section and Text, shows an empty text
        /// box, and Image sets it to null so both inputs are hidden.
        /// </summary>
        void OnSelectedItemTypeChanged()
        {
            IsSubTypeVisible = false;
            SubTypeItems.Clear();
            List<string> items = new List<string>();
            string textItem = string.Empty;

            switch (SelectedItemType.It)
            {
                case ItemType.Settings:
                    // Reads the Settings system object of _mh.Application, not of
                    // _vd.DesignedApplication, and lists its properties after the placeholder.
                    List<string> settingsExisting = _mh.Application.GetObject(MobileSystemObjectName.Settings)
                        .Properties.Select(p => p.Name).ToList();
                    items.Add(_addNewPlaceholder);
                    items.AddRange(settingsExisting.OrderBy(n => n));

                    break;
                case ItemType.Data:
                    // Cleared first so keys from an earlier Data listing cannot survive into this
                    // one.
                    _cacheDataInfo.Clear();
                    List<string> names = _vd.MobileObjectView.GetAvailablePropertyNames(_vd.MobileObject, _vd.DesignedApplication);

                    MobileObjectViewType vt = _vd.MobileObjectView.ViewType;
                    // "*" opens the bulk property lookup in AddItemAsync. It is offered only when
                    // there are properties to list and the view is not a Settings, Dashboard or
                    // Filter view.
                    if (names.Count > 0 && vt != MobileObjectViewType.Settings && vt != MobileObjectViewType.Dashboard && vt != MobileObjectViewType.Filter)
                        items.Add("*");
                    items.Add(_addNewPlaceholder);

                    foreach (string name in names.OrderBy(n => n))
                    {
                        string key = name;
                        items.Add(key);
                        _cacheDataInfo[key] = new DataInfo { PropertyName = name };

                        // Filter-type views resolve the name among the object's filter properties;
                        // other views use the regular properties.
                        MobileObjectProperty prop = _vd.MobileObjectView.ViewType.IsFilterType() ? _vd.MobileObject.GetFilterProperty(name) : _vd.MobileObject.GetProperty(name, false);
                        if (prop != null && prop.IsReference)
                        {
                            // Only the first referenced object is considered, and only its
                            // DashboardRow view that has a Name and no SubName. Example: property
                            // "Customer" whose target has such a view displaying "Card" adds both
                            // "Customer" and "Customer (Card)".
                            MobileObjectProperty.ReferenceMetadata.ReferencedObject refObjName = prop.ReferenceInfo.ReferencedObjects.FirstOrDefault();
                            if (refObjName != null)
                            {
                                MobileObject mo = _vd.DesignedApplication.GetObject(refObjName.ObjectName, false);
                                MobileObjectView mov = mo?.Views.FirstOrDefault(v => v.ViewType == MobileObjectViewType.DashboardRow && v.Name != null && v.SubName == null);
                                if (mov != null)
                                {
                                    key = name + " (" + mov.GetDisplayText(_vd.DesignedHost) + ")";
                                    items.Add(key);
                                    _cacheDataInfo[key] = new DataInfo { PropertyName = name, ReferenceObjectName = mo.Name, ReferenceViewName = mov.Name };
                                }
                            }
                        }
                    }
                    break;
                case ItemType.Navigation:
                    items.Add(_addNewPlaceholder);
                    foreach (MobileObject mos in _vd.DesignedApplication.Objects.OrderBy(n => n.Name))
                        if (!mos.IsSystem)
                            items.Add(mos.Name);
                    break;
                case ItemType.NavigationPath:
                    items.Add(_addNewPlaceholder);
                    foreach (NavigationPath np in _vd.MobileObject.NavigationPaths.OrderBy(n => n.Name))
                        items.Add(np.Name);

                    // Map and selection are reset before the styles are re-listed, so stale style
                    // keys cannot be looked up later.
                    _navigationPathSubTypeMap.Clear();
                    SubTypeSelectedItem = null;
                    // A throwaway ViewItemNavigationPath exists only to ask which styles are
                    // available for this object.
                    foreach (string style in ((ViewItem)new ViewItemNavigationPath())
                    .GetAvailableStyles(_vd.DesignedApplication, _vd.MobileObject, true))
                    {
                        var key = _vd.GetStyleTranslation(style, "ViewItem.NavigationPath.");
                        SubTypeItems.Add(key);
                        _navigationPathSubTypeMap[key] = style;
                        // Preselects "Tile:App.Wide" when it is offered; otherwise the first style
                        // is taken, and First throws if no style was returned.
                        if ("Tile:App.Wide" == style)
                            SubTypeSelectedItem = key;
                    }
                    if (SubTypeSelectedItem == null)
                        SubTypeSelectedItem = SubTypeItems.First();

                    IsSubTypeVisible = true;

                    break;
                case ItemType.PartialView:
                    // Lists the object's other views of the same view type, excluding the view
                    // being designed.
                    foreach (MobileObjectView mov in _vd.MobileObject.Views.Where(v => v.ViewType == _vd.MobileObjectView.ViewType && v.Name != _vd.MobileObjectView.Name).OrderBy(n => n.Name))
                        items.Add(mov.Name);
                    break;
                case ItemType.Image:
                    textItem = null;
                    break;
                case ItemType.Button:
                    items.AddRange(_vd.MobileObject.MenuItems.Select(m => m.Name));
                    // Settings views also get the default menu item names in addition to the
                    // object's own menu items.
                    if (_vd.MobileObjectView.ViewType == MobileObjectViewType.Settings) items.AddRange(MobileMenuItem.DefaultNames);
                    items.Sort();
                    break;
                case ItemType.File:
                    items.AddRange(_vd.MobileObject.FileBindings.Select(fb => fb.Id));
                    items.Sort();
                    break;
            }

            if (items.Count > 0)
            {
                IsTextBoxVisible = false;
                IsComboBoxVisible = true;

                ComboBoxItems.Clear();
                foreach (string item in items)
                    ComboBoxItems.Add(item);

                // Initial selection is the first item, skipping the placeholder when a real item
                // follows. Example: ["*", "<placeholder>", "Age"] selects "*", ["<placeholder>",
                // "Age"] selects "Age", and ["<placeholder>"] alone selects the placeholder.
                string comboBoxItem = items[0];
                if (comboBoxItem == _addNewPlaceholder && items.Count > 1)
                    comboBoxItem = items[1];

                ComboBoxSelectedItem = comboBoxItem;
            }
            else if (textItem != null)
            {
                IsComboBoxVisible = false;
                IsTextBoxVisible = true;
                TextBoxText = textItem;
            }
            else
            {
                IsTextBoxVisible = false;
                IsComboBoxVisible = false;
            }
        }

        /// <summary>
        /// Translated navigation-path styles; only filled and shown for the NavigationPath kind.
        /// </summary>
        public ObservableCollection<string> SubTypeItems { get; private set; }
        string _subTypeSelectedItem;

        public string SubTypeSelectedItem
        {
            get { return _subTypeSelectedItem; }
            set
            {
                if (_subTypeSelectedItem == value)
                    return;
                _subTypeSelectedItem = value;
                OnPropertyChanged(nameof(SubTypeSelectedItem));
            }
        }

        bool _isSubTypeVisible;

        public bool IsSubTypeVisible
        {
            get { return _isSubTypeVisible; }
            set
            {
                if (_isSubTypeVisible == value)
                    return;
                _isSubTypeVisible = value;
                OnPropertyChanged(nameof(IsSubTypeVisible));
            }
        }

        /// <summary>
        /// Rebuilt by OnSelectedItemTypeChanged; ProceedComboBox walks it to move to the next entry
        /// after each plain add.
        /// </summary>
        public ObservableCollection<string> ComboBoxItems { get; private set; }
        string _comboBoxSelectedItem;

        public string ComboBoxSelectedItem
        {
            get { return _comboBoxSelectedItem; }
            set
            {
                if (_comboBoxSelectedItem != value)
                {
                    _comboBoxSelectedItem = value;
                    OnPropertyChanged(nameof(ComboBoxSelectedItem));
                }
            }
        }

        bool _isComboBoxVisible;

        public bool IsComboBoxVisible
        {
            get { return _isComboBoxVisible; }
            set
            {
                if (_isComboBoxVisible != value)
                {
                    _isComboBoxVisible = value;
                    OnPropertyChanged(nameof(IsComboBoxVisible));
                }
            }
        }

        string _textBoxText;

        public string TextBoxText
        {
            get { return _textBoxText; }
            set
            {
                if (_textBoxText != value)
                {
                    _textBoxText = value;
                    OnPropertyChanged(nameof(TextBoxText));
                }
            }
        }

        bool _isTextBoxVisible;

        public bool IsTextBoxVisible
        {
            get { return _isTextBoxVisible; }
            set
            {
                if (_isTextBoxVisible != value)
                {
                    _isTextBoxVisible = value;
                    OnPropertyChanged(nameof(IsTextBoxVisible));
                }
            }
        }

        /// <summary>
        /// Being async void, this method cannot pass errors to its caller, so every failure is
        /// caught and shown through the host. fe is only passed on to AddItemAsync.
        /// </summary>
        public async void Add(View fe, ViewItemLocation loc)
        {
            try
            {
                switch (SelectedItemType.It)
                {
                    case ItemType.Tab:
                        // New tab titled with the text box content prefixed with "=" and inserted
                        // right after loc.ViewTab; if that tab is not found, IndexOf gives -1 and
                        // the tab goes to index 0.
                        ViewTab newTab = _vd.MobileObjectView.CreateDefaultViewTab("=" + TextBoxText);
                        var tabIndex = _vd.MobileObjectView.ViewTabs.IndexOf(loc.ViewTab);
                        _vd.MobileObjectView.ViewTabs.Insert(tabIndex + 1, newTab);
                        TextBoxText = "";
                        // Tabs and sections change the view structure, so the whole design view is
                        // redrawn instead of appending a single control.
                        _vd.OnDesignViewChanged(true);
                        break;
                    case ItemType.Section:
                        // Same pattern as tabs, inside loc.ViewTab, placed after loc.ViewSection,
                        // or first when that section is not in the list.
                        ViewSection newSection = _vd.MobileObjectView.CreateDefaultViewSection("=" + TextBoxText);
                        var sectionList = loc.ViewTab.ViewSections;
                        var sectionIndex = sectionList.IndexOf(loc.ViewSection);
                        sectionList.Insert(sectionIndex + 1, newSection);
                        TextBoxText = "";
                        _vd.OnDesignViewChanged(true);
                        break;
                    case ItemType.Settings:
                        // Settings fields are added as read-only ViewItemData flagged IsSettings,
                        // named by the chosen settings property.
                        await AddItemAsync(fe, loc, key => new ViewItemData() { PropertyName = key, IsSettings = true, Style = { IsReadOnly = true } }).ConfigureAwait(false);
                        break;
                    case ItemType.Data:
                        // The factory resolves the combo text through _cacheDataInfo. For example,
                        // "Customer (Card)" yields PropertyName "Customer" plus the reference
                        // view, while a name not in the cache, such as one just typed for a new
                        // property, yields a plain item. Either way SetDefault finishes it.
                        await AddItemAsync(fe, loc, (key) =>
                        {
                            ViewItemData viewItem;
                            if (_cacheDataInfo.TryGetValue(key, out DataInfo di))
                            {
                                viewItem = new ViewItemData { PropertyName = di.PropertyName };
                                if (di.ReferenceObjectName != null)
                                    viewItem.SetReferenceViewName(di.ReferenceViewName, di.ReferenceObjectName);
                            }
                            else
                                viewItem = new ViewItemData() { PropertyName = key };

                            viewItem.SetDefault(_vd.MobileObject, _vd.MobileObjectView);
                            return viewItem;
                        }).ConfigureAwait(false);
                        break;
                    case ItemType.Navigation:
                        await AddItemAsync(fe, loc, name => new ViewItemNavigation() { ObjectName = name, tidDisplayName = "=" + name, StyleName = "Tile:App.Large" }).ConfigureAwait(false);
                        break;
                    case ItemType.NavigationPath:
                        // An embedded style is anything other than "Button" and other than a tile
                        // style. Such paths get their own bounding section, inserted after the
                        // current one, instead of a cell in the current grid.
                        string viStyle = _navigationPathSubTypeMap[SubTypeSelectedItem];
                        bool embedded = viStyle != null && viStyle != "Button" && !MobileObjectView.IsTileStyle(viStyle);
                        Func<ViewItemNavigationPath, ViewSection> embeddedSectionFactory = null;
                        if (embedded)
                            embeddedSectionFactory = vinp =>
                            {
                                // The path item sits alone at grid cell 0,0 of its new bounding
                                // section.
                                var section = vinp.BuildBoundingSection();
                                vinp.ViewHints.Add(new GridLayoutHint { Column = 0, Row = 0 });
                                section.ViewItems.Add(vinp);
                                return section;
                            };
                        await AddItemAsync(fe, loc, name => new ViewItemNavigationPath() { PathName = name }
                            .SetDefaultEmbeddedList(_vd.MobileObject, viStyle), embeddedSectionFactory).ConfigureAwait(false);
                        break;
                    case ItemType.PartialView:
                        await AddItemAsync(fe, loc, name => new ViewItemPartialView { ViewType = _vd.MobileObjectView.ViewType, ViewName = name }).ConfigureAwait(false);
                        break;
                    case ItemType.Image:
                        await AddItemAsync(fe, loc, name => new ViewItemImage { ImageName = name }).ConfigureAwait(false);
                        break;
                    case ItemType.Button:
                        await AddItemAsync(fe, loc, name => new ViewItemButton { MenuName = name }).ConfigureAwait(false);
                        break;
                    case ItemType.File:
                        await AddItemAsync(fe, loc, name => new ViewItemFile() { BindingName = name }).ConfigureAwait(false);
                        break;
                    case ItemType.Text:
                        await AddItemAsync(fe, loc, name => new ViewItemText() { tidHeader = "=" + name }).ConfigureAwait(false);
                        break;

                }
                // Reached after every branch, including cancelled dialogs or an existing name, so
                // a save is scheduled whenever no exception occurred.
                _dtaSave.Execute(false);
            }
            catch (Exception ex)
            {
                _mh.Task.ShowException(ex);
            }
        }
        /// <summary>
        /// Chooses between three combo paths ("*", placeholder, plain name) and the text path. When
        /// createSection is given, a plain pick goes into a new section after loc.ViewSection
        /// rather than into the current one.
        /// </summary>
        private async Task AddItemAsync<T>(View fe, ViewItemLocation loc, Func<string, T> createViewItem, Func<T, ViewSection> createSection = null) where T : ViewItem
        {
            T vi;
            
            if (IsComboBoxVisible)
            {
                ItemType itemType = SelectedItemType.It;
                bool isFilter = _vd.MobileObjectView.ViewType.IsFilterType();
                if (ComboBoxSelectedItem == "*")
                {
                    // "*" only acts for Data; for any other kind it falls through and adds
                    // nothing.
                    if (itemType == ItemType.Data)
                    {
                        // Builds a Dialog.Lookup data item for this object and fills its
                        // "Properties" or "FilterProperties" list, matching the view type, with
                        // every property of the matching kind not already on the view.
                        DataItem diDialog = await _vd.MobileHost.Application.GetObject("Dialog.Lookup").CreateDataItemAsync(_vd.MobileHost).ConfigureAwait(false);
                        await diDialog.SetValueAsync("ObjectName", _vd.MobileObject.Name).ConfigureAwait(false);
                        string propName = isFilter ? "FilterProperties" : "Properties";
                        DataItemProperty diProp = diDialog.GetProperty(propName);
                        // Names already used by data items anywhere in this view are excluded from
                        // the lookup list.
                        List<string> namesOnForm = _vd.MobileObjectView.GetAllViewItems().OfType<ViewItemData>().Select(i => i.PropertyName).ToList();
                        // Queries MADS:ObjectProperty rows for this object, filtered by IsFilter
                        // serialized as a Boolean to match the view type.
                        IGetDataContext query = await _vd.MobileHost.Data.GetDataAsync(new GetDataRequest
                        {
                            Query = new MobileQuery
                            {
                                ObjectName = "MADS:ObjectProperty",
                                Criteria = new Filter
                                {
                                    Conditions = { 
                                        new FilterCondition("ObjectName", _vd.MobileObject.Name),
                                        new FilterCondition("IsFilter", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, isFilter))
                                    }
                                }
                            }
                        }).ConfigureAwait(false);
                        List<DataItem> listDiProperties = await query.ToListAsync().ConfigureAwait(false);
                        foreach (DataItem diProperty in listDiProperties)
                        {
                            string name = await diProperty.GetStringAsync("Name").ConfigureAwait(false);
                            if (!namesOnForm.Contains(name))
                                await diProp.AddReferenceToDataItemAsync(diProperty).ConfigureAwait(false);
                        }

                        string currentTemplatePath = _vd.DesignedApplication.GetTemplatePath(loc.ViewSection);
                        // The lookup's command adds the picked items (App's AddProperties handler)
                        // and then runs this action, which redraws the view.
                        ViewDesigner.ActionAddProperties = () => _vd.OnDesignViewChanged(false);
                        // The command is "AddProperties" or "AddFilterProperties", carrying the
                        // template path of the target section.
                        _vd.MobileHost.Task.ShowLookup(diProp, MobileAction.BuildSystemCommandAction("Add" + propName, currentTemplatePath));
                    }
                }
                else if (ComboBoxSelectedItem == _addNewPlaceholder)
                {
                    if (itemType == ItemType.Navigation)
                    {
                        // An empty or cancelled name does nothing; an existing object name only
                        // shows a message.
                        string newObjectNameHome = await _vd.MobileHost.Task.InputDialogAsync(_vd.MobileHost.Translator["Dialog.NewObject"],
                            _vd.MobileHost.Translator["!Menu.Add"]);
                        if (!string.IsNullOrEmpty(newObjectNameHome))
                        {
                            MobileObject subMo = _vd.DesignedApplication.GetObject(newObjectNameHome);
                            if (subMo == null)
                            {
                                // The new object is virtual and a singleton, with both display
                                // names set to the literal name.
                                subMo = new MobileObject { Name = newObjectNameHome, IsVirtual = true, IsSingleton = true, tidDisplayName = "=" + newObjectNameHome, tidDisplayCollectionName = "=" + newObjectNameHome };
                                _vd.DesignedApplication.Objects.Add(subMo);

                                vi = createViewItem(newObjectNameHome);
                                await AppendToSectionAsync(fe, loc, vi);

                                // Schemas are invalidated after the item is appended, so the new
                                // object becomes known to the host and the designer's DataItem.
                                await _vd.MobileHost.ApplicationService.InvalidateSchemaAsync(_vd.MobileObject.Name);
                                _vd.DataItem.InvalidateSchema();

                                // Re-listing adds the new name to the combo, and the placeholder
                                // is then reselected so the next add again offers creation instead
                                // of the first real entry.
                                OnSelectedItemTypeChanged();
                                ComboBoxSelectedItem = _addNewPlaceholder;
                            }
                            else
                                await _vd.MobileHost.Task.ShowMessageAsync(_vd.MobileHost.Translator["ObjectAlreadyExists{1}", newObjectNameHome]).ConfigureAwait(false);
                        }
                    }
                    else if (itemType == ItemType.NavigationPath)
                    {
                        // Navigation paths are not created here; the host runs the
                        // "System.Creating" interactive action of MADS:NavigationPath with the
                        // source object, target template and chosen style.
                        string createPath = _vd.MobileHost.Application.GetObject("MADS:NavigationPath").InteractiveActions["System.Creating"];
                        var parameters = new Dictionary<string, object>
                        {
                            { "sourceObjectName", _vd.MobileObject.Name },
                            { "templateKey", _vd.DesignedApplication.GetTemplatePath(loc.ViewSection) },
                            { "viewItemStyle", _navigationPathSubTypeMap[SubTypeSelectedItem] }
                        };

                        await _vd.MobileHost.ExecuteWorkflowAsync(createPath, parameters).ConfigureAwait(false);
                    }
                    else if (itemType == ItemType.Settings)
                    {
                        string newObjectName = await _vd.MobileHost.Task.InputDialogAsync(_vd.MobileHost.Translator["Dialog.NewProperty"],
                            _vd.MobileHost.Translator["!Menu.Add"]);
                        if (!string.IsNullOrEmpty(newObjectName))
                        {
                            // New settings become virtual, non-persistent Text properties of the
                            // designed Settings object; the host's settings data is then
                            // invalidated along with the schema.
                            MobileObject objSettings = _vd.GetDesignedSettingsObject();
                            MobileObjectProperty propSettings = objSettings.GetProperty(newObjectName, false);
                            if (propSettings == null)
                            {
                                propSettings = new MobileObjectProperty
                                {
                                    Name = newObjectName,
                                    Type = MobileObjectType.Text,
                                    IsVirtual = true, IsPersistent = false
                                };
                                objSettings.Properties.Add(propSettings);

                                vi = createViewItem(newObjectName);
                                await AppendToSectionAsync(fe, loc, vi);

                                await _vd.MobileHost.ApplicationService.InvalidateSchemaAsync(objSettings.Name);
                                (await _mh.GetSettingsAsync()).InvalidateSchema();

                                OnSelectedItemTypeChanged();
                                ComboBoxSelectedItem = _addNewPlaceholder;
                            }
                            else
                                await _vd.MobileHost.Task.ShowMessageAsync(_vd.MobileHost.Translator["PropertyAlreadyExists{1}", newObjectName]).ConfigureAwait(false);
                        }
                    }
                    else if (itemType == ItemType.Data)
                    {
                        string newPropertyName = await _vd.MobileHost.Task.InputDialogAsync(_vd.MobileHost.Translator["Dialog.NewProperty"],
                            _vd.MobileHost.Translator["!Menu.Add"]);
                        string name = newPropertyName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Searches only the collection matching the view type. Example: a
                            // filter view asking for "City" that exists only as a regular property
                            // promotes it with MakeFilterProperties instead of creating a new one.
                            var collection = isFilter ? _vd.MobileObject.FilterProperties : _vd.MobileObject.Properties;
                            MobileObjectProperty prop = collection.FirstOrDefault(p => p.Name == name);
                            if (prop == null)
                            {
                                if (isFilter && _vd.MobileObject.GetProperty(name, false) != null)
                                    _vd.MobileObject.MakeFilterProperties(name);
                                else
                                {
                                    prop = new MobileObjectProperty
                                    {
                                        Name = name,
                                        Type = MobileObjectType.Text,
                                        IsVirtual = true, IsPersistent = false
                                    };
                                    collection.Add(prop);
                                }
                                // On a normal view, the newly created property also gets a filter
                                // counterpart when none exists.
                                if (!isFilter && _vd.MobileObject.GetFilterProperty(name) == null)
                                    _vd.MobileObject.MakeFilterProperties(name);

                                vi = createViewItem(name);
                                await AppendToSectionAsync(fe, loc, vi);

                                await _vd.MobileHost.ApplicationService.InvalidateSchemaAsync(_vd.MobileObject.Name);
                                _vd.DataItem.InvalidateSchema();

                                OnSelectedItemTypeChanged();
                                ComboBoxSelectedItem = _addNewPlaceholder;
                            }
                            else
                                await _vd.MobileHost.Task.ShowMessageAsync(_vd.MobileHost.Translator["PropertyAlreadyExists{1}", name]).ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    // Plain pick: the selected name feeds the factory directly, then the combo
                    // advances so repeated adds walk the list.
                    vi = createViewItem(ComboBoxSelectedItem);
                    if (createSection != null)
                    {
                        ViewSection vs = createSection(vi);
                        loc.ViewTab.ViewSections.Insert(loc.ViewTab.ViewSections.IndexOf(loc.ViewSection) + 1, vs);
                        _vd.OnDesignViewChanged(true);
                    }
                    else
                        await AppendToSectionAsync(fe, loc, vi);

                    ProceedComboBox();
                }
            }
            else
            {
                // Text path, used when the combo is hidden; the factory receives TextBoxText,
                // which Image reaches with its text box hidden.
                vi = createViewItem(TextBoxText);
                 if (createSection != null)
                {
                    ViewSection vs = createSection(vi);
                    loc.ViewTab.ViewSections.Insert(loc.ViewTab.ViewSections.IndexOf(loc.ViewSection) + 1, vs);
                    _vd.OnDesignViewChanged(true);
                }
                else
                    await AppendToSectionAsync(fe, loc, vi);
            }
        }

        /// <summary>
        /// Moves to the next entry, wrapping to the first. Example: ["&lt;placeholder&gt;", "A",
        /// "B"] moves "A" to "B", and "B" back to the placeholder. A selection not in the list
        /// gives IndexOf -1 and newIndex 0, which also selects the first entry.
        /// </summary>
        private void ProceedComboBox()
        {
            var newIndex = ComboBoxItems.IndexOf(ComboBoxSelectedItem) + 1;
            if (newIndex > 0 && newIndex < ComboBoxItems.Count)
                ComboBoxSelectedItem = ComboBoxItems[newIndex];
            else
                ComboBoxSelectedItem = ComboBoxItems.First();
        }

        /// <summary>
        /// Builds the control for vi with default layout settings, then adds it to both the model
        /// section and the visible container.
        /// </summary>
        async Task AppendToSectionAsync(View fe, ViewItemLocation loc, ViewItem vi)
        {
            var parent = loc.Grid;
            View child = await loc.Section.BuildViewItemAsync(vi, Client.Views.Common.LayoutSettings.Default, loc, false);

            // fill grid columns with ViewItems from left to right, then go on a next row - display placement differs from order of ViewItem storage in .mad file
            if (parent != null)
            {
                // Designer cells start at row 1, column 1, and anything in row 0 or column 0 is
                // skipped. The scan finds the cell after the furthest occupied one, by greatest
                // row, then greatest column, wrapping to column 1 of the next row at the last
                // column.
                int nextColumn = 1, nextRow = 1;
                int columns = parent.ColumnDefinitions.Count;
                foreach (View vChild in parent.Children)
                {
                    // Uses the last column and row a child covers, so spanning children count by
                    // their far edge.
                    int column = Grid.GetColumn(vChild) + Grid.GetColumnSpan(vChild) - 1;
                    if (column >= 1)
                    {
                        int row = Grid.GetRow(vChild) + Grid.GetRowSpan(vChild) - 1;
                        if (row >= 1)
                        {
                            column++;
                            // Example with 3 column definitions: a child ending at (2,1) gives
                            // column 3, which wraps to (1,2); a child ending at (1,1) gives (2,1).
                            if (column >= columns)
                            {
                                column = 1;
                                row++;
                            }
                            if (nextRow < row)
                            {
                                nextRow = row;
                                nextColumn = column;
                            }
                            else if (nextRow == row && nextColumn < column)
                                nextColumn = column;
                        }
                    }
                }
                Grid.SetColumn(child, nextColumn);
                Grid.SetRow(child, nextRow);
                vi.ViewHints.Add(new GridLayoutHint { Column = nextColumn - 1, Row = nextRow - 1 }); // internal storage index is 0 based

                // Model list and grid children are updated together so the stored items and the
                // drawn controls stay in step.
                loc.ViewSection.ViewItems.Add(vi);
                parent.Children.Add(child);

                // Only a grid bound to ViewBuilderForGridDesigner gets the new cell ensured and
                // the control registered for grid manipulation.
                var bctx = parent.BindingContext as ViewBuilderForGridDesigner;
                if (bctx != null)
                {
                    bctx.EnsureGridIndexes(nextColumn, nextRow);
                    bctx.RegisterForGridManipulation(child, vi);
                }
            }
            else
            {
                // Without a grid, the DesignerItems count is the insert position for both lists,
                // so the new item is placed at the same index in model and screen.
                int index = loc.DesignerItems.Count;
                loc.ViewSection.ViewItems.Insert(index, vi);
                loc.DesignerItems.Insert(index, child);
            }
        }

        #endregion
    }
}
