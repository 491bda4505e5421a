/*
 * Pairs an integer type code with a long timestamp value.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Data
{
    public class DbTimestamp
    {
        public int Type { get; set; }
        public long Timestamp { get; set; }
    }
}
