using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Api;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// JSON over HTTP to the controller (hub discovery) and to outside web APIs, through one
    /// shared HttpClient.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Shared by every request of the process, so connections are reused.
        /// </summary>
        public static HttpClient HttpClient { get; } = new HttpClient();

        /// <summary>
        /// The controller used when an application names none.
        /// </summary>
        public static Uri DefaultBaseUrl => CommunicationManager.GetMicrosoftAzureAddress();

        public Uri BaseUrl { get; set; } = DefaultBaseUrl;

        /// <summary>
        /// Reads the JSON reply of a GET of the address (relative to BaseUrl, or absolute).
        /// </summary>
        public async Task<T> InvokeGetAsync<T>(string address, CancellationToken ct)
        {
            var uri = Uri.TryCreate(address, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? absolute
                : new Uri(BaseUrl, address);
            using (var response = await HttpClient.GetAsync(uri, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        /// <summary>
        /// The hubs that serve the application: GET {controller}/api/applications/{id}/hubs.
        /// </summary>
        public Task<ApplicationHubInfo[]> GetApplicationHubInfoAsync(Guid applicationId, CancellationToken ct)
        {
            return InvokeGetAsync<ApplicationHubInfo[]>($"api/applications/{applicationId:D}/hubs", ct);
        }
    }
}
