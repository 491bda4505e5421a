/*
 * Read-only tooltip text a view can show.
 */
namespace Evdanex.AppStudio.Client.Views
{
    public interface IToolTipView
    {
        string ToolTip { get; }
    }
}
