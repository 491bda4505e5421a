/*
 * Keeps the device's local record store for a signed-in user and tracks which records still wait
 * to be synchronised with the server. Saving a record writes it inside a DatabaseSynchronizer
 * transaction, together with its side references and a DataItemChange entry, and then requests a
 * recount of pending changes. The count is cached in _changesCount, recomputed by a delayed task
 * and published through WhenChangesCountChanged. A second delayed task uses the last count to
 * prompt the user to repair records that fail to synchronise. The synchronisation methods write
 * pending changes into an outgoing package and apply server responses back to the records and
 * their change entries.
 */
namespace Evdanex.AppStudio.Runtime;

using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

public partial class LocalCache : IDataCache, IDataFactory
{
	/// <summary>
	/// Serialises SaveChangesAsync calls while they read and rewrite a record's external
	/// references; depending on the case, the lock is held only for the scan or until the save
	/// transaction commits.
	/// </summary>
	private readonly SemaphoreSafe _externalReferencesLock = new SemaphoreSafe(1, 1);
	private readonly ApplicationService _service;
	private readonly DataItemCache _dataItemCache;
	private readonly Subject<int> _whenChangesCountChanged = new Subject<int>();
	private readonly DelayedTaskAggregator _delayedTaskForRefreshChangesCount;
	/// <summary>
	/// -1 means the count is not known, so GetChangesCountAsync recomputes it; any value of 0 or
	/// more is served as is.
	/// </summary>
	private int _changesCount = -1;
	/// <summary>
	/// Starts at 0. GetChangesCountAsync updates it, and the monitoring prompt reads it, so no
	/// prompt appears until a count has been computed.
	/// </summary>
	private int _lastNotSynchronizedCount;
	private readonly DelayedTaskAggregator _dtaNotSynchronizedNotification;

	private bool _wasInit = false;

	private bool _databaseExists;
	private bool _isDisposed;

