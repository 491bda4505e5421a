/*
 * Describes a disposable read result: its result type, counts, continuation token and end-of-data
 * flag, with items fetched asynchronously by index.
 */
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    public interface IGetDataContext : System.IDisposable
    {
        Evdanex.AppStudio.Model.Worker.GetDataResultType Type { get; }
        bool EndOfData { get; }
        string ContinuationToken { get; }
        int Count { get; }
        int TotalCount { get; }
        Task<Evdanex.AppStudio.Runtime.DataItem> GetItemAsync(int index);
    }
}
