/*
 * Merges concurrent calls that share a key, so only one factory runs at a time per key. The first
 * caller registers a TaskCompletionSource task in cache and runs the factory, and later callers
 * with the same key await that task. The key is removed when the run ends, so results are never
 * reused: the next call starts a fresh run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Threading
{
    public class TaskAggregator<T>
	{
		/// <summary>
		/// Uses the empty key, so every call through this overload shares one in-flight run.
		/// </summary>
		public System.Threading.Tasks.Task<T> ExecuteAsync(System.Func<System.Threading.Tasks.Task<T>> task)
		{
			return ExecuteAsync("", task);
		}

		public async System.Threading.Tasks.Task<T> ExecuteAsync(string key, System.Func<System.Threading.Tasks.Task<T>> task)
		{
			System.Threading.Tasks.Task<T> task1 = null;
			System.Threading.Tasks.TaskCompletionSource<T> taskCompletionSource1 = null;
			object obj = cache;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(obj, ref lockTaken);
				if (!cache.TryGetValue(key, out task1))
				{
					// RunContinuationsAsynchronously keeps waiting callers from resuming inline on
					// this caller's thread when the result is set.
					taskCompletionSource1 = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
					cache[key] = taskCompletionSource1.Task;
				}
			}
			finally
			{
				if (lockTaken) Monitor.Exit(obj);
			}
			if (task1 != null)
			{
				return await task1.ConfigureAwait(false);
			}
			try
			{
				T result = await task.Invoke().ConfigureAwait(false);
				obj = cache;
				lockTaken = false;
				try
				{
					Monitor.Enter(obj, ref lockTaken);
					// Removing the key before completing the source means any call that arrives
					// after this point starts a new run.
					cache.Remove(key);
				}
				finally
				{
					if (lockTaken) Monitor.Exit(obj);
				}
				taskCompletionSource1.TrySetResult(result);
				return result;
			}
			catch (Exception ex)
			{
				obj = cache;
				lockTaken = false;
				try
				{
					Monitor.Enter(obj, ref lockTaken);
					cache.Remove(key);
				}
				finally
				{
					if (lockTaken) Monitor.Exit(obj);
				}
				// Waiting callers see the same exception, and the first caller rethrows it.
				taskCompletionSource1.TrySetException(ex);
				throw;
			}
		}

		private Dictionary<string, System.Threading.Tasks.Task<T>> cache = new Dictionary<string, System.Threading.Tasks.Task<T>>();
	}
}
