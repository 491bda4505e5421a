using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Worker
{
    /// <summary>
    /// Asks for the items of a query, a page at a time. Count caps the whole result and
    /// PageMaxCount one page; a negative value means no cap, 0 asks for nothing (Count) or for the
    /// count only (PageMaxCount).
    /// </summary>
    [DataContract]
    public class GetDataRequest
    {
        #region Properties

        [DataMember]
        public MobileQuery Query { get; set; }

        [DataMember]
        [DefaultValue(GetDataRequestType.DataItems)]
        public GetDataRequestType Type { get; set; } = GetDataRequestType.DataItems;

        [DataMember]
        public DataItemContract Filter { get; set; }

        [DataMember]
        public Dictionary<string, string> Parameters { get; set; }

        [DataMember]
        public string QuickFindCriteria { get; set; }

        [DataMember]
        [DefaultValue(-1)]
        public int Count { get; set; } = -1;

        [DataMember]
        [DefaultValue(-1)]
        public int PageMaxCount { get; set; } = -1;

        /// <summary>
        /// Rows of one online page (offset paging).
        /// </summary>
        [DataMember]
        [DefaultValue(0)]
        public int Limit { get; set; }

        /// <summary>
        /// First row of the online page (offset paging).
        /// </summary>
        [DataMember]
        [DefaultValue(0)]
        public int Offset { get; set; }

        /// <summary>
        /// Identifies an online list kept open on the server; 0 means none.
        /// </summary>
        [DataMember]
        [DefaultValue(0)]
        public int DataSetId { get; set; }

        /// <summary>
        /// Milliseconds between the server's checks for changes of the data set; 0 means none.
        /// </summary>
        [DataMember]
        [DefaultValue(0)]
        public int PushCheckInterval { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsPublic { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsDataCache { get; set; }

        [DataMember]
        [DefaultValue(false)]
        public bool IsDirectOnline { get; set; }

        #endregion

        /// <summary>
        /// Rows to read for one page: the page size and one row more, which tells whether another
        /// page follows, but never more than Count. Null means no limit.
        /// </summary>
        public int? CalculateLimit()
        {
            int? limit = null;
            if (PageMaxCount > 0)
                limit = PageMaxCount + 1;
            if (Count > 0 && (limit == null || limit.Value > Count))
                limit = Count;
            return limit;
        }

        /// <summary>
        /// Reads rows with read and turns them into items with step until the page or Count is
        /// full. Returns the offset of the next page, or null when no row is left.
        /// </summary>
        public async Task<int?> FillListAsync(IList<DataItem> list, int offset, Func<Task<bool>> read, Func<Task<DataItem>> step)
        {
            int pageMax = PageMaxCount > 0 ? PageMaxCount : int.MaxValue;
            int remaining = Count >= 0 ? Math.Max(0, Count - offset) : int.MaxValue;
            int n = 0;
            while (n < remaining && await read().ConfigureAwait(false)) {
                // A row beyond a full page means another page follows.
                if (n >= pageMax)
                    return offset + n;
                var di = await step().ConfigureAwait(false);
                if (di != null)
                    list.Add(di);
                n++;
            }
            return null;
        }
    }
}
