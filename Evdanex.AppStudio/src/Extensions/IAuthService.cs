/*
 * Takes an AuthData and asynchronously returns an AuthData from GetAccessTokenAsync.
 */
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Extensions
{
    public interface IAuthService
    {
        Task<AuthData> GetAccessTokenAsync(AuthData ad);
    }
}
