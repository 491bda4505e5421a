using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Editing: BeginEdit takes a snapshot of the values, CancelEdit restores it, EndEdit hands the
	/// record to its data factory (the local cache or the server) to be saved.
	/// </summary>
	public partial class DataItem
	{
		/// <summary>
		/// The values when the edit began; null outside an edit.
		/// </summary>
		DataItem _original;
		bool _wasPersistentBeforeEditing;
		bool _isEditSuspended;

		/// <summary>
		/// Raised before the edit is saved; a handler that sets Handled stops the save.
		/// </summary>
		public event DeferralEventHandler BeforeEndEdit;

		/// <summary>
		/// Raised before the edit is cancelled; a handler that sets Handled stops the cancel.
		/// </summary>
		public event DeferralEventHandler BeforeCancelEdit;

		/// <summary>
		/// Raised before the record is deleted; a handler that sets Handled stops the delete.
		/// </summary>
		public event DeferralEventHandler BeforeDelete;

		/// <summary>
		/// Raises the event and waits for the handlers that took a deferral; true when a handler
		/// handled it.
		/// </summary>
		async Task<bool> RaiseDeferralEventAsync(DeferralEventHandler handler)
		{
			if (handler == null)
				return false;
			var args = new DeferralEventArgs();
			handler(this, args);
			if (args.IsDeferred)
				await args.WhenCompleted.ConfigureAwait(false);
			return args.Handled;
		}

		public bool WasPersistentBeforeEditing => _wasPersistentBeforeEditing;

		/// <summary>
		/// The edit was put aside with SuspendEdit: the record is not shown as editing, but its
		/// data factory still holds the edit and the next BeginEdit takes it up again.
		/// </summary>
		public bool IsEditSuspended => _isEditSuspended;

		public void SuspendEdit()
		{
			if (!_isEditing)
				return;
			_isEditSuspended = true;
			IsEditing = false;
			OnPropertyChanged(nameof(IsEditSuspended));
		}

		public Task BeginEditAsync()
		{
			return BeginEditAsync(true);
		}

		/// <summary>
		/// Starts an edit; does nothing when the record is already being edited. With interactive
		/// set, the object's interactive System.BeginEdit action runs after the edit began.
		/// </summary>
		public async Task BeginEditAsync(bool interactive)
		{
			if (_isDisposed)
				throw new ObjectDisposedException(nameof(DataItem), ToString());
			if (_isEditing)
				return;
			if (_isEditSuspended)
			{
				_isEditSuspended = false;
				IsEditing = true;
				OnPropertyChanged(nameof(IsEditSuspended));
				return;
			}

			_wasPersistentBeforeEditing = IsPersistent;
			_original = await CreateSnapshotAsync().ConfigureAwait(false);
			await CreateScheduleContextsAsync().ConfigureAwait(false);
			IsEditing = true;
			try
			{
				var df = DataFactory;
				if (df != null)
					await df.BeginEditAsync(this).ConfigureAwait(false);
			}
			catch
			{
				IsEditing = false;
				_original = null;
				ScheduleContexts = null;
				throw;
			}
			_whenEdited.OnNext(this);
			OnPropertyChanged(nameof(CanUndo));

			if (interactive)
				await InvokeInteractiveActionAsync("System.BeginEdit").ConfigureAwait(false);
		}

		/// <summary>
		/// Validates and saves the edit through the data factory. The values stay as they are; the
		/// edit is over once the factory has saved them.
		/// </summary>
		public async Task EndEditAsync()
		{
			if (!_isEditing)
			{
				if (_isEditSuspended)
					await BeginEditAsync(false).ConfigureAwait(false);
				else
					return;
			}

			if (await RaiseDeferralEventAsync(BeforeEndEdit).ConfigureAwait(false))
				return;

			// Filter criteria are not required values, so a filter is not validated.
			if (!IsFilterItem)
				await ValidateAsync().ConfigureAwait(false);

			EndEditResult result = null;
			var df = DataFactory;
			if (df != null)
				result = await df.EndEditAsync(this).ConfigureAwait(false);

			var original = _original;
			_original = null;
			ScheduleContexts = null;
			IsEditing = false;
			_whenEditEnded.OnNext(true);
			OnPropertyChanged(nameof(CanUndo));
			OnPropertyChanged_Indexer();

			try
			{
				// The triggers run after the save may compare with the values before the edit.
				if (result?.EditedTask != null)
					await result.EditedTask().ConfigureAwait(false);
			}
			finally
			{
				original?.Dispose();
			}
		}

		/// <summary>
		/// Puts the values back as they were when the edit began.
		/// </summary>
		public async Task CancelEditAsync()
		{
			if (!_isEditing)
			{
				if (!_isEditSuspended)
					return;
				_isEditSuspended = false;
				IsEditing = true;
				OnPropertyChanged(nameof(IsEditSuspended));
			}

			if (await RaiseDeferralEventAsync(BeforeCancelEdit).ConfigureAwait(false))
				return;

			var original = _original;
			if (original != null)
				await RestorePropertiesAsync(original).ConfigureAwait(false);

			var df = DataFactory;
			try
			{
				if (df != null && !_isDisposed)
					await df.CancelEditAsync(this).ConfigureAwait(false);
			}
			finally
			{
				_original = null;
				ScheduleContexts = null;
				IsEditing = false;
				original?.Dispose();
				_whenEditEnded.OnNext(false);
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		/// <summary>
		/// The values when the edit begins, as a record that neither changes nor calculates.
		/// </summary>
		async Task<DataItem> CreateSnapshotAsync()
		{
			var snapshot = await CloneDataAsync(true).ConfigureAwait(false);
			snapshot.IsImmutable = true;
			snapshot.SuspendCalculations();
			return snapshot;
		}

		/// <summary>
		/// Copies value and references of every property from the source record; raises the
		/// changes of the properties that differed.
		/// </summary>
		async Task RestorePropertiesAsync(DataItem source)
		{
			var changed = false;
			foreach (var dip in Properties)
			{
				var src = source.GetProperty(dip.Metadata.Name, false);
				if (src == null)
					continue;
				if (await dip.RestoreDataAsync(src).ConfigureAwait(false))
				{
					dip.UpdateBindingDestination();
					changed = true;
				}
			}
			if (changed)
				OnPropertyChanged_Indexer();
		}

		/// <summary>
		/// Runs the action inside an edit: begins it unless the record is already being edited,
		/// then ends it, or cancels it when the action throws. A running edit is left to its owner.
		/// </summary>
		public async Task EditAsync(Func<DataItem, Task> action, bool interactive = false)
		{
			if (_isEditing)
			{
				await action(this).ConfigureAwait(false);
				return;
			}
			await BeginEditAsync(interactive).ConfigureAwait(false);
			try
			{
				await action(this).ConfigureAwait(false);
				await EndEditAsync().ConfigureAwait(false);
			}
			catch
			{
				if (_isEditing)
					await CancelEditAsync().ConfigureAwait(false);
				throw;
			}
		}

		/// <summary>
		/// Clones the record into a new one and begins editing the clone. Excluded properties
		/// (and the key) are left at their defaults; the clone belongs to the named object when one
		/// is given and its file bindings are copied when listed.
		/// </summary>
		public async Task<DataItem> CloneBeginEditAsync(string[] excluded, bool isHidden = false, string[] fileBindings = null, string objectName = null)
		{
			var mo = string.IsNullOrEmpty(objectName) ? MobileObject : MobileHost.Application.GetObject(objectName);
			var clone = await mo.CreateDataItemAsync(true, MobileHost).ConfigureAwait(false);
			await clone.BeginEditAsync(false).ConfigureAwait(false);
			try
			{
				var skip = new HashSet<string>(excluded ?? Array.Empty<string>());
				foreach (var kp in MobileObject.KeyProperties)
					skip.Add(kp.Name);
				foreach (var src in Properties)
				{
					var name = src.Metadata.Name;
					if (skip.Contains(name) || !src.Metadata.IsPersistent || src.Metadata.IsCalculated)
						continue;
					var dst = clone.GetProperty(name, false);
					if (dst == null)
						continue;
					await src.CopyValueToAsync(dst).ConfigureAwait(false);
				}
				if (fileBindings != null)
				{
					foreach (var bn in fileBindings)
					{
						var fb = GetFileBinding(bn);
						var dfb = clone.GetFileBinding(bn);
						if (fb?.Path == null || dfb?.Path == null)
							continue;
						await clone.SetValueAsync(dfb.Path, await GetValueAsync(fb.Path).ConfigureAwait(false)).ConfigureAwait(false);
					}
				}
				clone.IsImmutable = false;
				if (isHidden)
					clone.DataContext = this;
			}
			catch
			{
				await clone.CancelEditAsync().ConfigureAwait(false);
				throw;
			}
			return clone;
		}

		/// <summary>
		/// Undoes the local changes not yet sent to the server (a new record is deleted); a
		/// running edit is cancelled first.
		/// </summary>
		public async Task UndoAsync()
		{
			if (_isEditing)
				await CancelEditAsync().ConfigureAwait(false);
			if (IsFilterItem)
			{
				await CleanFilterAsync().ConfigureAwait(false);
				return;
			}
			var df = DataFactory;
			if (df != null && IsPersistent)
				await df.UndoAsync(this).ConfigureAwait(false);
			IsUpdated = false;
			OnPropertyChanged(nameof(CanUndo));
			OnPropertyChanged_Indexer();
		}

		/// <summary>
		/// A filter can be undone when it holds criteria; a record when it has local changes not
		/// yet confirmed by the server.
		/// </summary>
		public bool CanUndo
		{
			get
			{
				if (IsFilterItem)
					return _filterCanUndo;
				if (_isEditing)
					return true;
				return IsPersistent && (IsCreated || IsUpdated || IsDeleted) && SynchronizationState != SynchronizationState.Synchronized;
			}
		}

		#region Changes

		/// <summary>
		/// The values when the edit began, as a record of its own; outside an edit, a copy of the
		/// current values.
		/// </summary>
		public async Task<DataItem> GetOriginalDataAsDataItemAsync()
		{
			return _original ?? await CreateSnapshotAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The record as stored before the current edit: the snapshot when editing, else the
		/// record itself.
		/// </summary>
		public Task<DataItem> GetOriginalAsync()
		{
			return Task.FromResult(_original ?? this);
		}

		public async Task<byte[]> GetOriginalDataAsByteArrayAsync()
		{
			var original = await GetOriginalDataAsDataItemAsync().ConfigureAwait(false);
			return await original.GetPropertiesAsByteArrayAsync(p => p.Metadata.IsPersistent).ConfigureAwait(false);
		}

		/// <summary>
		/// Properties whose value differs from the snapshot taken when the edit began; empty
		/// outside an edit.
		/// </summary>
		public async Task<IEnumerable<DataItemProperty>> GetEditedPropertiesAsync(Func<DataItemProperty, bool> predicate = null)
		{
			var list = new List<DataItemProperty>();
			var original = _original;
			if (original == null)
				return list;
			foreach (var dip in Properties)
			{
				if (predicate != null && !predicate(dip))
					continue;
				var src = original.GetProperty(dip.Metadata.Name, false);
				if (src == null || !await dip.ValueEqualsAsync(src).ConfigureAwait(false))
					list.Add(dip);
			}
			return list;
		}

		public Task<IEnumerable<DataItemProperty>> GetEditedPersistentPropertiesAsync()
		{
			return GetEditedPropertiesAsync(p => p.Metadata.IsPersistent);
		}

		public async Task<bool> GetIsEditingAndHasChangesAsync()
		{
			return _isEditing && (await GetEditedPropertiesAsync().ConfigureAwait(false)).Any();
		}

		public async Task<bool> GetIsEditingAndHasPersistentChangesAsync()
		{
			return _isEditing && (await GetEditedPersistentPropertiesAsync().ConfigureAwait(false)).Any();
		}

		/// <summary>
		/// Names of the properties whose values differ from the other record.
		/// </summary>
		public async Task<List<string>> GetDifferentPropertyNamesAsync(DataItem other, bool persistentOnly)
		{
			var list = new List<string>();
			foreach (var dip in Properties)
			{
				if (persistentOnly && !dip.Metadata.IsPersistent)
					continue;
				var o = other.GetProperty(dip.Metadata.Name, false);
				if (o == null || !await dip.ValueEqualsAsync(o).ConfigureAwait(false))
					list.Add(dip.Metadata.Name);
			}
			return list;
		}

		/// <summary>
		/// Puts the values back as they were when the edit began and keeps editing.
		/// </summary>
		public async Task ResetDataItemBeforeEditingAsync()
		{
			var original = _original;
			if (original != null)
				await RestorePropertiesAsync(original).ConfigureAwait(false);
		}

		#endregion

		#region Validation

		/// <summary>
		/// Validates every property as for the end of an edit; the first failure throws.
		/// </summary>
		public async Task ValidateAsync()
		{
			foreach (var dip in Properties)
				await dip.ValidateAsync(true).ConfigureAwait(false);
		}

		/// <summary>
		/// Validates the named properties (all when null) as the user changes them; with
		/// showErrors the failures are shown instead of thrown.
		/// </summary>
		public async Task ValidateCreateRuleAsync(List<string> propertyNames, bool showErrors)
		{
			var props = propertyNames == null ? Properties.ToList() : propertyNames.Select(n => GetProperty(n, false)).Where(p => p != null).ToList();
			foreach (var dip in props)
			{
				try
				{
					await dip.ValidateAsync(false).ConfigureAwait(false);
				}
				catch (ValidationException) when (showErrors)
				{
					// The property keeps its ValidationError, which the view shows.
				}
			}
		}

		#endregion

		#region Filter items

		bool _filterCanUndo;
		int _filterUpdateLevel;
		bool _delayedPropertyChanged;

		/// <summary>
		/// Starts a batch of filter changes: the indexer change is raised once at the end.
		/// </summary>
		public void BeginFilterUpdate()
		{
			_filterUpdateLevel++;
		}

		public async Task EndFilterUpdateAsync()
		{
			if (_filterUpdateLevel > 0)
				_filterUpdateLevel--;
			if (_filterUpdateLevel == 0)
			{
				await FilterCalcCanUndoAsync().ConfigureAwait(false);
				if (_delayedPropertyChanged)
				{
					_delayedPropertyChanged = false;
					OnPropertyChanged_Indexer();
				}
			}
		}

		/// <summary>
		/// A value of the record changed: raises the indexer now, or at the end of a filter update.
		/// </summary>
		public void DelayedPropertyChanged()
		{
			if (_filterUpdateLevel > 0)
			{
				_delayedPropertyChanged = true;
				return;
			}
			OnPropertyChanged_Indexer();
		}

		public void ClearDelayedPropertyChanges()
		{
			_delayedPropertyChanged = false;
		}

		/// <summary>
		/// A filter can be undone when any of its criteria has a value.
		/// </summary>
		public async Task FilterCalcCanUndoAsync()
		{
			var canUndo = false;
			foreach (var dip in Properties)
			{
				if (dip.Metadata.IsCalculated)
					continue;
				if (!await dip.GetIsNullOrEmptyAsync().ConfigureAwait(false))
				{
					canUndo = true;
					break;
				}
			}
			if (_filterCanUndo != canUndo)
			{
				_filterCanUndo = canUndo;
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		/// <summary>
		/// Clears every criterion of the filter back to its default.
		/// </summary>
		public async Task CleanFilterAsync()
		{
			BeginFilterUpdate();
			try
			{
				foreach (var dip in Properties)
				{
					if (dip.Metadata.IsCalculated)
						continue;
					dip.ClearReferences(true);
					await dip.SetDefaultValueAsync(true).ConfigureAwait(false);
				}
				_delayedPropertyChanged = true;
			}
			finally
			{
				await EndFilterUpdateAsync().ConfigureAwait(false);
			}
		}

		#endregion
	}
}
