/*
 * Connects an ObjectListViewModel to a page. When a view model is assigned, the binding subscribes
 * to its data-loading request and its CurrentDataLoader changes, and it creates and attaches a
 * DataLoader that loads all items as a detached task. It also watches the loader's item
 * collection. Each change to that collection triggers the aggregator, which reports progress and
 * hands a snapshot of the items to FillDataAsync. Every subscription is held in one
 * CompositeDisposable, which is cleared when the view model is reassigned and disposed with the
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.ViewModels
{
    using Evdanex.AppStudio.Extensions;
    using NLog;
    using Runtime;
    using Threading;

    public class ObjectListViewModelBinding : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Notify UI to present progress indicators.
        /// </summary>
        public Action SetProgress { get; set; } = null;

        /// <summary>
        /// Custom filling of the data items. This agregator is started on initial data load en after every new page is loaded.
        /// </summary>
        public Func<List<DataItem>, Task> FillDataAsync { get; set; } = null;

        /// <summary>
        /// Filling the data items also notify to indicate progress. By default don't do that.
        /// </summary>
        public bool AllowProgressInFill { get; set; } = false;

        /// <summary>
        /// Invoke progress UI management when needed.
        /// </summary>
        private void InvokeSetProgress()
        {
            // Copying the delegate to a local means that a concurrent reset of SetProgress to null
            // between the check and the dispatched call cannot cause a null invocation.
            var sp = SetProgress;
            if (sp == null) return;
            SmartDispatcher.BeginInvoke(() => sp(), false);
        }

        private readonly CompositeDisposable _cdViewModel = new CompositeDisposable();

        public ObjectListViewModelBinding()
        {
            // The fill callback runs through an aggregator created with a 50 ms delay. Each run
            // first reports progress and then fills a copy of the current items.
            _dtaFillData = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), async () =>
            {
                InvokeSetProgress();
                // Taking a snapshot gives FillDataAsync a stable list while the loader keeps
                // changing the collection. The value is null before any loader is hooked up or
                // after the loader is cleared.
                var dis = _dataItems?.ToList();
                if (dis == null) return;

                if (FillDataAsync != null)
                {
                    // Placeholder rows are removed unless progress is allowed. For example, 20
                    // loaded items plus one "System.Item.Loading" row pass 20 items to
                    // FillDataAsync.
                    if (!AllowProgressInFill) dis = dis.Where(di => di.ObjectName != "System.Item.Loading").ToList();
                    await FillDataAsync(dis).ConfigureAwait(false);
                }
            });
        }

        public void Dispose()
        {
            _cdViewModel.Dispose();
        }

        private ObjectListViewModel _objectListViewModel;
        private IDisposable _dispItemsChanged;

        private readonly DelayedTaskAggregator _dtaFillData;
        private ObservableCollection<DataItem> _dataItems;

        /// <summary>
        /// Assigning a new view model drops all subscriptions to the previous one and then wires up
        /// the new one. Assigning the same instance again does nothing, and assigning null only
        /// unsubscribes.
        /// </summary>
        public ObjectListViewModel ObjectListViewModel
        {
            get { return _objectListViewModel; }
            set
            {
                if (_objectListViewModel == value) return;
                _objectListViewModel = value;
                // CompositeDisposable.Clear disposes the subscriptions it holds, so the old view
                // model stops driving this binding.
                _cdViewModel.Clear();
                var vm = value;
                if (vm == null) return;

                _cdViewModel.Add(vm.SubscribeToDataLoading((s, e) =>
                {
                    Log.Info("ConfigureDataLoader, DataLoading");
                    InvokeSetProgress();
                    // The previous loader is disposed before it is replaced, so only one loader
                    // feeds the view model at a time.
                    vm.CurrentDataLoader?.Dispose();
                    var dl = new DataLoader(vm.SelectedObject.SelectedView, vm.ActualPageSize, false, true);
                    vm.CurrentDataLoader = dl;
                    dl.Attach();
                    // Should run outside current context! That means a Task.Run() as well.
                    SmartDispatcher.RunDetachedTask(() => dl.Items.LoadAllAsync());
                    // Marking the event handled tells the view model that this binding has taken
                    // over loading.
                    e.Handled = true;
                }));

                Action onDataLoaderChanged = () =>
                {
                    // Unsubscribes from the previous loader's collection, so the old items no
                    // longer trigger fills.
                    _dispItemsChanged?.Dispose();
                    var dl = vm.CurrentDataLoader;
                    Log.Info($"ConfigureDataLoader, CurrentDataLoader:{dl != null}");
                    if (dl != null)
                    {
                        _dataItems = dl.Items;
                        _dispItemsChanged = _dataItems.SubscribeToCollectionChanged(() =>
                        {
                            _dtaFillData.Execute();
                        });
                        // Runs the fill once right away, so items already in the collection are
                        // filled without waiting for a change.
                        _dtaFillData.Execute();
                        _cdViewModel.Add(_dispItemsChanged);
                    }
                    else
                    {
                        _dataItems = null;
                    }
                };

                _cdViewModel.Add(vm.SubscribeToPropertyChanged(nameof(vm.CurrentDataLoader), onDataLoaderChanged));

                InvokeSetProgress();

                // A missing loader counts as having more items, because null falls through to
                // true, so LoadData is requested. A loader that has already loaded everything is
                // only hooked up to its existing items.
                if (vm.CurrentDataLoader?.Items.HasMoreItems ?? true)
                {
                    vm.LoadData();
                }
                else
                {
                    onDataLoaderChanged();
                }
            }
        }
    }
}
