using System;
using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// Handler signature for touch events carrying TouchActionEventArgs.
    /// </summary>
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);

    /// <summary>
    /// One touch or pointer event: which touch, what happened, where, and which buttons are down.
    /// </summary>
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact, TouchActionButton buttonPressed = TouchActionButton.None)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
            ButtonPressed = buttonPressed;
        }

        public long Id { get; }

        public TouchActionType Type { get; }

        public Point Location { get; }

        public bool IsInContact { get; }

        public TouchActionButton ButtonPressed { get; }
    }
}
