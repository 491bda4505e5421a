using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// A hint for building the view of a view item, a view or a section (grid position, header,
    /// picklist look, list options …). An item keeps at most one hint of each kind in ViewHints.
    /// </summary>
    [DataContract]
    public abstract class ViewHint
    {
    }

    public static class ViewHintExtensions
    {
        /// <summary>
        /// The hint of kind T of the item; with create, a new one is added when there is none.
        /// </summary>
        public static T GetViewHint<T>(this IViewBuilderCacheable item, bool create = false) where T : ViewHint, new()
        {
            return GetViewHint<T>(item.ViewHints, create);
        }

        public static T GetViewHint<T>(this List<ViewHint> viewHints, bool create = false) where T : ViewHint, new()
        {
            var hint = viewHints.OfType<T>().FirstOrDefault();
            if (hint == null && create)
            {
                hint = new T();
                viewHints.Add(hint);
            }
            return hint;
        }
    }
}
