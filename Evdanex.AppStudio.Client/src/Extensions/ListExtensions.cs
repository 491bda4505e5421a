using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evdanex.AppStudio.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Moves an item by offset places (negative: towards the start). Returns false, and leaves
        /// the list as it was, when the item is not in the list or the new place is outside it.
        /// An ObservableCollection moves it in one step, so its listeners see a single Move.
        /// </summary>
        public static bool MoveByOffset<T>(this IList<T> list, T item, int offset)
        {
            var index = list.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            var newIndex = index + offset;
            if (newIndex < 0 || newIndex >= list.Count)
            {
                return false;
            }
            if (newIndex == index)
            {
                return true;
            }
            if (list is ObservableCollection<T> oc)
            {
                oc.Move(index, newIndex);
            }
            else
            {
                list.RemoveAt(index);
                list.Insert(newIndex, item);
            }
            return true;
        }
    }
}
