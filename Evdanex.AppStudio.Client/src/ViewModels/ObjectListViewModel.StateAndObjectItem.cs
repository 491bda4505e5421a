/*
 * Builds lists of selectable objects from a reference property, captures and restores a list's
 * state, and works out which item view models show as selected; the nested ObjectItem holds one
 * object's views, filter, criteria, sort orders and parameters and decides how that object
 * reloads. CreateSelectableAsync adds one entry per usable referenced object and then fills
 * SelectedItems. GetStateAsync first awaits the callbacks added through RegisterOnGetState and
 * then takes a snapshot, which GetSerializedStateAsync turns into Base64. The two restore methods
 * take a semaphore one at a time and raise setSerializedState_Busy while they run, and
 * ObjectItem.DoReload returns early while that flag is set. ResolveIsSelected queues item view
 * models, and ResolveIsSelectedViewItemModelsAsync drains that queue and sets each item's
 * selection mark. An ObjectItem must have ConfigureAsync or ConfigureDefault called before
 * anything reads Views or SelectedView.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.ViewModels
{
   public partial class ObjectListViewModel : ViewModelBase, IDisposable, IObjectListViewModel
   {
      private static readonly Logger Log = LogManager.GetLogger("ObjectListViewModel");

      /// <summary>
      /// Each referenced object is added only when it is selectable and its query resolves to
      /// something other than null. Objects with a navigation path are added relative to the data
      /// item, and all others are added by object name with the query's criteria and Distinct
      /// columns. The initial selection comes from the property's current references.
      /// </summary>
      public static async Task<ObjectListViewModel> CreateSelectableAsync(DataItemProperty dip, Filter criteria = null, ViewItemData vid = null, Dictionary<string, string> baseParams = null, bool isInteractive = false)
      {
         var refInfo = dip.Metadata.ReferenceInfo;
         var di = dip.DataItem;
         var mh = di.MobileHost;
         var olvm = new ObjectListViewModel(mh)
         {
            ShowSelected = refInfo.ShowSelected,
            IsSelectable = true,
            IsMultiSelect = refInfo.IsMultiSelect,
            IsSearchVisible = true,
            tidHeader = refInfo.tidHeader,
            SelectFromCache = refInfo.SelectFromCache,
            ViewItem = vid
         };
         // A data item whose Id is 0 is not used as ViewParent, because GetStateAsync throws
         // "ViewParent not registered" for a view parent with Id 0 unless it is a filter item.
         if (!mh.IsDesigner && di.Id != 0)
            olvm.ViewParent = di;

         foreach (var rObj in refInfo.ReferencedObjects)
         {
            if (!rObj.IsSelectable)
               continue;

            var mq = await rObj.GetQueryAsync(di, criteria, false, null).ConfigureAwait(false);
            if (mq == null)
               continue;

            // Parameters are parsed for each object separately, and the caller's baseParams are
            // passed into that parse.
            var parameters = await MobileParametersSettings.ParseParametersAsync(di, rObj, baseParams, null).ConfigureAwait(false);
            if (rObj.NavigationPath != null)
            {
               var np = di.MobileObject.GetNavigationPath(rObj.NavigationPath);
               await olvm.AddAsync(np, di, parameters).ConfigureAwait(false);
            }
            else
            {
               var obj = mh.Application.GetObject(rObj.ObjectName, false);
               await olvm.AddAsync(obj, mq.Criteria, null, false, parameters, rObj, mq.Distinct).ConfigureAwait(false);
            }
         }

         if (isInteractive)
         {
            // In interactive mode an observer keeps SelectedItems matched to the property's
            // references as they change, and the observer is attached to the new list through
            // Sticker.Stick.
            Sticker.Stick(ClassExtensions.RegisterCollectionObserver<DataItemReference>(dip.GetReferencesAsObservable(), olvm.SelectedItems, true, true, null), olvm, false);
         }
         else
         {
            // In non-interactive mode the references are copied once, and a null result leaves the
            // selection empty.
            var references = await dip.GetSafeReferencesAsync(false).ConfigureAwait(false);
            if (references != null)
            {
               foreach (var r in references)
                  olvm.SelectedItems.Add(r);
            }
         }
         return olvm;
      }

      public string SelectedItemsMessage
      {
         get
         {
            // When the backing field is null, bindings read an empty string.
            return _selectedItemsMessage ?? "";
         }
         set
         {
            // An unchanged value returns before PropertyChanged, so an assignment that changes
            // nothing does not notify.
            if (_selectedItemsMessage == value)
               return;
            _selectedItemsMessage = value;
            OnPropertyChanged(nameof(SelectedItemsMessage));
         }
      }

      public List<MultipleActionItem> SelectedItemsActions
      {
         get
         {
            return _selectedItemsActions;
         }
         set
         {
            if (_selectedItemsActions == value)
               return;
            _selectedItemsActions = value;
            OnPropertyChanged(nameof(SelectedItemsActions));
         }
      }

      public ScheduleStateData ScheduleState { get; set; }

      /// <summary>
      /// The callback is added under a lock on the list. GetStateAsync awaits every registered
      /// callback in the order they were added before it reads any state, so a callback can push
      /// pending values into the list first.
      /// </summary>
      public IDisposable RegisterOnGetState(Func<Task> funcAsync)
      {
         lock (listOnGetStateAsync)
         {
            listOnGetStateAsync.Add(funcAsync);
         }
         return new Registration(this, funcAsync);
      }

      /// <summary>
      /// Returns null when the list has no objects. Otherwise it snapshots the flags, the
      /// selection, the current filter and the data loader into a SerializedStateData.
      /// </summary>
      public async Task<SerializedStateData> GetStateAsync()
      {
         if (Objects.Count == 0)
            return null;

         foreach (var func in listOnGetStateAsync)
            await func().ConfigureAwait(false);

         // A parentId of 0 means there is no Parent. A Parent that exists but has Id 0 causes an
         // exception, because it could not be found again on restore.
         int parentId = 0;
         if (Parent != null)
         {
            parentId = Parent.Id;
            if (parentId == 0)
               throw new InvalidOperationException("Parent not registered");
         }

         int viewParentId = 0;
         if (ViewParent != null)
         {
            viewParentId = ViewParent.Id;
            if (viewParentId == 0 && !ViewParent.IsFilterItem)
               throw new InvalidOperationException("ViewParent not registered");
         }

         // Internal items are left out, and each ObjectItem starts as internal. All the Object*
         // arrays and ListViewsCollectionPaths are built from this same list, so index i refers to
         // the same object in each of them.
         var objsToSerialize = Objects.Where(i => !i.IsInternal).ToList();
         var filter = SelectedObject.Filter;
         // ObjectNames holds navigation path names when there is a parent and mobile object names
         // when there is not. For example, with parentId 7 the entry is i.NavigationPath.Name.
         var ssd = new SerializedStateData
         {
            ParentId = parentId,
            ViewParentId = viewParentId,
            IsSearchVisible = IsSearchVisible,
            IsFilterExpanded = IsFilterExpanded,
            IsFilterStacked = IsFilterStacked,
            IsManualLoading = IsManualLoading,
            SourceContext = SourceContext,
            tidHeader = tidHeader,
            SelectFromCache = SelectFromCache,
            QuickFindCriteria = QuickFindCriteria,
            SelectedItems = SelectedItems.Select(r => DataItemReferenceContract.Create(r)).ToArray(),
            IsSelectable = IsSelectable,
            ShowSelected = ShowSelected,
            IsMultiSelect = IsMultiSelect,
            ObjectNames = objsToSerialize.Select(i => parentId != 0 ? i.NavigationPath.Name : i.MobileObject.Name).ToArray(),
            ObjectParameters = objsToSerialize.Select(i => i.Parameters).ToArray(),
            ObjectCriteria = objsToSerialize.Select(i => i.Criteria).ToArray(),
            ObjectOrders = objsToSerialize.Select(i => i.CustomOrders).ToArray(),
            IsHeaderVisible = IsHeaderVisible,
            IsReloadVisible = IsReloadVisible,
            IsAddVisible = IsAddVisible,
            ViewItemPath = MobileHost.Application.GetTemplatePath(ViewItem),
            InlineCreatingItemId = InlineCreatingItem?.Id ?? 0,
            CreatingItemId = CreatingItemId,
            ScheduleState = ScheduleState
         };
         // The filter Id and its JSON are written only when the selected object has a filter item.
         if (filter != null)
         {
            ssd.FilterId = filter.Id;
            ssd.FilterJson = await filter.ToJsonAsync(true, false).ConfigureAwait(false);
         }
         ssd.ListViewsCollectionPaths = objsToSerialize.Select(i => MobileHost.Application.GetTemplatePath(i.ListViewsCollection)).ToArray();
         if (SelectedObject.MobileObject != null)
            ssd.ObjectName = SelectedObject.MobileObject.Name;
         if (SelectedObject.SelectedView != null && SelectedObject.SelectedView.View != null)
            ssd.ViewName = SelectedObject.SelectedView.View.Name;

         var loader = CurrentDataLoader;
         // Loader state is included only when a loader exists and SerializeDataLoader is true.
         if (loader != null && SerializeDataLoader)
            ssd.DataLoaderState = await loader.GetStateAsync().ConfigureAwait(false);
         return ssd;
      }

      /// <summary>
      /// Returns null when GetStateAsync has nothing to save. Otherwise the state is serialized to
      /// Base64 through DataCryptor.
      /// </summary>
      public async Task<string> GetSerializedStateAsync()
      {
         var ssd = await GetStateAsync().ConfigureAwait(false);
         if (ssd == null)
            return null;
         return await DataCryptor.SerializeToBase64Async(ssd, null, false).ConfigureAwait(false);
      }

      /// <summary>
      /// The semaphore lets only one restore run at a time. The busy flag stays set for the whole
      /// restore, so ObjectItem.DoReload ignores reload requests it triggers. The finally block
      /// clears the flag and releases the semaphore even when the restore throws.
      /// </summary>
      public async Task SetStateAsync(SerializedStateData ssd)
      {
         if (ssd == null)
            return;

         await setSerializedState_Lock.WaitAsync().ConfigureAwait(false);
         try
         {
            setSerializedState_Busy = true;
            await FromListStateAsync(ssd).ConfigureAwait(false);
         }
         finally
         {
            setSerializedState_Busy = false;
            setSerializedState_Lock.Release();
         }
      }

      /// <summary>
      /// Works like SetStateAsync but starts from a string, and a failed deserialization still
      /// clears the busy flag and releases the semaphore.
      /// </summary>
      public async Task SetSerializedStateAsync(string data)
      {
         if (data == null)
            return;

         await setSerializedState_Lock.WaitAsync().ConfigureAwait(false);
         try
         {
            setSerializedState_Busy = true;
            var ssd = await DataCryptor.DeserializeAsync<SerializedStateData>(data, null).ConfigureAwait(false);
            await FromListStateAsync(ssd).ConfigureAwait(false);
         }
         finally
         {
            setSerializedState_Busy = false;
            setSerializedState_Lock.Release();
         }
      }

      /// <summary>
      /// Queues an item view model for its selection mark to be resolved, and duplicates are
      /// dropped under the lock. The actual work is then requested through _dtaResolveIsSelected.
      /// </summary>
      internal void ResolveIsSelected(ItemViewModel ivm)
      {
         lock (_queueResolveIsSelectedItems)
         {
            if (_queueResolveIsSelectedItems.Contains(ivm))
               return;
            _queueResolveIsSelectedItems.Add(ivm);
         }
         _dtaResolveIsSelected.Execute(false);
      }

      /// <summary>
      /// Copies the queue and clears it under the lock, so new requests can queue while this pass
      /// awaits. Each queued item ends with exactly one call to SetIsSelected.
      /// </summary>
      private async Task ResolveIsSelectedViewItemModelsAsync()
      {
         List<ItemViewModel> listNotSelected;
         lock (_queueResolveIsSelectedItems)
         {
            listNotSelected = new List<ItemViewModel>(_queueResolveIsSelectedItems);
            _queueResolveIsSelectedItems.Clear();
         }

         var listSelected = new List<ItemViewModel>();
         // The selection is copied to a list, so the matching below works on a fixed set even
         // across awaits.
         var selected = SelectedItems.ToList();
         if (selected.Count > 0)
         {
            // The loop runs backwards because matches are removed with RemoveAt(i), and removing
            // at i does not move the lower indexes that are still to be visited.
            for (int i = listNotSelected.Count - 1; i >= 0; i--)
            {
               var ivm = listNotSelected[i];
               var item = ivm.Item;
               if (item is DataItemReference dir)
               {
                  if (selected.Any(s => s.Equals(dir)))
                  {
                     listNotSelected.RemoveAt(i);
                     listSelected.Add(ivm);
                  }
               }
               else if (item is DataItem di)
               {
                  DataItemReference dirLocal = null;
                  try
                  {
                     foreach (var dirSelected in selected)
                     {
                        bool isMatch;
                        // A selected reference with a nonzero ItemId is matched by Id alone. For
                        // example, ItemId 42 matches a data item with Id 42 and creates nothing.
                        // Otherwise a temporary reference is built from the data item, once per
                        // item, and compared with Equals.
                        if (dirSelected.ItemId != 0)
                        {
                           isMatch = di.Id == dirSelected.ItemId;
                        }
                        else
                        {
                           if (dirLocal == null)
                              dirLocal = await DataItemReference.CreateAsync(di);
                           isMatch = dirSelected.Equals(dirLocal);
                        }

                        if (isMatch)
                        {
                           listNotSelected.RemoveAt(i);
                           listSelected.Add(ivm);
                           break;
                        }
                     }
                  }
                  finally
                  {
                     // The temporary reference belongs to this loop and is disposed whether
                     // matching succeeds or throws.
                     dirLocal?.Dispose();
                  }
               }
            }
         }

         // When nothing is selected, every queued item falls through to here and is marked not
         // selected.
         foreach (var ivm in listNotSelected)
            ivm.SetIsSelected(false, false);
         foreach (var ivm in listSelected)
            ivm.SetIsSelected(true, false);
      }

      #region HandledEventArgs class
      /// <summary>
      /// Event arguments whose Handled flag lets a handler report that it has taken care of the
      /// event.
      /// </summary>
      public class HandledEventArgs : EventArgs
      {
         public bool Handled { get; set; }
      }
      #endregion

      #region ObjectItem class - Internal
      [DataContract]
      public partial class ObjectItem : ViewModelBase, IDisposable, IObjectItemViewModel
      {
         /// <summary>
         /// Collects the item's subscriptions so that Dispose releases them together.
         /// </summary>
         private readonly CompositeDisposable _cd = new CompositeDisposable();
         public MobileHost MobileHost { get; }
         public ObjectListViewModel ObjectList { get; }

         private IEnumerable<ObjectViewItem> _views;
         private ObjectViewItem _selectedView;
         internal bool NewParameters;

         /// <summary>
         /// New items start as internal, so GetStateAsync leaves them out until IsInternal is
         /// cleared. By default any filter change reloads the whole owning list.
         /// </summary>
         public ObjectItem(ObjectListViewModel objectList)
         {
            IsInternal = true;
            ObjectList = objectList;
            MobileHost = ObjectList.MobileHost;
            FilterPropertyChangedAction = (s) => ObjectList.DoReload();
         }

         public MobileObject MobileObject { get; set; }

         public bool IsInternal { get; set; }

         /// <summary>
         /// Throws until ConfigureAsync or ConfigureDefault has filled the view list.
         /// </summary>
         public IEnumerable<ObjectViewItem> Views
         {
            get { if (_views == null) throw new InvalidOperationException("ConfigureAsync/ConfigureDefault was not called"); return _views; }
         }

         /// <summary>
         /// Does nothing if views already exist. Otherwise it creates a single default entry with a
         /// null View, so SelectedView can always resolve to something.
         /// </summary>
         public void ConfigureDefault()
         {
            if (_views != null) return;
            _views = new[] { new ObjectViewItem { View = null, ObjectData = this, IsDefault = true } };
         }

         /// <summary>
         /// Views come first from ListViewsCollection. The MobileObject's own views are used only
         /// when there is no navigation path, or when both Criteria and VolatileCriteria are null,
         /// because &amp;&amp; binds tighter than ||. A single default entry is the last resort.
         /// Preview mode skips setting up the filter.
         /// </summary>
         public async Task ConfigureAsync(bool isPreview)
         {
            var list = await GetViewsAsync(ListViewsCollection).ConfigureAwait(false);
            _views = list;
            if (_views == null)
            {
               if (NavigationPath == null || Criteria == null && VolatileCriteria == null)
               {
                  list = await GetViewsAsync(MobileObject).ConfigureAwait(false);
                  _views = list;
               }
               if (_views == null)
                  ConfigureDefault();
            }
            if (!isPreview)
               await ConfigureFilterAsync(MobileObject).ConfigureAwait(false);
         }

         /// <summary>
         /// Returns null for a missing or empty collection, and also when the current user is
         /// allowed none of its views, so the caller falls back to the next source. Permission is
         /// checked against Parent, or against ViewParent when Parent is null.
         /// </summary>
         private async Task<List<ObjectViewItem>> GetViewsAsync(IListViewsCollection lvc)
         {
            if (lvc == null || lvc.ListViews.Count == 0)
               return null;

            var host = ObjectList.MobileHost;
            var lvDef = lvc.GetDefaultListView(host.Application);
            var cu = host.CurrentUser;
            var result = new List<ObjectViewItem>();
            foreach (var v in lvc.ListViews)
            {
               var isAllowed = await v.GetIsAllowedAsync(cu, ObjectList.Parent ?? ObjectList.ViewParent).ConfigureAwait(false);
               if (isAllowed)
                  result.Add(new ObjectViewItem { View = v, ObjectData = this, IsDefault = v == lvDef });
            }
            return result.Count == 0 ? null : result;
         }

         [DataMember]
         public ObjectViewItem SelectedView
         {
            get
            {
               // The first read picks the default view, or else the first view.
               // SetSelectedViewAsync assigns _selectedView before its first await, so the field
               // is normally set by the time it is returned.
               if (_selectedView == null)
                  SetSelectedView(Views.FirstOrDefault(v => v.IsDefault) ?? Views.FirstOrDefault(), true);
               return _selectedView;
            }
            set
            {
               SetSelectedView(value);
            }
         }

         /// <summary>
         /// The property setter cannot await, so this wrapper starts the selection and catches and
         /// discards any exception from it.
         /// </summary>
         private async void SetSelectedView(ObjectViewItem value, bool useParametersCache = false)
         {
            try
            {
               await SetSelectedViewAsync(value, useParametersCache).ConfigureAwait(false);
            }
            catch
            {
            }
         }

         /// <summary>
         /// Picking the current view again does nothing. While inline creating is active the change
         /// is refused, but PropertyChanged is still raised so bindings read the unchanged value
         /// again. Only views contained in Views are accepted, and changing away from an existing
         /// view clears the list's not-selectable selection.
         /// </summary>
         internal async Task SetSelectedViewAsync(ObjectViewItem value, bool useParametersCache = false)
         {
            if (_selectedView == value)
               return;

            if (ObjectList.IsInlineCreatingActive)
            {
               OnPropertyChanged(nameof(SelectedView));
               return;
            }

            var v = Views.FirstOrDefault(vi => vi == value);
            if (v != null)
            {
               if (_selectedView != null)
                  ObjectList.ClearNotSelectableSelection();
               _selectedView = value;
               if (!ObjectList.IsPreview)
                  await RefreshParametersAsync(value, useParametersCache).ConfigureAwait(false);
            }
         }

         #region IFilterBar

         /// <summary>
         /// Raises change notifications for the properties derived from the selected view, then
         /// asks the owning list to do the same.
         /// </summary>
         void Invalidate_IsValidForQuickFind()
         {
            OnPropertyChanged(nameof(IsValidForQuickFind));
            OnPropertyChanged(nameof(FilterViewName));
            OnPropertyChanged(nameof(IsFilterVisible));
            ObjectList.Invalidate_IsValidForQuickFind();
         }

         public bool IsValidForQuickFind
         {
            get
            {
               return SelectedView?.View?.IsValidForQuickFind == true;
            }
         }

         public string FilterViewName
         {
            get
            {
               return SelectedView?.View?.FilterViewName;
            }
         }

         /// <summary>
         /// True only when a basic filter exists and the selected view is a MobileObjectListView
         /// that makes its filter visible.
         /// </summary>
         public bool IsFilterVisible
         {
            get
            {
               if (HasBasicFilter && SelectedView?.View is MobileObjectListView v)
                  return v.IsFilterVisible;
               return false;
            }
         }

         public string ViewName
         {
            get
            {
               return SelectedView?.View?.ViewName;
            }
         }

         [DataMember]
         public Filter Criteria
         {
            get
            {
               return _criteria;
            }
            set
            {
               // Notifies only on a real change of reference.
               if (_criteria != value)
               {
                  _criteria = value;
                  OnPropertyChanged(nameof(Criteria));
               }
            }
         }

         public Filter VolatileCriteria { get; set; }

         public string DisplayName
         {
            // The display name is looked up through the host's translator using tidDisplayName.
            get { return MobileHost.Translator[tidDisplayName]; }
         }

         [DataMember]
         public string tidDisplayName { get; set; }

         public Func<Task> ReloadAsync { get; set; }

         void IObjectItemViewModel.DoReload()
         {
            DoReload();
         }

         /// <summary>
         /// While loading is frozen, the list records that a load was requested and returns. While
         /// a restore is running, the request is dropped. With showParametersDialog and a view that
         /// has parameters, _selectedView is cleared so that SetSelectedViewAsync does not return
         /// early, and the same view is selected again to refresh its parameters. A custom
         /// ReloadAsync runs only when the find criteria length is valid. Without one, the list's
         /// LoadData runs. Exceptions are shown through the host.
         /// </summary>
         internal async void DoReload(bool showParametersDialog = false)
         {
            if (ObjectList._isLoadDataFrozen)
            {
               ObjectList._wasLoadFirstPageWhenFrozen = true;
               return;
            }

            if (ObjectList.setSerializedState_Busy)
               return;

            try
            {
               var sv = _selectedView;
               if (showParametersDialog && sv?.Parameters != null)
               {
                  _selectedView = null;
                  await SetSelectedViewAsync(sv);
                  return;
               }
               var rl = ReloadAsync;
               if (rl != null)
               {
                  if (ObjectList.CalcIsFindCriteriaLengthValid())
                  {
                     await rl();
                     return;
                  }
               }
               else
                  ObjectList.LoadData();
            }
            catch (Exception ex)
            {
               MobileHost.Task.ShowException(ex);
            }
         }

         [DataMember]
         public List<ViewOrder> CustomOrders
         {
            get
            {
               // On first read an empty list is created and stored through LazyInitializer.
               return LazyInitializer.EnsureInitialized(ref _customOrders, () => new List<ViewOrder>());
            }
            set
            {
               // Null and the same reference are ignored. Any other list updates HasCustomOrders
               // and reloads at once.
               if (_customOrders != value && value != null)
               {
                  _customOrders = value;
                  HasCustomOrders = value.Count > 0;
                  DoReload();
               }
            }
         }

         public bool HasCustomOrders
         {
            get
            {
               return _hasCustomOrders;
            }

            set
            {
               if (_hasCustomOrders == value)
                  return;
               _hasCustomOrders = value;
               OnPropertyChanged(nameof(HasCustomOrders));
            }
         }

         [DataMember]
         public DataItem Filter
         {
            get
            {
               return _filter;
            }
            set
            {
               if (_filter == value)
                  return;
               _filter = value;
               OnPropertyChanged(nameof(Filter));
            }
         }

         [DataMember]
         public bool HasBasicFilter { get; set; }

         [DataMember]
         public bool HasAdvancedFilter { get; set; }

         /// <summary>
         /// Sets the filter flags from the object's filter views and returns without a filter item
         /// when neither view exists. Changes to the filter's indexer properties go to a
         /// DelayedTaskAggregator created with a 1000 ms delay, whose callback recalculates undo
         /// state and then calls FilterPropertyChangedAction. The old subscription is disposed
         /// first, so only one subscription is active at a time.
         /// </summary>
         private async Task ConfigureFilterAsync(MobileObject obj)
         {
            HasBasicFilter = obj.GetView(MobileObjectViewType.Filter) != null;
            HasAdvancedFilter = obj.GetView(MobileObjectViewType.AdvancedFilter) != null;
            if (!HasBasicFilter && !HasAdvancedFilter)
               return;

            _filterChanged = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(1000), async () => { await Filter.FilterCalcCanUndoAsync().ConfigureAwait(false); FilterPropertyChangedAction(this); });
            var item = await obj.CreateFilterItemAsync(MobileHost).ConfigureAwait(false);
            Filter = item;
            if (_dispFilter != null)
            {
               _dispFilter.Dispose();
               _dispFilter = null;
            }
            _dispFilter = Filter.SubscribeToIndexerPropertyChanged(() => { _filterChanged.Execute(false); });
            await Filter.BeginEditAsync(false).ConfigureAwait(false);
         }

         public Action<ObjectItem> FilterPropertyChangedAction;
         #endregion

         public IList Items
         {
            get; set;
         }

         public NavigationPath NavigationPath
         {
            get; set;
         }

         private Dictionary<string, string> _parameters;

         /// <summary>
         /// The selected view's parameters take precedence over the dictionary set here. A new
         /// dictionary triggers a reload only once a data loader exists.
         /// </summary>
         public Dictionary<string, string> Parameters
         {
            get
            {
               return SelectedView?.Parameters ?? _parameters;
            }
            set
            {
               if (_parameters == value)
                  return;
               if (_parameters != null)
               {
                  if (_parameters.DataEquals(value))
                  {
                     if (value == null)
                        return;
                  }
               }
               _parameters = value;
               if (ObjectList.CurrentDataLoader != null)
                  DoReload();
            }
         }

         public IListViewsCollection ListViewsCollection
         {
            get;

            internal set;
         }

         private bool _registeredSettingsChanged;

         public string[] Distinct
         {
            get; set;
         }


         private Filter _criteria;
         private List<ViewOrder> _customOrders;
         private bool _hasCustomOrders;
         private DataItem _filter;
         private DelayedTaskAggregator _filterChanged;
         private IDisposable _dispFilter;

         private bool _isDisposed;

         /// <summary>
         /// Dispose runs only once. The filter item is disposed only when its Id is 0, and a filter
         /// item with a nonzero Id is left alone, though this item lets go of it either way.
         /// </summary>
         public void Dispose()
         {
            if (_isDisposed)
               return;
            _isDisposed = true;

            _cd.Dispose();

            ReloadAsync = null;

            _dispFilter?.Dispose();
            _dispFilter = null;
            _filterChanged?.Dispose();
            var item = Filter;
            if (item != null)
            {
               if (item.Id == 0)
                  item.Dispose();
               _filter = null;
            }
         }

         /// <summary>
         /// Counts all rows of the view's query with this item's parameters. When SelectFromCache
         /// is true, false is passed for the cache argument, and otherwise null. The contract
         /// carries the query's final object name.
         /// </summary>
         public async Task<int> GetViewTotalCountAsync(ObjectViewItem v)
         {
            var q = v.GetQuery(false, true);
            return await ObjectList.MobileHost.Data.GetAllDataCountAsync(q,
               Parameters,
               ObjectList.SelectFromCache == true ? (bool?)false : null,
               null, new DataItemContract { ObjectName = q.FinalObjectName }).ConfigureAwait(false);
         }
      }
      #endregion
   }
}
