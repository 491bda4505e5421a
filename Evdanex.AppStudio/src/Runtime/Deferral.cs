using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Signals that deferred work has finished. Complete finishes WhenCompleted, repeated calls are
    /// ignored, and continuations run asynchronously rather than inside Complete.
    /// </summary>
    public class Deferral
    {
        readonly TaskCompletionSource<int> _tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task WhenCompleted
        {
            get { return _tcs.Task; }
        }

        public void Complete()
        {
            _tcs.TrySetResult(0);
        }
    }
}
