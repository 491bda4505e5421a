/*
 * Reports IsOnline and asynchronously reads a list of DataItem for a MobileQuery.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime {

    public interface IDataSourceReader {
        bool IsOnline { get; }
        /// <summary>
        /// Omitting online passes null.
        /// </summary>
        Task<List<DataItem>> GetAllDataAsync(MobileQuery mq,bool? online=null);
    }

}
