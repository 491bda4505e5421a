/*
 * Shows a yellow, red-bordered warning box when its binding context reports a synchronization
 * problem, and offers static helpers that walk the user through resolving it. For a DataItem
 * context the box shows the item's SynchronizationMessage and waits until five seconds after the
 * message timestamp before appearing. For a MobileHost context it shows the conflict count and
 * stays visible while that count is above zero. AskForSolution picks a flow from the item's
 * SynchronizationState: an error prompt, a server refresh with merge, a delete confirmation, or a
 * retry.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using NLog;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views {
	/// <summary>Block is visible when synchronization error was detected (error or blocking message).</summary>
	public class SynchronizationMessageBlock : ContentView {

		static Logger log = LogManager.GetLogger("SynchronizationMessageBlock");

		/// <summary>
		/// Last binding context handled, so repeated BindingContextChanged events with the same
		/// object do not rebuild the bindings.
		/// </summary>
		object last_dc;
		/// <summary>
		/// Pending delay started by SetupVisibility. It is cancelled and replaced on each message
		/// change, so only the latest change can make the block visible.
		/// </summary>
		CancellationTokenSource delayedShow;

		public SynchronizationMessageBlock() {
			base.BindingContextChanged += delegate {
				DataContextChangedHandler();
			};
		}

		/// <summary>
		/// Because this is async void, every exception is caught below and shown through the host.
		/// When autoOnError is true, only the pure error paths run: the Error state, or CallError
		/// with an erroring call. Every path that needs a user decision returns without doing
		/// anything.
		/// </summary>
		internal static async void AskForSolution(DataItem di, View fePlacement, bool autoOnError = false) {
			try {
				var mh = di.MobileHost;
				switch (di.SynchronizationState) {
					case SynchronizationState.CallError: {
						var calls = await di.GetCallsAsync().ConfigureAwait(false);
						// For CallError the item's calls are inspected in priority order: a
						// blocked call wins over an erroring call, which wins over one still
						// synchronizing.
						if (calls.FirstOrDefault(c => c.SynchronizationState == SynchronizationState.BlockedError) != null) {
							if (autoOnError) return;
							await OnDataItemRefreshAsync(di, fePlacement).ConfigureAwait(false);
						} else {
							var err = calls.FirstOrDefault(c => c.SynchronizationState == SynchronizationState.Error);
							if (err != null) {
								await OnDataItemErrorAsync(err.BaseItem).ConfigureAwait(false);
							} else {
								if (autoOnError) return;
								if (calls.FirstOrDefault(c => c.SynchronizationState == SynchronizationState.Synchronizing) != null) {
									if (await mh.Task.ConfirmShortConnectionAsync().ConfigureAwait(false)) {
										di.Synchronize();
									}
								}
							}
						}
						break;
					}
					case SynchronizationState.Error: {
						await OnDataItemErrorAsync(di).ConfigureAwait(false);
						break;
					}
					case SynchronizationState.RefreshRequired:
					case SynchronizationState.BlockedError: {
						if (autoOnError) return;
						await OnDataItemRefreshAsync(di, fePlacement).ConfigureAwait(false);
						break;
					}
					case SynchronizationState.Blocked: {
						if (autoOnError) return;
						// The related action confirmation is obtained only when deserializing the
						// stored data throws a MobileException. A normal return or no stored data
						// leaves rac null and falls back to showing the plain message.
						var ido = await mh.ApplicationService.LocalCache.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
						MobileException.RelatedActionConfirmation rac = null;
						if (ido?.SynchronizationData != null) {
							try {
								await DataCryptor.DeserializeAsync<MobileException>(ido.SynchronizationData).ConfigureAwait(false);
							} catch (MobileException mex) {
								rac = mex.GetRelatedActionConfirmation();
							}
						}
						if (rac != null) {
							rac.ItemId = di.Id;
							MobileTask.ShowDeleteConfirmation(mh, rac);
						} else {
							await mh.Task.ShowMessageAsync(di.SynchronizationMessage).ConfigureAwait(false);
						}
						break;
					}
					case SynchronizationState.Synchronizing: {
						if (autoOnError) return;
						if (await mh.Task.ConfirmShortConnectionAsync().ConfigureAwait(false)) {
							di.Synchronize();
						}
						break;
					}
				}
			} catch (Exception ex) {
				di?.MobileHost.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Builds support data from the stored exception, or from a new exception made from the
		/// message, and tracks it. It then loops on a prompt offering automatic repair, retry, show
		/// error and close.
		/// </summary>
		static async Task OnDataItemErrorAsync(DataItem di) {
			var mh = di.MobileHost;
			var sd = await SupportData.CreateAsync(mh).ConfigureAwait(false);
			var errorDataSet = false;
			var ido = await mh.ApplicationService.LocalCache.DatabaseSynchronizer.GetDataItemChangeAsync(di.Id).ConfigureAwait(false);
			if (ido?.SynchronizationData != null) {
				try {
					await DataCryptor.DeserializeAsync<MobileException>(ido.SynchronizationData).ConfigureAwait(false);
				} catch (MobileException mex) {
					await sd.FillExceptionAsync(mex).ConfigureAwait(false);
					errorDataSet = true;
					mex.TrackException(mobileHost: mh);
				}
			}
			if (!errorDataSet) {
				var mex = MobileException.CreateError(di.SynchronizationMessage);
				await sd.FillExceptionAsync(mex).ConfigureAwait(false);
				mex.TrackException(mobileHost: mh);
			}
			var msgDefault = mh.Translator["!Menu.AutomaticRepair"];
			var msgRetry = mh.Translator["!Menu.Retry"];
			var msgShowError = mh.Translator["!ShowError"];
			var msgClose = mh.Translator["!Menu.Close"];
			var showNotification = true;
			// Only the show-error choice repeats the prompt after the message has been displayed.
			// Every other choice ends the loop after one pass.
			while (showNotification) {
				showNotification = false;
				// Reset on each pass; the retry and show-error commands set it so the chosen
				// button is known once the prompt returns something other than true.
				string action = null;
				var m = new MessagePromptSettings {
					Message = mh.Translator["!Synchronization.Blocked.Error"],
					ActionItems = new[] {
						ActionItem.CreateDefault(mh, msgDefault),
						new ActionItem {
							Text = msgRetry,
							Command = DelegateCommand.CreateWeak(_ => action = msgRetry)
						},
						new ActionItem {
							Text = msgShowError,
							Command = DelegateCommand.CreateWeak(_ => action = msgShowError)
						},
						ActionItem.CreateCancel(mh, msgClose)
					}
				};
				// A true result means the default (automatic repair) button. It undoes the item
				// only when it was created or deleted locally; otherwise nothing happens.
				if (await mh.Task.ShowMessagePromptAsync(m).ConfigureAwait(false) == true) {
					if (di.IsCreated || di.IsDeleted) {
						await di.UndoAsync().ConfigureAwait(false);
					}
				} else if (action == msgRetry) {
					if (await mh.Task.ConfirmShortConnectionAsync().ConfigureAwait(false)) {
						di.Synchronize();
					}
				} else if (action == msgShowError) {
					await mh.Task.ShowMessageAsync(di.SynchronizationMessage).ConfigureAwait(false);
					showNotification = true;
				}
			}
		}

		static async Task OnDataItemRefreshAsync(DataItem di, View fePlacement) {
			var mh = di.MobileHost;
			// Nothing is fetched unless the user confirms the connection; a refusal simply
			// returns.
			if (!await mh.Task.ConfirmShortConnectionAsync()) return;
			try {
				var md = mh.Data;
				var key = await di.GetDataItemKeyAsync();
				// The server copy is fetched before the read scope is taken. A null result is
				// later read as the item having been deleted on the server.
				var server_di = await md.GetDataItemAsync(key, true);
				var resolver = mh.ApplicationService.ConflictResolver;
				// The conflict check and the choice of resolution all happen inside the resolver's
				// read scope, which is released when the using block ends.
				using (await resolver.WhenReadAsync(di)) {
					var server_di_conflicted = await resolver.GetConflictedServerDataItemAsync(di, true);
					if (server_di_conflicted != null) {
						if (!await resolver.TryAutomaticMergeAsync(di, server_di_conflicted)) {
							// The manual merge flyout places the scrolling comparison across all
							// three columns of row 0. Upload sits in row 1, column 0 and download
							// in row 1, column 2, with the 2-unit middle column as a gap. Each
							// button closes the flyout before pushing or pulling.
							var viewManual = await BuildMergeChangesAsync(mh, di, server_di_conflicted);
							var ui = new SmartGrid {
								BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
								Padding = new Thickness(8)
							};
							ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
							ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
							ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
							ui.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
							ui.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
							var scroll = new ScrollView { Content = viewManual, Orientation = ScrollOrientation.Vertical };
							Grid.SetColumnSpan(scroll, 3);
							ui.Children.Add(scroll);
							var f = PageState.Current.RootFrame.CreateFlyout(true);
							var buttonUpload = new MobileButton {
								SystemImage = SystemImage.Upload,
								Text = mh.Translator["!Menu.Upload"],
								Command = DelegateCommand.CreateWeak(_ => {
									f.Close(true);
									resolver.ResolvePush(di);
								})
							};
							Grid.SetRow(buttonUpload, 1);
							ui.Children.Add(buttonUpload);
							var buttonDownload = new MobileButton {
								SystemImage = SystemImage.Download,
								Text = mh.Translator["!Menu.Download"],
								Command = DelegateCommand.CreateWeak(_ => {
									f.Close(true);
									resolver.ResolvePull(di);
								})
							};
							Grid.SetRow(buttonDownload, 1);
							Grid.SetColumn(buttonDownload, 2);
							ui.Children.Add(buttonDownload);
							f.Show(ui, true);
						}
					} else {
						// With no conflict, a missing server copy leads to a confirmed local
						// delete; otherwise the server copy is synchronized.
						if (server_di == null) {
							if (await mh.Task.ConfirmAsync(
								mh.Translator["!SynchronizationConflict.Deleted"] +
								"\n\n" +
								mh.Translator["!Confirm.Delete"]
							).ConfigureAwait(false)) {
								// Internal events stay suspended only for the delete and are
								// restored in finally, even if the delete throws.
								di.InternalEventsSuspended = true;
								try {
									await di.DeleteAsync().ConfigureAwait(false);
								} finally {
									di.InternalEventsSuspended = false;
								}
							}
						} else server_di.Synchronize();
					}
				}
			} catch (Exception ex) {
				mh.Task.ShowException(ex);
			}
		}

		/// <summary>
		/// Row 0 holds the client and server headers. Each changed property then adds two rows: a
		/// full-width header, then the client and server DataBoxes in columns 0 and 2. With two
		/// changed properties, ri walks rows 1 to 4.
		/// </summary>
		static async Task<View> BuildMergeChangesAsync(MobileHost mh, DataItem di, DataItem server_di) {
			var ui = new SmartGrid();
			ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
			ui.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			ui.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }); // tabs
			var clientHeader = new Label{ Text = mh.Translator["!Client"] };
			clientHeader.ApplyStyle(mh.ApplicationService, "TabHeader");
			Grid.SetColumn(clientHeader, 0);
			ui.Children.Add(clientHeader);
			var serverHeader = new Label{ Text = mh.Translator[server_di.IsDeleted ? "!SynchronizationConflict.Deleted" : "!Server"] };
			serverHeader.ApplyStyle(mh.ApplicationService, "TabHeader");
			Grid.SetColumn(serverHeader, 2);
			ui.Children.Add(serverHeader);
			var dm = di.MobileObject;
			// Maps property names to view items of the object's View. DistinctBy keeps one entry
			// per name, so ToDictionary does not fail on duplicates. The map is null when there is
			// no object or view.
			var ds = dm?.GetView(MobileObjectViewType.View)?.GetAllViewItems()
				.OfType<ViewItemData>()
				.DistinctBy(i => i.PropertyName)
				.ToDictionary(i => i.PropertyName);
			var ri = 1;
			foreach (var p in server_di.Properties) {
				var pm = p.Metadata;
				var n = pm.Name;
				var dp = di.GetProperty(n);
				// A property missing locally (dp null) is always listed; an equal local value is
				// skipped.
				if (dp != null && await dp.ValueEqualsAsync(p)) {
					continue; // ignore not changed
				}
				// The header key comes from the view item when one exists, else from the metadata
				// display key, else falls back to "=" plus the property name.
				var key = pm.tidDisplayName;
				if (ds != null && ds.TryGetValue(n, out var v) && v != null) {
					key = v.GetPropertyTidHeader(pm);
				}
				if (string.IsNullOrEmpty(key)) key = "=" + n;
				ui.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
				var ch = new Label{ Text = mh.Translator[key] };
				ch.ApplyStyle(mh.ApplicationService, "Header");
				Grid.SetColumn(ch, 0);
				Grid.SetColumnSpan(ch, 3);
				Grid.SetRow(ch, ri);
				ui.Children.Add(ch);
				ri++;
				ui.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
				var client = new DataBox{ ViewItemData = new ViewItemData(n), DataItem = di };
				Grid.SetColumn(client, 0);
				Grid.SetRow(client, ri);
				ui.Children.Add(client);
				var server = new DataBox{ ViewItemData = new ViewItemData(n), DataItem = server_di };
				Grid.SetColumn(server, 2);
				Grid.SetRow(server, ri);
				ui.Children.Add(server);
				// HTML properties get at least 200 by 200 on both sides so their content has room.
				if (pm.TypeInfoAsText?.IsHtml == true) {
					client.MinimumHeightRequest = 200.0;
					client.MinimumWidthRequest = 200.0;
					server.MinimumHeightRequest = 200.0;
					server.MinimumWidthRequest = 200.0;
				}
				ri++;
			}
			return ui;
		}

		/// <summary>
		/// Hides and clears the block before binding to a new context; a context of any other type
		/// leaves it hidden and empty.
		/// </summary>
		void DataContextChangedHandler() {
			var dc = BindingContext;
			if (last_dc == dc) return;
			last_dc = dc;
			IsVisible = false;
			Content = null;
			if (dc is DataItem di) {
				var hb = new Label();
				// Each message change updates the text and reruns the visibility logic.
				ViewBuilder.SetBinding<string>(di, "SynchronizationMessage", () => di.SynchronizationMessage, hb, diSynchronizationMessage => {
					hb.Text = diSynchronizationMessage ?? String.Empty;
					SetupVisibility(di);
				});
				InitContent_Box(hb);
			} else if (dc is MobileHost mh) {
				var md = mh.Data;
				var hb = new Label();
				ViewBuilder.SetBinding<int>(md, "SynchronizationConflictsCount", () => md.SynchronizationConflictsCount, hb, mdSynchronizationConflictsCount => {
					hb.Text = mh.Translator["!SynchronizationConflictsCount{1}", mdSynchronizationConflictsCount] ?? String.Empty;
					OnSynchronizationConflictsCountChanged(md);
				});
				InitContent_Box(hb);
			}
		}

		void SetupVisibility(DataItem di) {
			// Runs on the dispatcher and first cancels any earlier delay. Example: a message
			// stamped at T seen at T+2s waits 3 more seconds. A newer message during that wait
			// cancels it; Task.Delay then throws, the empty catch swallows it, and IsVisible is
			// not set.
			SmartDispatcher.BeginInvoke(async () => {
				try {
					var ds = delayedShow;
					if (ds != null) {
						delayedShow = null;
						ds.Cancel();
						ds = null;
					}
					if (di.SynchronizationMessage == null) {
						IsVisible = false;
					} else {
						var t_msg = di.SynchronizationMessageTimestamp;
						var t_now = DateTime.UtcNow;
						// A null timestamp makes this lifted comparison false, so the block shows
						// at once. A timestamp in the future also skips the delay.
						if (t_msg <= t_now) {
							var delayTime = TimeSpan.FromSeconds(5);
							if (t_msg + delayTime > t_now) {
								ds = new CancellationTokenSource();
								delayedShow = ds;
								await Task.Delay((t_msg + delayTime - t_now).Value, ds.Token);
							}
						}
						// ds is null when no delay was needed, so the block is shown immediately.
						if (ds == null || !ds.IsCancellationRequested) {
							IsVisible = true;
						}
					}
				} catch {}
			});
		}

		/// <summary>
		/// Wraps the label in the bordered yellow box that becomes this view's content.
		/// </summary>
		void InitContent_Box(View hb) {
			var bv = new Internal.SmartContentView{
				BackgroundColor = Color.Yellow,
				BorderColor = Color.Red,
				BorderWidth = 2,
				Padding = ViewBuilder.Default_Margin,
				Content = hb
			};
			Content = bv;
		}

		void OnSynchronizationConflictsCountChanged(MobileData md) {
			// The flag is computed on the calling thread and applied on the dispatcher.
			var vs = md.SynchronizationConflictsCount > 0;
			SmartDispatcher.BeginInvoke(() => IsVisible = vs);
		}

		void di_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
		}

	}

}
