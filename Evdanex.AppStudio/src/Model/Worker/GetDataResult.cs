using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model.Worker
{
    /// <summary>
    /// Items of one page of a GetDataRequest. On the wire the items travel as contracts, which
    /// become DataItems in FinalizeDeserializationAsync, once the application is known.
    /// </summary>
    [DataContract]
    public class GetDataResult
    {
        private List<DataItem> _items;

        public List<DataItem> Items {
            get { return _items ?? (_items = new List<DataItem>()); }
            set { _items = value; }
        }

        [DataMember]
        public List<DataItemContract> ItemContracts { get; set; }

        /// <summary>
        /// -1 when the total was not counted.
        /// </summary>
        [DataMember]
        [DefaultValue(-1)]
        public int TotalCount { get; set; } = -1;

        /// <summary>
        /// Null when no further page follows (token paging).
        /// </summary>
        [DataMember]
        public string ContinuationToken { get; set; }

        [DataMember]
        [DefaultValue(GetDataResultType.GetDataResultWithCount)]
        public GetDataResultType Type { get; set; } = GetDataResultType.GetDataResultWithCount;

        /// <summary>
        /// True when no further page follows (offset paging).
        /// </summary>
        [DataMember]
        [DefaultValue(false)]
        public bool EndOfData { get; set; }

        public int Count => Items.Count;

        /// <summary>
        /// Turns the received contracts into items of the given application.
        /// </summary>
        public async Task FinalizeDeserializationAsync(MobileApplication application)
        {
            if (ItemContracts == null)
                return;
            var items = new List<DataItem>(ItemContracts.Count);
            foreach (var dic in ItemContracts)
            {
                // A contract carries no name; the record is named from its key, as a read reference is.
                var di = await dic.ToDataItemAsync(application).ConfigureAwait(false);
                await di.GenerateNameAsync().ConfigureAwait(false);
                items.Add(di);
            }
            Items = items;
            ItemContracts = null;
        }
    }
}
