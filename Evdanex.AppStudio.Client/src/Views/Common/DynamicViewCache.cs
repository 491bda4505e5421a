/*
 * Shows one DynamicView for the current data item and, when caching is on, keeps two hidden clones
 * in the same grid cell of the same parent layout so that moving to a neighbouring item can slide
 * in a view that already holds it. SetDataItem swaps the visible view with a cached one and starts
 * an Animator that slides and fades between them. When the animation ends, free cached views are
 * filled with the items before and after the new position. LoadOrFill assigns items to views and,
 * for the loading placeholder, loads more items and then swaps in the real item on the dispatcher.
 * Swiped events from every view are re-raised through one event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;


namespace Evdanex.AppStudio.Client.Views.Common
{
    class DynamicViewCache
    {
        /// <summary>
        /// Hidden views. The first one is reused when no cached view already holds the requested
        /// item, and the outgoing visible view is appended at the end.
        /// </summary>
        private readonly List<DynamicView> _dvCache = new List<DynamicView>();
        private DynamicView _dvCurrent;
        private readonly ObjectListViewModel _vm;
        private readonly bool _useCache;
        /// <summary>
        /// The running transition, if any. SetDataItem finishes it with MoveToEnd before starting
        /// another.
        /// </summary>
        private Animator _animator;

        public event EventHandler<SwipedEventArgs> Swiped;

        /// <summary>
        /// Together with opacity 0, this offset keeps hidden views out of sight without removing
        /// them from the layout.
        /// </summary>
        private const double HiddenTranslationX = 10000;

        /// <summary>
        /// When useCache is true, dv must already be a child of a Layout&lt;View&gt;, because
        /// cloning reads its parent and its child index.
        /// </summary>
        public DynamicViewCache(DynamicView dv, ObjectListViewModel vm, bool useCache)
        {
            _dvCurrent = dv;
            _vm = vm;
            _useCache = useCache;
            if (_useCache)
            {
                CloneDynamicView();
                CloneDynamicView();
                _dvCurrent.Swiped += (s, e) => Swiped?.Invoke(s, e);
                foreach (var i in _dvCache)
                {
                    i.Swiped += (s, e) => Swiped?.Invoke(s, e);
                }
            }
        }

        void CloneDynamicView()
        {
            // Each clone copies the grid cell and view identity of the current view, so a swap
            // needs no relayout.
            int column = Grid.GetColumn(_dvCurrent);
            int row = Grid.GetRow(_dvCurrent);
            var layout = _dvCurrent.Parent as Layout<View>;
            int index = layout.Children.IndexOf(_dvCurrent);

            var v = new DynamicView
            {
                IsMainView = _dvCurrent.IsMainView,
                ViewType = _dvCurrent.ViewType,
                ViewName = _dvCurrent.ViewName
            };
            Grid.SetColumn(v, column);
            Grid.SetRow(v, row);
            v.TranslationX = HiddenTranslationX;
            v.Opacity = 0;
            // Inserting at the current view's index puts the clone before it in child order, in
            // the same cell.
            layout.Children.Insert(index, v);
            _dvCache.Add(v);
        }

        /// <summary>
        /// Write-only setter. It applies the settings to every view so that a swapped-in cached
        /// view looks the same as the one it replaces.
        /// </summary>
        public ViewSettings ViewSettings
        {
            set
            {
                _dvCurrent.ViewSettings = value;
                foreach (var i in _dvCache)
                {
                    i.ViewSettings = value;
                }
            }
        }

        /// <summary>
        /// Returns false only when di is already the current item by reference. With caching and di
        /// found in the loader's items, the views are swapped and animated. Otherwise the current
        /// view fades in and takes di directly.
        /// </summary>
        public bool SetDataItem(DataItem di)
        {
            if (ReferenceEquals(_dvCurrent.DataItem, di))
            {
                return false;
            }

            if (_useCache)
            {
                var oldItem = _dvCurrent.DataItem;
                var items = _vm.CurrentDataLoader.Items;
                // oldPoz is -1 when the old item is null or missing, so poz >= oldPoz holds.
                // Example: oldPoz 3 and poz 4 give moveLeft true, and the new view enters from the
                // right.
                int oldPoz = items.IndexOf(oldItem);
                int poz = items.IndexOf(di);
                if (poz >= 0)
                {
                    // Ending the previous transition first places its views and runs its end
                    // action before the cache is reshuffled.
                    _animator?.MoveToEnd();

                    // Prefer a cached view already prefilled with di. Otherwise the first cached
                    // view is reloaded.
                    DynamicView dvCached = _dvCache.FirstOrDefault(i => ReferenceEquals(i.DataItem, di));
                    if (dvCached == null)
                    {
                        dvCached = _dvCache.First();
                        LoadOrFill(items, dvCached, di);
                    }

                    DynamicView dv = _dvCurrent;
                    _dvCache.Remove(dvCached);
                    _dvCache.Add(dv);
                    _dvCurrent = dvCached;
                    // The end action collects neighbours poz-1 and poz+1, drops those some cached
                    // view already shows, and gives the rest to cached views holding neither
                    // neighbour. Example: poz 4 with cached views on items[3] and items[7] gives
                    // items[5] to the items[7] view.
                    _animator = new Animator(dv, dvCached, poz >= oldPoz, () =>
                    {
                        var newItems = new List<DataItem>();
                        if (poz > 0)
                        {
                            newItems.Add(items[poz - 1]);
                        }
                        if (poz + 1 < items.Count)
                        {
                            newItems.Add(items[poz + 1]);
                        }
                        var freeViews = _dvCache.Where(i => !newItems.Contains(i.DataItem)).ToList();
                        foreach (var i in _dvCache)
                        {
                            newItems.Remove(i.DataItem);
                        }
                        for (int i = 0; i < freeViews.Count && i < newItems.Count; ++i)
                        {
                            LoadOrFill(items, freeViews[i], newItems[i]);
                        }
                    });

                    // On the first assignment there is nothing to slide out, so the final state is
                    // applied at once.
                    if (oldItem == null)
                    {
                        _animator.MoveToEnd();
                    }

                    return true;
                }
            }
            _dvCurrent.FadeInSafe(250);
            _dvCurrent.DataItem = di;

            return true;
        }

        /// <summary>
        /// Assigns the item. If it is the loading placeholder and is in the list, more items are
        /// loaded in the background. Then, on the dispatcher, the view gets whatever item now sits
        /// at the placeholder's old index. Load failures are swallowed and the placeholder stays.
        /// </summary>
        private void LoadOrFill(DataLoader.CollectionWithIncrementalLoadingSupport items, DynamicView dynamicView, DataItem dataItem)
        {
            dynamicView.DataItem = dataItem;
            if (dataItem.ObjectName == "System.Item.Loading")
            {
                int checkIndex = items.IndexOf(dataItem);
                if (checkIndex >= 0)
                {
                    SmartDispatcher.RunDetachedTask(async () =>
                    {
                        bool replaced = false;
                        try
                        {
                            await items.LoadMoreAsync().ConfigureAwait(false);
                            await SmartDispatcher.RunAsync(() =>
                            {
                                // The view may have been given another item meanwhile, and the
                                // list may not have grown past the placeholder's index.
                                if (items.Count > checkIndex &&
                                    ReferenceEquals(dynamicView.DataItem, dataItem))
                                {
                                    dynamicView.DataItem = items[checkIndex];
                                    replaced = true;
                                }
                            }).ConfigureAwait(false);
                        }
                        catch (Exception)
                        { }
                    });
                }
            }
        }

        private class Animator
        {
            private readonly DynamicView _dvOld;
            private readonly DynamicView _dv;
            private readonly bool _moveLeft;
            private readonly Action _endAction;

            private const int FramesPerSecond = 60;
            private const int AnimationMilliseconds = 100;

            private int step = 0;
            /// <summary>
            /// 60 * 0.1 gives 6 steps about 16.7 ms apart. Steps 0 to 5 interpolate and step 6
            /// calls MoveToEnd.
            /// </summary>
            private const int StepCount = (int)(FramesPerSecond * (AnimationMilliseconds / 1000.0));
            private const double StepMilliseconds = 1000.0 / FramesPerSecond;

            private bool wasEnd = false;

            public Animator(DynamicView dvOld, DynamicView dv, bool moveLeft, Action endAction)
            {
                _dvOld = dvOld;
                _dv = dv;
                _moveLeft = moveLeft;
                _endAction = endAction;
                ExecuteStep();
            }

            private void ExecuteStep()
            {
                // MoveToEnd sets step to StepCount + 1, so callbacks still queued stop here.
                if (step > StepCount)
                {
                    return;
                }
                if (step == StepCount)
                {
                    MoveToEnd();
                    return;
                }

                double width = _dvOld.Width;
                // Width is negative before the first layout pass, so 100 is used instead.
                if (width < 0)
                {
                    width = 100;
                }
                double offset = (double)step / StepCount;

                double moveX;
                // Example: width 300 at step 3 gives offset 0.5. Moving left, the old view is at
                // -150 and the new one at 150, both at opacity 0.5.
                if (_moveLeft)
                {
                    moveX = -width * offset;
                    _dv.TranslationX = moveX + width;
                }
                else
                {
                    moveX = width * offset;
                    _dv.TranslationX = moveX - width;
                }

                _dvOld.TranslationX = moveX;
                _dvOld.Opacity = 1 - offset;
                _dv.Opacity = offset;

                step++;
                // Each frame waits StepMilliseconds on a detached task, then runs the next step on
                // the dispatcher.
                SmartDispatcher.RunDetachedTask(() =>
                {
                    SmartDispatcher.BeginInvoke(ExecuteStep, false);
                }, TimeSpan.FromMilliseconds(StepMilliseconds));
            }

            /// <summary>
            /// Guarded by wasEnd, it runs once. It sets the final positions, halts stepping and
            /// calls the end action exactly once.
            /// </summary>
            public void MoveToEnd()
            {
                if (!wasEnd)
                {
                    wasEnd = true;
                    _dvOld.TranslationX = HiddenTranslationX;
                    _dvOld.Opacity = 0;
                    _dv.TranslationX = 0;
                    _dv.Opacity = 1;
                    step = StepCount + 1;
                    _endAction();
                }
            }
        }
    }
}
