/*
 * Feeds list and tree views with items loaded through the mobile host's data service. The first
 * read of Items creates the collection, adds a busy placeholder and starts an asynchronous load;
 * result rows are appended on the UI dispatcher and the placeholder is then removed. Loads from
 * all instances run one at a time through a shared static task queue, and BoostLoadingTask lets an
 * expanded tree node move its load to the front. In tree mode each row is a TreeItemViewModel
 * whose Children builds a nested source for the next level.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Linq;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using TimeZoneConverter;
using Evdanex.AppStudio.Extensions;
using ZXing;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Extensions;

namespace Evdanex.AppStudio.Client.ViewModels
{
    public class DataItemsSourceViewModel
    {
        MobileQuery mq = null;
        TreeItemViewModel parent;
        string DrillDownNavigationPath = null; // null - isTreeView == false
        bool? online = null;

        ObservableCollection<ItemViewModel> _Items = null;
        Task LoadingTask;

        /// <summary>
        /// Returns the collection at once while rows arrive later, so callers must observe it for
        /// changes.
        /// </summary>
        public IList<ItemViewModel> Items
        {
            get
            {
                if (_Items == null)
                {
                    _Items = new ObservableCollection<ItemViewModel>();
                    LoadDataAsync(_Items);
                }
                return _Items;

            }
        }

        /// <summary>
        /// The task at index 0 is the one allowed to run. Each finished load removes its own task
        /// and starts whichever task is now first.
        /// </summary>
        static List<Task> loadingTasks = new List<Task>();

        /// <summary>
        /// Because this is async void, callers cannot await it, and any exception is swallowed by
        /// the outer catch. Once the inner try is entered, the finally block still removes the
        /// placeholder and advances the queue.
        /// </summary>
        async void LoadDataAsync(ObservableCollection<ItemViewModel> _Items)
        {
            try
            {
                _Items.Clear();
                var diLoading = ObjectListViewModel.MobileHost.SystemItem.CreateLoading(this);
                diLoading.IsBusy = true;
                var viewmodelLoading = new ItemViewModel(diLoading, null, ObjectListViewModel);
                _Items.Add(viewmodelLoading);
                try
                {
                    lock (loadingTasks)
                    {
                        // create new task
                        LoadingTask = new Task(() => { });  
                        if (loadingTasks.Count == 0)
                            LoadingTask.Start();
                        loadingTasks.Add(LoadingTask);
                    }
                    // waiting here
                    await LoadingTask.ConfigureAwait(false);
                    // GetDataAsync
                    var dane = await ObjectListViewModel.MobileHost.Data.GetDataAsync(
                        new Model.Worker.GetDataRequest { Query = mq },
                        online: online).ConfigureAwait(false);
                    SmartDispatcher.BeginInvoke(async () =>
                    {
                        foreach (var item in await dane.ToListAsync())
                        {
                            if (DrillDownNavigationPath != null)
                                _Items.Add(new TreeItemViewModel(this, item, DrillDownNavigationPath, parent, online));  
                            else
                                _Items.Add(new ItemViewModel(item, null, ObjectListViewModel, online));
                        }
                    });
                }
                finally {
                    // This also runs when the request fails. If this task were not removed and the
                    // next one started, every later load would wait forever.
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        _Items.Remove(viewmodelLoading);

                        lock (loadingTasks)
                        {
                            loadingTasks.Remove(LoadingTask);
                            if (loadingTasks.Count > 0)
                                loadingTasks.First().Start();   // load next LoadingTask
                        }
                    });
                }
            }
            catch { }
        }

        internal ObjectListViewModel ObjectListViewModel { get; }
        /// <summary>
        /// The list view defaults to the path's first list view. When the navigation path has a
        /// relation, the query is a details query bound to the parent item. Otherwise the list
        /// view's own query is used, replaced by the tree root when a drill-down path is given and
        /// a tree view exists.
        /// </summary>
        public DataItemsSourceViewModel(ObjectListViewModel objectListViewModel, DataItem parent, Model.NavigationPath np, 
            MobileObjectListView lv = null, string DrillDownNavigationPath = null, bool? online = null)
        {
            this.DrillDownNavigationPath = DrillDownNavigationPath;
            this.online = online;
            ObjectListViewModel = objectListViewModel;
            if (lv == null)
                lv = np.ListViews.FirstOrDefault();

            if (np?.Relation != null)
                mq = new MobileQueryForDetails(parent, np, lv.Query);
            else
            {
                mq = lv.Query;
                if (DrillDownNavigationPath != null && lv.TreeView != null)
                    mq = lv.TreeView.Root;
            }
        }

        /// <summary>
        /// Under the same lock, this moves the source's still-queued task to index 0 so that it is
        /// the next one started. It does nothing once the task has left the queue.
        /// </summary>
        internal void BoostLoadingTask()
        {
            SmartDispatcher.RunDetachedTask(() =>
            {
                lock (loadingTasks)
                {
                    // Boost: remove task from loadingTasks and insert at index 0
                    if (LoadingTask != null && loadingTasks.Contains(LoadingTask))
                    {
                        loadingTasks.Remove(LoadingTask);
                        loadingTasks.Insert(0, LoadingTask);
                    }
                }
            });
        }


        public class TreeItemViewModel : ItemViewModel
        {
            TreeItemViewModel _parent;
            DataItemsSourceViewModel disSource; 
            IList<ItemViewModel> _Children;
            string DrillDownNavigationPath = null; // null - isTreeView == false
            bool _isExpanded;

            /// <summary>
            /// On first read, this finds the navigation path named by DrillDownNavigationPath on
            /// the item's object and builds a nested source from it. That queues the next level's
            /// load, and the nested rows are tree nodes again.
            /// </summary>
            public IList<ItemViewModel> Children
            {
                get
                {
                    if (_Children == null)
                    {
                        var di = Item as DataItem;
                        var np = di.MobileObject.NavigationPaths.Where(np => np.Name == DrillDownNavigationPath).FirstOrDefault();
                        disSource = new DataItemsSourceViewModel(ObjectListViewModel,
                            di, np, np.ListViews.FirstOrDefault(), DrillDownNavigationPath, Online);
                        _Children = disSource.Items;
                    }
                    return _Children;
                }

            }

            /// <summary>
            /// The parent node is kept only in _parent. The base constructor gets no parent, so the
            /// inherited Parent is null and TreeLevel stays 0.
            /// </summary>
            public TreeItemViewModel(DataItemsSourceViewModel disvm, DataItem di, string DrillDownNavigationPath, 
                TreeItemViewModel parent = null, bool? online = null) : base(di, null, disvm.ObjectListViewModel, online)
            {
                _parent = parent;
                this.DrillDownNavigationPath = DrillDownNavigationPath;
            }

            /// <summary>
            /// This property is declared apart from ItemViewModel.IsExpanded, so setting it through
            /// this type does not run LoadChildren. A true value expands each ancestor in turn and
            /// boosts the pending load, which has an effect only after Children has created
            /// disSource.
            /// </summary>
            public bool IsExpanded
            {
                get { return _isExpanded; }
                set
                {
                    if (value != _isExpanded)
                    {
                        _isExpanded = value;
                        OnPropertyChanged();
                    }
                    if (_isExpanded)
                    {
                        if (_parent != null)
                            _parent.IsExpanded = true;
                        // przesuń najwyżej "LoadingTask", nie czekaj aż rozpocznie się ostatni
                        if (disSource != null)
                            disSource.BoostLoadingTask();
                    }
                }
            }



        }

    }
}
