/*
 * Wraps SemaphoreSlim so that disposing it cancels waits through a shared token, ending them with
 * OperationCanceledException rather than leaving waiters blocked. The inner semaphore itself is
 * disposed later on a detached task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    public class SemaphoreSafe : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _isDisposed;
        private readonly CancellationTokenSource _ctsDispose = new CancellationTokenSource();

        public SemaphoreSafe(int initialCount)
        {
            _semaphore = new SemaphoreSlim(initialCount);
        }
        public SemaphoreSafe(int initialCount, int maxCount)
        {
            _semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public int CurrentCount => _semaphore.CurrentCount;
        public int Release()
        {
            return _semaphore.Release();
        }

        public void Wait()
        {
            _semaphore.Wait(_ctsDispose.Token);
        }
        public Task WaitAsync()
        {
            return _semaphore.WaitAsync(_ctsDispose.Token);
        }
        /// <summary>
        /// Wait(0) takes a slot only if one is free right now and returns whether it did.
        /// </summary>
        public bool AcquireWithoutWait()
        {
            return _semaphore.Wait(0);
        }

        public Task<bool> WaitAsync(TimeSpan timeout)
        {
            return _semaphore.WaitAsync(timeout, _ctsDispose.Token);
        }


        /// <summary>
        /// The linked source ends the wait on either the caller's token or disposal, and is
        /// disposed once the wait completes.
        /// </summary>
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _ctsDispose.Token))
            {
                await _semaphore.WaitAsync(cts.Token).ConfigureAwait(false);
            }
        }
        #region IDisposable

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            // Cancelled first, so every wait on the shared token ends before the semaphore is
            // disposed.
            _ctsDispose.Cancel();
            _ctsDispose.Dispose();
            SmartDispatcher.RunDetachedTask(DisposeDetached);
        }

        private async Task DisposeDetached()
        {
            // Waits up to 100 ms for a slot before disposing the semaphore; whether a slot was
            // obtained is not checked.
            await _semaphore.WaitAsync(100).ConfigureAwait(false);
            _semaphore.Dispose();
        }
        #endregion
    }
}
