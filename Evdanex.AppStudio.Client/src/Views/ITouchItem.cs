/*
 * Touch item that tracks hover state and handles tap and right-tap.
 */
namespace Evdanex.AppStudio.Client.Views
{
    public interface ITouchItem
    {
        bool IsMouseOver { get; set; }

        void OnTapAction();
        void OnRightTapAction();
    }
}
