/*
 * Static entry point for running code on the UI thread through an IDispatcher taken from the
 * service provider, and for starting background work. BeginInvoke runs code inline when there is
 * no dispatcher or the caller already has thread access, and queues it otherwise. The RunAsync
 * overloads wrap BeginInvoke with a TaskCompletionSource so the caller gets the result or
 * exception. RunBackgroundAsync leaves a thread that has a SynchronizationContext, and
 * RunDetachedTask starts work nobody awaits and logs its failures.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using NLog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    public static class SmartDispatcher
    {
        private static readonly Logger Log = LogManager.GetLogger("SmartDispatcher");
        private static IDispatcher _instance;
        private static bool _isInitialized;

        public static bool IsValid => (_instance != null);

        /// <summary>
        /// Runs only once. Before it runs, _instance is null, so BeginInvoke runs everything inline
        /// on the caller's thread.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized)
                return;

            _instance = ServiceProvider.Instance.GetServices<IDispatcher>(false);
            _isInitialized = true;
        }

        public static bool HasThreadAccess => ((_instance != null) && _instance.HasThreadAccess);

        [Conditional("DEBUG")]
        public static void AssertThreadAccess()
        {
        }

        /// <summary>
        /// An async void method: the caller cannot observe failures, so they are caught and logged
        /// here. With alwaysQueue true, the action is queued even when the caller already has
        /// thread access.
        /// </summary>
        public static async void BeginInvoke(Action a, bool alwaysQueue = false)
        {
            try
            {
                if ((_instance == null) || ((alwaysQueue == false) && (HasThreadAccess == true)))
                    a();
                else
                    await _instance.RunAsync(a).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogUserInterfaceError(ex);
            }
        }

        private static void LogUserInterfaceError(Exception ex)
        {
            Log.Fatal(ex, "Exception");
        }

        public static void BeginInvoke(Func<Task> task, bool alwaysQueue = false)
        {
            // The task is wrapped in an async lambda so its failures after the first await are
            // logged too.
            BeginInvoke(
                (Action)(async () =>
                {
                    try
                    {
                        await task().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogUserInterfaceError(ex);
                    }
                }), alwaysQueue);
        }



        /// <summary>
        /// Runs the action at once on the main (UI) thread, or queues it there from any other
        /// thread; exceptions are logged.
        /// </summary>
        public static void EnsureInvokeInMainThread(Action action)
        {
            BeginInvoke(action, false);
        }

        /// <summary>
        /// Queued even from the UI thread, so it runs after the current work; with no dispatcher it
        /// still runs inline.
        /// </summary>
        public static void CallLaterAsync(Action akcja)
        {
            BeginInvoke(akcja, true);
        }

        public static void CallLaterAsync(Func<Task> task)
        {
            BeginInvoke(task, true);
        }



        public static Task<T> RunAsync<T>(Func<Task<T>> akcjaTask, bool alwaysQueue = false)
        {
            // The result or exception goes to the returned task rather than to the log.
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // dispatcher thread.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(async () =>
            {
                try
                {
                    tcs.TrySetResult(await akcjaTask().ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, alwaysQueue);
            return tcs.Task;
        }

        public static Task RunAsync(Func<Task> akcjaTask, bool alwaysQueue = false)
        {
            var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(async () =>
            {
                try
                {
                    await akcjaTask().ConfigureAwait(false);
                    tcs.TrySetResult(0);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, alwaysQueue);
            return tcs.Task;
        }


        public static Task<T> RunAsync<T>(Func<T> akcja, bool alwaysQueue = false)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(() =>
            {
                try
                {
                    tcs.TrySetResult(akcja());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, alwaysQueue);
            return tcs.Task;
        }

        public static Task RunAsync(Action akcja, bool alwaysQueue = false)
        {
            var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(() =>
            {
                try
                {
                    akcja();
                    tcs.TrySetResult(0);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, alwaysQueue);
            return tcs.Task;
        }



        /// <summary>
        /// On a thread with a SynchronizationContext, such as the UI thread, the work moves to the
        /// thread pool. Otherwise it runs directly on the current thread up to its first await.
        /// </summary>
        public static Task<T> RunBackgroundAsync<T>(Func<Task<T>> akcjaTask)
        {
            if (SynchronizationContext.Current != null)
                return Task.Run(akcjaTask);

            return akcjaTask();

        }

        public static Task RunBackgroundAsync(Func<Task> akcjaTask)
        {
            if (SynchronizationContext.Current != null)
                return Task.Run(akcjaTask);

            return akcjaTask();
        }

        public static Task<T> RunBackgroundAsync<T>(Func<T> akcjaTask)
        {
            if (SynchronizationContext.Current != null)
                return Task.Run(akcjaTask);

            // Without a context the function runs synchronously, so its exception is thrown to the
            // caller instead of being stored in the task.
            return Task.FromResult(akcjaTask());
        }

        public static Task RunBackgroundAsync(Action akcja)
        {
            if (SynchronizationContext.Current != null)
                return Task.Run(akcja);

            akcja();
            return Task.CompletedTask;
        }


        /// <summary>
        /// Always runs on the thread pool, whatever the current context.
        /// </summary>
        public static Task<T> RunTask<T>(Func<Task<T>> akcjaTask)
        {
            return Task.Run(akcjaTask);
        }

        public static Task RunTask(Func<Task> akcjaTask)
        {
            return Task.Run(akcjaTask);
        }


        /// <summary>
        /// The work runs on the thread pool and is not awaited by the caller; failures are logged
        /// as warnings.
        /// </summary>
        public static async void RunDetachedTask(Func<Task> akcjaTask)
        {
            try
            {
                await Task.Run(akcjaTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "RunDetachedTask(Func<Task>)");
            }
        }

        public static async void RunDetachedTask(Action akcja)
        {
            try
            {
                await Task.Run(akcja).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "RunDetachedTask(Action)");
            }
        }

        public static void RunDetachedTask(Func<Task> akcjaTask, TimeSpan ts)
        {
            // Runs the task after the delay on the default scheduler. The ContinueWith task is not
            // returned, so failures are only logged.
            Task.Delay(ts).ContinueWith(async t =>
            {
                try
                {
                    await akcjaTask().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "RunDetachedTask(Func<Task>, TimeSpan)");
                }
            }, TaskScheduler.Default);
        }

        public static void RunDetachedTask(Action akcja, TimeSpan ts)
        {
            Task.Delay(ts).ContinueWith(t =>
            {
                try
                {
                    akcja();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "RunDetachedTask(Action, TimeSpan)");
                }
            }, TaskScheduler.Default);
        }
    }
}
