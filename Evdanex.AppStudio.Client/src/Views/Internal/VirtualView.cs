/*
 * A placeholder view that builds its content through ViewBuilderAsync when marked in view and
 * drops it when marked out of view. While empty it keeps the last measured size, so the layout
 * around it does not jump.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    internal class VirtualView : ContentView
    {
        public delegate Task<View> ViewBuilderAsyncDelegate(object parameter);

        private bool _isInView;
        /// <summary>
        /// Goes up on each change of visibility, and an awaited step applies its result only if no
        /// later change has happened since.
        /// </summary>
        private int _inViewCounter;

        public VirtualView()
        {
            MinimumHeightRequest = 24;
            MinimumWidthRequest = 24;
        }

        public object ViewBuilderParameter { get; set; }
        public ViewBuilderAsyncDelegate ViewBuilderAsync { get; set; }

        public async void SetIsInView(Boolean v)
        {
            if (_isInView == v)
                return;

            _isInView = v;

            var viewCounter = ++_inViewCounter;

            if (v)
            {
                // ViewBuilderAsync must be set before the view is first marked in view.
                var view = await ViewBuilderAsync(ViewBuilderParameter).ConfigureAwait(true);

                if (viewCounter == _inViewCounter)
                    Content = view;

                // After 500 ms the held size is released, since -1 clears the request and lets the
                // new content size itself.
                await Task.Delay(500).ConfigureAwait(true);

                if (viewCounter == _inViewCounter)
                {
                    WidthRequest = -1;
                    HeightRequest = -1;
                }
            }
            else
            {
                var view = Content;

                if (view != null)
                {
                    var w = view.Width;
                    var h = view.Height;

                    // Negative sizes mean the content has not been laid out yet, so they are not
                    // kept.
                    if (w >= 0)
                        WidthRequest = w;

                    if (h >= 0)
                        HeightRequest = h;
                }

                Content = null;
            }
        }
    }
}