	/// <summary>
	/// Throws for public access because the cache needs a user. The first monitoring run is
	/// requested before SynchronizationService and DatabaseSynchronizer are assigned, but that run
	/// only reads _lastNotSynchronizedCount, which is still 0, so it shows nothing.
	/// </summary>
	public LocalCache(ApplicationService service)
	{
		_service = service;
		if (_service.IsPublicAccess)
		{
			throw MobileException.CreateError("User not set.");
		}
		this.MobileHost = _service.MobileHost;
		_dataItemCache = _service.DataItemCache;
		this.DelayedImportCache = new DelayedImportCache();
		TimeSpan repeatInterval = TimeSpan.FromMinutes(5);
		_dtaNotSynchronizedNotification = new DelayedTaskAggregator(repeatInterval, async () =>
		{
			await OnMonitorSynchronizationAsync();
		}, null, false);
		_delayedTaskForRefreshChangesCount = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(250), async () =>
		{
			await OnRefreshChangesCountAsync();
		}, null, false);
		_dtaNotSynchronizedNotification.Execute(false);
		this.SynchronizationService = new SynchronizationService(this);
		string dbPath = Path.Combine(_service.StoragePath, "data.sqlite3");
		this.DatabaseSynchronizer = new DatabaseSynchronizer(dbPath, this.MobileHost.Application, _service);
	}

	public MobileHost MobileHost
	{
		get;
	}

	/// <summary>
	/// Forces a fresh count by resetting the cache first, publishes the new value to subscribers
	/// and then recalculates conflicts; RefreshChangesCount schedules it through the 250 ms
	/// aggregator.
	/// </summary>
	private async Task OnRefreshChangesCountAsync()
	{
		using (Log.EnterMethod("RefreshChangesCount"))
		{
			_changesCount = -1;
			int changesCount = await GetChangesCountAsync().ConfigureAwait(false);
			Log.LogData("ChangesCount", changesCount);
			_whenChangesCountChanged.OnNext(changesCount);
			_service.ConflictResolver.SynchronizeCalculateConflicts();
		}
	}

	/// <summary>
	/// Prompts only when the last computed count is above zero and the host is online. A true
	/// answer starts the automatic repair, a false answer just returns, and a null answer opens the
	/// local change list. The finally block calls Execute again, so every run requests the next
	/// check, whether it prompts, returns early or throws.
	/// </summary>
	private async Task OnMonitorSynchronizationAsync()
	{
		try
		{
			int notSynchronizedCount = _lastNotSynchronizedCount;
			if (notSynchronizedCount > 0 && this.MobileHost.IsOnline)
			{
				string defaultRepairAction = this.MobileHost.Translator["!Menu.AutomaticRepair"];
				string showLocalChanges = this.MobileHost.Translator["!ShowLocalChanges"];
				string defaultCancelAction = this.MobileHost.Translator["!Menu.Close"];
				MessagePromptSettings settings = new MessagePromptSettings
				{
					Message = this.MobileHost.Translator["!Synchronization.Notification{count}", notSynchronizedCount],
					ActionItems = new[]
					{
								ActionItem.CreateDefault(this.MobileHost, defaultRepairAction),
								new ActionItem{Text=showLocalChanges},
								ActionItem.CreateCancel(this.MobileHost, defaultCancelAction),
							}
				};
				var action = await this.MobileHost.Task.ShowMessagePromptAsync(settings).ConfigureAwait(false);
				if (action.HasValue)
				{
					if (action.Value)
					{
						await OnMonitorSynchronizationRepairAsync(notSynchronizedCount).ConfigureAwait(false);
					}
					return;
				}
				// ovdje je podrazumijevana action==null
				this.MobileHost.Task.NavigateToList("System.LocalChange", null, null, null, false);
				return;
			}
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Exception");
		}
		finally
		{
			_dtaNotSynchronizedNotification.Execute(false);
		}
	}

	/// <summary>
	/// Splits the pending changes into ones that can be repaired by undoing them and ones left to
	/// the user. For example, with 5 pending records of which 2 are created or deleted records in
	/// Error state, 2 are offered for undo and manualRepairCount is 3. This count is reported even
	/// when the user declines the undo.
	/// </summary>
	private async Task OnMonitorSynchronizationRepairAsync(int notSynchronizedCount)
	{
		string msgDefault = this.MobileHost.Translator["!Menu.AutomaticRepair"];
		List<int> toRepair = new List<int>();
		MobileHost.ProgressClass pr = this.MobileHost.Progress;
		pr.Begin();
		try
		{
			var ds = this.DatabaseSynchronizer;
			using (await ds.CreateReadLockAsync("OnMonitorSynchronization").ConfigureAwait(false))
			{
				Dictionary<int, DatabaseSynchronizer.ChangeInfo> cic = await ds.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
				// The change-info dictionary is shared, so it is read only while _cicLock is held,
				// inside the read lock.
				await ds._cicLock.WaitAsync().ConfigureAwait(false);
				try
				{
					foreach (var kvp in cic)
					{
						var ci = kvp.Value;
						var itemInfo = ci.DataItemInfo;
						if (itemInfo.SynchronizationState == SynchronizationState.Error)
						{
							// ne smijem kompenzirati neAdded i neDeleted zbog mogućnosti
							// da je već naknadno promijenjen
							if (itemInfo.IsDeleted || itemInfo.IsCreated)
								toRepair.Add(itemInfo.Id);
						}
					}
				}
				finally
				{
					ds._cicLock.Release();
				}
			}
		}
		finally
		{
			pr.End();
		}
		int manualRepairCount = notSynchronizedCount - toRepair.Count;
		if (toRepair.Count > 0)
		{
			string msgPrompt = this.MobileHost.Translator["!Confirm.Synchronization.Repair{count}", toRepair.Count];
			if (await this.MobileHost.Task.ConfirmAsync(msgPrompt, msgDefault).ConfigureAwait(false))
			{
				pr.Begin();
				try
				{
					foreach (int o in toRepair)
					{
						try
						{
							// The record is loaded again and its state checked again, because it
							// may have changed between the scan and the confirmation. A failure on
							// one record is logged, and the loop continues with the others.
							var di = await GetDataItemAsync(o).ConfigureAwait(false);
							if (di.IsDeleted || di.IsCreated)
							{
								await di.UndoAsync().ConfigureAwait(false);
							}
						}
						catch (Exception ex)
						{
							Log.Warn(ex, "Exception");
						}
					}
				}
				finally
				{
					pr.End();
				}
			}
		}
		if (manualRepairCount > 0)
		{
			string msg2 = this.MobileHost.Translator["!Synchronization.ManualRepair{count}", manualRepairCount];
			await this.MobileHost.Task.ShowMessageAsync(msg2).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Saves one record and queues it for synchronisation. External references are rebuilt first:
	/// listaDel starts as the stored references, each one still needed is taken out of it, and
	/// whatever remains is deleted in the transaction. References to records that are not new
	/// instead propagate values from those records. The record, its references and its
	/// DataItemChange are then written in one transaction.
	/// </summary>
	private async Task SaveChangesAsync(DataItem item)
	{
		using (Log.EnterMethod("SaveChanges"))
		{
			await item.GenerateNameAsync().ConfigureAwait(false);
			bool refBoczneZmiana = false;
			bool nowyWpis = false;
			await _externalReferencesLock.WaitAsync().ConfigureAwait(false);
			try
			{
				List<ExternalReference> listaDel;
				List<ExternalReference> listaAdd;
				try
				{
					using (Log.EnterMethod("SaveChanges-boczneReferencje"))
					{
						listaDel = await this.DatabaseSynchronizer.GetExternalReferencesAsync(item.Id).ConfigureAwait(false);
						listaAdd = new List<ExternalReference>();
						// Only persistent properties with a non-zero PropertyId that are
						// references, or carry calculated references, are scanned; references to
						// item 0 are skipped.
						foreach (var prop in item.Properties.Where(p => p.Metadata.IsPersistent && p.Metadata.PropertyId != 0 && (p.Metadata.IsReference || p.HasCalculatedReferences)))
						{
							var refs = await prop.GetSafeReferencesAsync(false).ConfigureAwait(false);
							foreach (DataItemReference reference in refs.Where(r => r.ItemId != 0))
							{
								bool parentIsNewlyAdded = false;
								var changeOfReferencedItem = await DatabaseSynchronizer.GetDataItemChangeAsync(reference.ItemId).ConfigureAwait(false);
								if (changeOfReferencedItem != null)
								{
									// A change with ClientVersion above 0 and Version 0 belongs to
									// a record that exists only locally, so a side reference is
									// kept for it.
									if (changeOfReferencedItem.ClientVersion > 0 && changeOfReferencedItem.Version == 0)
									{
										// ovo je novi objekt
										parentIsNewlyAdded = true;
									}
									else if (listaDel != null)
									{
										var listaRefs = listaDel.Where(r => r.PropertyId == prop.Metadata.PropertyId && r.ReferencedItemId == reference.ItemId).ToList();
										if (listaRefs.Count > 0)
										{
											var referencedDataItem = await GetDataItemAsync(reference.ItemId).ConfigureAwait(false);
											await PropagateValuesAsync(referencedDataItem, item, listaRefs, true).ConfigureAwait(false);
										}
									}
								}
								// lista "viseci" je ujedno privremena lista za čuvanje i na kraju ostaju samo one koje više nisu potrebne i koje treba obrisati
								if (parentIsNewlyAdded)
								{
									ExternalReference eref = null;
									if (listaDel != null)
									{
										eref = listaDel.FirstOrDefault(r => r.PropertyId == prop.Metadata.PropertyId && r.ReferencedItemId == reference.ItemId);
									}
									if (eref != null)
									{
										// on je "viseći" pa ga ostavi
										listaDel.Remove(eref);
									}
									else
									{
										// možda bolje ne moram provjeravati jel već u listaAdd jer je vjerojatno to izlišno
										eref = new ExternalReference
										{
											ItemId = item.Id,
											PropertyId = prop.Metadata.PropertyId,
											ReferencedItemId = reference.ItemId,
											ReferencedPropertyId = reference.PropertyId,
										};
										listaAdd.Add(eref);
									}
								}
							}
						}
						// The lock stays held past this block only when there is something to
						// delete or add. If this part throws, the flag is still false, so the
						// inner finally is the only release.
						refBoczneZmiana = listaDel != null && ((listaDel.Count + listaAdd.Count) > 0);
					}
				}
				finally
				{
					if (!refBoczneZmiana)
						_externalReferencesLock.Release();
				}
				using (var t = await this.DatabaseSynchronizer.BeginTransactionAsync("SaveChanges", false).ConfigureAwait(false))
				{
					await this.DatabaseSynchronizer.DeleteExternalReferencesAsync(listaDel).ConfigureAwait(false);
					foreach (var d in listaAdd)
						await this.DatabaseSynchronizer.AddExternalReferenceAsync(d).ConfigureAwait(false);
					await SaveToDatabaseAsync(item, false, t).ConfigureAwait(false);
					DataItemChange dbChange = await this.DatabaseSynchronizer.GetDataItemChangeAsync(item.Id).ConfigureAwait(false);
					// A record without a change entry gets one with ClientVersion 1 and its
					// current Version. Later edit saves of an existing entry raise ClientVersion,
					// for example to 2 and then 3; a save that does not come from editing leaves
					// it unchanged.
					if (dbChange == null)
					{
						dbChange = new DataItemChange
						{
							ItemId = item.Id,
							Version = item.Version,
							ClientVersion = 1,
						};
						nowyWpis = true;
					}
					dbChange.SynchronizationState = SynchronizationState.NotSynchronized;
					dbChange.SynchronizationMessage = this.MobileHost.Translator["!NotSynchronized"];
					if (item.IsEditing)
					{
						if (!nowyWpis)
						{
							// ClientVersion se povećava za svaki čin korekcije
							dbChange.ClientVersion++;
						}
						// Original is captured only once, from the state before editing, and only
						// for a record that was already persistent.
						if (dbChange.Original == null && item.WasPersistentBeforeEditing)
						{
							// 2022-11-14: Original mora ostati nepromijenjen da si može otkazati povlačenje u sync queue
							// ali mora se rebuildati i povući u sync queue ako nije bio u sync queue
							dbChange.Original = await item.GetOriginalDataAsByteArrayAsync().ConfigureAwait(false);
						}
					}
					await this.DatabaseSynchronizer.InsertOrUpdateDataItemChangeAsync(dbChange).ConfigureAwait(false);
					t.Commit();
				}
			}
			finally
			{
				if (refBoczneZmiana)
					_externalReferencesLock.Release();
			}
			// Only a new change entry can alter the pending count, so the recount is requested
			// only then, after the lock is released.
			if (nowyWpis)
			{
				RefreshChangesCount();
			}
			await Recalculate_SynchronizationStateAsync(item).ConfigureAwait(false);
			item.IsPersistent = true;
		}
	}

	/// <summary>
	/// Creates a DatabaseImporter for each call and disposes it afterwards; t lets the write join
	/// the caller's transaction.
	/// </summary>
	private async Task SaveToDatabaseAsync(DataItem di, bool resetChanged = false, DatabaseSynchronizer.Transaction t = null)
	{
		using (Log.EnterMethod("SaveToDatabase"))
		{
			using (var imp = new DatabaseImporter(this.DatabaseSynchronizer))
			{
				await imp.SaveAsync(di, this, resetChanged, t).ConfigureAwait(false);
			}
		}
	}

	internal DelayedImportCache DelayedImportCache
	{
		get;
		private set;
	}

	#region IDataCache

	public IObservable<int> WhenChangesCountChanged
	{
		get
		{
			return _whenChangesCountChanged;
		}
	}

	public SynchronizationService SynchronizationService
	{
		get;
	}

	#endregion IDataCache

	public DatabaseSynchronizer DatabaseSynchronizer
	{
		get;
		protected set;
	}

	/// <summary>
	/// Gets the metadata.
	/// </summary>
	public Metadata Metadata
	{
		// Each read validates the application's id counters before the metadata is handed out.
		get
		{
			Metadata metadata = this.MobileHost.Application.Metadata;
			metadata.ValidateIdCounters();
			return metadata;
		}
	}

	/// <summary>
	/// Returns count of changes
	/// </summary>
	/// <returns></returns>
	public async Task<int> GetChangesCountAsync()
	{
		// Any non-negative value is a cached result. RefreshChangesCount resets it to -1, so a
		// count read before the delayed refresh runs is not that of before the change.
		if (_changesCount >= 0)
		{
			return _changesCount;
		}
		// Counts distinct records. A change tied to a function argument counts under
		// FunctionArgumentItemId and is skipped when its record is deleted; any other change
		// counts under its own id. For example, changes for id 5, for id 7 with argument 5, and
		// for a deleted id 9 with argument 11 give the single key 5, so the count is 1.
		if (this.DatabaseSynchronizer.DatabaseExists)
		{
			using ((await this.DatabaseSynchronizer.CreateReadLockAsync("GetChangesCount").ConfigureAwait(false)))
			{
				Dictionary<int, int> changedRecords = new Dictionary<int, int>();
				Dictionary<int, DatabaseSynchronizer.ChangeInfo> cic = await DatabaseSynchronizer.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
				List<DatabaseSynchronizer.ChangeInfo> list;
				// The change-info values are copied under _cicLock so that the loop runs on a
				// snapshot without holding the lock.
				await DatabaseSynchronizer._cicLock.WaitAsync().ConfigureAwait(false);
				try
				{
					list = cic.Values.ToList();
				}
				finally
				{
					DatabaseSynchronizer._cicLock.Release();
				}
				foreach (var ci in list)
				{
					if (ci.FunctionArgumentItemId != 0)
					{
						if (!ci.DataItemInfo.IsDeleted && !changedRecords.ContainsKey(ci.FunctionArgumentItemId))
						{
							changedRecords[ci.FunctionArgumentItemId] = 0;
						}
					}
					else if (!changedRecords.ContainsKey(ci.DataItemInfo.Id))
					{
						changedRecords[ci.DataItemInfo.Id] = 0;
					}
				}
				_changesCount = changedRecords.Count;
			}
		}
		else
		{
			_changesCount = 0;
		}
		var oldLastCount = _lastNotSynchronizedCount;
		_lastNotSynchronizedCount = _changesCount;
		// The monitoring prompt is requested again only when the count goes from zero to above
		// zero, not on every recount.
		if (oldLastCount == 0 && _lastNotSynchronizedCount > 0)
		{
			_dtaNotSynchronizedNotification.Execute(false);
		}
		return _changesCount;
	}

	/// <summary>
	/// Clears the cache at once, so a direct read recomputes the count, and schedules the published
	/// refresh through the delayed aggregator.
	/// </summary>
	internal void RefreshChangesCount()
	{
		_changesCount = -1;
		_delayedTaskForRefreshChangesCount.Execute(false);
	}

	private readonly List<SynchronizeLock> _syncLocks = new List<SynchronizeLock>();
	private readonly SemaphoreSafe _lockProcessResponse = new SemaphoreSafe(1, 1);

	private void OnAfterSynchronize()
	{
		_service.OnAfterSynchronize();
	}

	/// <summary>
	/// Returns the distinct binding names stored for the record, or an empty list when it has none.
	/// </summary>
	internal async Task<List<string>> GetRegisteredFileBindingsForDataItemAsync(int id)
	{
		List<string> fileBindingNames = new List<string>();
		using (var cmd = (await this.DatabaseSynchronizer.GetConnectionAsync().ConfigureAwait(false)).CreateCommandWithParameters("SELECT [BindingName] FROM [FileReferences] WHERE [ItemId]=?"))
		{
			cmd.Parameters[0].Value = id;
			using (var rdr = cmd.ExecuteReader())
			{
				while (rdr.Read())
				{
					string s = rdr.GetString(0);
					if (!fileBindingNames.Contains(s))
						fileBindingNames.Add(s);
				}
			}
		}
		return fileBindingNames;
	}

	/// <summary>
	/// Registers the record's file under the binding, so that its synchronisation uploads it.
	/// </summary>
	internal async Task RegisterFileBindingForDataItemAsync(int id, string bindingName)
	{
		// An existing binding is not inserted again.
		if ((await GetRegisteredFileBindingsForDataItemAsync(id).ConfigureAwait(false)).Contains(bindingName))
			return;
		using (var cmd = (await this.DatabaseSynchronizer.GetConnectionAsync().ConfigureAwait(false)).CreateCommandWithParameters("INSERT INTO [FileReferences] ([Id],[ItemId],[BindingName]) VALUES (?,?,?)"))
		{
			cmd.Parameters[0].Value = id;
			cmd.Parameters[1].Value = id;
			cmd.Parameters[2].Value = bindingName;
			cmd.ExecuteNonQuery();
		}
	}



	/// <summary>
	/// Učitaj (napuni DelayedImportCache sa) podatke sa servera.
	/// </summary>
	/// <param name="importAll">Ako je true importiraj baš sve važne podatke</param>
	public async Task<GetDataResult> ProcessDataSyncStreamAsync(Stream stream, bool importAll, DataItemVersion[] committedVersions = null)
	{
		// The whole import runs under the synchronizer's read lock. Committed versions are cleared
		// before the new stream is prepared, and each prepared import is appended to the shared
		// DelayedImportCache.
		DatabaseImporter.PrepareImportResult pir;
		using (await DatabaseSynchronizer.CreateReadLockAsync("ProcessDataSyncStream").ConfigureAwait(false))
		{
			if (committedVersions != null)
			{
				await this.DatabaseSynchronizer.ClearCommittedVersionsAsync(committedVersions).ConfigureAwait(false);
			}
			using (var imp = new DatabaseImporter(this.DatabaseSynchronizer))
			{
				pir = await imp.PrepareImportAsync(stream, Metadata).ConfigureAwait(false);
				this.DelayedImportCache.Append(pir.DelayedImportCache);
			}
			// With importAll, every item with a known version is loaded at once. An item that is
			// not found is skipped, but any other MobileException stops the import.
			if (importAll)
			{
				List<int> items;
				using (Log.EnterMethod("ImportAllItems"))
				{
					items = pir.DelayedImportCache.GetKnownVersions().Select(w => w.ItemId).ToList();
					foreach (int w in items)
						try
						{
							await GetDataItemAsync(w).ConfigureAwait(false);
						}
						catch (MobileException exi)
						{
							if (!exi.IsAssertion(AssertionErrorType.NotFound))
							{
								throw;
							}
						}
				}
			}
		}
		// The records read wait in the delayed import until a list shows them
		// (ApplicationService.GetImportedDataItemAsync imports them).
		foreach (var di in pir.GetDataResult.Items)
			di.IsDelayedImport = this.DelayedImportCache.Contains(di.Id);
		return pir.GetDataResult;
	}

	/// <summary>
	/// Returns false for null input. Otherwise it deserialises the package, routes each data stream
	/// through ProcessDataSyncStreamAsync, recalculates conflicts and returns true.
	/// </summary>
	internal async Task<bool> ImportRefreshedObjectsAsync(byte[] refreshedObjects, bool importAll = true)
	{
		if (refreshedObjects == null)
			return false;
		var ds = new DataSync
		{
			ImportDeserializeTask = async (w, stream) => w.Data = await ProcessDataSyncStreamAsync(stream, importAll).ConfigureAwait(false),
		};
		using (var mem = new MemoryStream(refreshedObjects))
		{
			await ds.DeserializeAsync(mem).ConfigureAwait(false);
		}
		_service.ConflictResolver.SynchronizeCalculateConflicts();
		return true;
	}

	/// <summary>
	/// Writes one pending change into the package as a 7-bit encoded lead value followed by its
	/// payload, and returns the change with Sent set. It returns null when there is no change
	/// entry, or when a deletion of a record the server never knew is dropped locally. A
	/// ClientVersion of 0, or below -1, throws.
	/// </summary>
	private async Task<DataItemChange> SynchronizePreparePackageForDataItemAsync(int itemId, MemoryStream mem, BinarySerializer.StructBinaryWriter bw)
	{
		using (Log.EnterMethod("SynchronizePreparePackageForDataItem"))
		{
			var item = await DatabaseSynchronizer.GetDataItemChangeAsync(itemId).ConfigureAwait(false);
			if (item == null)
				return null;
			DataItemChange dic = item;
			if (item.ClientVersion > 0)
			{
				if (item.Version == 0)
				{
					// Prvo provjeri da (možda) nije dependentan od nekog drugog objekta koji je prethodno snimljen
					if (item.Original != null && (await this.SynchronizationService.GetDependendIdsAsync(itemId, false).ConfigureAwait(false)).FirstOrDefault(dId => dId < itemId) != 0)
					{
						// Na serveru posalji samo info o pripadajucem ID-u
						bw.Write7BitEncodedInt32(1);
						DataItemInfo info = await DatabaseSynchronizer.GetDataItemInfoAsync(item.ItemId, false, "SynchronizePreparePackageForDataItemAsync").ConfigureAwait(false);
						Synchronize_WriteDataItemHeader(bw, info);
						mem.Write(item.Original, 0, item.Original.Length);
						item.Sent = item.Original;
					}
					else
					{
						bw.Write7BitEncodedInt32(item.ClientVersion);
						var original = await GetDataItemAsync(item.ItemId).ConfigureAwait(false);
						await original.WriteToAsync(bw, Metadata).ConfigureAwait(false);
						item.Sent = await original.GetPropertiesAsByteArrayAsync(p => p.Metadata.IsPersistent).ConfigureAwait(false);
					}
				}
				else
				{
					// Rebuilds the pre-edit record from Original and writes only the persistent
					// properties whose serialised value differs, or which the original lacks. For
					// example, Name A to A and Qty 2 to 3 gives zmienione containing only Qty.
					bw.Write7BitEncodedInt32(item.ClientVersion);
					var newDi = await GetDataItemAsync(item.ItemId).ConfigureAwait(false);
					var orig = await Metadata.GetObject(newDi.ObjectName).MobileObject.CreateDataItemAsync(false, this.MobileHost).ConfigureAwait(false);
					await orig.SetPropertiesFromByteArrayAsync(item.Original).ConfigureAwait(false);
					List<string> zmienione = new List<string>();
					foreach (DataItemProperty prop in newDi.Properties)
					{
						if (prop.Metadata.IsPersistent)
						{
							string propName = prop.Metadata.Name;
							var origProperty = orig.GetProperty(propName);
							if (origProperty == null || await origProperty.GetSerializedValueAsync(null).ConfigureAwait(false) != await prop.GetSerializedValueAsync(null).ConfigureAwait(false))
							{
								zmienione.Add(propName);
							}
						}
					}
					await newDi.WriteToAsync(bw, Metadata, false, zmienione).ConfigureAwait(false);
					item.Sent = await newDi.GetPropertiesAsByteArrayAsync(p => p.Metadata.IsPersistent).ConfigureAwait(false);
				}
			}
			else if (item.ClientVersion == -1) // item.ClientVersion == -1 (dakle brisanje instance)
			{
				var iInfo = await DatabaseSynchronizer.GetDataItemInfoAsync(item.ItemId, true, "SynchronizePreparePackageForDataItemAsync.2").ConfigureAwait(false);
				if (iInfo == null)
				{
					// Ovo je izgleda novo - UI šalje brisanje novu entitet-instancu pošto ipak nismo imali vremena snimiti na server
					dic = null;
					// The change entry is deleted in its own transaction, and the count is
					// refreshed because one pending change is gone.
					using (var t = await DatabaseSynchronizer.BeginTransactionAsync("PrepPack", false).ConfigureAwait(false))
					{
						await DatabaseSynchronizer.DeleteDataItemChangeAsync(item.ItemId).ConfigureAwait(false);
						t.Commit();
					}
					RefreshChangesCount();
				}
				else
				{
					bw.Write7BitEncodedInt32(item.ClientVersion);
					Synchronize_WriteDataItemHeader(bw, iInfo);
				}
			}
			else
				throw MobileException.CreateError($"Unknown ClientVersion={item.ClientVersion}");

			return dic;
		}
	}

	/// <summary>
	/// Applies one server result. The local change entry is used only if its Version equals the
	/// result's BaseVersion; otherwise cc is null. An error is recorded through the conflict
	/// resolver. On success, the new key is read and the version is committed in a transaction;
	/// info versions are upgraded only for non-removals. It returns a commit only for a surviving
	/// record that was found locally, and null in every other case.
	/// </summary>
	private async Task<SynchronizeResponseCommit> SynchronizeProcessResponseAsync(DataItemSynchronizationResult item)
	{
		using (Log.EnterMethod("SynchronizeProcessResponse"))
		{
			var cc = await DatabaseSynchronizer.GetDataItemChangeAsync(item.ItemId).ConfigureAwait(false);
			if (cc != null && cc.Version != item.BaseVersion)
			{
				cc = null;
			}
			if (item.Exception != null)
			{
				MobileException mex = new MobileException(item.Exception);
				await _service.ConflictResolver.SetSynchronizationErrorAsync(cc, mex, SynchronizationState.Error).ConfigureAwait(false);
			}
			else
			{
				await Synchronize_ReadNewKeyAsync(item).ConfigureAwait(false);
				bool isRemoval = item.ClientVersion == -1;
				using (var t = await this.DatabaseSynchronizer.BeginTransactionAsync("SyncResp", false).ConfigureAwait(false))
				{
					if (!isRemoval)
					{
						await this.DatabaseSynchronizer.UpgradeDataItemInfoVersionAsync(item.ItemId, item.Version).ConfigureAwait(false);
					}
					await this.DatabaseSynchronizer.CommitDataItemVersionAsync(new DataItemVersion { ItemId = item.ItemId, ItemVersion = item.Version }).ConfigureAwait(false);
					t.Commit();
				}
				DataItem di = await GetDataItemAsync(item.ItemId, false, false).ConfigureAwait(false);
				if (di != null)
				{
					// For call records, the result bytes are stored as a Base64 string.
					if (di.MobileObject?.SystemName == MobileSystemObjectName.Call)
					{
						MobileCall call = new MobileCall(di);
						if (item.Result != null)
						{
							await call.SetResultAsync(Convert.ToBase64String(item.Result)).ConfigureAwait(false);
						}
					}
				}

				// A confirmed removal deletes the local record, refreshes the pending count and
				// notifies lists when the record was loaded.
				if (isRemoval)
				{
					await DeleteFromDatabaseAsync(item.ItemId).ConfigureAwait(false);
					RefreshChangesCount();
					if (di != null)
					{
						ListRefreshService.Instance.Notify(ListRefreshService.NotifyType.Delete, di, true);
					}
				}
				else
				{
					if (di != null)
					{
						// Version 0 before the update means the server has just created the
						// record.
						bool wasCreated = di.Version == 0;
						di.Version = item.Version;
						if (cc != null)
						{
							// ove dvije dvije verzije će biti ili
							//		i=2, c=2 ==> wasEdited=false
							// ili	i=3, c=2 ==> wasEdited=true (opet isti case kao c=2)
							cc.ToBeDeleted = cc.ClientVersion == item.ClientVersion;
						}
						return new SynchronizeResponseCommit(this)
						{
							WasCreated = wasCreated,
							DataItem = di,
							DataItemChange = cc,
							DataItemSynchronizationResult = item
						};
					}
					else
					{
						// When the local record is missing, the result is logged as fatal and null
						// is returned.
						Log.Fatal($"Synchronize response, but local DataItem missing (id={item.ItemId})");
					}
				}

			}
		}
		return null;
	}
}
