using Evdanex.AppStudio.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Runtime
{
    /// <summary>
    /// Holds the state of an open dialog and decides what cancel and commit do with it.
    /// OnCancelAsync and OnCommitAsync each pick one path from which callbacks and flags are set.
    /// User scripts run on a background task through ExecuteActionAsync, and NavigateBackAction
    /// closes the view. A dialog with a DialogId reports false to the host's task service at the
    /// end of a normal cancel, and true on a commit when no commit script or lookup callback takes
    /// precedence. BuildRibbonAsync supplies a single Done button, wired to OnCommitAsync, when the
    /// item has no ribbon view.
    /// </summary>
    public class DialogContext
    {
        public string CommitAction { get; set; }
        public string CancelAction { get; set; }
        public int? DialogId { get; set; }
        public Action NavigateBackAction { get; set; }
        public Func<Task> UpdateSourceTask { get; set; }
        public Func<Task> LookupUpdateTask { get; set; }
        public DataItem DialogItem { get; set; }
        public DataItem DataItem { get; set; }
        public string FilterOriginalData { get; set; }
        public ApplicationService Service { get; set; }
        public string ViewName { get; set; }
        public object LookupViewModel { get; set; }
        public bool GoBackAfterCreate { get; set; }
        public MobileObjectViewType? ViewType { get; set; }


        public async Task OnCancelAsync()
        {
            // A lookup dialog runs only its cancel script and leaves the dialog item untouched.
            if (LookupUpdateTask != null) // Lookup
            {
                if (CancelAction != null)
                    await ExecuteActionAsync(DataItem, DialogItem, CancelAction).ConfigureAwait(false);
            }
            else if (DialogItem != null)
            {
                // Pending view values are written to the source before the cancel path is chosen.
                if (UpdateSourceTask != null)
                    await UpdateSourceTask.Invoke().ConfigureAwait(false);
                if (CancelAction != null) // User-provided.
                {
                    // A cancel script replaces the built-in handling and skips CompleteDialog even
                    // when DialogId is set.
                    await ExecuteActionAsync(DataItem, DialogItem, CancelAction).ConfigureAwait(false);
                    NavigateBackAction();
                    return;
                }
                if (DialogItem.IsFilterItem)
                {
                    // A filter item is restored from the JSON snapshot in FilterOriginalData
                    // instead of having an edit canceled.
                    await DialogItem.SetPropertiesFromJsonAsync(FilterOriginalData).ConfigureAwait(false);
                    await DialogItem.EndFilterUpdateAsync().ConfigureAwait(false);
                }
                else if (DialogItem.IsEditing)
                {
                    // If the user declines to discard the changes, the method returns and the
                    // dialog stays open.
                    if (!await DialogItem.MobileHost.Task.ConfirmCancelChangesAsync(DialogItem).ConfigureAwait(false))
                        return;
                    await DialogItem.CancelEditAsync().ConfigureAwait(false);
                    DialogItem.MobileHost.Task.InteractiveEvent(DialogItem, "Canceled");
                }
            }

            NavigateBackAction();
            if (DialogId.HasValue)
                Service.MobileHost.Task.CompleteDialog(DialogId.Value, false);
        }

        private Task ExecuteActionAsync(DataItem di, DataItem diDialog, string script)
        {
            return SmartDispatcher.RunBackgroundAsync(async () =>
            {
                // The script sees the dialog's subject as diDialog: the lookup view model when one
                // is set, otherwise the dialog item.
                var env = new Dictionary<string, object>();
                if (LookupViewModel != null)
                    env["diDialog"] = LookupViewModel;
                else
                    env["diDialog"] = diDialog;
                await di.ExecuteWorkflowAsync(script, env).ConfigureAwait(false);
            });
        }

        public async Task OnCommitAsync()
        {
            if (UpdateSourceTask != null)
                await UpdateSourceTask.Invoke().ConfigureAwait(false);

            // Exactly one branch runs, in this order of priority: commit script, lookup callback,
            // id-tracked dialog, then a plain filter or edit end.
            if (CommitAction != null)
            {
                await ExecuteActionAsync(DataItem, DialogItem, CommitAction).ConfigureAwait(false);
                NavigateBackAction();
            }
            else if (LookupUpdateTask != null)
            {
                await LookupUpdateTask.Invoke().ConfigureAwait(false);
                NavigateBackAction();
            }
            else if (DialogId.HasValue)
            {
                // If validation throws, the view stays open and the dialog is not completed.
                await DataItem.ValidateAsync().ConfigureAwait(false);
                NavigateBackAction();
                Service.MobileHost.Task.CompleteDialog(DialogId.Value, true);
            }
            else
            {
                var goBack = true;

                if (DataItem.IsFilterItem)
                    await DataItem.EndFilterUpdateAsync().ConfigureAwait(false);
                else
                {
                    // A new, not yet persistent item keeps the view open unless GoBackAfterCreate
                    // is set; an existing item always navigates back.
                    if (!DataItem.IsPersistent)
                        goBack = GoBackAfterCreate;
                    try
                    {
                        await DataItem.EndEditAsync().ConfigureAwait(false);
                    }
                    catch (ValidationException vx)
                    {
                        // Attaches the view the dialog shows to the error and rethrows, so the
                        // view stays open and the error can be shown against it.
                        if (ViewType != null)
                            vx.MobileObjectView = await DataItem.GetViewAsync(ViewType.Value, ViewName).ConfigureAwait(false);
                        throw;
                    }
                }

                if (goBack)
                    NavigateBackAction();
            }
        }

        public List<MobileButton> RibbonButtons { get; private set; }

        public async Task BuildRibbonAsync()
        {
            // A ribbon is built only for an edited object; a non-virtual one uses "System.Edit".
            if (DataItem != null && DataItem.IsEditing)
            {
                // A filter item takes precedence over the edit ribbon. A null MobileObject counts
                // as virtual and falls back to System.Dialog.
                var isEdit = DataItem.MobileObject?.IsVirtual == false;
                string rvn = "System.Dialog";
                if (DataItem.IsFilterItem)
                    rvn = "System.Filter";
                else if (isEdit)
                    rvn = "System.Edit";
                // The fallback Done button is built only when no ribbon view of that name exists;
                // otherwise RibbonButtons is left unchanged.
                if (await DataItem.GetViewAsync(MobileObjectViewType.Ribbon, rvn) == null)
                {
                    var text = Service.Translator["!Menu.Done"];
                    RibbonButtons = new List<MobileButton>();
                    RibbonButtons.Add(new MobileButton()
                    {
                        Text = text,
                        Action = async () =>
                        {
                            // The button's Action is an async lambda, so errors from commit,
                            // including validation errors, are caught here and shown through the
                            // host.
                            try
                            {
                                await OnCommitAsync().ConfigureAwait(false);
                            }
                            catch (Exception x)
                            {
                                Service.MobileHost.Task.ShowException(x, null);
                            }
                        }
                    });
                }
            }
        }

        public class MobileButton
        {
            public string Text { get; set; }
            public Action Action { get; set; }

            /// <summary>
            /// Executes the action "as JavaScript". https://visualstudio.uservoice.com/forums/121579-visual-studio-2015/suggestions/7819018-enable-tapable-binding
            /// </summary>
            public object Execute()
            {
                // The Action is invoked and null returned at once, so an async Action may still be
                // running after Execute returns.
                Action.Invoke();
                return null;
            }
        }
    }
}
