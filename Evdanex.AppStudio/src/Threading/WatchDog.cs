/*
 * Detects a stalled loop: Signal records a heartbeat, and GetIsAlive reports false once more time
 * has passed since the last heartbeat than the timeout allows. When AutoReset is off, a timed-out
 * watchdog stays dead: Signal then throws, and GetIsAlive returns false without checking.
 */
using System;
using NLog;

namespace Evdanex.AppStudio.Threading
{
    public class WatchDog
	{
		public bool AutoReset { get; set; } = true;
		private DateTime _lastAccess;
		private string _lastAccessMessage;
		private TimeSpan? _deadlockTimeout;

		public WatchDog(string name, TimeSpan deadlockTimeoutDefault)
		{
			_name = name;
			_deadlockTimeoutDefault = deadlockTimeoutDefault;
		}

		/// <summary>
		/// Each call replaces the timeout, so passing null returns to the default. Call Signal
		/// before the first check, because _lastAccess starts at DateTime.MinValue and would read
		/// as timed out.
		/// </summary>
		public void Signal(string msg = null, TimeSpan? deadlockTimeout = null)
		{
			lock (_syncObject)
			{
				if (!_isAlive && !AutoReset)
					throw new OperationCanceledException("Deadlock");
				
				_isAlive = true;
				_lastAccessMessage = msg;
				_lastAccess = DateTime.UtcNow;
				_deadlockTimeout = deadlockTimeout;
			}
		}

		private TimeSpan DeadlockTimeout => _deadlockTimeout ?? _deadlockTimeoutDefault;

		public bool GetIsAlive() => GetIsAlive(DateTime.UtcNow);

		public bool GetIsAlive(DateTime utcNow)
		{
			string lastAccessMessage;
			TimeSpan deadlockTimeout;

			lock (_syncObject)
			{
				if (!_isAlive && !AutoReset)
					return false;

				deadlockTimeout = DeadlockTimeout;
				// A last access later than now is clamped to now, which counts as alive after the
				// clock moves back.
				if (_lastAccess > utcNow)
					_lastAccess = utcNow; //Handle case where our clock changed

				// With a 30-second timeout and a signal at t=0, a check at t=25 is alive, while a
				// check at t=31 marks the watchdog dead and logs a warning.
				if (utcNow - _lastAccess <= deadlockTimeout)
				{
					_isAlive = true;
					return true;
				}
				lastAccessMessage = _lastAccessMessage;
				_isAlive = false;
			}
			// Logs outside the lock so logging never holds up Signal.
			Log.Warn($"{_name} - deadlock, msg={lastAccessMessage}, deadlockTimeout={deadlockTimeout}");
			return false;
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly string _name;
		private readonly object _syncObject = new object();
		private readonly TimeSpan _deadlockTimeoutDefault;
		private bool _isAlive = true;
	}
}
