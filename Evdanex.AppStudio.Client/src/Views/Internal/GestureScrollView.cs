/*
 * Scroll view with a Swiped event; OnSwipeLeft and OnSwipeRight raise it with the matching
 * direction and a null parameter, doing nothing when no handler is attached.
 */
using System;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
    /// <summary>
    /// Rekerate to handle swipe left/right for TabSelectorView
    /// </summary>
    public class GestureScrollView : ScrollView
    {
        public event EventHandler<SwipedEventArgs> Swiped;

        public void OnSwipeLeft() => Swiped?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Left));

        public void OnSwipeRight() => Swiped?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Right));
    }
}
