/*
 * Tracks persistent data items that should be refreshed from the server. It keeps them in two
 * lists, one for objects marked AutoRefresh and one for the rest. Add filters out items and
 * duplicates under a lock. Refresh copies one list and starts a detached server refresh for each
 * item. Init must run before Add accepts anything, and it also clears both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    public class RefreshService
    {
        bool _allowRefreshItems;

        public void Init()
        {
            _allowRefreshItems = true;
            lock (_lockObject)
            {
                _itemsToRefresh.Clear();
                _itemsToAutoRefresh.Clear();
            }
        }

        /// <summary>
        /// Izuzetak: funkcije koje imaju parametre se ne osvezavaju sa servera.
        /// </summary>
        public static bool GetAllowRefreshFromServer(MobileObject obj)
        {
            // A function without AutoRefresh is never refreshed. With AutoRefresh, every parameter
            // (a property whose name starts with "@") must be a primary key, or an exception is
            // thrown.
            if (obj.Type == "Function")
            {
                if (obj.AutoRefresh)
                {
                    // Ovake funkcije nije moguce time-to-time automatski osvezavati sa servera!
                    if (obj.Properties.Any(p => p.Name.StartsWith("@") && !p.IsPrimaryKey))
                        throw new InvalidOperationException("Function parameters must be PrimaryKey in '" + obj.Name + "' for AutoRefresh");
                }
                else
                    return false;
            }
            return true;
        }

        public void Add(DataItem di)
        {
            var mob = di?.MobileObject;
            // Null items, items without an object and non-persistent items are ignored. So is
            // everything until Init has been called.
            if (!_allowRefreshItems || mob == null || !di.IsPersistent)
                return;
            if (!GetAllowRefreshFromServer(mob))
                return;
            lock (_lockObject)
            {
                var l = mob.AutoRefresh ? _itemsToAutoRefresh : _itemsToRefresh;
                // The duplicate check is a linear search using DataItem equality.
                if (l.Contains(di) == false)
                    l.Add(di);
            }
        }

        public void Refresh(bool autoRefresh, bool immediately = false)
        {
            foreach (var di in GetItemsToRefresh(autoRefresh))
            {
                DataItem diLocal = di;
                // Each refresh is started detached, so Refresh returns without waiting for any
                // server call.
                SmartDispatcher.RunDetachedTask(() => diLocal.RefreshFromServerAsync(false, immediately));
            }
        }

        readonly object _lockObject = new object();
        readonly List<DataItem> _itemsToRefresh = new List<DataItem>();
        readonly List<DataItem> _itemsToAutoRefresh = new List<DataItem>();

        List<DataItem> GetItemsToRefresh(bool autoRefresh)
        {
            List<DataItem> l;
            lock (_lockObject)
            {
                // The list is copied under the lock, so callers can iterate while Add changes the
                // original.
                l = new List<DataItem>(autoRefresh ? _itemsToAutoRefresh : _itemsToRefresh);
            }
            return l;
        }

    }
}
