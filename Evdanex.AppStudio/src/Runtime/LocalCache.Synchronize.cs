/*
 * Uploads locally changed data items to the worker service and applies its response, or in
 * download mode only asks the service to refresh items. A shared list of synchronize locks splits
 * the requested ids: ids already held by a running synchronization are deferred, and the rest are
 * claimed under a new lock. For claimed ids, bound files are uploaded first, then per-item change
 * packages are serialized into one request under a database read lock. Response items are
 * processed and committed under a separate response lock, and items that produced no package may
 * be re-downloaded. Deferred ids are synchronized again once every lock holding them is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Worker;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
	public partial class LocalCache : IDataCache, IDataFactory
	{

		public async Task SynchronizeAsync(int[] itemIds, bool download = false)
		{
			List<int> download_ids, naPotem;
			using (Log.EnterMethod("Synchronize"))
            {
				// Duplicates are dropped so each id is packaged, claimed and deferred at most
				// once.
				download_ids = itemIds.Distinct().ToList();
				// Download mode skips the lock bookkeeping and the after-synchronize callback, and
				// returns straight after importing refreshed objects.
				if (download)
                {
					naPotem = new List<int>();
					foreach(var id in download_ids)
                    {
						var item = await MobileHost.Data.GetDataItemAsync(id).ConfigureAwait(false);
						if (item != null && item.IsSynchronized)
                        {
							naPotem.Add(id);
						}
                    }
					// When no requested item exists and is synchronized, no request is sent.
					if (naPotem.Count == 0)
						return;
					var req = new WorkerSynchronizeRequest()
					{
						RefreshIds = naPotem.ToArray(),
					};
					var res = await _service.Connection.SynchronizeAsync(req).ConfigureAwait(false);
					await ImportRefreshedObjectsAsync(res.RefreshedObjects).ConfigureAwait(false);
					return;
                }
				SynchronizeLock sLock = null;
				TaskCompletionSource<int> kLock = null;
				naPotem = new List<int>();
				var locks = new List<SynchronizeLock>();
				lock (_syncLocks)
				{
					foreach (var sl in _syncLocks)
					{
						var lNaPotem = download_ids.Where(id => sl.Contains(id)).ToList();
						if (lNaPotem.Count != 0)
						{
							naPotem.AddRange(lNaPotem);
							download_ids.RemoveAll(id => lNaPotem.Contains(id));
							locks.Add(sl);
						}
					}
					// From here on itemIds holds only the ids this call owns.
					itemIds = download_ids.ToArray();
					if (download_ids.Count > 0)
					{
						sLock = new SynchronizeLock(download_ids);
						_syncLocks.Add(sLock);
					}
				}
				// The snapshot is taken before the waiter tasks start removing ids from the shared
				// list.
				var naPotemIds = naPotem.ToArray();
				if (locks.Count > 0)
				{
					// RunContinuationsAsynchronously keeps SetResult, which is called inside a
					// lock statement, from running the awaiting code on that thread.
					kLock = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
					foreach (var naPotemLock in locks)
						SmartDispatcher.RunDetachedTask(async () =>
						{
							// The lock is acquired and released at once; the waiter only needs to
							// know that the other synchronization has finished.
							using (await naPotemLock.WaitAsync())
							{
							}
							lock (_syncLocks)
							{
								// The lock on _syncLocks guards this shared list, because several
								// waiter tasks may remove ids at the same time; the last one to
								// empty it completes kLock.
								foreach (var id in naPotem.Where(kId => naPotemLock.Contains(kId)).ToArray())
								{
									naPotem.Remove(id);
								}
								if (naPotem.Count == 0)
								{
									kLock.SetResult(0);
								}
							}
						});
				}
				try
				{
					if (itemIds.Length != 0)
					{
						// A working copy, so an item whose file upload fails can be dropped from
						// the package without changing the iteration over itemIds.
						var naPotemLock = new List<int>(itemIds);
						foreach (var id in itemIds)
						{
							try
							{
								var fileNames = await GetRegisteredFileBindingsForDataItemAsync(id).ConfigureAwait(false);
								if (fileNames.Count == 0)
									continue;
								var item = await GetDataItemAsync(id).ConfigureAwait(false);
								if (item == null)
									continue;
								foreach (var fileName in fileNames)
								{
									var file = await item.GetFileAsync(fileName).ConfigureAwait(false);
									// A file is uploaded when its lock status is Disabled, or when
									// it is not Locked and has no local path; a Locked file, or an
									// unlocked one with a path that is not Disabled, is skipped.
									if (!(file.LockStatus == FileLockStatus.Disabled || (file.LockStatus != FileLockStatus.Locked && file.Path == null)))
										continue;
									await _service.MobileHost.Data.File.UploadAsync(file).ConfigureAwait(false);
								}
							}
							catch (Exception e)
							{
								// The item is left out of the change package, but the remaining
								// items still synchronize.
								naPotemLock.Remove(id);
								Log.Error(e, "File error");
								MobileHost.Task.ShowException(e, null);
							}
						}
						var refreshIds = new List<int>();
						var itemChanges = new List<DataItemChange>();
						var request = new WorkerSynchronizeRequest();
						// The read lock keeps the database from changing while every package is
						// written into one memory stream.
						using (await DatabaseSynchronizer.CreateReadLockAsync("Synchronize").ConfigureAwait(false))
						{
							using (var fileStream = new MemoryStream())
							{
								var list = new List<string>();
								using (var binaryWriter = new Runtime.Serialization.BinarySerializer.StructBinaryWriter(fileStream))
								{
									foreach (var itemId in naPotemLock)
									{
										var dataItemChange = await SynchronizePreparePackageForDataItemAsync(itemId, fileStream, binaryWriter).ConfigureAwait(false);
										if (dataItemChange != null)
										{
											if (dataItemChange.Tokens != null)
												list.AddRange(dataItemChange.Tokens);
											itemChanges.Add(dataItemChange);
										}
										else
										{
											// An item that yields no change package is checked
											// after the exchange to see whether it needs a
											// refresh.
											refreshIds.Add(itemId);
										}
									}

									// A trailing zero follows the last package, and is written
									// even when no package was.
									binaryWriter.Write7BitEncodedInt32(0);
								}
								// Data stays null when no item produced a change, and then no
								// request is sent.
								if (itemChanges.Count > 0)
								{
									request.Data = fileStream.ToArray();
									if (list.Count > 0)
										request.Tokens = list.Distinct().ToArray();
								}
							}
						}
						if (request.Data != null)
						{
							try
							{
								var items = new List<DataItemVersion>();
								foreach (var item in itemChanges)
								{
									item.DuringSynchronization = true;
									try
									{
										// Known versions of the items, and of any
										// function-argument item recorded in the change info, are
										// committed locally before sending; failures here are
										// swallowed so they cannot block the upload.
										if (item.Version > 0)
                                        {
											items.Add(new DataItemVersion()
											{
												ItemId = item.ItemId,
												ItemVersion = item.Version,
											});
                                        }
										DatabaseSynchronizer.ChangeInfo change = null;
										var iCic = await DatabaseSynchronizer.GetDbCacheChangeInfoAsync().ConfigureAwait(false);
										if (iCic != null)
                                        {
											// Reads of the shared change-info dictionary are
											// serialized through this semaphore.
											await DatabaseSynchronizer._cicLock.WaitAsync().ConfigureAwait(false);
											try
											{
												iCic.TryGetValue(item.ItemId, out change);
											}
											finally
											{
												DatabaseSynchronizer._cicLock.Release();
											}
										}
										if (change != null && change.FunctionArgumentItemId != 0)
                                        {
											var pItem = await GetDataItemAsync(change.FunctionArgumentItemId).ConfigureAwait(false);
											if (pItem.Version > 0)
											{
												items.Add(new DataItemVersion()
												{
													ItemId = pItem.Id,
													ItemVersion = pItem.Version,
												});
											}
                                        }
									}
									catch
									{
									}
								}
								try
								{
									if (items.Count > 0)
									{
										// useTryLock is passed because errors from this version
										// commit are ignored by the empty catch.
										using (var tran = await DatabaseSynchronizer.BeginTransactionAsync("Sync", useTryLock: true).ConfigureAwait(false))
										{
											foreach (var item in items)
											{
												await DatabaseSynchronizer.CommitDataItemVersionAsync(item).ConfigureAwait(false);
											}
											tran.Commit();
										}
									}
								}
								catch { }

								var response = await _service.Connection.SynchronizeAsync(request).ConfigureAwait(false);
								if (response != null)
								{
									using (Log.EnterMethod("Synchronize-Response"))
									{
										List<SynchronizeResponseCommit> commit = new List<SynchronizeResponseCommit>();
										using (await DatabaseSynchronizer.CreateReadLockAsync("Synchronize-Response").ConfigureAwait(false))
										{
											Exception evaluationException = null;
											// The semaphore keeps concurrent synchronizations from
											// processing responses at the same time.
											await _lockProcessResponse.WaitAsync().ConfigureAwait(false);
											try
											{
												if (response.Items != null)
												{
													foreach (var item in response.Items)
													{
														try
														{
															var pDownloadResult = await SynchronizeProcessResponseAsync(item).ConfigureAwait(false);
															if (pDownloadResult != null)
																commit.Add(pDownloadResult);
														}
														catch (Exception ex)
														{
															// Only the last failure is kept, and processing
															// continues so the other items and the refreshed
															// objects are still applied.
															evaluationException = ex;
														}
													}
												}
												var downloadNow = await ImportRefreshedObjectsAsync(response.RefreshedObjects).ConfigureAwait(false);
												// Conflicts are recalculated only when the import
												// reports false and the response carried items.
												if (!downloadNow)
												{
													if (response.Items != null && response.Items.Length > 0)
														_service.ConflictResolver.SynchronizeCalculateConflicts();
												}
												if (commit.Count > 0)
													await Task.WhenAll(commit.Select(item => item.CommitAsync())).ConfigureAwait(false);
											}
											finally
											{
												_lockProcessResponse.Release();
											}
											// The failure is rethrown after the response semaphore
											// is released, but still inside the read lock.
											if (evaluationException != null)
												throw (evaluationException);
										}
									}
								}
							}
							finally
							{
								foreach (var item in itemChanges)
									item.DuringSynchronization = false;
							}
						}
						foreach (var id in refreshIds)
							try
							{
								var item = await GetDataItemAsync(id).ConfigureAwait(false);
								// Only items still marked RefreshRequired and synchronized are
								// downloaded again, bypassing the cache; an item that is no longer
								// found is ignored.
								if (item.SynchronizationState == SynchronizationState.RefreshRequired && item.IsSynchronized)
								{
									var itemKey = await item.GetDataItemKeyAsync().ConfigureAwait(false);
									await MobileHost.Data.GetDataItemAsync(itemKey, download: true, useCache: false).ConfigureAwait(false);
								}
							}
							catch (MobileException ee) when (ee.IsAssertion(AssertionErrorType.NotFound))
							{ }
							catch (Exception e)
							{
								Log.Warn(e, "Refresh item");
							}
					}
				}
				finally
				{
					// The claim is dropped even when synchronization throws, so later calls and
					// waiting deferrals are not blocked.
					if (sLock != null)
					{
						lock (_syncLocks)
						{
							_syncLocks.Remove(sLock);
						}
						sLock.Dispose();
					}
				}
				// When some ids belonged to other synchronizations, they are synchronized again
				// once those finish, so a change made meanwhile is uploaded too.
				if (kLock != null)
				{
					await kLock.Task.ConfigureAwait(false);
					// The nested call repartitions the deferred ids against the locks present
					// then, and runs OnAfterSynchronize itself if nothing overlaps.
					await SynchronizeAsync(naPotemIds).ConfigureAwait(false);
				}
				else
					OnAfterSynchronize();
			} /// using
		} /// Synchronize

	} /// class LocalCache
} /// ns
