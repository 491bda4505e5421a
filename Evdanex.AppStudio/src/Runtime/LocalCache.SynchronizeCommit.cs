/*
 * Records the local outcome of ending an edit, deleting or undoing a data item, and applies a
 * server's answer for one item after an upload. Each operation writes the item or its
 * DataItemChange row under the synchronizer's read lock and its transactions. It then recomputes
 * synchronization state and change counts, runs the item's actions and triggers, and asks for
 * synchronization through FinalizeItemChangeAsync. SynchronizeLock entries in the shared
 * _syncLocks list let a delete of a locally created item wait for a running upload that holds its
 * id. Call-system items are read from SystemCall rows into cached DataItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using NLog;
using Newtonsoft.Json;

using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    public partial class LocalCache : IDataCache, IDataFactory
    {
        /// <summary>
        /// A single static logger; each IDataFactory entry point opens an EnterMethod scope on it
        /// for the length of the call.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("LocalCache");

        /// <summary>
        /// Holds a set of item ids and a one-shot signal: IsReady completes on the first Dispose,
        /// and instances are kept in _syncLocks, which HoldCreatedAsync scans by id.
        /// </summary>
        private class SynchronizeLock : IDisposable
        {
            private readonly List<int> _ids;
            private readonly TaskCompletionSource<int> _tcs;

            public SynchronizeLock(List<int> ids)
            {
                _ids = ids;
                // RunContinuationsAsynchronously queues the code awaiting IsReady instead of
                // running it inside Dispose, so whoever disposes the lock returns before the
                // waiters resume.
                _tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                IsReady = _tcs.Task;
            }

            public bool Contains(int id)
            {
                // The list passed to the constructor is stored as given, so this checks that same
                // list by a linear search.
                return _ids.Contains(id);
            }

            public Task IsReady { get; private set; }

            /// <summary>
            /// Returns the lock itself once it has been released; disposing it again changes
            /// nothing because Dispose uses TrySetResult.
            /// </summary>
            public async Task<IDisposable> WaitAsync()
            {
                await IsReady.ConfigureAwait(false);
                return this;
            }

            public void Dispose()
            {
                // TrySetResult makes repeated Dispose calls harmless, where SetResult would throw
                // on the second call.
                _tcs.TrySetResult(0);
            }
        }

        /// <summary>
        /// The caller sets all four properties before CommitAsync. DataItem must not be null, while
        /// DataItemChange may be null, in which case only the refresh, notify, action and Call
        /// steps run.
        /// </summary>
        private class SynchronizeResponseCommit
        {
            private readonly LocalCache _lc;

            public SynchronizeResponseCommit(LocalCache lc)
            {
                _lc = lc;
            }

            public async Task CommitAsync()
            {
                if (this.DataItemChange != null)
                {
                    // The change row is only removed when the server confirmed the same client
                    // version this change still carries; a newer local edit made during the round
                    // trip keeps the row and adopts the server version and, as its original, the
                    // record as sent, so it is sent again later as a change from that.
                    using (var t = await _lc.DatabaseSynchronizer.BeginTransactionAsync("Commit", false).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        // Example: a change sent with client version 3 and answered with version 3
                        // drops its row; if the row now holds 4, the row is kept and updated
                        // instead.
                        if (this.DataItemChange.ClientVersion == this.DataItemSynchronizationResult.ClientVersion)
                        {
                            await _lc.DatabaseSynchronizer.DeleteDataItemChangeAsync(this.DataItemChange.ItemId).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            this.DataItemChange.Version = this.DataItemSynchronizationResult.Version;
                            // When nothing was recorded as sent, the earlier original stays as the
                            // base for the next upload.
                            this.DataItemChange.Original = this.DataItemChange.Sent ?? this.DataItemChange.Original;
                            await _lc.DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(this.DataItemChange).ConfigureAwait(continueOnCapturedContext:false);
                        }
                        t.Commit();
                    }
                    
                    // Cleared on the in-memory change after the transaction, on both branches.
                    this.DataItemChange.ToBeDeleted = false;

                    await _lc.ResolveExternalReferencesAsync(this.DataItemChange.ItemId).ConfigureAwait(continueOnCapturedContext: false);
                }
                // Counts, state and the list notification run even without a change row, so views
                // reflect the server's answer in every case.
                _lc.RefreshChangesCount();
                await _lc.Recalculate_SynchronizationStateAsync(this.DataItem).ConfigureAwait(continueOnCapturedContext: false);
                ListRefreshService.Instance.Notify(this.WasCreated ? ListRefreshService.NotifyType.Inserted
                                                                         : ListRefreshService.NotifyType.Updated, this.DataItem, true);

                // Saved actions run here only for objects that can get data; for the others
                // EndEditAsync runs them itself in EditedTask.
                if (this.DataItem.MobileObject.CanGetData)
                {
                    // Detached, so CommitAsync does not wait for user actions; their exceptions go
                    // to the host's exception display instead of to the caller.
                    SmartDispatcher.RunDetachedTask(async () =>
                    {
                        try
                        {
                            await this.DataItem.InvokeSavedActionsAsync().ConfigureAwait(continueOnCapturedContext:false);
                        }
                        catch(Exception ex)
                        {
                            _lc.MobileHost.Task.ShowException(ex, null);
                        }
                    });
                }

                // An answered Call-system item is removed locally and then Synchronize is
                // requested on it.
                if (_lc._service.MobileHost.Application.GetObject(this.DataItem.ObjectName).SystemName == MobileSystemObjectName.Call)
                {
                    await this.DataItem.DeleteAsync().ConfigureAwait(continueOnCapturedContext: false);
                    this.DataItem.Synchronize();
                }
            }

            public DataItem DataItem { get; set; }
            public DataItemChange DataItemChange { get; set; }
            public DataItemSynchronizationResult DataItemSynchronizationResult { get; set; }
            public bool WasCreated { get; set; }
        }

        /// <summary>
        /// Saves an item leaving edit mode: history entry and Saving action, then save under the
        /// read lock, then removal from EditingItems and finalization. Triggers and, for objects
        /// that cannot get data, saved actions are returned in EditedTask for the caller to run. A
        /// null item raises NullReferenceException.
        /// </summary>
        async Task<EndEditResult> IDataFactory.EndEditAsync(DataItem item)
        {
            using (Log.EnterMethod("IDataFactory.EndEdit"))
            {
                if (item == null)
                {
                    throw new NullReferenceException(nameof(item));
                }

                if (!item.IsEditing)
                {
                    throw new InvalidOperationException("item is not in editing state");
                }

                EndEditResult eer = new EndEditResult(result: true);
                bool sync = false;
                bool wasCreated = false;

                // New items always pass; persistent ones only with changes. Otherwise the method
                // goes straight to removal from the editing set and finalization with sync false.
                if (item.IsPersistent == false || await item.GetIsEditingAndHasChangesAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    List<DataItemProperty> listEditedPersistentProperties = null;
                    DataItem originalItem = null;
                    // listEditedPersistentProperties stays null for a new item, which is how the
                    // history step below tells a create from an update.
                    if (item.IsPersistent)
                    {
                        IEnumerable<DataItemProperty> editedPersistentProperties = await item.GetEditedPersistentPropertiesAsync().ConfigureAwait(continueOnCapturedContext: false);
                        listEditedPersistentProperties = editedPersistentProperties.ToList();

                        DataItem originalDataItem = await item.GetOriginalDataAsDataItemAsync().ConfigureAwait(continueOnCapturedContext: false);
                        originalItem = originalDataItem;
                    }

                    if (item.IsFilterItem == false)
                    {
                        if (listEditedPersistentProperties != null)
                        {
                            // Example: an edit touching only calculated properties, or none that
                            // affect history, adds no update history entry.
                            if (listEditedPersistentProperties.Any(dip => !dip.Metadata.IsCalculated && dip.Metadata.IsAffectingHistory))
                            {
                                await item.MobileObject.HistoryUpdateEventBinding.FillEntryAsync(item).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }
                        else
                        {
                            await item.MobileObject.HistoryCreateEventBinding.FillEntryAsync(item).ConfigureAwait(continueOnCapturedContext: false);
                        }

                        // Filter items skip both the history entries and the Saving action.
                        await item.InvokeActionAsync("System.Saving").ConfigureAwait(continueOnCapturedContext: false);
                    }

                    using (await this.DatabaseSynchronizer.CreateReadLockAsync("EndEdit").ConfigureAwait(continueOnCapturedContext: false))
                    {
                        bool needsSave = true;

                        if (item.IsPersistent)
                        {
                            // An existing item whose edits touch no persistent property is neither
                            // marked updated nor saved.
                            needsSave = (listEditedPersistentProperties?.Count ?? 0) > 0;
                            if (needsSave)
                            {
                                item.IsUpdated = true;
                            }
                        }
                        else
                        {
                            item.IsCreated = true;
                            wasCreated = true;
                        }

                        // When the object cannot get data nothing is saved here and sync stays
                        // false, which makes EditedTask run the saved actions directly.
                        if (needsSave && item.MobileObject.CanGetData)
                        {
                            await SaveChangesAsync(item).ConfigureAwait(continueOnCapturedContext: false);
                            sync = true;
                        }
                    }

                    // Deferred to the caller. A new item passes all its properties and a null
                    // original to the trigger; an existing one passes only the edited list and its
                    // original snapshot.
                    eer.EditedTask = async () =>
                    {
                        _service.SchemaCache.InvokeTriggerAfterPropertiesChange(listEditedPersistentProperties ?? item.Properties, originalItem, wasCreated);

                        if ((sync == false) && (item.MobileObject.CanGetData == false))
                        {
                            await item.InvokeSavedActionsAsync().ConfigureAwait(continueOnCapturedContext: false);
                        }
                    };
                }

                // Bumped on every call, even when nothing was saved.
                item.IncrementChangeId();

                // Removal from EditingItems is guarded by the service's async gate; the finally
                // releases it even if Remove throws.
                await _service.IsEditingAndExtraItemsAllowed.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    _service.EditingItems.Remove(item);
                }
                finally
                {
                    _service.IsEditingAndExtraItemsAllowed.Release();
                }

                await FinalizeItemChangeAsync(item, sync).ConfigureAwait(false);

                return eer;
            }
        }

        /// <summary>
        /// Even an unsaved item is synchronized when file bindings are registered for it. Example:
        /// sync false with one binding becomes true and, while online, Synchronize is called;
        /// offline nothing is sent here.
        /// </summary>
        async Task FinalizeItemChangeAsync(DataItem item, bool sync)
        {
            if (!sync)
            {
                var list = await GetRegisteredFileBindingsForDataItemAsync(item.Id).ConfigureAwait(false);
                if (list.Count > 0)
                {
                    sync = true;
                }
            }
            if (sync && MobileHost.IsOnline)
            {
                item.Synchronize();
            }
        }

        /// <summary>
        /// Deletes when AllowModifications permits. A locally created item is removed from the
        /// database, while an existing one gets a change row marked as deleted for upload. The
        /// change id and finalization run in every case.
        /// </summary>
        async Task IDataFactory.DeleteAsync(DataItem item, string[] tokens)
        {
            using (Log.EnterMethod("IDataFactory.Delete"))
            {
                Func<Task> callEvt = null;
                bool sync = false;
                if (AllowModifications(item))
                {
                    // With internal events suspended, neither the Deleting and Deleted actions nor
                    // the trigger run.
                    bool callEvents = !item.InternalEventsSuspended;

                    if (callEvents)
                    {
                        await item.InvokeActionAsync("System.Deleting").ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // The clone is taken before any deletion so the trigger in callEvt still sees
                    // the item's values.
                    DataItem orm = await item.CloneDataAsync(cacheInstance: true).ConfigureAwait(continueOnCapturedContext: false);

                    DataItem originalItem = orm;

                    // The hold is null for items that are not created. Being a using declaration,
                    // it lasts to the end of the method, covering callEvt and finalization.
                    using var created = await HoldCreatedAsync(item).ConfigureAwait(false);

                    using (await this.DatabaseSynchronizer.CreateReadLockAsync("Delete").ConfigureAwait(continueOnCapturedContext: false))
                    {
                        DataItemChange dbChange = await this.DatabaseSynchronizer.GetDataItemChangeAsync(item.Id).ConfigureAwait(continueOnCapturedContext: false);
                        // A created item has only local state, so its data is dropped and no
                        // change row or synchronization follows.
                        if (item.IsCreated)
                        {
                            await DeleteFromDatabaseAsync(item.Id).ConfigureAwait(continueOnCapturedContext: false);
                            RefreshChangesCount();
                        }
                        else
                        {
                            // nowyWpis marks that a new change row was built, so the change count
                            // is refreshed only in that case.
                            bool nowyWpis = false;
                            if (dbChange == null)
                            {
                                dbChange = new DataItemChange
                                {
                                    ItemId = item.Id,
                                    Version = item.Version
                                };
                                nowyWpis = true;
                            }
                            // A deletion always gets client version -1 and a not-synchronized
                            // state, whether the row is new or existing.
                            dbChange.ClientVersion = -1;
                            dbChange.SynchronizationState = SynchronizationState.NotSynchronized;
                            dbChange.SynchronizationMessage = this.MobileHost.Translator["!NotSynchronized.Deleted"];
                            dbChange.SynchronizationData = null;

                            // Example: existing tokens ["a"] and new ["b","a"] give ["b","a","a"],
                            // then ["b","a"] after Distinct; null tokens leave the existing ones
                            // unchanged.
                            if (tokens != null)
                            {
                                var tt = tokens.ToList();

                                if (dbChange.Tokens != null)
                                {
                                    tt.AddRange(dbChange.Tokens);
                                }
                                
                                dbChange.Tokens = tt.Distinct().ToArray();
                            }

                            using (var t = await DatabaseSynchronizer.BeginTransactionAsync("Delete", false).ConfigureAwait(continueOnCapturedContext: false))
                            {
                                await DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(dbChange).ConfigureAwait(continueOnCapturedContext: false);
                                t.Commit();
                            }
                            await Recalculate_SynchronizationStateAsync(item).ConfigureAwait(continueOnCapturedContext: false);

                            if (nowyWpis)
                            {
                                RefreshChangesCount();
                            }

                            // Only a record known outside this device asks for synchronization.
                            sync = true;
                        }

                    }

                    // Runs after IncrementChangeId. The trigger receives the pre-delete clone's
                    // properties, a null second argument and true in the position named
                    // objectCountChanged in UndoAsync.
                    callEvt = async () =>
                    {
                        if (callEvents)
                        {
                            await item.InvokeActionAsync("System.Deleted").ConfigureAwait(continueOnCapturedContext: false);
                        }

                        if (callEvents)
                        {
                            _service.SchemaCache.InvokeTriggerAfterPropertiesChange(originalItem.Properties, null, true);
                        }
                    };
                }

                item.IncrementChangeId();
                if (callEvt != null)
                {
                    await callEvt().ConfigureAwait(continueOnCapturedContext: false);
                }

                await FinalizeItemChangeAsync(item, sync).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A record created here is deleted after a running upload of its creation (then on the
        /// server too, by a deletion of its own); otherwise its id is held while it is deleted, so
        /// that no upload of it starts meanwhile.
        /// </summary>
        private async Task<IDisposable> HoldCreatedAsync(DataItem item)
        {
            // Example: deleting item 7 while an upload lock holds [5,7] waits for that lock's
            // IsReady. It then rescans, since another lock may hold 7 or the item may no longer be
            // created.
            while (item.IsCreated)
            {
                SynchronizeLock[] running;
                lock (_syncLocks)
                {
                    running = _syncLocks.Where(l => l.Contains(item.Id)).ToArray();
                    if (running.Length == 0)
                    {
                        var hold = new SynchronizeLock(new List<int> { item.Id });
                        _syncLocks.Add(hold);
                        // The hold is removed under the lock and signalled after it, so waiters
                        // resume and rescan a list that no longer contains it.
                        return Disposable.Create(() => { lock (_syncLocks) _syncLocks.Remove(hold); hold.Dispose(); });
                    }
                }
                foreach (var sl in running)
                    await sl.IsReady.ConfigureAwait(false);
            }
            // Reached for items that are not created, or are no longer created after a wait, and
            // then nothing is held.
            return null;
        }

        /// <summary>
        /// Reverts an item: a created one is deleted outright with no tokens. An existing one gets
        /// its values back from the change row's Original and is saved and synchronized.
        /// </summary>
        async Task IDataFactory.UndoAsync(DataItem item)
        {
            using (Log.EnterMethod("IDataFactory.Undo"))
            {
                if (AllowModifications(item))
                {
                    await item.InvokeActionAsync("System.Undoing").ConfigureAwait(continueOnCapturedContext: false);

                    if (item.IsCreated)
                    {
                        await ((IDataFactory)this).DeleteAsync(item, null).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    else
                    {
                        DataItemChange dbChange = null;

                        // The clone taken before restoring is passed to the trigger as the
                        // original.
                        DataItem originalItem = await item.CloneDataAsync(cacheInstance: true).ConfigureAwait(continueOnCapturedContext: false);

                        dbChange = await this.DatabaseSynchronizer.GetDataItemChangeAsync(item.Id).ConfigureAwait(continueOnCapturedContext: false);

                        // Without a change row nothing is restored, but the change id and the
                        // trigger below still run.
                        if (dbChange != null)
                        {
                            using (await DatabaseSynchronizer.CreateReadLockAsync("Undo").ConfigureAwait(continueOnCapturedContext: false))
                            {
                                // With an Original the values are restored, the name regenerated
                                // and the item saved; without one there is nothing to restore, so
                                // only the change row is deleted.
                                if (dbChange.Original != null)
                                {
                                    await item.SetPropertiesFromByteArrayAsync(dbChange.Original).ConfigureAwait(continueOnCapturedContext: false);
                                    await item.GenerateNameAsync().ConfigureAwait(continueOnCapturedContext: false);
                                    await SaveToDatabaseAsync(item).ConfigureAwait(continueOnCapturedContext: false);
                                }
                                else
                                {
                                    using (var t = await DatabaseSynchronizer.BeginTransactionAsync("Undo", false).ConfigureAwait(continueOnCapturedContext: false ))
                                    {
                                        await DatabaseSynchronizer.DeleteDataItemChangeAsync(dbChange.ItemId).ConfigureAwait(continueOnCapturedContext: false);
                                        t.Commit();
                                    }
                                }
                            }

                            await Recalculate_SynchronizationStateAsync(item).ConfigureAwait(continueOnCapturedContext: false);

                            RefreshChangesCount();
                            // The restored values go out as a save's do, so an undone change (one
                            // the server refused too) is settled and leaves.
                            await FinalizeItemChangeAsync(item, true).ConfigureAwait(false);
                        }
                        // Runs whether or not a change row existed.
                        item.IncrementChangeId();
                        _service.SchemaCache.InvokeTriggerAfterPropertiesChange(item.Properties, originalItem, objectCountChanged: false);
                    }

                    await item.InvokeActionAsync("System.Undone").ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }

        public Task<bool> GetIsEditingAndHasPersistentChangesAsync([System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "This parameter will be used in the future")]
        object dataContext)
        {
            // Returns a completed false without any lookup.
            return Task.FromResult(false);
        }

        internal async Task Recalculate_SynchronizationStateAsync(DataItem item)
        {
            // Only forwards to Calculate_SynchronizationStateAsync.
            await Calculate_SynchronizationStateAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes the item's synchronization state. For a Call-system item it also refreshes the
        /// item the call refers to, when that item is in the cache.
        /// </summary>
        internal async Task Calculate_SynchronizationStateAsync(DataItem item)
        {
            await DatabaseSynchronizer.RefreshSynchronizationStateAsync(item).ConfigureAwait(continueOnCapturedContext:false );

            // after item change...

            if (this.MobileHost.Application.GetObject(item.ObjectName).SystemName == MobileSystemObjectName.Call)
            {
                MobileCall mc = new MobileCall(item);
                int itemId = await mc.GetItemIdAsync().ConfigureAwait(continueOnCapturedContext:false );
                // An id of 0 refers to no item, so there is nothing further to refresh.
                if (itemId != 0)
                {
                    // With lockWhenAbsent false no ReleaseLock follows, unlike GetDataItemAsync;
                    // an item absent from the cache is simply skipped.
                    DataItem originalDataItem = await _dataItemCache.GetDataItemAsync(itemId, lockWhenAbsent: false).ConfigureAwait(continueOnCapturedContext: false);
                    if (originalDataItem != null)
                    {
                        await DatabaseSynchronizer.RefreshSynchronizationStateAsync(originalDataItem).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
        }

        /// <summary>
        /// Passes initial, possibly null, through to the row query and wraps each returned row in a
        /// MobileCall, in the order returned.
        /// </summary>
        internal async Task<IList<MobileCall>> GetCallsAsync(bool? initial, int itemId)
        {
            IList<SystemCall> calls = await DatabaseSynchronizer.GetSystemCallsAsync(itemId, initial).ConfigureAwait(continueOnCapturedContext:false);

            List<MobileCall> list = new List<MobileCall>();

            foreach (SystemCall call in calls)
            {
                DataItem diCall = await GetDataItemAsync(call).ConfigureAwait(continueOnCapturedContext:false);
                list.Add(new MobileCall(diCall));
            }

            return list;
        }

        private async Task FillDataItemAsync(DataItem di, SystemCall call)
        {
            // The Id is set first, then each SystemCall field is written to the property of the
            // same name.
            di.Id = call.Id;
            await di["Ordinal"].SetValueAsync(call.Ordinal).ConfigureAwait(continueOnCapturedContext:false );
            await di["ItemId"].SetValueAsync(call.ItemId).ConfigureAwait(continueOnCapturedContext: false);
            await di["IsInitial"].SetValueAsync(call.IsInitial).ConfigureAwait(continueOnCapturedContext: false);
            await di["Name"].SetValueAsync(call.Name).ConfigureAwait(continueOnCapturedContext: false);
            await di["Parameters"].SetValueAsync(call.Parameters).ConfigureAwait(continueOnCapturedContext: false);
            await di["Result"].SetValueAsync(call.Result).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Returns the cached item when present. Otherwise the cache lock taken for call.Id covers
        /// building and filling a non-cached Call item, and is released in finally even if filling
        /// throws.
        /// </summary>
        private async Task<DataItem> GetDataItemAsync(SystemCall call)
        {
            DataItem di = await this._dataItemCache.GetDataItemAsync(call.Id, lockWhenAbsent: true).ConfigureAwait(continueOnCapturedContext: false);
            
            if (di == null)
            {
                try
                {
                    di = await this.MobileHost.Application.GetObject(MobileSystemObjectName.Call).CreateDataItemAsync(cacheInstance: false, mobileHost: this.MobileHost).ConfigureAwait(continueOnCapturedContext: false);
                    await FillDataItemAsync(di, call).ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    this._dataItemCache.ReleaseLock(call.Id);
                }

                // State is refreshed only for items built here, not for ones found in the cache.
                await DatabaseSynchronizer.RefreshSynchronizationStateAsync(di).ConfigureAwait(continueOnCapturedContext: false);
            }
            return di;
        }
    }
}
