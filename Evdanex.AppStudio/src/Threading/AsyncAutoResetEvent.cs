using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    /// <summary>
    /// An event that releases one waiter per <see cref="Set"/>; a Set with nobody waiting is kept
    /// for the next waiter (several such Sets count once).
    /// </summary>
    public sealed class AsyncAutoResetEvent
    {
        private readonly Nito.AsyncEx.AsyncAutoResetEvent _event;

        public AsyncAutoResetEvent(bool set = false)
        {
            _event = new Nito.AsyncEx.AsyncAutoResetEvent(set);
        }

        public bool IsSet => _event.IsSet;

        public void Set() => _event.Set();

        public Task WaitAsync() => _event.WaitAsync();

        /// <summary>
        /// Cancelling the token ends this wait only; it does not consume a Set.
        /// </summary>
        public Task WaitAsync(CancellationToken cancellationToken) => _event.WaitAsync(cancellationToken);
    }
}
