/*
 * Wraps one data item, item reference or pivot table line for display in object lists and
 * drill-down trees. Selection mirrors the owning ObjectListViewModel: user changes go to the
 * list's selected set, and a weakly held subscription to its selection-changed stream re-resolves
 * each item's own flag. Tree state is kept per item through Parent, IsExpanded and Children.
 * Expanding an item loads its children from the data service and refreshes visibility across the
 * loaded subtree.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using TimeZoneConverter;
using Evdanex.AppStudio.Extensions;
using ZXing;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Extensions;
using System.Runtime.CompilerServices;
using static Evdanex.AppStudio.Runtime.MobileHost;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public class ItemViewModel : ViewModelBase
    {
        public object Item { get; }
        public bool? Online { get; }
        protected ObjectListViewModel ObjectListViewModel { get; }
        /// <summary>
        /// The host comes from the list view model first, then from the item itself, and for a
        /// pivot table line from the first item of its first cell.
        /// </summary>
        public MobileHost MobileHost => ObjectListViewModel?.MobileHost ?? (Item as DataItem)?.MobileHost ?? (Item as DataItemReference)?.MobileHost ?? ((Item as Evdanex.AppStudio.Client.Views.Common.PivotTable.TableLine)?.Cells.First().Items.First() as DataItem)?.MobileHost;

        private readonly ViewItemData _vid;

        bool _isSelected = false;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                SetIsSelected(value, user: true);
            }
        }

        /// <summary>
        /// A user change only updates the list's selection. A DataItem is added directly, but to
        /// remove one, a temporary DataItemReference is created and disposed afterwards. The local
        /// flag and its notification are written only on the non-user path, and exceptions are
        /// discarded.
        /// </summary>
        internal async void SetIsSelected(bool value, bool user)
        {
            try
            {
                if (value == _isSelected)
                    return;
                if (user)
                {
                    if (value)
                    {
                        if (Item is DataItemReference irr)
                            await ObjectListViewModel.SelectedItemsAddAsync(irr);
                        else if (Item is DataItem dri)
                            await ObjectListViewModel.SelectedItemsAddAsync(dri);
                    }
                    else
                    {
                        if (Item is DataItemReference irr)
                            ObjectListViewModel.SelectedItemsRemove(irr);
                        else if (Item is DataItem dri)
                            using (var dri0 = await DataItemReference.CreateAsync(dri))
                                ObjectListViewModel.SelectedItemsRemove(dri0);
                    }
                }
                // nie przechwytuje NotifyPropertyChanged
                else
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
            catch { }
        }

        private void ResolveIsSelected() {
            ObjectListViewModel.ResolveIsSelected(this);
        }

        bool _isExpandable = true;

        /// <summary>
        /// Only DataItem, DataItemReference and pivot table line items are accepted; anything else
        /// throws. A negative drill-down level is treated as 0.
        /// </summary>
        public ItemViewModel(object item, ViewItemData vid = null, ObjectListViewModel olvm = null, bool? online = null, ItemViewModel parent = null, int drillDownExpandedLevel = 0)
        {
            _vid = vid;
            Online = online;
            if (item is DataItem || item is DataItemReference || item is Evdanex.AppStudio.Client.Views.Common.PivotTable.TableLine)
                Item = item;
            else
                throw new InvalidOperationException("Wrong type. DataItem or DataItemReference expected.");
            Parent = parent;
            if (drillDownExpandedLevel < 0) drillDownExpandedLevel = 0;
            _drillDownExpandedLevel = drillDownExpandedLevel;
            ObjectListViewModel = olvm;
            if (ObjectListViewModel != null)
            {
                // The callback holds only a weak reference, so the subscription does not keep the
                // item alive. Once the item has been collected, the callback does nothing.
                var thisWeak = new WeakReference<ItemViewModel>(this);
                ObjectListViewModel.WhenSelectionChanged.Subscribe(o =>
                   {
                       if (thisWeak.TryGetTarget(out ItemViewModel vm))
                           vm.ResolveIsSelected();
                   }).Stick(this);
                ResolveIsSelected(); // raz zrób na start
            }
            // A positive level expands the item, and its children are created with the level minus
            // one. For example, level 2 expands the item and its children, while the grandchildren
            // get level 0 and stay collapsed.
            if (drillDownExpandedLevel > 0)
                IsExpanded = true;
        }

        /// <summary>
        /// Returns null for null input and returns an existing ItemViewModel unchanged. The object
        /// initializer runs after the constructor, so isSelected overwrites the flag set during
        /// construction without raising a notification. Online is always null here.
        /// </summary>
        public static ItemViewModel Create(object item, ViewItemData vid = null, MobileHost mh = null, ObjectListViewModel olvm = null,
            ItemViewModel parent = null, int drillDownExpandedLevel = 0, bool isSelected = false)
        {
            if (item == null)
                return null;
            if (item is ItemViewModel ivm)
                return ivm;
            else
                return new ItemViewModel(item, vid, olvm, null, parent, drillDownExpandedLevel)
                { _isSelected = isSelected };
        }

        /// <summary>
        /// The object name comes from a reference's key, a data item, or the first item of a pivot
        /// line's first cell. Without view data, a name or a template, the view is left as it is.
        /// </summary>
        internal void ConfigureView(Client.Views.DynamicView vb)
        {
            if (this._vid == null)
                return;
            var on = (this.Item as DataItemReference)?.Key?.ObjectName ?? (this.Item as DataItem)?.ObjectName ??
                (this.Item as Client.Views.Common.PivotTable.TableLine)?.Cells.First().Items.First().ObjectName;
            if (on == null)
                return;
            var ds = _vid.GetDataTemplate(on);
            if (ds == null)
                return;

            vb.ViewType = ds.ViewType;
            vb.ViewName = ds.ViewName;
        }

        public ItemViewModel Parent { get; }

        /// <summary>
        /// A null Parent gives null plus one, which falls back to 0, so a root's child is at level
        /// 1.
        /// </summary>
        public int TreeLevel => Parent?.TreeLevel + 1 ?? 0;

        bool _isExpanded = false;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // The change is raised first, then descendants re-evaluate IsVisible, and only an
            // expansion triggers the children load.
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged();
                OnChildrenIsVisibleChange();
                if (value)
                    LoadChildren();
            }
        }

        /// <summary>
        /// An item is visible only when every ancestor is both expanded and visible; a root is
        /// always visible.
        /// </summary>
        public bool IsVisible => Parent == null || (Parent.IsVisible && Parent.IsExpanded);

        private void OnIsVisibleChange()
        {
            OnPropertyChanged(nameof(IsVisible));
        }

        /// <summary>
        /// Recurses through the whole loaded subtree, because a descendant's visibility depends on
        /// every ancestor, not just its direct parent.
        /// </summary>
        private void OnChildrenIsVisibleChange()
        {
            if (_children == null)
                return;
            foreach (var v in _children)
            {
                // powiadom children
                v.OnIsVisibleChange();
                v.OnChildrenIsVisibleChange();
            }
        }

        List<ItemViewModel> _children;
        public List<ItemViewModel> Children
        {
            get
            {
                return _children;
            }
            private set
            {
                if (_children == value)
                    return;
                _children = value;
                OnPropertyChanged();
            }
        }

        int _drillDownExpandedLevel = 0;
        bool _loadingChildren = false;
        /// <summary>
        /// Does nothing when children are already present. For a non-DataItem, the exception lands
        /// in the catch and is shown through the host. Children get this item as parent and a
        /// drill-down level reduced by one, and IsExpandable becomes false when none come back.
        /// </summary>
        async void LoadChildren()
        {
            if (_loadingChildren || _children != null)
                return;
            try
            {
                var di = Item as DataItem;
                if (di == null)
                    throw new NullReferenceException("Item is null or is not DataItem");
                // Items with this object name are marked not expandable and no request is made.
                if (di.ObjectName == "System.Item.Loading")
                {
                    IsExpandable = false;
                    return;
                }
                var npname = ObjectListViewModel.SelectedObject.NavigationPath.DrillDownNavigationPath; // jeśli z drilla, to foldery, jeśli nie (albo null) to gałąź/drzewo MobileObject
                var ItemsOnly = false; // czy wszystkie DataItem, albo DataItemReference - typowo wszystkie te same choć nie wiadomo czy compiler wykryje IEmun<DI> & IEmun<DIR> :)
                var children = (await MobileHost.Data.GetChildrenAsync(di, di.MobileObject.GetNavigationPath(npname), null, Online, -1, ItemsOnly)).ToList().Select(item =>
                // tworzenie właściwych viewmodeli na zbiorze pobranych obiektów (ile było takich obiektów)
                ItemViewModel.Create(item, null, null, ObjectListViewModel, this, _drillDownExpandedLevel - 1)
                ).ToList();

                Children = children;
                IsExpandable = children.Count > 0;
            }
            catch (Exception ex)
            {
                _loadingChildren = false;
                MobileHost.Task.ShowException(ex);
            }
        }

        /// <summary>
        /// Asks only for the child count, without loading children. On any exception, IsExpandable
        /// keeps its previous value.
        /// </summary>
        public async void CheckIsExpandable()
        {
            try
            {
                var di = Item as DataItem;
                if (di == null || di.ObjectName == "System.Item.Loading")
                {
                    IsExpandable = false;
                    return;
                }
                var npname = ObjectListViewModel.SelectedObject.NavigationPath.DrillDownNavigationPath; // jeśli z drilla, to foldery, jeśli nie (albo null) to gałąź/drzewo MobileObject
                var chc = await MobileHost.Data.GetChildrenCountAsync((DataItem)Item, di.MobileObject.GetNavigationPath(npname), null, Online);
                IsExpandable = chc > 0;
            }
            catch { }
        }

        /// <summary>
        /// Starts true, so an item shows as expandable until a load or count finds no children.
        /// </summary>
        public bool IsExpandable
        {
            get { return _isExpandable; }
            set
            {
                if (_isExpandable == value)
                    return;
                _isExpandable = value;
                OnPropertyChanged();
            }
        }
    }
}
