using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    /// <summary>
    /// An event that, once <see cref="Set"/>, lets every waiter through until <see cref="Reset"/>.
    /// </summary>
    public sealed class AsyncManualResetEvent
    {
        private readonly Nito.AsyncEx.AsyncManualResetEvent _event;

        public AsyncManualResetEvent(bool set = false)
        {
            _event = new Nito.AsyncEx.AsyncManualResetEvent(set);
        }

        public bool IsSet => _event.IsSet;

        public void Set() => _event.Set();

        public void Reset() => _event.Reset();

        public Task WaitAsync() => _event.WaitAsync();

        public Task WaitAsync(CancellationToken cancellationToken) => _event.WaitAsync(cancellationToken);
    }
}
