using System.Threading.Tasks;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// Plain HTTP reads of the device, over the shared client.
    /// </summary>
    public class MobileHttpClient
    {
        public Task<string> GetStringAsync(string url) => ApiClient.HttpClient.GetStringAsync(url);
    }
}
