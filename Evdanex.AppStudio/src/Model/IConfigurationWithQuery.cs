/*
 * Lets a configuration expose one MobileQuery that callers can read and replace.
 */
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// IConfigurationWithQuery.
    /// </summary>
    public interface IConfigurationWithQuery
    {
        MobileQuery Query { get; set; }
    }
}
