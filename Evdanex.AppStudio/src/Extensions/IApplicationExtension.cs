/*
 * Declares an extension that asynchronously supplies the logon MobileApplication, and a factory
 * that chooses such an extension from an adapter id string.
 */
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Extensions
{
    public interface IApplicationExtension
    {
        Task<MobileApplication> GetLogOnApplicationAsync();
    }

    public interface IApplicationExtensionFactory
    {
        IApplicationExtension GetFromAdapterId(string adapterId);
    }
}
