/*
 * View model for one object, with string parameters, a filter DataItem and a reload request.
 */
using Evdanex.AppStudio.Runtime;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Extensions
{
    public interface IObjectItemViewModel
    {
        Dictionary<string, string> Parameters { get; }
        DataItem Filter { get; }
        void DoReload();
    }

}
