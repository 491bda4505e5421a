/*
 * Stages of a touch or pointer event, from entering to losing capture.
 */
namespace TouchTracking
{
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled,
        CaptureLost
    }
}
