/*
 * Pairs a data item with the bulk operation to apply to it, and pairs each processed item with the
 * exception contract reported for it.
 */
using System;

namespace Evdanex.AppStudio.Model.Worker
{
    public class BulkOperationItem
    {
        public BulkOperationType Operation { get; set; }
        public Evdanex.AppStudio.Runtime.DataItem DataItem { get; set; }
    }

    public class BulkOperationItemResult
    {
        public Evdanex.AppStudio.Runtime.DataItem DataItem { get; set; }
        public MobileExceptionContract Exception { get; set; }
    }
}
