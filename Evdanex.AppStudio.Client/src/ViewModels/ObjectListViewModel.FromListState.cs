/*
 * Rebuilds a list view model's state from a SerializedStateData snapshot. Flags and the view item
 * are copied first, then the parent items are loaded and one ObjectItem is added for each saved
 * object name. After that the selected object, the selected view, the inline-creating item, the
 * selection and the filter are restored. If saved data-loader state survives all of this, a new
 * DataLoader is rebuilt from it, and the selection is kept at its old position when the selected
 * item is gone. The first required data item that cannot be loaded ends the restore early, keeping
 * whatever has already been set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;

using Xamarin.Forms;

#pragma warning disable CA1001

namespace Evdanex.AppStudio.Client.ViewModels
{
    public partial class ObjectListViewModel : ViewModelBase, IDisposable, IObjectListViewModel
    {
        async public Task FromListStateAsync(SerializedStateData ssd)
        {
            this.ScheduleState = ssd.ScheduleState;
            this.IsHeaderVisible = ssd.IsHeaderVisible;
            this.IsReloadVisible = ssd.IsReloadVisible;
            this.IsAddVisible = ssd.IsAddVisible;
            this.IsSearchVisible = ssd.IsSearchVisible;
            this.IsFilterExpanded = ssd.IsFilterExpanded;
            this.IsFilterStacked = ssd.IsFilterStacked;
            this.IsManualLoading = ssd.IsManualLoading;
            this.SourceContext = ssd.SourceContext;
            this.tidHeader = ssd.tidHeader;
            this.SelectFromCache = ssd.SelectFromCache;

            // The result is cast with as, so ViewItem becomes null when the template item at that
            // path is not a ViewItem.
            this.ViewItem = MobileHost.Application.GetTemplateItem(ssd.ViewItemPath, Int32.MaxValue) as ViewItem;

            this.ShowSelected = ssd.ShowSelected;
            this.IsSelectable = ssd.IsSelectable;
            this.IsMultiSelect = ssd.IsMultiSelect;

            // A zero id means there is no parent. When a nonzero id resolves to null, the method
            // returns before any objects are added.
            if (ssd.ParentId != 0)
            {
                if ((this.Parent = await MobileHost.Data.GetDataItemAsync(ssd.ParentId).ConfigureAwait(false)) == null)
                    return;
            }

            // The same rule applies to the view parent: zero skips the lookup, and a missing item
            // ends the restore.
            if (ssd.ViewParentId != 0)
            {
                if ((this.ViewParent = await MobileHost.Data.GetDataItemAsync(ssd.ViewParentId).ConfigureAwait(false)) == null)
                    return;
            }

            // ObjectNames, ObjectParameters, ObjectCriteria, ListViewsCollectionPaths and
            // ObjectOrders are parallel arrays indexed by i. Each must be at least as long as
            // ObjectNames.
            for (int i = 0; i < ssd.ObjectNames.Length; i++)
            {
                var name = ssd.ObjectNames[i];
                var parameters = ssd.ObjectParameters[i];
                
                ObjectItem obj;
                if (this.Parent != null)
                {
                    // With a parent, the object comes from the parent's navigation path with the
                    // saved name. First throws when no path has that name.
                    obj = await AddAsync(
                        this.Parent.MobileObject.NavigationPaths.First(np => np.Name == name),
                        this.Parent,
                        parameters
                        ).ConfigureAwait(false);
                }
                else
                {                    
                    // Without a parent, the object is looked up by name in the application, with
                    // its saved criteria and list views collection.
                    var vci = MobileHost.Application.GetTemplateItem(ssd.ListViewsCollectionPaths[i], Int32.MaxValue) 
                        as IListViewsCollection;

                    var mo = MobileHost.Application.GetObject(name,false);

                    obj = await AddAsync(
                        mo,
                        ssd.ObjectCriteria[i],
                        null,
                        false,
                        parameters,
                        vci,
                        null
                        ).ConfigureAwait(false);
                }
                // Custom orders are set only after AddAsync has created the item.
                obj.CustomOrders = ssd.ObjectOrders[i];
            }

            // INDEXER: Now selected object inside this list view
            // may be just selected.
            if (ssd.ObjectName == null)
				this.SelectedObject = Objects.First();
            else if (SelectedObject.MobileObject != null 
				     && SelectedObject.MobileObject.Name != ssd.ObjectName)
				this.SelectedObject = Objects.First(o => o.MobileObject?.Name == ssd.ObjectName);

			// INDEXER: Now selected view inside just selected (if so)
			// instance of ObjectItem may be specified.
			if (ssd.ViewName != null)
                if (SelectedObject.SelectedView.View != null)
				    if (SelectedObject.SelectedView.View.Name != ssd.ViewName)
					    await SelectedObject
                            .SetSelectedViewAsync(
                                SelectedObject.Views.First(o => o.View.Name == ssd.ViewName), 
                                true
                                ).ConfigureAwait(false);

            // Zero means no inline-creating item. A nonzero id that resolves to null ends the
            // restore here.
            if (ssd.InlineCreatingItemId != 0)
            {
                var di = await MobileHost.Data.GetDataItemAsync(ssd.InlineCreatingItemId).ConfigureAwait(false);
                if ((InlineCreatingItem = di) == null)
                    return;
            }
                    

            // The selection is cleared before it is rebuilt below, either from the created item or
            // from the saved references.
            this.ClearSelection(false);
            DataItem createdItem = null;
            // The creating item is only loaded when the list is not selectable.
            if (!IsSelectable && ssd.CreatingItemId != 0)
                createdItem = await MobileHost.Data.GetDataItemAsync(ssd.CreatingItemId).ConfigureAwait(false);
            
            // A loaded created item replaces the saved selection. Its id is put at the front of
            // the loader's ids when it is missing, so the restored loader includes it. For
            // example, [5, 7] with created id 9 becomes [9, 5, 7]. When the state or its Items is
            // null, Contains yields null, the comparison with false fails, and nothing is
            // inserted.
            if (createdItem != null)
            {
                var SelectedItems = this.SelectedItems;
                SelectedItems.Add(await DataItemReference.CreateAsync(createdItem).ConfigureAwait(false));

                var loaderItems = ssd.DataLoaderState?.Items?.ToList();
                if (loaderItems?.Contains(createdItem.Id) == false)
                {
                    loaderItems.Insert(0, createdItem.Id);
                    ssd.DataLoaderState.Items = loaderItems.ToArray();
                }
            }
            else
                foreach (var dir in ssd.SelectedItems)
                    this.SelectedItems.Add(dir.ToDataItemReference());

            if (SelectedObject.Filter != null && ssd.FilterJson != null)
            {
                // A registered extra item with the saved filter id takes precedence over the saved
                // JSON. If its JSON differs, the loader state is dropped so that stale positions
                // are not restored. The item is then unregistered and disposed.
                var dirFilter = await MobileHost.ApplicationService.TryGetRegisteredExtraItemAsync(ssd.FilterId).ConfigureAwait(false);
                if (dirFilter != null)
                {
                    var filterDataJson = await dirFilter.ToJsonAsync(true, false).ConfigureAwait(false);
                    if (ssd.FilterJson != filterDataJson)
                        ssd.DataLoaderState = null;
                    ssd.FilterJson = filterDataJson;

                    await MobileHost.ApplicationService.UnregisterExtraItemAsync(dirFilter.Id).ConfigureAwait(false);
                    dirFilter.Dispose();
                }

                // The filter's properties are applied between BeginFilterUpdate and
                // EndFilterUpdateAsync. Before the update ends, Id is reset to 0 and delayed
                // property changes are cleared.
                SelectedObject.Filter.BeginFilterUpdate();
                await SelectedObject.Filter.SetPropertiesFromJsonAsync(ssd.FilterJson).ConfigureAwait(false);
                SelectedObject.Filter.Id = 0;
                SelectedObject.Filter.ClearDelayedPropertyChanges();
                await SelectedObject.Filter.EndFilterUpdateAsync().ConfigureAwait(false);
            }

            this.QuickFindCriteria = ssd.QuickFindCriteria;

            // ssd.DataLoaderState is null here when the filter JSON changed above, which skips the
            // rebuild.
            if (ssd.DataLoaderState != null)
            {
                var ovi = SelectedObject.SelectedView;

                // We test for SelectedObject.NewParameters
                // only on selected item, not on other items. If you carefully
                // analize the problem, you may also detect such situation
                // may happen on other object items.
                if (!SelectedObject.NewParameters)
                {
                    // Update of Data Loader to required position
                    int selectedPosition = -1;
                    int selectedId = 0;

                    // selectedPosition is the index of the first selected item's id in the saved
                    // loader ids, or -1 when there is no selection, no saved ids, or the id is
                    // absent.
                    if (!this.IsSelectable 
                        && ssd.DataLoaderState.Items != null)
                    {
                        var dir = this.SelectedItems.FirstOrDefault();
                        if (dir != null)
                        {
                            selectedId = dir.ItemId;
                            if (selectedId != 0)
                                selectedPosition = ssd.DataLoaderState.Items.ToList().IndexOf(selectedId);
                        }
                    }
                    
                    // The loader is built for the selected object's current view with
                    // ActualPageSize.
                    var dl = new DataLoader(
                        ovi,
                        ActualPageSize,
                        true,
                        false);

                    await dl.SetSerializedStateAsync(ssd.DataLoaderState)
                        .ConfigureAwait(false);

                    // When the selected item is no longer among the loaded items, the item now at
                    // the same position is selected instead, clamped to the last one. For example,
                    // position 4 with 3 items selects index 2. With no items, the position becomes
                    // -1 and the selection stays empty.
                    if (selectedPosition >= 0)
                    {
                        int selectedItemCount = dl.Items
                            .FirstOrDefault(di => di.Id == selectedId) == null ? 0 : 1;

                        if (selectedItemCount == 0)
                        {
                            int dataItemCount = dl.Items.Count;
                            if (selectedPosition >= dataItemCount)
                                selectedPosition = dataItemCount - 1;

                            this.ClearSelection(false);
                            if (selectedPosition >= 0)
                            {
                                var dir = await DataItemReference
                                    .CreateAsync(dl.Items[selectedPosition]).ConfigureAwait(false);

                                this.SelectedItems.Add(dir);
                            }
                        }
                    }
                    // The loader is assigned only after its state and the selection are in place.
                    this.CurrentDataLoader = dl;
                }
            }
        }
    }
}
