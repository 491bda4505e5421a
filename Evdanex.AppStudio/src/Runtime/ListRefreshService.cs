/*
 * Keeps registered object lists in step with created, updated and deleted data items, reloading a
 * whole list only when needed. Lists register under a page id and are held weakly. Notify queues
 * the change on every list of every page, and when the current page has lists it triggers a
 * refresh through a DelayedTaskAggregator set to 500 ms. Refreshing a list drains its queue and,
 * in a background task, decides per item whether to remove it, add it or reload the list, using a
 * count query to test whether the item matches the list's query and filter. NavigateToPage
 * refreshes that page's lists at once, applying changes queued while the page was not current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;


namespace Evdanex.AppStudio.Runtime
{
    public class ListRefreshService
    {
        /// <summary>
        /// Added and Inserted are aliases of Create, and Updated is an alias of Update, so they
        /// compare equal in the queue checks.
        /// </summary>
        public enum NotifyType { Create, Update, Delete, Added = Create, Inserted = Create, Updated = Update }

        private class ListCacheItem
        {
            /// <summary>
            /// Held weakly so a registered list can still be collected. Item then returns null, and
            /// Refresh does nothing for that entry.
            /// </summary>
            private readonly WeakReference<IObjectListViewModel> _item;
            public IObjectListViewModel Item
            {
                get
                {
                    _item.TryGetTarget(out var item);
                    return item;
                }
            }

            private readonly List<NotificationItem> _notificationQueue = new List<NotificationItem>();

            public ListCacheItem(IObjectListViewModel item)
            {
                _item = new WeakReference<IObjectListViewModel>(item);
            }

            /// <summary>
            /// Coalesces the queue per item and online flag. An exact duplicate is dropped. An
            /// Update is dropped while a Create for the item is pending, since the Create handling
            /// re-tests the item anyway. A Delete replaces every pending entry for the item, so
            /// Create, Update, Delete leaves only the Delete.
            /// </summary>
            public void Notify(NotifyType type, DataItem di, bool isOnline)
            {
                lock (_notificationQueue)
                {
                    if (_notificationQueue.Any(i => i.DataItem == di && i.Type == type && i.IsOnline == isOnline))
                    {
                        return;
                    }

                    if (type == NotifyType.Update)
                    {
                        if (_notificationQueue.Any(i => i.DataItem == di && i.Type == NotifyType.Create && i.IsOnline == isOnline))
                        {
                            return;
                        }
                    }

                    if (type == NotifyType.Delete)
                    {
                        _notificationQueue.RemoveAll(i => i.DataItem == di && i.IsOnline == isOnline);
                    }

                    _notificationQueue.Add(new NotificationItem { Type = type, DataItem = di, IsOnline = isOnline });
                }
            }

            public void Refresh()
            {
                var il = Item;
                var dl = il?.CurrentDataLoader;
                if (dl == null)
                {
                    return;
                }


                // Push-monitored loaders are skipped before the queue is drained, so their entries
                // stay queued.
                if (dl.IsPushMonitored)
                {
                    return;
                }

                List<NotificationItem> list;
                lock (_notificationQueue)
                {
                    // The queue is copied and cleared under the lock, so Notify can keep adding
                    // while the background task works through this snapshot.
                    list = new List<NotificationItem>(_notificationQueue);
                    _notificationQueue.Clear();
                }

                SmartDispatcher.RunDetachedTask(async () =>
                {
                    var doRefresh = false;

                    // Liste tistih itemov ki bi morali biti v trenutnem queryju
                    var listToAdd = new List<DataItem>();
                    var listToRemove = new List<DataItem>();


                    var isOnline = dl.IsCurrentQueryOnline;
                    var mq = dl.CurrentQuery;
                    if (mq == null)
                    {
                        return;
                    }

                    var currentFilter = dl.CurrentFilter;

                    // Vsi itemi ki spadajo pod ta mobilehost objekt in se morda nahajajo v tem queryju
                    var nlist = list.Where(item => item.IsOnline == isOnline && item.DataItem.MobileHost == dl.MobileHost && (mq.FinalObjectName == item.DataItem.ObjectName || mq.GetDependentObjectNames().Contains(item.DataItem.ObjectName))).ToList();
                    // Only entries that match the query's online flag and MobileHost, and whose
                    // object is the query's final object or one of its dependent objects, are
                    // considered. If none remain, nothing is done.
                    if (nlist.Count == 0)
                    {
                        return;
                    }

                    // When the query is online but its host is not, no per-item tests run and the
                    // list is reloaded.
                    if (isOnline && !dl.MobileHost.IsOnline)
                    {
                        // Offline podatki... ne pu vedel
                        doRefresh = true;
                    }
                    else
                    {
                        var isSchedule = il.IsSchedule;

                        var dependentObjects = mq.GetDependentObjectNames();

                        foreach (var n in nlist)
                        {
                            var di = n.DataItem;
                            // A change to a dependent object, rather than the final object, always
                            // reloads the whole list and ends the loop.
                            if (dependentObjects.Contains(di.ObjectName))
                            {
                                doRefresh = true;
                                break;
                            }

                            var isOnList = dl.Items.Contains(di);

                            // Deleting an item that is not shown needs no action.
                            if (n.Type == NotifyType.Delete)
                            {
                                if (isOnList)
                                {
                                    listToRemove.Add(di);
                                }
                                else
                                {
                                    // Ignoriramo, ker drugače bi nepotrebnokrat osveževalo
                                }
                            }
                            else
                            {
                                // A created item that is shown but no longer matches is removed,
                                // and one that matches but is not shown is added. For schedules,
                                // the first matching created item ends the loop with a reload.
                                if (n.Type == NotifyType.Create)
                                {
                                    var testPassed = await IsMatchAsync(di, mq, currentFilter, isOnline).ConfigureAwait(false);
                                    if (isOnList && !testPassed)
                                    {
                                        listToRemove.Add(di);
                                    }
                                    else if (!isOnList && testPassed)
                                    {
                                        listToAdd.Add(di);
                                    }

                                    if (isSchedule && testPassed)
                                    {
                                        // Ker za schedule ne delamo kalkulacij in osvežujemo celoten schedule
                                        doRefresh = true;
                                        break;
                                    }
                                }
                                else if (n.Type == NotifyType.Update)
                                {
                                    // For updates, only a shown item that no longer matches is
                                    // handled in place. A newly matching item that is not shown
                                    // reloads the list instead of being added, and a shown item
                                    // that still matches reloads only schedules.
                                    var testPassed = await IsMatchAsync(di, mq, currentFilter, isOnline).ConfigureAwait(false);
                                    if (isOnList && !testPassed)
                                    {
                                        listToRemove.Add(di);
                                    }
                                    else if (!isOnList && testPassed)
                                    {
                                        doRefresh = true;
                                        break;
                                    }
                                    else if (isOnList && testPassed)
                                    {
                                        if (isSchedule)
                                        {
                                            doRefresh = true;
                                            break;
                                        }
                                        // Nobenih tock za ostali primer
                                    }
                                }
                            }
                        }
                    }

                    // A reload replaces the collected adds and removes. Otherwise removals run one
                    // at a time and all adds go in one AddToList call, which also runs when the
                    // add list is empty.
                    if (doRefresh)
                    {
                        il.Reload();
                    }
                    else
                    {
                        foreach (var di in listToRemove)
                        {
                            dl.RemoveFromList(di);
                        }

                        dl.AddToList(listToAdd.ToArray());
                    }
                });
            }


            /// <summary>
            /// Tests membership by cloning the query, narrowing the clone with the item's key-value
            /// filter and counting matches under the current filter. A count above zero means the
            /// item belongs in the list. Cloning leaves the loader's own query unchanged.
            /// </summary>
            private static async Task<bool> IsMatchAsync(DataItem di, MobileQuery mq, DataItemContract currentFilter, bool isOnline)
            {
                var searchCriteria = await di.GetFilterForKeyValuesAsync().ConfigureAwait(false);
                mq = mq.Clone();
                mq.AddCriteria(searchCriteria);

                var c = await di.MobileHost.Data.GetAllDataCountAsync(mq, null, isOnline, null, currentFilter).ConfigureAwait(false);
                return c > 0;
            }

            private class NotificationItem
            {
                public NotifyType Type { get; set; }
                public DataItem DataItem { get; set; }
                public bool IsOnline { get; set; }
            }
        }



        /// <summary>
        /// Holds the lists registered for one page.
        /// </summary>
        private class PageCacheItem
        {
            private readonly List<ListCacheItem> _cache = new List<ListCacheItem>();

            /// <summary>
            /// Works on a copy of the cache, so Register can run while the lists refresh.
            /// </summary>
            public void Refresh()
            {
                List<ListCacheItem> list;
                lock (_cache)
                {
                    list = new List<ListCacheItem>(_cache);
                }
                foreach (var item in list)
                {
                    item.Refresh();
                }
            }

            public void Register(IObjectListViewModel list)
            {
                lock (_cache)
                {
                    // The comparison uses each entry's current weak target, so the same list is
                    // registered only once per page.
                    if (_cache.Any(il => il.Item == list))
                    {
                        return;
                    }
                    _cache.Add(new ListCacheItem(list));
                }
            }

            public void Notify(NotifyType type, DataItem di, bool isOnline)
            {
                List<ListCacheItem> list;
                lock (_cache)
                {
                    list = new List<ListCacheItem>(_cache);
                }
                foreach (var item in list)
                {
                    item.Notify(type, di, isOnline);
                }
            }
        }


        /// <summary>
        /// This is the single shared instance, since the constructor is private.
        /// </summary>
        public static ListRefreshService Instance { get; } = new ListRefreshService();


        private readonly DelayedTaskAggregator _dtaRefreshCurrentPage;

        /// <summary>
        /// The page whose lists receive the delayed refresh after Notify; NavigateToPage sets it.
        /// </summary>
        private int _currentPageId;
        private readonly Dictionary<int, PageCacheItem> _pageListCache = new Dictionary<int, PageCacheItem>();

        private ListRefreshService()
        {
            // The callback reads the current page when it runs, not when Execute was called, so a
            // navigation in between refreshes the new page.
            _dtaRefreshCurrentPage = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(500), () =>
            {
                PageCacheItem weakList;
                lock (_pageListCache)
                {
                    _pageListCache.TryGetValue(_currentPageId, out weakList);
                }
                weakList?.Refresh();
            });
        }


        public void Register(int pageId, IObjectListViewModel list)
        {
            PageCacheItem plci;
            lock (_pageListCache)
            {
                // The page's cache is looked up or created under the dictionary lock, while the
                // list itself is registered after the lock is released.
                plci = _pageListCache.GetValueOrCreateNew(pageId);
            }

            plci.Register(list);
        }


        /// <summary>
        /// Changes made while the page was not current are already queued on its lists, so
        /// refreshing here applies them at once, without the delay.
        /// </summary>
        public void NavigateToPage(int pageId)
        {
            PageCacheItem plci;
            lock (_pageListCache)
            {
                _currentPageId = pageId;
                _pageListCache.TryGetValue(pageId, out plci);
            }
            plci?.Refresh();
        }


        /// <summary>
        /// Removing the page also discards any notifications queued on its lists.
        /// </summary>
        public void RemovePage(int pageId)
        {
            lock (_pageListCache)
            {
                _pageListCache.Remove(pageId);
            }
        }


        /// <summary>
        /// Queues the change on every page, not only the current one, so pages that are not current
        /// catch up on NavigateToPage. Only the current page gets the delayed refresh. Items with
        /// client logic disabled are ignored.
        /// </summary>
        public void Notify(NotifyType type, DataItem di, bool isOnline)
        {
            if (!di.IsClientLogicEnabled)
            {
                return;
            }
            // Records created hidden (Creator "IsHidden") are kept out of the lists.
            if (di.MobileHost?.ApplicationService?.IsItemHidden(di.Id) == true)
            {
                return;
            }

            // This becomes true only when the current page already has a cache entry, so no
            // refresh is scheduled before a list registers for it.
            var hasCurrentPage = false;
            lock (_pageListCache)
            {
                foreach (var id in _pageListCache.Keys)
                {
                    _pageListCache[id].Notify(type, di, isOnline);
                    if (id == _currentPageId)
                    {
                        hasCurrentPage = true;
                    }
                }
            }

            if (hasCurrentPage)
            {
                _dtaRefreshCurrentPage.Execute();
            }
        }
    }
}
