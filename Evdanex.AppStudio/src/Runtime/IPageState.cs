/*
 * Pairs two existence checks with two moves to the previous or next item.
 */
namespace Evdanex.AppStudio.Runtime
{
    public interface IPageState
    {
        bool HasPreviousItem();

        bool HasNextItem();

        void PreviousItem();

        void NextItem();
    }
}
