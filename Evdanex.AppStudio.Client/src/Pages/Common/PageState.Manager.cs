/*
 * Keeps the navigation stack short by moving its oldest pages into a static cache of their state
 * and rebuilding them when the stack grows short again. PushToCache removes pages from the bottom
 * until the given count remains, recording the type name and PageState fields of each
 * IPageWithState page. Process first refills the stack from the cache, newest entry first,
 * inserting each rebuilt page at the bottom, and then trims the stack to FastNavigationMaxSize. On
 * macOS both do nothing and return false.
 */
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Net;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Pages.Common
{
    /// <summary>
    /// Gives a state class its page typed as T by casting the base Page.
    /// </summary>
    public class PageState<T> : PageState where T : Page
    {
        protected T Page
        {
            get { return (T)base.Page; }
        }

        public PageState(T page) : base(page)
        {
        }
    }

    internal class PageStateManager
    {
        /// <summary>
        /// Process refills below the min and trims above the max.
        /// </summary>
        private const int FastNavigationMinSize = 3;
        private const int FastNavigationMaxSize = 4;

        /// <summary>
        /// Snapshot of one removed page: its type name and the PageState values needed to rebuild
        /// it.
        /// </summary>
        private class Item
        {
            public string PageType { get; set; }
            public QueryString QueryString { get; set; }
            public Dictionary<string, string> Parameters { get; set; }
            public Dictionary<string, object> Data { get; set; }
            public int PrintDataItemId { get; set; }
            public bool IsFirstPageOfService { get; set; }
        }

        /// <summary>
        /// Shared by all callers; every read and write is inside lock (Cache), while navigation
        /// calls stay outside the lock.
        /// </summary>
        private static readonly List<Item> Cache = new List<Item>();

        public static void Clear()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }

        public static bool AllowNavigationStackManipulation => Device.RuntimePlatform != "macOS";

        public static bool AllowNotAnimatedTransition => Device.RuntimePlatform != "macOS";

        /// <summary>
        /// Returns false as soon as the cache runs out while the stack is still below the min, and
        /// in that case skips trimming. Otherwise it returns PushToCache's result.
        /// </summary>
        internal static bool Process(INavigation nav)
        {
            if (AllowNavigationStackManipulation)
            {
                while (nav.NavigationStack.Count < FastNavigationMinSize)
                {
                    Item cacheItem;

                    lock (Cache)
                    {
                        // Takes the newest entry first. For example, trimming [A,B,C,D,E,F] to 4
                        // caches A then B; refilling inserts B and then A at the bottom, which
                        // restores [A,B,...].
                        cacheItem = Cache.LastOrDefault();

                        if (cacheItem == null)
                        {
                            return false;
                        }
                        else
                        {
                            Cache.Remove(cacheItem);
                        }
                    }

                    IPageWithState pageWithState = null;

                    // Matched by class name; an entry of any other type is dropped and the loop
                    // takes the next entry.
                    switch (cacheItem.PageType)
                    {
                        case "DataItemPage": pageWithState = new DataItemPage(); break;
                        case "ListPage": pageWithState = new ListPage(); break;
                        case "LogonPage": pageWithState = new LogonPage(); break;
                        case "ReloadPage": pageWithState = new ReloadPage(); break;
                        case "SettingsAboutPage": pageWithState = new SettingsAboutPage(); break;
                        case "SettingsLanguageAppearancePage": pageWithState = new SettingsLanguageAppearancePage(); break;
                        case "SettingsPage": pageWithState = new SettingsPage(); break;
                        case "StartPage": pageWithState = new StartPage(); break;
                        case "ImagePage": pageWithState = new ImagePage(); break;
                    }

                    if (pageWithState != null)
                    {
                        pageWithState.PageState.QueryString = cacheItem.QueryString;
                        pageWithState.PageState.Parameters = cacheItem.Parameters;
                        pageWithState.PageState.Data = cacheItem.Data;
                        pageWithState.PageState.CurrentDataItemId = cacheItem.PrintDataItemId;
                        pageWithState.PageState.IsFirstPageOfService = cacheItem.IsFirstPageOfService;

                        nav.InsertPageBefore((Page)pageWithState, nav.NavigationStack[0]);
                    }
                }
            }

            return PushToCache(nav, FastNavigationMaxSize);
        }

        /// <summary>
        /// Returns true if any page was removed. Pages that are not IPageWithState are removed
        /// without an entry and cannot be rebuilt.
        /// </summary>
        internal static bool PushToCache(INavigation nav, int leave)
        {
            if (!AllowNavigationStackManipulation)
            {
                return false;
            }

            bool result = false;

            while (nav.NavigationStack.Count > leave)
            {
                // Always removes the bottom page, so the most recent pages stay on the stack.
                Page page = nav.NavigationStack[0];
                nav.RemovePage(page);
                result = true;

                if (page is IPageWithState pageWithState)
                {
                    lock (Cache)
                    {
                        Cache.Add(new Item
                        {
                            PageType = page.GetType().Name,
                            QueryString = pageWithState.PageState.QueryString,
                            Parameters = pageWithState.PageState.Parameters,
                            Data = pageWithState.PageState.Data,
                            PrintDataItemId = pageWithState.PageState.CurrentDataItemId,
                            IsFirstPageOfService = pageWithState.PageState.IsFirstPageOfService
                        });
                    }
                }
            }

            return result;
        }
    }
}
