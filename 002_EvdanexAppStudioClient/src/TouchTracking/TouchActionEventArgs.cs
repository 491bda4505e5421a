using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// Handler signature for touch events carrying TouchActionEventArgs.
    /// </summary>
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
