using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using NLog;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// The user-facing tasks of a host (MobileHost.Task): messages, confirmations, menus, lookups,
    /// dialogs, input and navigation. Everything is handed to the IUserExperience of the
    /// application service; messages wait until a page shown allows them
    /// (AllowShowMessage), navigation until the first page has loaded (SetAllowNavigate).
    /// </summary>
    public class MobileTask
    {
        private static readonly Logger Log = LogManager.GetLogger("MobileTask");

        /// <summary>
        /// Set by a page once it is shown (reset while a page is left, see SetAllowNavigate);
        /// messages asked for before that wait for it.
        /// </summary>
        public static AsyncManualResetEvent AllowShowMessage { get; } = new AsyncManualResetEvent(false);

        private static readonly AsyncManualResetEvent _allowNavigate = new AsyncManualResetEvent(false);

        /// <summary>
        /// Called by a page once its state is loaded (or by a navigation that went nowhere);
        /// navigations asked for before that wait for it, and so do the messages asked for while a
        /// page was being left (PageState.NavigateBack).
        /// </summary>
        public static void SetAllowNavigate()
        {
            _allowNavigate.Set();
            AllowShowMessage.Set();
        }

        public static Task WhenAllowNavigateAsync() => _allowNavigate.WaitAsync();

        private readonly MobileHost _mh;
        private readonly ApplicationService _service;
        private readonly Dictionary<int, TaskCompletionSource<bool>> _dialogs = new Dictionary<int, TaskCompletionSource<bool>>();
        private static int _lastDialogId;

        public MobileTask(MobileHost mh, ApplicationService service)
        {
            _mh = mh;
            _service = service;
        }

        private ApplicationService Service => _service ?? _mh.ApplicationService ?? ApplicationService.Browser;

        private IUserExperience UserExperience => Service.UserExperience;

        private Translator Translator => _mh.Translator;

        #region Messages

        /// <summary>
        /// Shows the error without waiting; a failure to show it is only logged.
        /// </summary>
        public void ShowException(Exception ex, string context = null)
        {
            if (ex == null) return;
            if (context != null) {
                Log.Error(ex, context);
            }
            SmartDispatcher.RunDetachedTask(() => ShowExceptionAsync(ex));
        }

        public async Task ShowExceptionAsync(Exception ex)
        {
            if (ex == null) return;
            var mex = ex as MobileException ?? (ex is ValidationException vex ? MobileException.CreateUserError(vex.GetMessage(_mh)) : MobileException.CreateException(ex));
            if (mex.IsAssertion(AssertionErrorType.CancelledByUser)) return;
            Log.Error(ex, "ShowException");
            mex.TrackException(mobileHost: _mh);
            try {
                await ShowMessageAsync(mex.GetTranslatedMessage(_mh)).ConfigureAwait(false);
            }
            catch (Exception e) {
                Log.Error(e, "ShowException failed");
            }
        }

        public async Task ShowMessageAsync(string message)
        {
            await ShowMessagePromptAsync(new MessagePromptSettings {
                Message = message,
                ActionItems = new[] { ActionItem.CreateDefault(_mh, Translator["!Menu.OK"]) }
            }).ConfigureAwait(false);
        }

        public async Task<bool?> ShowMessagePromptAsync(MessagePromptSettings settings)
        {
            await AllowShowMessage.WaitAsync().ConfigureAwait(false);
            return await UserExperience.ShowMessagePromptAsync(settings).ConfigureAwait(false);
        }

        /// <summary>
        /// True only when the user takes the commit entry; closing the prompt counts as no.
        /// </summary>
        public async Task<bool> ConfirmAsync(string message, string commitText = null, string cancelText = null)
        {
            var result = await ShowMessagePromptAsync(new MessagePromptSettings {
                Message = message,
                ActionItems = new[] {
                    ActionItem.CreateDefault(_mh, commitText ?? Translator["!Menu.OK"]),
                    ActionItem.CreateCancel(_mh, cancelText ?? Translator["!Menu.Cancel"])
                }
            }).ConfigureAwait(false);
            return result == true;
        }

        public Task<bool> ShowConfirmAsync(string message, string commitText) => ConfirmAsync(message, commitText);

        /// <summary>
        /// Offers the options as entries of a prompt and returns the chosen one, or null when the
        /// prompt is closed.
        /// </summary>
        public async Task<string> ChooseAsync(string message, string[] options)
        {
            string chosen = null;
            var items = (options ?? new string[0]).Select(o => new ActionItem {
                Text = o,
                Command = DelegateCommand.Create(_ => chosen = o)
            }).ToList();
            items.Add(ActionItem.CreateCancel(_mh, Translator["!Menu.Cancel"]));
            await ShowMessagePromptAsync(new MessagePromptSettings {
                Message = message,
                ActionItems = items.ToArray()
            }).ConfigureAwait(false);
            return chosen;
        }

        /// <summary>
        /// An offline application asks before connecting for one operation: Connect switches it
        /// online for the operation the caller runs next, and offline again once the open
        /// connection has carried no message for five seconds.
        /// </summary>
        public async Task<bool> ConfirmShortConnectionAsync()
        {
            if (_mh.IsOnline) {
                return true;
            }
            if (!await ConfirmAsync(Translator["!Confirm.ShortConnection"], Translator["!Menu.Connect"]).ConfigureAwait(false)) {
                return false;
            }
            _mh.SetIsOnline(true, "ShortConnection");
            var connection = _mh.ApplicationService.Connection;
            SmartDispatcher.RunDetachedTask(async () => {
                var last = ulong.MaxValue;
                while (_mh.IsOnline) {
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    var count = connection.SentMessagesMeter.Count + connection.ReceivedMessagesMeter.Count;
                    if (connection.IsOpen && count == last) {
                        _mh.SetIsOnline(false, "ShortConnection");
                        break;
                    }
                    last = count;
                }
            });
            return true;
        }

        /// <summary>
        /// Switching online asks whether to synchronise the local changes that the connection's own
        /// synchronisation, once it is up, left; they are counted afresh, as a later synchronisation
        /// with nothing to send can end before the first one has counted its changes again.
        /// </summary>
        public async Task ConfirmSynchronizeAsync()
        {
            await _mh.ApplicationService.Connection.WhenSynchronizedAsync().ConfigureAwait(false);
            _mh.ApplicationService.LocalCache?.RefreshChangesCount();
            var count = await _mh.Data.GetChangesCountAsync().ConfigureAwait(false);
            if (count > 0 && await ConfirmAsync(Translator["!Confirm.Synchronize{count}", count], Translator["!Menu.Synchronize"]).ConfigureAwait(false)) {
                await _mh.Data.SynchronizeAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An item without changes is cancelled without asking.
        /// </summary>
        public async Task<bool> ConfirmCancelChangesAsync(DataItem di)
        {
            if (di == null || !await di.GetIsEditingAndHasChangesAsync().ConfigureAwait(false)) {
                return true;
            }
            return await ConfirmAsync(Translator["!Confirm.CancelChanges"], Translator["!Menu.Yes"], Translator["!Menu.No"]).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks about deleting a record the server reports as deleted; yes drops the local copy.
        /// </summary>
        public static async void ShowDeleteConfirmation(MobileHost mh, MobileException.RelatedActionConfirmation rac)
        {
            try {
                if (await mh.Task.ConfirmAsync(rac.Message ?? mh.Translator["!Confirm.Delete"], mh.Translator["!Menu.Delete"]).ConfigureAwait(false)) {
                    var di = await mh.Data.GetDataItemAsync(rac.ItemId).ConfigureAwait(false);
                    if (di != null) {
                        await di.DeleteAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) {
                mh.Task.ShowException(ex);
            }
        }

        #endregion Messages

        #region Input

        public async Task<string> InputDialogAsync(string message, string commitText, string cancelText = null, bool isMultiline = false, MobileObjectType inputType = MobileObjectType.Text)
        {
            await AllowShowMessage.WaitAsync().ConfigureAwait(false);
            return await UserExperience.ShowInputAsync(message, commitText, cancelText, isMultiline, inputType).ConfigureAwait(false);
        }

        public Task<string> ShowInputAsync(string message) => InputDialogAsync(message, null);

        #endregion Input

        #region Menus and lookups

        public void ShowMenu(IList<ActionItem> items, bool useTapPosition = true)
        {
            var visible = items?.Where(i => i != null && i.IsVisible).ToList();
            if (visible == null || visible.Count == 0) return;
            UserExperience.ShowMenu(visible, useTapPosition);
        }

        /// <summary>
        /// The visible menu items of the record that the user may run; with a name, those of
        /// that name or under it ("Name.Sub").
        /// </summary>
        public async void ShowMenu(DataItem di, string name)
        {
            try {
                var items = new List<ActionItem>();
                foreach (var mi in di.MobileObject.MenuItems.Where(mi => mi.IsVisible && (name == null || mi.Name == name || mi.Name.StartsWith(name + ".", StringComparison.Ordinal))))
                    if (await Service.HasSpecialPermissionDataItemAsync(di, mi.Name, null, null).ConfigureAwait(false))
                        items.Add(new ActionItem {
                            Text = mi.tidDisplayName != null ? _mh.Translator[mi.tidDisplayName] : MobileMenuItem.GetDefaultTranslation(_mh, mi.Name) ?? mi.Name,
                            Image = MobileMenuItem.GetDefaultMenuIcon(_mh, mi.Name),
                            MenuName = mi.Name,
                            Command = DelegateCommand.CreateWeak(_ => di.InvokeMenuAsync(mi.Name), true, _mh)
                        });
                ShowMenu(items, true);
            }
            catch (Exception ex) {
                ShowException(ex);
            }
        }

        public void ShowContextMenu(IList<ActionItem> items) => ShowMenu(items, true);

        public Task ShowContextMenuAsync(IList<ActionItem> items)
        {
            return SmartDispatcher.RunAsync(() => ShowMenu(items, true));
        }

        public void ShowLookup(DataItemProperty dip, string commitScript, string rollbackScript = null)
        {
            UserExperience.ShowLookup(dip, null, null, commitScript, rollbackScript);
        }

        public void ShowLookup(DataItemProperty dip, Filter criteria, string commitScript, string rollbackScript, ViewItemData vid)
        {
            UserExperience.ShowLookup(dip, vid, criteria, commitScript, rollbackScript);
        }

        public void ShowFlyout(DataItem di, MobileObjectViewType viewType = MobileObjectViewType.View, string viewName = null)
        {
            UserExperience.ShowFlyout(di, viewType, viewName);
        }

        public void ShowPreview(DataItem di, string viewName)
        {
            UserExperience.ShowFlyout(di, MobileObjectViewType.View, viewName);
        }

        #endregion Menus and lookups

        #region Dialogs

        /// <summary>
        /// Opens the record as a dialog page and completes when the page commits (true) or
        /// cancels (false) through CompleteDialog.
        /// </summary>
        public async Task<bool> ShowDialogAsync(DataItem di, string viewName)
        {
            var id = Interlocked.Increment(ref _lastDialogId);
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_dialogs) {
                _dialogs[id] = tcs;
            }
            try {
                var qs = QueryString.Create();
                if (!di.IsEditing) {
                    await di.BeginEditAsync().ConfigureAwait(false);
                }
                if (!di.IsPersistent) {
                    await Service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                }
                await qs.SetDataItemAsync(di).ConfigureAwait(false);
                qs.SetValue("ViewName", viewName);
                qs.SetValue("DialogId", id);
                UserExperience.Navigate(NavigationTarget.DataItem, qs);
                return await tcs.Task.ConfigureAwait(false);
            }
            finally {
                lock (_dialogs) {
                    _dialogs.Remove(id);
                }
            }
        }

        public void CompleteDialog(int dialogId, bool result)
        {
            TaskCompletionSource<bool> tcs;
            lock (_dialogs) {
                _dialogs.TryGetValue(dialogId, out tcs);
            }
            tcs?.TrySetResult(result);
        }

        /// <summary>
        /// Runs the record's interactive event handler of that name (e.g. "Canceled").
        /// </summary>
        public void InteractiveEvent(DataItem di, string eventName)
        {
            SmartDispatcher.RunDetachedTask(async () => {
                try {
                    await di.InvokeInteractiveEventHandlerAsync(eventName).ConfigureAwait(false);
                }
                catch (Exception ex) {
                    ShowException(ex);
                }
            });
        }

        /// <summary>
        /// The commit action of a lookup page: it writes the picked value, runs the commit script of
        /// the property and, for a record that was not being edited, saves the record after it.
        /// </summary>
        public string BuildSystemAction_DialogUpdate(string propertyName, string commitScript, bool isEditing)
        {
            var qs = QueryString.Create();
            qs.SetValue("Property", propertyName);
            qs.SetValue("IsEditing", isEditing ? "1" : "0");
            if (commitScript != null) {
                qs.SetValue("Commit", commitScript);
            }
            return MobileAction.BuildSystemAction(SystemActionDialogUpdate, qs);
        }

        private const string SystemActionDialogUpdate = "DialogUpdate";
        private const string SystemActionCreateRelationCommit = "CreateDataItem.MxN.Commit";
        private const string SystemActionCreateRelationRollback = "CreateDataItem.MxN.Rollback";

        /// <summary>
        /// Runs a system action built by MobileAction.BuildSystemAction ("Name=…&amp;…").
        /// </summary>
        public async Task<object> ExecuteSystemActionAsync(string action, Dictionary<string, object> variables)
        {
            var qs = QueryString.Create(action);
            var name = qs["Name"];
            variables.TryGetValue("di", out var odi);
            var di = odi as DataItem;
            switch (name) {
                case MobileAction.SystemAction_Command:
                    if (di == null) throw MobileException.CreateError("System action without a record: " + name);
                    di.Command[qs[MobileAction.SystemAction_Command]].Execute(qs["Parameter"]);
                    return null;
                case MobileAction.SystemAction_InteractiveView:
                    if (di == null) throw MobileException.CreateError("System action without a record: " + name);
                    di.InteractiveView();
                    return null;
                case SystemActionDialogUpdate:
                    if (di == null) throw MobileException.CreateError("System action without a record: " + name);
                    // The lookup page's list (diDialog) writes the picked value first.
                    if (variables.TryGetValue("diDialog", out var lookup) && lookup is IObjectListViewModel list) {
                        await list.UpdateAsync(di[qs["Property"]]).ConfigureAwait(false);
                    }
                    var commit = qs["Commit"];
                    if (commit != null) {
                        await di.ExecuteWorkflowAsync(commit, variables).ConfigureAwait(false);
                    }
                    if (qs["IsEditing"] != "1" && di.IsEditing) {
                        await di.EndEditAsync().ConfigureAwait(false);
                    }
                    return null;
                case SystemActionCreateRelationCommit:
                case SystemActionCreateRelationRollback:
                    // The link record of a new record of an M:N list, created before the new
                    // record's page opened: kept when that page commits, dropped when it cancels.
                    var relation = await _mh.Data.GetDataItemAsync(int.Parse(qs["id"])).ConfigureAwait(false);
                    if (relation == null) return null;
                    if (name == SystemActionCreateRelationCommit) {
                        if (relation.IsEditing) await relation.EndEditAsync().ConfigureAwait(false);
                    }
                    else if (relation.IsEditing) {
                        await relation.CancelEditAsync().ConfigureAwait(false);
                    }
                    else if (relation.IsPersistent) {
                        await relation.DeleteAsync().ConfigureAwait(false);
                    }
                    return null;
                default:
                    throw MobileException.CreateError($"System action '{name}' not found.");
            }
        }

        #endregion Dialogs

        #region Navigation

        public void NavigateBack()
        {
            UserExperience.Navigate(NavigationTarget.Back);
        }

        public void NavigateToSettings()
        {
            UserExperience.Navigate(NavigationTarget.Settings, QueryString.Create());
        }

        public void NavigateToLogon(QueryString qs)
        {
            UserExperience.Navigate(NavigationTarget.Logon, qs);
        }

        /// <summary>
        /// Opens the home page record (created fresh each time) of the application the query
        /// string names (a start page tile, an app link), else of this host's; the query string
        /// is kept, e.g. "ClearNavigationStack".
        /// </summary>
        public async void NavigateToHome(QueryString qs = null)
        {
            try {
                var (mh, service) = (_mh, Service);
                if (qs?[QueryStringExtensions.ApplicationServiceApplicationId] != null) {
                    service = await ApplicationService.FromPageStateAsync(qs, null, true, false, "DataItemPage").ConfigureAwait(false);
                    mh = service?.MobileHost;
                }
                var app = mh?.Application;
                var home = app?.GetObject(MobileSystemObjectName.HomePage, false);
                if (home == null) {
                    throw MobileException.CreateError("Home page not found.");
                }
                var di = await home.CreateDataItemAsync(mh).ConfigureAwait(false);
                await service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                qs = qs ?? QueryString.Create();
                await qs.SetDataItemAsync(di).ConfigureAwait(false);
                UserExperience.Navigate(NavigationTarget.DataItem, qs);
            }
            catch (Exception ex) {
                ShowException(ex);
            }
        }

        /// <summary>
        /// Opens the page of the referenced record, read with this host when the reference does
        /// not hold it yet.
        /// </summary>
        public async void NavigateToDataItem(DataItemReference dir)
        {
            try {
                var di = dir == null ? null : await dir.GetDataItemAsync(_mh).ConfigureAwait(false);
                NavigateToDataItem(di);
            }
            catch (Exception ex) {
                ShowException(ex);
            }
        }

        public void NavigateToDataItem(DataItem di, string viewName)
        {
            NavigateToDataItem(di, null, viewName);
        }

        /// <summary>
        /// Opens the record's page. A dialog record travels with it ("Dialog"); commit and cancel
        /// are the actions the page runs when it closes; queryString adds further values.
        /// </summary>
        public async void NavigateToDataItem(DataItem di, DataItem diDialog = null, string viewName = null, string commit = null, string cancel = null, string queryString = null)
        {
            try {
                if (di == null) {
                    throw MobileException.CreateError("Item not found.");
                }
                var qs = QueryString.Create(queryString);
                if (!di.IsPersistent) {
                    // A record that exists only in memory is found by the page through its id;
                    // once saved it is read from the data (and its later copies from the server).
                    // The designer's data finds its records only by their registration, so there a
                    // saved record stays registered.
                    var service = Service;
                    await service.RegisterExtraItemAsync(di).ConfigureAwait(false);
                    if (!_mh.IsDesigner) {
                        IDisposable saved = null;
                        saved = di.SubscribeToPropertyChanged(nameof(DataItem.IsPersistent), () => {
                            if (di.IsPersistent) {
                                saved.Dispose();
                                SmartDispatcher.RunDetachedTask(() => service.UnregisterExtraItemAsync(di.Id));
                            }
                        });
                    }
                }
                await qs.SetDataItemAsync(di).ConfigureAwait(false);
                if (diDialog != null) {
                    if (!diDialog.IsPersistent) {
                        await Service.RegisterExtraItemAsync(diDialog).ConfigureAwait(false);
                        qs.SetValue("DialogIsTemporary", "1");
                    }
                    qs.SetValue("Dialog", diDialog.Id);
                }
                qs.SetValue("ViewName", viewName);
                qs.SetValue("Commit", commit);
                qs.SetValue("Cancel", cancel);
                UserExperience.Navigate(NavigationTarget.DataItem, qs);
            }
            catch (Exception ex) {
                ShowException(ex);
            }
        }

        /// <summary>
        /// Opens the list of the object (or of the children of the parent record through the
        /// navigation path named by objectName).
        /// </summary>
        public Task NavigateToList(string objectName, DataItem parent = null, Dictionary<string, string> parameters = null, string viewName = null, bool isForcePreviewExpanded = false, string navigationLocation = null, string itemViewName = null)
        {
            var qs = QueryString.Create();
            qs.SetValue("Name", objectName);
            qs.SetValue("Parent", parent?.Id ?? 0);
            qs.SetValue("ViewName", viewName);
            if (isForcePreviewExpanded) {
                qs.SetValue("IsForcePreviewExpanded", "1");
            }
            qs.SetValue("NavigationLocation", navigationLocation);
            qs.SetValue("ItemViewName", itemViewName);
            if (parameters != null) {
                qs.SetDictionary("Parameters", parameters);
            }
            UserExperience.Navigate(NavigationTarget.List, qs);
            return Task.CompletedTask;
        }

        #endregion Navigation

        #region Device

        public void PhoneCall(string phoneNumber, string displayName)
        {
            UserExperience.PhoneCall(phoneNumber, displayName);
        }

        public Task SendMessageAsync(Message message, EmailServerConfiguration serverConfiguration = null)
        {
            return UserExperience.SendMessageAsync(message, serverConfiguration);
        }

        #endregion Device

        /// <summary>
        /// Completes once no edit of the application is starting or ending (the service's gate
        /// for editing items is free).
        /// </summary>
        public async Task WhenIdleAfterTransactionAsync()
        {
            var gate = Service.IsEditingAndExtraItemsAllowed;
            await gate.WaitAsync().ConfigureAwait(false);
            gate.Release();
        }
    }
}
