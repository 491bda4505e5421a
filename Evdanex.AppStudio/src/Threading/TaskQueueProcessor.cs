/*
 * Runs added delegates with at most maxThreads running at once, using a semaphore. Each Add counts
 * one pending item and starts a detached worker. WaitAsync closes the processor to further Adds
 * and completes when the count reaches zero. The first failure cancels workers that have not yet
 * started and faults the wait task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Evdanex.AppStudio.Threading
{
    public class TaskQueueProcessor
	{
		public TaskQueueProcessor(int maxThreads, bool keepOrder = false)
		{
			_semaphore = new SemaphoreSafe(maxThreads, maxThreads);
			// With keepOrder, workers ignore their own delegate and dequeue the oldest item once
			// they get a slot, so items start in Add order even if workers acquire slots out of
			// order.
			if (keepOrder)
				_queue = new Queue<QueueItem>();
		}

		public void Add(Func<Task> funcTask)
		{
			if (funcTask == null) throw new ArgumentNullException(nameof(funcTask));
			Run(funcTask, null);
		}

		public void Add(Action action)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));
			Run(null, action);
		}

		private class QueueItem
		{
			public Func<Task> FuncTask { get; set; }
			public Action Action { get; set; }
		}

		private void Run(Func<Task> funcTask, Action action)
		{
			lock (_lockObj)
			{
				// After WaitAsync, Add throws InvalidOperationException, so one instance serves
				// one batch.
				if (_isWaiting)
					throw new InvalidOperationException("Cannot add more task after WaitAsync");

				_queueCount++;
				_queue?.Enqueue(new QueueItem {FuncTask = funcTask, Action = action});
			}

			SmartDispatcher.RunDetachedTask(async () =>
			{
				try
				{
					// Cancellation after a failure stops waiting workers here. The outer catch
					// swallows that, and the finally block still decrements the count.
					await _semaphore.WaitAsync(_cts.Token).ConfigureAwait(false);
					try
					{
						if (_queue != null)
						{
							lock (_lockObj)
							{
								if (_queue.Count == 0)
									return;

								var queueItem = _queue.Dequeue();
								action = queueItem.Action;
								funcTask = queueItem.FuncTask;
							}
						}
						action?.Invoke();
						if (funcTask != null) await funcTask().ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						Log.Warn(ex, "Exception");
						// The first exception faults the wait task, and any later TrySetResult has
						// no effect.
						_tcs.TrySetException(ex);
						_cts.Cancel();
					}
					finally
					{
						_semaphore.Release();
					}
				}
				catch
				{ }
				finally
				{
					lock (_lockObj)
					{
						_queueCount--;
						// Completes the wait only once WaitAsync has been called and the last
						// worker has finished.
						if (_isWaiting && _queueCount == 0)
							_tcs.TrySetResult(0);
					}
				}
			});
		}

		public Task WaitAsync()
		{
			lock (_lockObj)
			{
				_isWaiting = true;
				// If nothing is pending, the wait completes at once.
				if (_queueCount == 0)
					_tcs.TrySetResult(0);
			}

			return _tcs.Task;
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly SemaphoreSafe _semaphore;
		private readonly Queue<QueueItem> _queue;
		private readonly object _lockObj = new object();
		private bool _isWaiting;
		private int _queueCount;
		private readonly TaskCompletionSource<int> _tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
	}
}
