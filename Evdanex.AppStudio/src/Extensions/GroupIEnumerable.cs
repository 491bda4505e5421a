/*
 * Two enumerable group types that wrap a list of items together with a group identity. Equality
 * and hashing use only that identity, never the items, so groups with the same identity but
 * different contents compare equal.
 */
#region Using directives

using System.Collections;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// Identity is the pair TabName and SectionName.
    /// </summary>
    public class GroupIEnumerable<T> : IEnumerable<T>
    {
        public string TabName { get; set; }
        public string SectionName { get; set; }

        public IList<T> Items { get; set; }

        /// <summary>
        /// Items stays null here, so it must be assigned before the group is enumerated.
        /// </summary>
        public GroupIEnumerable(string tabName, string sectionName)
        {
            this.TabName = tabName;
            this.SectionName = sectionName;
        }
        /// <summary>
        /// The given list is stored as is, so later changes to it show through the group; a List
        /// argument picks this overload over the copying one below.
        /// </summary>
        public GroupIEnumerable(string tabName, string sectionName, List<T> items)
            : this(tabName, sectionName)
        {
            this.Items = items;
        }
        /// <summary>
        /// Copies the sequence into a new list, so later changes to the source are not seen.
        /// </summary>
        public GroupIEnumerable(string tabName, string sectionName, IEnumerable<T> items)
            : this(tabName, sectionName)
        {
            this.Items = new List<T>(items);
        }

        public override bool Equals(object obj)
        {
            var igr = obj as GroupIEnumerable<T>;
            return igr != null && this.TabName == igr.TabName &&
                this.SectionName == igr.SectionName;
        }
        /// <summary>
        /// Combines the two name hashes with bitwise OR; a null name adds nothing, so groups that
        /// compare equal always get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            if (this.TabName != null)
                hash |= this.TabName.GetHashCode();
            if (this.SectionName != null)
                hash |= this.SectionName.GetHashCode();
            return hash;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    /// <summary>
    /// Identity here is Data alone; the IGrouping Key is a separate settable string that plays no
    /// part in equality.
    /// </summary>
    public class GroupIEnumerable<TGroup, TChild> :
    IEnumerable<TChild>, IGrouping<string, TChild>
    {
        public GroupIEnumerable(TGroup Data)
        {
            this.Data = Data;
        }

        public TGroup Data { get; private set; }

        public IList<TChild> Items { get; set; }

        public GroupIEnumerable(TGroup Data, List<TChild> items)
            : this(Data)
        {
            this.Items = items;
        }
        public GroupIEnumerable(TGroup Data, IEnumerable<TChild> items)
            : this(Data)
        {
            this.Items = new List<TChild>(items);
        }

        public override bool Equals(object obj)
        {
            var igr = obj as GroupIEnumerable<TGroup, TChild>;
            return igr != null && this.Data.Equals(igr.Data);
        }
        public override int GetHashCode()
        {
            // A null Data gives a hash of 0.
            int hash = 0;
            if (this.Data != null)
                hash |= this.Data.GetHashCode();
            return hash;
        }

        public IEnumerator<TChild> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        /// <summary>
        /// No constructor sets Key, so it stays null until assigned.
        /// </summary>
        public string Key { get; set; }
    }
}
