/*
 * Lets callers check for thread access and queue an Action as an awaitable Task.
 */
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Extensions
{
    public interface IDispatcher
    {
        bool HasThreadAccess { get; }
        Task RunAsync(Action action);
    }
}
