/*
 * Client with two setup methods: Initialize takes TLS and WSS certificates, a place contract and
 * the function, pwz and pesel strings, while InitializeAsync takes a DocumentServiceConfiguration
 * and a DataItem. Of the remaining calls, only ZapisPakietuReceptAsync returns data, a
 * PakietReceptInfo.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Extensions
{
    public interface IObsługaReceptyClient
    {
        void Initialize(X509Certificate2 certTls, X509Certificate2 certWss, DataItemContract dicPlace, string function, string pwz, string pesel);
        Task WeryfikacjaPakietuReceptAsync(string[] recepty);
        Task InitializeAsync(DocumentServiceConfiguration cfg, DataItem di);
        Task<PakietReceptInfo> ZapisPakietuReceptAsync(string[] recepty);
        Task ZapisDokumentuAnulowaniaReceptyAsync(string kluczRecepty, string dokumentAnulowaniaRecepty);
    }
}
