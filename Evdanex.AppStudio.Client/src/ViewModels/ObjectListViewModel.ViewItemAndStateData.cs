/*
 * Defines helper types nested in the object list view model. A disposable registration removes an
 * async callback from the model's shared callback list, taking a lock on that list first. Object
 * view items check whether a data item matches their navigation relation by asking the parent
 * list. They also create data loaders whose page size depends on the target view and the loading
 * mode. Two data contracts carry the list's saved state, with the schedule settings nested inside
 * it.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public partial class ObjectListViewModel : Runtime.ViewModelBase, IDisposable, IObjectListViewModel
    {
        /// <summary>
        /// Disposing this object undoes one registration by removing its delegate from the owner's
        /// callback list.
        /// </summary>
        private class Registration : IDisposable
        {
            private ObjectListViewModel objectListViewModel;
            private Func<Task> funcAsync;
            public Registration(ObjectListViewModel objectListViewModel, Func<Task> funcAsync)
            {
                this.objectListViewModel = objectListViewModel;
                this.funcAsync = funcAsync;
            }
            public void Dispose()
            {
                // The list is shared with other users of the view model, so the removal runs under
                // a lock on the list itself.
                lock (objectListViewModel.listOnGetStateAsync)
                {
                    objectListViewModel.listOnGetStateAsync.Remove(funcAsync);
                }
            }
        }
        public partial class ObjectViewItem
        {
            /// <summary>
            /// Returns false when there is no parent list or no navigation relation. When isOnlyMxN
            /// is true, a relation that is not many-to-many also gives false. Otherwise the parent
            /// list decides, using its many-to-many check or its one-to-many check to match the
            /// relation type.
            /// </summary>
            public async Task<bool> IsMatchForRelationAsync(DataItem di, bool isOnlyMxN)
            {
                var dil = ObjectData.ObjectList.Parent;
                if (dil == null) return false;
                var nav1 = ObjectData?.NavigationPath?.Relation;
                if (nav1 == null) return false;
                if (isOnlyMxN && !nav1.IsManyToMany) return false;
                bool relationMatched = true;
                if (nav1.IsManyToMany)
                {
                    relationMatched = await dil.IsMatchRelationMxNAsync(di, ObjectData.NavigationPath, null).ConfigureAwait(false);
                }
                else
                {
                    relationMatched = await dil.IsMatchRelation1xNAsync(di, ObjectData.NavigationPath).ConfigureAwait(false);
                }
                if (relationMatched)
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Sets the page size by the kind of destination, then creates the loader and attaches
            /// it.
            /// </summary>
            public DataLoader AttachNewDataLoader(
                Xamarin.Forms.View destination, int pageSize,
                bool? isOnline, bool isManualLoading)
            {
                int maxCount = -1;
                if (destination is DynamicView)
                {
                    //Required only first entry
                    pageSize = 1;
                    maxCount = 1;
                }
                else
                {
                    var ol = destination as ObjectList;

                    // Only an explicit false counts as offline here, so a null isOnline keeps the
                    // page size that was passed in.
                    if (isOnline == false && isManualLoading)
                    {
                        //All - for filter and sort on cache
                        pageSize = int.MaxValue;
                    }

                    // This check runs after the offline rule and overrides it. For example, an
                    // offline, manual-loading ObjectList whose list is hidden gets a page size of
                    // 3, not int.MaxValue.
                    if (ol != null && ol.IsListHidden)
                    {
                        pageSize = 3;
                    }
                }

                var dataLoader = new DataLoader(this, pageSize)
                {
                    IsOnline = isOnline,
                    IsManualLoading = isManualLoading
                };
                dataLoader.Attach(destination);

                // Only the DynamicView branch sets maxCount to a positive value, so only that
                // branch caps the loader. It is applied after Attach.
                if (maxCount > 0)
                {
                    dataLoader.MaxCount = maxCount;
                }
                return dataLoader;
            }
            /// <summary>
            /// Resets the sticker and returns it. Every call returns the same object instance held
            /// by this item.
            /// </summary>
            public object GetEmptyDataLoaderEventSticker()
            {
                Sticker.Reset(_dataLoaderEventSticker);
                return _dataLoaderEventSticker;
            }
            private readonly object _dataLoaderEventSticker = new object();
        }
        /// <summary>
        /// Holds the schedule view settings that are saved as part of
        /// SerializedStateData.ScheduleState.
        /// </summary>
        [DataContract]
        public class ScheduleStateData
        {
            [DataMember]
            public ScheduleViewType ViewType { get; set; }
            [DataMember]
            public bool IsGanttChart { get; set; }
            [DataMember]
            public bool WorkTimeOnly { get; set; }
            [DataMember]
            public DateTime VisualStartTime { get; set; }
            [DataMember]
            public DateTime? SelectedDateTimeIntervalStart { get; set; }
            [DataMember]
            public DateTime? SelectedDateTimeIntervalEnd { get; set; }
        }
        /// <summary>
        /// Holds the list's saved state, including the view, the filter, the search text, the
        /// selected items, the loader state and the schedule state. Every property that is saved
        /// carries DataMember.
        /// </summary>
        [DataContract]
        public class SerializedStateData
        {
            [DataMember]
            public bool IsSearchVisible { get; set; }
            [DataMember]
            public bool IsFilterExpanded { get; set; }
            [DataMember]
            public string ObjectName { get; set; }
            [DataMember]
            public string ViewName { get; set; }
            [DataMember]
            public int FilterId { get; set; }
            [DataMember]
            public string FilterJson { get; set; }
            [DataMember]
            public string QuickFindCriteria { get; set; }
            [DataMember]
            public DataLoader.SerializedStateData DataLoaderState { get; set; }
            [DataMember]
            public DataItemReferenceContract[] SelectedItems { get; set; }
            [DataMember]
            public bool IsFilterStacked { get; set; }
            [DataMember]
            public int ParentId { get; set; }
            [DataMember]
            public int ViewParentId { get; set; }
            [DataMember]
            public string SourceContext { get; set; }
            [DataMember]
            public string tidHeader { get; set; }
            [DataMember]
            public bool IsSelectable { get; set; }
            [DataMember]
            public bool IsMultiSelect { get; set; }
            [DataMember]
            public string[] ObjectNames { get; set; }
            [DataMember]
            public string[] ListViewsCollectionPaths { get; set; }
            [DataMember]
            public Filter[] ObjectCriteria { get; set; }
            [DataMember]
            public bool ShowSelected { get; set; }
            [DataMember]
            public bool IsManualLoading { get; set; }
            [DataMember]
            public bool SelectFromCache { get; set; }
            [DataMember]
            public Dictionary<string, string>[] ObjectParameters { get; set; }
            /// <summary>
            /// This property and the few after it have internal setters, so code outside the
            /// assembly can read them but cannot assign them.
            /// </summary>
            [DataMember]
            public List<ViewOrder>[] ObjectOrders { get; internal set; }
            [DataMember]
            public bool IsHeaderVisible { get; internal set; }
            [DataMember]
            public bool IsReloadVisible { get; internal set; }
            [DataMember]
            public bool IsAddVisible { get; internal set; }
            [DataMember]
            public string ViewItemPath { get; internal set; }
            [DataMember]
            public int InlineCreatingItemId { get; set; }
            [DataMember]
            public int CreatingItemId { get; set; }
            [DataMember]
            public ScheduleStateData ScheduleState { get; set; }
        }
    }
}
