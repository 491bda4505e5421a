/*
 * Single-method contract that displays a Toast model object.
 */
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Extensions
{
    public interface IToastService
    {
        void Show(Toast toast);
    }
}
