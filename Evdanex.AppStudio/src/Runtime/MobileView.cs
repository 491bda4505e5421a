/*
 * Holds per-screen state for a mobile view: a name-keyed cache of object-list view models, an
 * optional page state for previous/next item navigation, and shared light/dark theme brushes.
 * SetObjectListViewModel stores a wrapper in the cache and returns it as an IDisposable handle.
 * Disposing that handle removes the entry after a short delay, but only if the same wrapper still
 * holds the name. Every cache read and write locks on the cache object itself. The navigation
 * methods do nothing or return false while no page state has been set, and selector advancement is
 * passed on to the host's application service.
 */
using Evdanex.AppStudio.Extensions;
using Justification = System.Diagnostics.CodeAnalysis.SuppressMessageAttribute;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using System.Threading.Tasks;
using System;
using System.Runtime.CompilerServices;

namespace Evdanex.AppStudio.Runtime
{
    public class MobileView : IDisposable
    {
        readonly MobileHost _mh;
        IPageState _pageState;

        /// <summary>
        /// The cache is built with sliding expiration and a five-minute span. Entries can also
        /// leave through DisposableCache.Dispose.
        /// </summary>
        readonly DataCache<string, DisposableCache>
            _cacheObjectListViewModel2 = new DataCache<string, DisposableCache>(TimeSpan.MaxValue, TimeSpan.FromMinutes(5), ExpirationType.Sliding)
        ;

        public MobileView(MobileHost mh)
        {
            _mh = mh;
        }

        public void Dispose()
        {
            _cacheObjectListViewModel2.Dispose();
        }

        public IObjectListViewModel GetObjectListViewModel(string name)
        {
            // The null-conditional gives null when the indexer returns no wrapper for the name.
            lock (_cacheObjectListViewModel2)
                return _cacheObjectListViewModel2[name]?.ViewModel;
        }

        public MobileView GetView(string name)
        {
            return null;
        }

        public IDisposable SetObjectListViewModel(string name, IObjectListViewModel vm)
        {
            // A later call with the same name replaces this wrapper. When the earlier handle is
            // disposed, it then finds a different instance and leaves the newer entry in place.
            DisposableCache d = new DisposableCache(this, name, vm);
            lock (_cacheObjectListViewModel2)
                _cacheObjectListViewModel2[name] = d;
            return d;
        }

        public void AdvanceSelector(DataItem di)
        {
            AdvanceSelector(di.Id);
        }

        public void AdvanceSelector(int id)
        {
            _mh.ApplicationService.AdvanceSelector(id);
        }

        public void SetPageState(IPageState ps)
        {
            _pageState = ps;
        }

        public bool HasPreviousItem()
        {
            // Copying the field into a local means that a concurrent SetPageState(null) between
            // the null test and the call cannot cause a null dereference. The other navigation
            // methods rely on the same pattern.
            var p = _pageState;
            return p!=null && p.HasPreviousItem();
        }

        public bool HasNextItem()
        {
            var p = _pageState;
            return p != null && p.HasNextItem();
        }

        public void PreviousItem()
        {
            var p = _pageState;
            p?.PreviousItem();
        }

        public void NextItem()
        {
            var p = _pageState;
            p?.NextItem();
        }

        public static readonly MobileThemeSelectorBrush SystemBackgroundColor = new MobileThemeSelectorBrush()
        {
            LightThemeBrush = new MobileSolidColorBrush("#FFFFFF"),
            DarkThemeBrush = new MobileSolidColorBrush("#1E1E1E")
        };

        public static readonly MobileThemeSelectorBrush SystemForegroundColor = new MobileThemeSelectorBrush()
        {
            LightThemeBrush = new MobileSolidColorBrush("#000000"),
            DarkThemeBrush = new MobileSolidColorBrush("#FFFFFF")
        };

        public static readonly MobileThemeSelectorBrush InputBackgroundColor = new MobileThemeSelectorBrush()
        {
            LightThemeBrush = new MobileSolidColorBrush("#FFFFFF"),
            DarkThemeBrush = new MobileSolidColorBrush("#000000")
        };

        public static readonly MobileThemeSelectorBrush DataGridHeaderBackgroundColor =  new MobileThemeSelectorBrush()
        {
            LightThemeBrush = new MobileSolidColorBrush("#FFE8E8E8"),
            DarkThemeBrush = new MobileSolidColorBrush("#FF171717")
        };

		/// <summary>
		/// Binds a view model to its cache key, so that disposing the handle removes exactly this
		/// entry and no other.
		/// </summary>
		private class DisposableCache : IDisposable
        {
            readonly MobileView _mobileView;
            readonly string _name;
            public IObjectListViewModel ViewModel { get; }

			public DisposableCache(MobileView mobileView, string name, IObjectListViewModel viewModel)
            {
                _mobileView = mobileView;
                _name = name;
                ViewModel = viewModel;
            }

			/// <summary>
			/// Because the method is async void, the caller returns at once and removal happens
			/// about five seconds later on a thread-pool continuation. The identity check keeps a
			/// replacement registered under the same name during the delay from being removed.
			/// Exceptions are swallowed so that none escapes an async void method.
			/// </summary>
			public async void Dispose()
			{
                try
                {
                    var cache = _mobileView._cacheObjectListViewModel2;
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    lock (cache)
                    {
                        if (cache[_name] == this)
                            cache.RemoveItem(_name);
                    }
                }
                catch
                {
                }
			}
		}
	}
}
