using System;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// A list of pairs that a collection initializer can fill as { { a, b }, { c, d } }.
    /// </summary>
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item1, T2 item2)
        {
            Add(new Tuple<T1, T2>(item1, item2));
        }
    }
}
