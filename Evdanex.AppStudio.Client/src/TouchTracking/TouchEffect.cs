using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// Effect that reports the touches of the element it is attached to. The platform effect
    /// calls <see cref="OnTouchAction"/>; events of buttons outside the filter are dropped.
    /// </summary>
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect(TouchActionButton buttonFilter = TouchActionButton.Left | TouchActionButton.Right)
            : base("TouchTracking.TouchEffect")
        {
            ButtonFilter = buttonFilter;
        }

        public TouchActionButton ButtonFilter { get; }

        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            if (args.ButtonPressed != TouchActionButton.None && (args.ButtonPressed & ButtonFilter) == 0)
                return;
            TouchAction?.Invoke(element, args);
        }
    }
}
