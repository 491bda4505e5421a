/*
 * Runs actions on the Xamarin.Forms main thread and exposes their completion as a Task. RunAsync
 * queues the action and returns at once, and the task finishes after the action runs, carrying any
 * exception it threw.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Platform.Extensions
{
    class Dispatcher : AppStudio.Extensions.IDispatcher
    {
        /// <summary>
        /// Reports false unconditionally, even when called on the main thread.
        /// </summary>
        public bool HasThreadAccess => false;

        public Task RunAsync(Action action)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(0);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            return tcs.Task;
        } 
    }
}
