/*
 * Xamarin.Forms toolbar view with a menu toggle button and, on iOS and macOS only, a back button
 * in a second grid column. The constructor hands SystemToolbarInitializeAsync to a
 * DelayedTaskAggregator, and that method reschedules itself while the view has no Page ancestor.
 * Once a page is found, its PageState is stored and the toolbar registers with it. The back button
 * is then enabled and the grid becomes the content. The back button command uses the stored
 * PageState, so it depends on initialization having finished.
 */
using System;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
    public class SystemToolbar : ContentView
    {
        /// <summary>
        /// Delay in milliseconds before each initialization attempt.
        /// </summary>
        private const int Delay = 50;
        private const int Timeout = 5000;

        private readonly DelayedTaskAggregator _dta;

        private readonly SmartGrid _mainGrid;
        private readonly MobileButton _menuButton;
        private readonly MobileButton? _backButton;

        private bool _initialized = false;
        /// <summary>
        /// Retry budget for finding a parent page: each failed attempt spends one, and at zero
        /// initialization is abandoned, leaving the toolbar without content.
        /// </summary>
        private int _initCounter = 100;
        private PageState _pageState;
        private bool _isBackButtonVisible;

        public SystemToolbar()
        {
            _mainGrid = new SmartGrid();

            _mainGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});

            _menuButton = new MobileButton()
            {
                SystemImage = SystemImage.Trigram,
                IsSquare = true,
                Command = DelegateCommand.CreateWeak(_ =>
                {
                    // The menu is only toggled once a RootMenu has been assigned.
                    if (RootMenu != null)
                    {
                        RootMenu.IsExpanded = !RootMenu.IsExpanded;
                    }
                }),
                IsVisible = false
            };

            _mainGrid.Children.Add(_menuButton);

            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.macOS)
            {
                _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                _backButton = new MobileButton()
                {
                    SystemImage = SystemImage.ChevronLeft,
                    IsSquare = true,
                    Command = DelegateCommand.CreateWeak(_ =>
                    {
                        // The page gets the first chance to handle the press; navigation back
                        // happens only when SendBackButtonPressed returns false.
                        if (!_pageState.SendBackButtonPressed())
                        {
                            _pageState.NavigateBack(false);
                        }
                    }),
                    IsVisible = false
                };

                Grid.SetColumn(_backButton, 1);

                _mainGrid.Children.Add(_backButton);
            }

            _dta = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(Delay), () => { return SystemToolbarInitializeAsync(); }, true);

            _dta.Execute(false);
        }

        public bool IsBackButtonVisible
        {
            get
            {
                return _isBackButtonVisible;
            }
            set
            {
                _isBackButtonVisible = value;

                CalcBackButtonVisibility();
            }
        }

        private void CalcBackButtonVisibility()
        {
            if (_backButton != null)
            {
                // Visible only when requested and the global navigation stack holds more than one
                // page. With no global navigation the count is treated as 0, and with a stack of 1
                // the button stays hidden.
                _backButton.IsVisible = this.IsBackButtonVisible && (PageState.GlobalNavigation?.NavigationStack.Count ?? 0) > 1;
            }
        }

        public bool IsMenuButtonVisible
        {
            get
            {
                return _menuButton.IsVisible;
            }
            set
            {
                _menuButton.IsVisible = value;
            }
        }

        public RootMenu? RootMenu
        {
            get;
            set;
        }

        private async Task SystemToolbarInitializeAsync()
        {
            if (this._initialized || _initCounter <= 0)
            {
                return;
            }

            var page = this.TryFindParent<Page>();

            if (page == null)
            {
                // Not attached to a page yet, so another attempt is scheduled and one retry is
                // spent.
                _dta.Execute(false);

                _initCounter--;

                return;
            }

            // Set before awaiting registration, so any later scheduled run returns immediately.
            _initialized = true;

            PageState pageState = (page as IPageWithState)?.PageState;

            // Throws when the host page does not implement IPageWithState or provides no
            // PageState.
            _pageState = pageState ?? throw new InvalidOperationException("IPageWithState required" );

            await _pageState.RegisterSystemToolbarAsync(this);

            this.IsBackButtonVisible = true;

            // Assigned last, so nothing is shown until registration has completed.
            this.Content = _mainGrid;
        }

    }
}
