using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    /// <summary>
    /// Declares no members; all behaviour comes from ConvBase.
    /// </summary>
    class ConvMissingRelatedObject : ConvBase
    {
    }
}
