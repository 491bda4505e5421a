using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Synchronization state of a record as the local cache reports it, and waiting for it.
	/// </summary>
	public partial class DataItem
	{
		SynchronizationState _synchronizationState = SynchronizationState.Synchronized;
		string _synchronizationMessage;
		DateTime? _synchronizationMessageTimestamp;
		bool _isSynchronized = true;
		DateTime _synchronizationDelayUntil;
		readonly Subject<SynchronizationState> _whenSynchronizationStateChanged = new Subject<SynchronizationState>();

		public SynchronizationState SynchronizationState
		{
			get { return _synchronizationState; }
			set { SetSynchronizationState(value, _synchronizationMessage, true); }
		}

		public string SynchronizationMessage => _synchronizationMessage;

		/// <summary>
		/// When the message was last set (UTC); null when there is none.
		/// </summary>
		public DateTime? SynchronizationMessageTimestamp => _synchronizationMessageTimestamp;

		/// <summary>
		/// The state shown for the record: its own, or NotSynchronized while a delayed
		/// synchronization waits.
		/// </summary>
		public SynchronizationState AggregatedSynchronizationState =>
			_synchronizationState == SynchronizationState.Synchronized && IsSynchronizationDelayed ? SynchronizationState.NotSynchronized : _synchronizationState;

		public string AggregatedSynchronizationMessage => _synchronizationMessage;

		/// <summary>
		/// True when the server holds the record as it is here.
		/// </summary>
		public bool IsSynchronized
		{
			get { return _isSynchronized; }
			set
			{
				if (_isSynchronized == value)
					return;
				_isSynchronized = value;
				OnPropertyChanged(nameof(IsSynchronized));
			}
		}

		/// <summary>
		/// Sets state and message; with notify the change is raised to the views and to
		/// WhenSynchronized.
		/// </summary>
		public void SetSynchronizationState(SynchronizationState state, string message, bool notify)
		{
			var stateChanged = _synchronizationState != state;
			var messageChanged = _synchronizationMessage != message;
			_synchronizationState = state;
			_synchronizationMessage = message;
			if (messageChanged)
				_synchronizationMessageTimestamp = message == null ? (DateTime?)null : DateTime.UtcNow;
			if (state == SynchronizationState.Synchronized)
				IsSynchronized = true;
			else if (state == SynchronizationState.NotSynchronized)
				IsSynchronized = false;
			if (!notify)
				return;
			if (stateChanged)
			{
				OnPropertyChanged(nameof(SynchronizationState));
				OnPropertyChanged(nameof(AggregatedSynchronizationState));
				OnPropertyChanged(nameof(CanUndo));
			}
			if (messageChanged)
			{
				OnPropertyChanged(nameof(SynchronizationMessage));
				OnPropertyChanged(nameof(AggregatedSynchronizationMessage));
				OnPropertyChanged(nameof(SynchronizationMessageTimestamp));
			}
			_whenSynchronizationStateChanged.OnNext(state);
		}

		/// <summary>
		/// True while a synchronization of the record is held back (see SetSynchronizationDelay).
		/// </summary>
		public bool IsSynchronizationDelayed => DateTime.UtcNow < _synchronizationDelayUntil;

		/// <summary>
		/// Holds the synchronization of the record back for the given time, so quick successive
		/// changes go to the server together.
		/// </summary>
		public void SetSynchronizationDelay(TimeSpan delay)
		{
			_synchronizationDelayUntil = DateTime.UtcNow + delay;
		}

		/// <summary>
		/// Asks the host to synchronize its changes now (the record's among them).
		/// </summary>
		public void Synchronize()
		{
			MobileHost?.Data?.Synchronize();
		}

		bool IsWaitingForServer =>
			IsPersistent && !_isDisposed && !_isDeleted && _synchronizationState == SynchronizationState.NotSynchronized;

		/// <summary>
		/// Completes once the record no longer waits for the server (synchronized, failed or
		/// needing a decision), or when the time is up.
		/// </summary>
		public async Task WhenSynchronized(TimeSpan timeout)
		{
			using (var cts = new CancellationTokenSource(timeout))
				await WhenSynchronizedAsync(cts.Token, false).ConfigureAwait(false);
		}

		/// <summary>
		/// Completes once the record no longer waits for the server; cancelling the token stops the
		/// wait with OperationCanceledException.
		/// </summary>
		public Task WhenSynchronized(CancellationToken ct)
		{
			return WhenSynchronizedAsync(ct, true);
		}

		async Task WhenSynchronizedAsync(CancellationToken ct, bool throwOnCancel)
		{
			if (!IsWaitingForServer)
				return;
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			using (_whenSynchronizationStateChanged.Subscribe(_ =>
			{
				if (!IsWaitingForServer)
					tcs.TrySetResult(true);
			}, () => tcs.TrySetResult(true)))
			using (ct.Register(() => tcs.TrySetResult(false)))
			{
				if (!IsWaitingForServer)
					return;
				var done = await tcs.Task.ConfigureAwait(false);
				if (!done && throwOnCancel)
					ct.ThrowIfCancellationRequested();
			}
		}

		/// <summary>
		/// The server calls queued for the record, by their ordinal: the initial ones (made before
		/// the record was stored) or the later ones; all when initial is null.
		/// </summary>
		public Task<MobileCall[]> GetCallsAsync(bool? initial = null)
		{
			if (MobileHost == null || Id == 0)
				return Task.FromResult(Array.Empty<MobileCall>());
			return MobileHost.Data.GetCallsAsync(initial, Id);
		}

		/// <summary>
		/// Sends a server function call for the record; the call is queued and synchronized with
		/// the record. A call made while the record is not yet on the server is an initial one.
		/// </summary>
		public Task<MobileCall> BeginInvokeAsync(string name, string[] parameters)
		{
			var isInitial = !IsPersistent || IsCreated && !IsSynchronized;
			return MobileHost.Data.BeginInvokeAsync(isInitial, Id, name, parameters);
		}
	}
}
