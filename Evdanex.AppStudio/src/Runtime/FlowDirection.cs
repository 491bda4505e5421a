/*
 * Two members: LeftToRight is 0 and so the default value; RightToLeft is 1.
 */
namespace Evdanex.AppStudio.Runtime
{
    public enum FlowDirection
    {
        LeftToRight,
        RightToLeft
    }
}
