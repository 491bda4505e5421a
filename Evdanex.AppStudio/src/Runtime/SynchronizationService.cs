/*
 * Keeps a plan of local items waiting for upload and a table of items waiting for download, and
 * runs two background loops, started in the constructor, that work through them. Callers queue ids
 * with AddToPlanUpload(Async), or with AddToPlanComplex(Async), which also queues referenced
 * items, calls and aggregated items before or after the item. Each queued PlanItem carries a
 * completion that callers await. The upload loop wakes on _planUploadExecute, checks New, NotValid
 * and Delayed entries with IsSynchronizationAllowedAsync and a deadlock detector, and sends every
 * Valid entry in one detached batch. The batch task then finalizes each entry or requeues it.
 * _planUploadAllowManipulation guards _planUpload, a lock on _planDownload guards the download
 * table, and Dispose sets _isDisposed and signals both loops so they can exit.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Provides synchronization between the local and remote data sources.
	/// </summary>
	public class SynchronizationService : IDisposable
	{
		static readonly Logger Log = LogManager.GetLogger(nameof(SynchronizationService));
		private readonly LocalCache _lc;
		private readonly MobileHost _mh;

		/// <summary>
		/// Ordered upload plan; the order is kept when entries are batched into one
		/// SynchronizeAsync call. Entries are added and removed only while
		/// _planUploadAllowManipulation is held. One id can appear twice: once as Synchronizing and
		/// once in another state.
		/// </summary>
		private readonly List<PlanItem> _planUpload = new List<PlanItem>();
		/// <summary>
		/// Used as an async mutex (one slot, at most one holder) around reads and changes of
		/// _planUpload.
		/// </summary>
		private readonly SemaphoreSafe _planUploadAllowManipulation = new SemaphoreSafe(1, 1);
		/// <summary>
		/// Set by ExecutePlanUploadStep to wake ExecuteUpload for another pass.
		/// </summary>
		private readonly AsyncAutoResetEvent _planUploadExecute = new AsyncAutoResetEvent();
		/// <summary>
		/// Runs ExecutePlanUploadStep through a 500 ms aggregator. It is used while Delayed entries
		/// exist, so the plan is re-checked later and not straight away.
		/// </summary>
		private readonly DelayedTaskAggregator _dtaExecutePlanStepWithDelay;

		/// <summary>
		/// Pending downloads: item id mapped to the completion shared by every requester of that
		/// id. Guarded by lock on this dictionary and drained by both loops.
		/// </summary>
		private readonly Dictionary<int, TaskCompletionSource<bool>> _planDownload = new Dictionary<int, TaskCompletionSource<bool>>();
		private readonly AsyncAutoResetEvent _planDownloadExecute = new AsyncAutoResetEvent();
		/// <summary>
		/// Built in the constructor with a one-second span and _planDownloadExecute.Set, so
		/// download requests reach ExecuteDownload through this aggregator.
		/// </summary>
		private readonly DelayedTaskAggregator _onDownload;

		/// <summary>
		/// Ids currently inside AddToPlanComplexAsync, guarded by lock on the list. Recursive calls
		/// use it to stop when they reach an id already being expanded.
		/// </summary>
		private readonly List<int> _duringAddToPlanComplex = new List<int>();

		private bool _isDisposed;
		/// <summary>
		/// Starts 30 minutes ahead, so the upload loop first clears its deadlock detector on the
		/// first pass at least 30 minutes after construction.
		/// </summary>
		private DateTime _lastDeadLockClear = DateTime.UtcNow.AddMinutes(30);

		/// <summary>
		/// New: just queued; Valid: allowed and sendable now; Synchronizing: handed to an upload
		/// batch; NotValid: blocked by validation; Delayed: allowed, but the item reports its
		/// synchronization as delayed.
		/// </summary>
		public enum PlanItemState { New, Valid, Synchronizing, NotValid, Delayed }

		#region public class PlanItem

		/// <summary>
		/// An entry in the upload plan: the item id, the item version when it was queued, and a
		/// completion that every caller waiting on this entry shares.
		/// </summary>
		public class PlanItem
		{
			private TaskCompletionSource<bool> tcs;

			public int ItemId { get; set; }
			public int Version { get; set; }
			public PlanItemState State { get; set; }

			public PlanItem(int itemId, int version)
			{
				ItemId = itemId;
				Version = version;
				// Continuations run asynchronously, so awaiting callers do not run inline inside
				// the upload loop when Finalize is called while the loop holds the plan semaphore.
				tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				State = PlanItemState.New;
			}

			/// <summary>
			/// TrySetResult makes repeated calls harmless; the first result stays.
			/// </summary>
			internal void Finalize(bool result)
			{
				tcs.TrySetResult(result);
			}

			public Task<bool> WaitAsync()
			{
				return tcs.Task;
			}
		}

		#endregion // public class PlanItem

		#region private class DeadLockDetector

		/// <summary>
		/// Records which item (by id and version) waits on which aggregated item, and refuses an
		/// edge that would close a cycle. Within one validation, two items that aggregate each
		/// other therefore cannot block each other.
		/// </summary>
		private class DeadLockDetector
		{
			/// <summary>
			/// A node is identified by id plus version, so a newer version of the same item is a
			/// separate node with no edges yet.
			/// </summary>
			private class LockItem
			{
				public int ItemId { get; private set; }
				public int ItemVersion { get; private set; }

				public LockItem(DataItem di)
				{
					ItemId = di.Id;
					ItemVersion = di.Version;
				}

				public bool IsMatch(DataItem di)
				{
					return ItemId == di.Id && ItemVersion == di.Version;
				}

				public override bool Equals(object obj)
				{
					var li = obj as LockItem;
					if (li == null)
						return false;
					return li.ItemId == ItemId && li.ItemVersion == ItemVersion;
				}

				public override int GetHashCode()
				{
					// Equal nodes hash equal. Mirrored pairs collide, for example (3,5) and (5,3)
					// both give 6, but Equals still tells them apart.
					return ItemId ^ ItemVersion;
				}
			}

			/// <summary>
			/// Maps an item to the items it is waiting on.
			/// </summary>
			private Dictionary<LockItem, List<LockItem>> IdToLockingId = new Dictionary<LockItem, List<LockItem>>();

			public void Clear()
			{
				IdToLockingId.Clear();
			}

			/// <summary>
			/// Walks breadth-first from diLocking over the recorded edges. If the walk reaches
			/// diSync, the edge diSync→diLocking would make a cycle, so the method returns false
			/// and records nothing. Example: with A→B and B→C recorded, AddLock(C, A) visits A,
			/// finds B, visits B, finds C and returns false.
			/// </summary>
			public bool AddLock(DataItem diSync, DataItem diLocking)
			{
				var li = new LockItem(diSync);
				var liLocking = new LockItem(diLocking);
				// Circular recursion is not allowed
				var oldLisSync = new List<LockItem>();
				oldLisSync.Add(liLocking);
				// oldLisSync grows while it is being iterated and works as the queue. The Contains
				// check stops a node being added twice, so the walk ends.
				for (int j = 0; j < oldLisSync.Count; j++)
				{
					List<LockItem> lisLocking;
					if (IdToLockingId.TryGetValue(oldLisSync[j], out lisLocking))
					{
						for (int i = 0; i < lisLocking.Count; i++)
						{
							var liLocked = lisLocking[i];
							if (liLocked.Equals(li))
								return false;
							if (!oldLisSync.Contains(liLocked))
								oldLisSync.Add(liLocked);
						}
					}
				}

				var lisSync = IdToLockingId.GetValueOrCreateNew(li);
				// Duplicate edges are not stored twice.
				if (!lisSync.Contains(liLocking))
					lisSync.Add(liLocking);
				return true;
			}
		}

		#endregion

		#region AddToPlanUpload

		/// <summary>
		/// Fire-and-forget wrapper; the caller sees neither the result nor any exception.
		/// </summary>
		public void AddToPlanUpload(int id)
		{
			SmartDispatcher.RunDetachedTask(() =>	AddToPlanUploadAsync(id));
		}

		/// <summary>
		/// Add item for synchronization, returns true if all synchronization steps 
		/// succeeded, returns false if at least one synchronization step failed,
		/// exceptions are not thrown
		/// </summary>
		public async Task<bool> AddToPlanUploadAsync(int id)
		{
			// The lookup and the insert share one semaphore hold, so concurrent calls for the same
			// id end up with one shared non-synchronizing entry.
			await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
			PlanItem pi;
			try
			{
				// An entry that is already Synchronizing is not reused. A change made during its
				// upload gets a fresh entry holding the newer version.
				pi = GetPlanItemNotSynchronizing(id);
				if (pi == null)
				{
					// Passes isPlanLocked true because this method already holds the semaphore, so
					// GetSafeDataItemAsync skips its own wait and release.
					var di = await GetSafeDataItemAsync(id, true, true).ConfigureAwait(false);
					if (di == null)
					{
						// Ok
						return false;
					}
					// The version captured here is compared after the upload to tell whether the
					// change went through.
					pi = new PlanItem(id, di.Version);
					_planUpload.Add(pi);
					// Only signals the loop. The loop cannot read the plan until the semaphore is
					// released below.
					ExecutePlanUploadStep();
				}
				else
				{
					// Re-adding moves the existing entry to the end of the plan, and so later in
					// the next batch.
					_planUpload.Remove(pi);
					_planUpload.Add(pi);
				}
			}
			finally
			{
				_planUploadAllowManipulation.Release();
			}
			// Awaited after the semaphore is released. The result is set when the upload loop
			// finalizes this entry or drops it as rolled back.
			return await pi.WaitAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Gets safe data item from the local storage and execute:
		/// - DataChanged cleanup, if needed
		/// Returns null if data item doesn't exist or is not persistent
		/// </summary>
		private async Task<DataItem> GetSafeDataItemAsync(int id, bool checkInSynchronizationQueue = true, bool isPlanLocked = false)
		{
			DataItem di = null;
			bool deleteDataChange = false;
			DataItem deleteDataChangeDataItem = null;
			bool isValid = true;
			try
			{
				// A missing item surfaces as a NotFound MobileException, which is handled below.
				di = await _lc.GetDataItemAsync(id).ConfigureAwait(false);
				var dic = await _lc.DatabaseSynchronizer.GetDataItemChangeAsync(id).ConfigureAwait(false);
				if (dic != null)
				{
					// The stored item is newer than its recorded change, so the change record is
					// treated as obsolete and marked for deletion together with the item, which is
					// used for recalculation.
					if (di.Version > dic.Version)
					{
						deleteDataChange = true;
						deleteDataChangeDataItem = di;
					}
				}
			}
			catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound))
			{ // Item doesn't exist -> its change should be deleted
				// deleteDataChangeDataItem stays null here, so after the change record is deleted
				// no state recalculation follows.
				deleteDataChange = true;
			}
			catch (Exception ex)
			{
				// Any other failure sets isValid false, so nothing is deleted and null is
				// returned.
				Log.Error(ex, string.Format("GetDataItem({0})", id));
				isValid = false;
			}
			// The plan check applies only when a change record is about to be deleted. If the item
			// is currently being uploaded (Synchronizing), its change record is kept. The
			// post-upload check passes checkInSynchronizationQueue false so that its own entry
			// does not block this cleanup.
			var doubleLockForPlan = deleteDataChange && checkInSynchronizationQueue;
			if (doubleLockForPlan)
			{
				// The semaphore is taken here only when the caller does not already hold it.
				if (!isPlanLocked) await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
				try
				{
					// Double check to see, if item should be synchronized, but was deleted inside process
					var pi = _planUpload.FirstOrDefault(i => i.ItemId == id && i.State == PlanItemState.Synchronizing);
					if (pi != null)
					{
						deleteDataChange = false;
					}
				}
				finally
				{
					if (!isPlanLocked) _planUploadAllowManipulation.Release();
				}
			}
			if (isValid)
			{
				if (deleteDataChange)
				{
					// Every deletion path returns null, so callers treat the item as having
					// nothing to upload.
					await _lc.DatabaseSynchronizer.DeleteDataItemChangeAsync(id).ConfigureAwait(false);
					if (deleteDataChangeDataItem != null)
					{
						await _lc.Recalculate_SynchronizationStateAsync(deleteDataChangeDataItem).ConfigureAwait(false);
					}
					_lc.RefreshChangesCount();
					di = null;
				}
				else if (di?.IsPersistent == false)
				{ // Data item is not in database
					// A non-persistent item is reported as null, the same as a missing one.
					di = null;
				}
			}
			else
			{
				// data item is not valid
				di = null;
			}
			return di;
		}

		private void ExecutePlanUploadStep()
		{
			_planUploadExecute.Set();
		}

		/// <summary>
		/// Download requests are not signalled directly; they go through the _onDownload
		/// aggregator.
		/// </summary>
		private void ExecutePlanDownloadStep()
		{
			_onDownload.Execute(false);
		}

		#endregion

		#region internal AddToPlanComplex

		/// <summary>
		/// Skips Synchronizing entries. AddToPlanUploadAsync keeps at most one other entry per id,
		/// so FirstOrDefault finds that entry.
		/// </summary>
		private PlanItem GetPlanItemNotSynchronizing(int id)
		{
			return _planUpload.FirstOrDefault(i => i.ItemId == id && i.State != PlanItemState.Synchronizing);
		}

		/// <summary>
		/// async void wrapper that swallows every exception. Callers do not wait for it, so related
		/// items are queued alongside the caller's own work.
		/// </summary>
		internal async void AddToPlanComplex(int id, bool recursiveCall)
		{
			try
			{
				await AddToPlanComplexAsync(id, recursiveCall).ConfigureAwait(false);
			}
			catch { }
		}

		/// <summary>
		/// Recursive called function
		/// - recursiveCall indicates whether a request for an item that is already
		/// being added to the plan is rejected
		/// </summary>
		internal async Task<bool> AddToPlanComplexAsync(int id, bool recursiveCall)
		{
			using (Log.EnterMethod("AddToPlanComplexAsync({0})", id))
			{

				// A recursive call for an id that is already being expanded returns false at once,
				// which breaks cycles such as A referencing B referencing A. A non-recursive call
				// still proceeds and adds the id a second time. Remove deletes one occurrence, so
				// the list stays balanced.
				lock (_duringAddToPlanComplex)
				{
					if (_duringAddToPlanComplex.Contains(id))
					{
						if (recursiveCall)
							return false;
					}
					_duringAddToPlanComplex.Add(id);
				}
				Task<bool> r = null;
				try
				{
					// The semaphore is held only for the membership check. AddToPlanUploadAsync
					// and GetSafeDataItemAsync take it themselves, and holding it here would block
					// them.
					await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
					bool itemInPlan;
					try
					{
						itemInPlan = GetPlanItemNotSynchronizing(id) != null;
					}
					finally
					{
						_planUploadAllowManipulation.Release();
					}
					if (!itemInPlan)
					{
						DataItem di = await GetSafeDataItemAsync(id).ConfigureAwait(false);
						// null: does not exist or not persistent
						if (di != null)
						{
							// A call that points at an existing, undeleted item expands that item
							// instead, whose own ordering queues the call. r stays null in that
							// case, so this call returns false.
							if (_mh.Application.GetObject(di.ObjectName).SystemName == MobileSystemObjectName.Call)
							{
								var ca = new MobileCall(di);
								var dId = await ca.GetItemIdAsync().ConfigureAwait(false);
								if (dId != 0 && !di.IsDeleted)
									AddToPlanComplex(dId, true);
								else
									r = AddToPlanUploadAsync(id);
							}
							else
							{
								// Synchronize dependend items
								int[] dependedIds = await GetDependendIdsAsync(id, true).ConfigureAwait(false);
								foreach (var dependedId in dependedIds)
								{
									// Referenced items with a higher id are started before the
									// record, and those with a lower id after it (see below).
									// Example: item 10 referencing 15 and 7 starts 15 first and 7
									// last. These calls are not awaited, so only their start order
									// is fixed.
									if (id < dependedId) // on create = id 0 !!!
										AddToPlanComplex(dependedId, true);
								}
								// For a record created locally, the calls logged before it are
								// queued after the record itself (see below). For an existing
								// record they go first.
								var initialCallsAfterRecord = di.IsCreated;
								var callsBefore = await di.GetCallsAsync(true).ConfigureAwait(false);
								if (!initialCallsAfterRecord)
								{
									foreach (var call in callsBefore)
									{
										if (!call.IsSynchronized)
											AddToPlanUpload(call.Id);
									}
								}
								// Synchronize itself
								bool addRecord = false;
								// An already synchronized record is still queued when any bound
								// file reports CanUndo, which means it has a local change.
								if (!di.IsSynchronized)
								{
									addRecord = true;
								}
								else
								{
									for (int i = 0; i < di.MobileObject.FileBindings.Count; i++)
									{
										FileBinding fb = di.MobileObject.FileBindings[i];
										var file = await di.GetFileAsync(fb.Id).ConfigureAwait(false);
										if (file.CanUndo)
										{
											addRecord = true;
											break;
										}
									}
								}
								if (addRecord)
								{
									// r is the record's own plan task and the only result this
									// method returns. Everything else queued here is
									// fire-and-forget.
									r = AddToPlanUploadAsync(id);
								}
								if (addRecord && initialCallsAfterRecord)
								{
									foreach (var call in callsBefore)
									{
										if (!call.IsSynchronized)
											AddToPlanUpload(call.Id);
									}
								}
								// Synchronize aggregated items
								var agList = await GetAggregatedItemsAsync(di).ConfigureAwait(false);
								for (int i = 0; i < agList.Count; i++)
								{
									AddToPlanComplex(agList[i].Id, true);
								}
								// Synchronize calls after item (delete will be last)
								foreach (var call in await di.GetCallsAsync(false).ConfigureAwait(false))
								{
									if (!call.IsSynchronized)
										AddToPlanUpload(call.Id);
								}
								// Synchronize dependend items
								foreach (var dependedId in dependedIds)
								{
									if (id > dependedId) // on create = id 0 !!!
										AddToPlanComplex(dependedId, true);
								}
							}
						}
					}
					else
					{ // try to execute plan to see, if situation has been solved
						// The item is already waiting, so the loop is only woken to try it again.
						ExecutePlanUploadStep();
					}
				}
				finally
				{
					// The id is removed even when an exception is thrown, so later calls for it
					// are not rejected.
					lock (_duringAddToPlanComplex)
						_duringAddToPlanComplex.Remove(id);
				}
				// r is null, so false is returned, when the record itself was not queued: it was
				// already in the plan, missing, redirected through a call, or had nothing to
				// upload.
				if (r == null) r = Task.FromResult(false);
				return await r.ConfigureAwait(false);
			}
		}

		#endregion

		#region Constructor

		public SynchronizationService(LocalCache lc)
		{
			_lc = lc;
			_mh = lc.MobileHost;
			// Both aggregators and both loops are set up here. The loops run detached until
			// Dispose sets _isDisposed.
			_dtaExecutePlanStepWithDelay = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(500), () => ExecutePlanUploadStep());
			_onDownload = new DelayedTaskAggregator(TimeSpan.FromSeconds(1), _planDownloadExecute.Set);
			SmartDispatcher.RunDetachedTask(ExecuteUpload);
			SmartDispatcher.RunDetachedTask(ExecuteDownload);
		}

		#endregion // Constructor

		#region Dispose

		public void Dispose()
		{
			if (_isDisposed)
				return;
			// The flag is set before signalling, so each woken loop sees it and breaks out.
			_isDisposed = true;
			ExecutePlanUploadStep();
			ExecutePlanDownloadStep();
		}

		/// <summary>
		/// Each wake-up makes one pass: it drops rolled-back entries, validates, picks a batch,
		/// sends it or handles Delayed and NotValid entries, then drains pending downloads. The
		/// deadlock detector lives across passes until it is cleared.
		/// </summary>
		private async Task ExecuteUpload()
		{
			try
			{
				var planDeadLockDetector = new DeadLockDetector();
				while (!_isDisposed)
				{
					await _planUploadExecute.WaitAsync().ConfigureAwait(false);
					if (_isDisposed)
						break;
					// -----------------------------------------------------
					// Deadlock clear
					// -----------------------------------------------------
					if (_lastDeadLockClear < DateTime.UtcNow)
					{
						_lastDeadLockClear = DateTime.UtcNow;
						planDeadLockDetector.Clear();
					}
					// -----------------------------------------------------
					var doSync = new List<PlanItem>();
					var toValidate = new List<PlanItem>();
					// -----------------------------------------------------
					var hasDelayed = false;
					// -----------------------------------------------------
					await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
					try
					{
						// Check data item itself, doesn't contain changes to other items
						for (int i = 0; i < _planUpload.Count; i++)
						{
							PlanItem pi = _planUpload[i];
							// ---------------------------------------------------------
							// Try to get the item from the file - without touch of db
							// ---------------------------------------------------------
							var diInfo = await _lc.DatabaseSynchronizer.GetDataItemInfoAsync(pi.ItemId, true, "Execute").ConfigureAwait(false);
							if (diInfo == null)
							{ // it's been executed, but error occured and rollback was executed
								pi.Finalize(false);
								_planUpload.Remove(pi);
								i--;
							}
							else
							{
								// Valid and Synchronizing entries are not validated again.
								switch (pi.State)
								{
									case PlanItemState.New:
									case PlanItemState.NotValid:
									case PlanItemState.Delayed:
										toValidate.Add(pi);
										break;
								}
							}
						}
					}
					finally
					{
						_planUploadAllowManipulation.Release();
					}// Validate synchronization functionaly (no dead-locks, not already synchronized)
					// Validation runs without the semaphore because it reads the database. Entries
					// added meanwhile stay New until a later pass.
					foreach (var pi in toValidate)
					{
						DataItem dItem;
						try
						{
							dItem = await _lc.GetDataItemAsync(pi.ItemId).ConfigureAwait(false);
						}
						catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound))
						{ // Deleted since the look above (a record just created, erased at once): the
						  // next pass drops it.
							pi.State = PlanItemState.NotValid;
							continue;
						}
						if (await IsSynchronizationAllowedAsync(dItem, planDeadLockDetector).ConfigureAwait(false))
						{
							// An allowed item becomes Delayed if it reports its synchronization as
							// delayed, and Valid otherwise; a blocked item becomes NotValid.
							pi.State = dItem.IsSynchronizationDelayed ? PlanItemState.Delayed : PlanItemState.Valid;
						}
						else
						{
							pi.State = PlanItemState.NotValid;
						}
					}
					// -------------------------------------------------------------
					// Pick synchronization plan
					// -------------------------------------------------------------
					await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
					var erroredItems = new List<PlanItem>();
					// isRecheck stays true only when every entry in the plan is NotValid, because
					// any other state clears it.
					var isRecheck = true;
					try
					{
						foreach (var planItem in _planUpload)
						{
							switch (planItem.State)
							{
								case PlanItemState.NotValid:
									erroredItems.Add(planItem);
									break;
								case PlanItemState.Valid:
									isRecheck = false;
									doSync.Add(planItem);
									break;
								case PlanItemState.Delayed:
									isRecheck = false;
									hasDelayed = true;
									break;
								default:
									isRecheck = false;
									break;
							}
						}
					}
					finally
					{
						_planUploadAllowManipulation.Release();
					}
					// Execute synchronization plan
					if (doSync.Count > 0)
					{
						foreach (var p in doSync)
							p.State = PlanItemState.Synchronizing;
						SmartDispatcher.RunDetachedTask(async () =>
						{
							try
							{
								var pisIds = doSync.Select(pi => pi.ItemId).ToArray();
								await _lc.SynchronizeAsync(pisIds, false).ConfigureAwait(false);
							}
							catch (Exception ex)
							{ // Problem: remaining PlanItems will produce the same error
								Log.Warn(ex, "Sync");
								_mh.Task.ShowException(ex);
							}
							// to finish recursive calls to delegates, which start on the beginning, exe plan step
							bool doDelayPlanUploadSync = false;
							foreach (var pi in doSync)
							{
								bool finalizeResult = true;
								bool isChangeLeft = false;
								try
								{
									// Example: an entry queued at version 4 is finalized true if
									// the local item is now at version 5 or gone. It is finalized
									// false if version 4 is still there, meaning the upload did
									// not take effect.
									var di = await GetSafeDataItemAsync(pi.ItemId, false).ConfigureAwait(false);
									if (di != null && di.Version == pi.Version)
									{ // Still the same version
										finalizeResult = false;
									}
									// A later change than the one uploaded (an edit of a record
									// created offline, sent after its creation) is planned again.
									isChangeLeft = di?.IsSynchronized == false;
								}
								catch (Exception ex)
								{
									Log.Warn(ex, "Check local item");
								}
								// Waiters are released before the plan is updated.
								pi.Finalize(finalizeResult);
								await _planUploadAllowManipulation.WaitAsync().ConfigureAwait(false);
								try
								{
									// On success the entry is removed and another pass is
									// requested. On failure the entry returns to New for a retry,
									// unless a newer entry for the same id was queued meanwhile;
									// in that case this one is dropped.
									if (finalizeResult)
									{
										_planUpload.Remove(pi);
										doDelayPlanUploadSync = true;
									}
									else
									{
										var piNew = GetPlanItemNotSynchronizing(pi.ItemId);
										if (piNew == null)
										{
											pi.State = PlanItemState.New;
										}
										else
										{ // new planitem loaded != pi.Version
											_planUpload.Remove(pi);
										}
									}
								}
								finally
								{
									_planUploadAllowManipulation.Release();
								}
								if (finalizeResult && isChangeLeft)
									AddToPlanUpload(pi.ItemId);
							}
							// Success triggers an immediate pass, and Delayed entries trigger a
							// delayed one. Otherwise the loop waits for the next signal.
							if (doDelayPlanUploadSync)
								ExecutePlanUploadStep();
							else if (hasDelayed)
								_dtaExecutePlanStepWithDelay.Execute();
						});
					}
					else
					{
						if (hasDelayed)
						{ // delay all new calls
							_dtaExecutePlanStepWithDelay.Execute();
						}
						else if (isRecheck && erroredItems.Count > 0)
						{ // repair local synchronization errors
							using (await _lc.DatabaseSynchronizer.CreateReadLockAsync("Upload").ConfigureAwait(false))
							{
								foreach (var pi in erroredItems)
								{
									var dic = await _lc.DatabaseSynchronizer.GetDataItemChangeAsync(pi.ItemId).ConfigureAwait(false);
									if (dic == null) // deleted only if (was) synchronized
										continue;
									if (dic.SynchronizationState == SynchronizationState.NotSynchronized)
										await _mh.ApplicationService.ConflictResolver.SetSynchronizationErrorAsync(dic, MobileException.CreateError(_mh.Translator["!Synchronization.Blocked"]), SynchronizationState.NotSynchronized).ConfigureAwait(false);
								}
							}
						}
					}
					// Pending downloads
					Dictionary<int, TaskCompletionSource<bool>> downloadCopy;
					// Both loops drain this dictionary with Clone and Clear under one lock, so
					// each request is served by only one of them.
					lock (_planDownload)
					{
						downloadCopy = _planDownload.Clone();
						_planDownload.Clear();
					}
					if (downloadCopy.Count > 0)
					{
						var downloadIds = downloadCopy.Keys.ToArray();
						try
						{
							// One download covers all the drained ids, and its success or failure
							// is reported to every requester.
							await _lc.SynchronizeAsync(downloadIds, true).ConfigureAwait(false);
							foreach (var id in downloadCopy.Keys)
								downloadCopy[id].TrySetResult(true);
						}
						catch (Exception ex)
						{
							Log.Warn(ex, "Refresh");
							foreach (var id in downloadCopy.Keys)
								downloadCopy[id].TrySetResult(false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception that escapes ends the loop for good. Unless the service is
				// disposed, the user is shown the error and a database-corrupted message.
				if (!_isDisposed)
				{
					_mh.Task.ShowException(ex);
					await _mh.Task.ShowMessageAsync(_mh.Translator["!Error.LocalDatabaseCorrupted"] + " (SyncUpload)").ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Wakes through _onDownload and drains _planDownload the same way the tail of
		/// ExecuteUpload does.
		/// </summary>
		private async Task ExecuteDownload()
		{
			try
			{
				while (!_isDisposed)
				{
					await _planDownloadExecute.WaitAsync().ConfigureAwait(false);
					if (_isDisposed)
						break;
					Dictionary<int, TaskCompletionSource<bool>> copy;
					lock (_planDownload)
					{
						copy = _planDownload.Clone();
						_planDownload.Clear();
					}
					if (copy.Count > 0)
					{
						var ids = copy.Keys.ToArray();
						try
						{
							await _lc.SynchronizeAsync(ids, true).ConfigureAwait(false);
							foreach (var id in copy.Keys)
								copy[id].TrySetResult(true);
						}
						catch (Exception ex)
						{
							Log.Warn(ex, "Refresh");
							foreach (var id in copy.Keys)
								copy[id].TrySetResult(false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (!_isDisposed)
				{
					_mh.Task.ShowException(ex);
					await _mh.Task.ShowMessageAsync(_mh.Translator["!Error.LocalDatabaseCorrupted"] + " (SyncDownload)").ConfigureAwait(false);
				}
			}
		}

		#endregion // Dispose

		#region SynchronizeAsync functions

		public async Task AssertOnlineAllowedAsync()
		{
			var user = await _mh.ApplicationService.GetCurrentUserAsync().ConfigureAwait(false);
			// Throws when there is no current user, and throws a user error for demo users.
			if (user == null)
				throw new NullReferenceException("AssertOnlineAllowed - CurrentUser = null");
			if (user.IsDemo)
				throw MobileException.CreateUserError(_mh.Translator["!Demo.OnlineDenied"], true);
		}

		public async Task SynchronizeAsync(bool includeErrors = true)
		{
			await AssertOnlineAllowedAsync().ConfigureAwait(false);
			await SmartDispatcher.RunBackgroundAsync(async () =>
			{
				// The ids arrive in descending order, and the uploads are started in that order.
				var ids = await GetNotSynchronizedIdsAsync(includeErrors).ConfigureAwait(false);
				if (ids.Length > 0)
				{
					// ToList starts every AddToPlanUploadAsync call before the single signal
					// below.
					var r = ids.Select(AddToPlanUploadAsync).ToList();
					ExecutePlanUploadStep();
					await Task.WhenAll(r).ConfigureAwait(false);
				}
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Not-synchronized IDs, not required by any synchronized item are root for synchronization
		/// </summary>
		private async Task<int[]> GetNotSynchronizedIdsAsync(bool includeErrors)
		{
			// Takes the read lock and then _cicLock. When includeErrors is true it returns the ids
			// of every change entry; otherwise only entries in the NotSynchronized state. It
			// returns an empty array when there is no change info.
			var ds = _lc.DatabaseSynchronizer;
			using (await ds.CreateReadLockAsync("GetNotSynchronizedIds").ConfigureAwait(false))
			{
				var cic = await ds.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
				if (cic != null)
				{
					await ds._cicLock.WaitAsync().ConfigureAwait(false);
					try
					{
						if (includeErrors)
							return cic.Values.OrderByDescending(ch => ch.DataItemInfo.Id).Select(ch => ch.DataItemInfo.Id).ToArray();
						return cic.Values.Where(ch => ch.DataItemInfo.SynchronizationState == SynchronizationState.NotSynchronized)
							.OrderByDescending(ch => ch.DataItemInfo.Id).Select(ch => ch.DataItemInfo.Id).ToArray();
					}
					finally
					{
						ds._cicLock.Release();
					}
				}
				return new int[0];
			}
		}

		/// <summary>
		/// True only when the id has a change entry still in the NotSynchronized state.
		/// </summary>
		private async Task<bool> IsNoErrorIdAsync(int id)
		{
			var ds = _lc.DatabaseSynchronizer;
			using (await ds.CreateReadLockAsync("IsNoErrorId").ConfigureAwait(false))
			{
				var cic = await ds.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
				await ds._cicLock.WaitAsync().ConfigureAwait(false);
				try
				{
					return cic.Values.Where(ch => ch.DataItemInfo.SynchronizationState == SynchronizationState.NotSynchronized)
						.FirstOrDefault(ch => ch.DataItemInfo.Id == id) != null;
				}
				finally
				{
					ds._cicLock.Release();
				}
			}
		}

		public async Task SynchronizeAsync(int itemId, bool includeErrors = true, bool upload = true, bool download = false)
		{
			await AssertOnlineAllowedAsync().ConfigureAwait(false);
			await SmartDispatcher.RunBackgroundAsync(async () =>
			{
				// After a successful upload of the record, the method calls itself with
				// includeErrors false. It repeats until the item no longer has a NotSynchronized
				// change or AddToPlanComplexAsync returns false.
				if (upload && (includeErrors || await IsNoErrorIdAsync(itemId).ConfigureAwait(false)))
				{
					if (await AddToPlanComplexAsync(itemId, false).ConfigureAwait(false))
						await SynchronizeAsync(itemId, false, true, false).ConfigureAwait(false);
				}
				if (download)
				{
					bool created = false;
					TaskCompletionSource<bool> tcs;
					// Concurrent requests for the same id share one completion. Only the request
					// that created it marks the item as not current when the download fails.
					lock (_planDownload)
					{
						_planDownload.TryGetValue(itemId, out tcs);
						if (tcs == null)
						{
							created = true;
							tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
							_planDownload[itemId] = tcs;
							ExecutePlanDownloadStep();
						}
					}
					if (!(await tcs.Task.ConfigureAwait(false)))
					{
						if (created)
						{
							var di = await _mh.Data.GetDataItemAsync(itemId).ConfigureAwait(false);
							if (di != null)
								di.IsCurrent = false;
						}
					}
				}
			}).ConfigureAwait(false);
		}

		#endregion // SynchronizeAsync functions

		#region SynchronizationService_Internal_Methods

		/// <summary>
		/// Check data items for deadlocks sychronization
		/// 
		/// - call is not problem itself, only deadly are:
		///   a. they are recevied from master-detail in unrestricted order - executed after item
		///   b. method Sync(Detail) has got aggregated master, that is not synchronized 
		///      which is aggregated to call
		/// </summary>
		private async Task<bool> IsSynchronizationAllowedAsync(DataItem di, DeadLockDetector dld)
		{
			// A call is blocked while its item is only created locally or has unsent files,
			// earlier calls or unsynchronized aggregated items. Any other item is blocked while it
			// references a higher id or has unsent earlier calls.
			int id = di.Id;
			if (_mh.Application.GetObject(di.ObjectName).SystemName == MobileSystemObjectName.Call)
			{
				if (di.IsDeleted)
					return true; // Will be deleted later account aggregation!
				var mc = new MobileCall(di);	
				DataItem callDataItem = null;
				try
				{
					callDataItem = await mc.GetDataItemAsync().ConfigureAwait(false);
				}
				catch (MobileException ex) when (ex.IsAssertion(AssertionErrorType.NotFound))
				{
					// The call's item no longer exists, so the call is deleted locally and blocked
					// for this pass.
					await mc.DeleteAsync().ConfigureAwait(false);
					return false;
				}
				if (callDataItem == null)
				{
					return true;
				}
				if (callDataItem.IsCreated)
				{ // Not persistent at server
					return false;
				}
				// A call that is not initial goes ahead only when its item has no external
				// references; otherwise it is blocked.
				var isInitialCall = await mc.GetIsInitialAsync().ConfigureAwait(false);
				if (!isInitialCall)
				{ // List is up to date
					// Can be executed twice -> ok, because only whole-object is of interest
					isInitialCall = (await GetDependendIdsAsync(callDataItem.Id, true).ConfigureAwait(false)).Length == 0;
				}
				if (isInitialCall)
				{ // If is initial, call can be synchronized after non-synchronized referenced item
					// check if there is some unsynchronized call before (predecessor)
					var callsBefore = await callDataItem.GetCallsAsync(true).ConfigureAwait(false);
					// Example: with callsBefore [c1, this, c3], cList is [c1]. If c1 is
					// synchronized, the counts 1 and 3 differ, so the call is allowed. Counts are
					// equal only when this call is not in the list, which leads to the checks on
					// the item below.
					var cList = callsBefore.TakeWhile(c => c.Id != id).ToList();
					// but not the previous call
					if (cList.FirstOrDefault(c => !c.IsSynchronized) == null)
					{
						if (cList.Count != callsBefore.Length)
							return true; // first 2 calls are equal -> server doesn't allow same call twice
						// Not as long as old callsbefore, files are not synchronized yet
						if (callDataItem.IsSynchronized)
						{ // file changes are synchronized after call
							var fileNames = await _lc.GetRegisteredFileBindingsForDataItemAsync(callDataItem.Id).ConfigureAwait(false);
							if (fileNames.Count > 0)
							{
								foreach (var fn in fileNames)
								{
									var f = await callDataItem.GetFileAsync(fn).ConfigureAwait(false);
									var ms = await f.ToUploadMobileStreamAsync().ConfigureAwait(false);
									// Any modified file of the item blocks the call.
									if (ms.IsModified)
										return false;
								}
							}
							// if aggregated by any post-call, item content is yet not completed
							callsBefore = await callDataItem.GetCallsAsync(false).ConfigureAwait(false);
							if (callsBefore.TakeWhile(c => c.Id != id).ToList().FirstOrDefault(c => !c.IsSynchronized) == null)
							{ // false => not synchronizable
								return await IsAggregationSynchronizedAsync(callDataItem, dld).ConfigureAwait(false);
							}
						}
					}
				}
			}
			else
			{
				var dependendIds = await GetDependendIdsAsync(id, true).ConfigureAwait(false);
				// Referenced ids higher than the item's own are synchronized first (see
				// AddToPlanComplexAsync), so any such id blocks the item. An existing item that
				// has references falls through to false.
				if (!dependendIds.Any(dId => (dId > id)))
				{ // not unsynchronized dependend
					if (dependendIds.Length == 0 || di.IsCreated)
					{ // not created, but unsynchronized ErrorInfoId
						var callsBefore = await di.GetCallsAsync(true).ConfigureAwait(false);
						if (di.IsCreated || callsBefore.FirstOrDefault(c => !c.IsSynchronized) == null)
						{
							// false => not synchronizable
							return await IsAggregationSynchronizedAsync(di, dld).ConfigureAwait(false);
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Collects unsynchronized items reached through aggregation navigation paths (by a detail
		/// query) and aggregation reference properties, leaving out di itself by reference. When
		/// funContinue returns false, the partial list is returned at once.
		/// </summary>
		private async Task<IList<DataItem>> GetAggregatedItemsAsync(DataItem di, Func<DataItem, bool> funContinue = null)
		{
			var result = new List<DataItem>();
			foreach (var np in di.MobileObject.NavigationPaths)
			{
				if (np.IsAggregation)
				{
					if (np.Relation != null)
					{
						if (di.IsCreated)
						{
							// A locally created item skips many-to-many paths; the existing
							// comment gives the reason.
							if (np.Relation.IsManyToMany)
								continue; // np.Relation.TableName expects existing id
						}
						var query = new MobileQueryForDetails(di, np);
						var dil = await _lc.GetDataAsync(new GetDataRequest { Query = query }, null, true).ConfigureAwait(false);
						foreach (var di2 in dil.Items)
						{
							if (!di2.IsSynchronized)
							{
								if (di2 != di)
								{
									result.Add(di2);
									if (funContinue != null)
									{
										if (!funContinue(di2))
											return result;
									}
								}
							}
						}
					}
				}
			}
			foreach (var prop in di.Properties)
			{
				if (prop.Metadata.IsReference && prop.Metadata.ReferenceInfo.IsAggregation)
				{
					var drl = await prop.GetSafeReferencesAsync(false).ConfigureAwait(false);
					foreach (var dr in drl)
					{
						var di2 = await dr.GetDataItemAsync(_mh, false).ConfigureAwait(false);
						if (di2 != null)
						{
							if (!di2.IsSynchronized)
							{
								if (di2 != di)
								{
									result.Add(di2);
									if (funContinue != null)
									{
										if (!funContinue(di2))
											return result;
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		private async Task<bool> IsAggregationSynchronizedAsync(DataItem di, DeadLockDetector dld)
		{
			// A locally created item counts as synchronized. Otherwise the first unsynchronized
			// aggregated item whose edge the detector accepts makes the result false. Items whose
			// edge would close a cycle are ignored, so if A and B aggregate each other, A is
			// blocked and B can go.
			bool result = true;
			if (!di.IsCreated)
			{
				await GetAggregatedItemsAsync(di, (diAgr) =>
				{
					if (diAgr.IsSynchronized)
						return true;
					// Deadlock detection
					if (dld.AddLock(di, diAgr))
					{
						result = false;
						return false; // only if synchronizable
					}
					return true;
				}).ConfigureAwait(false);
			}
			return result;
		}

		#endregion // SynchronizationService_Internal_Methods

		#region Private Methods

		internal async Task<int[]> GetDependendIdsAsync(int id, bool useReaderLock)
		{
			// The read lock is optional; a null using resource is allowed. The result is the
			// distinct referenced ids minus the item itself, or an empty array when there are no
			// references.
			using (useReaderLock ? await _lc.DatabaseSynchronizer.CreateReadLockAsync("GetDependendIds").ConfigureAwait(false) : null)
			{
				var edrl = await _lc.DatabaseSynchronizer.GetExternalReferencesAsync(id).ConfigureAwait(false);
				return edrl != null ? edrl.Select(r => r.ReferencedItemId)
					.Distinct().Where(v => v != id).ToArray() : new int[0];
			}
		}
		#endregion // Private Methods

	}
}
