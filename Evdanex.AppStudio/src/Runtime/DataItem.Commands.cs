using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Actions, workflows and menus of a record. The record is passed to the workflow as "di".
	/// </summary>
	public partial class DataItem
	{
		/// <summary>
		/// Runs workflow content with the record as "di" (and the view item as "vi"); the
		/// caller's dictionary is copied, not changed. A system menu's name (the action of a menu
		/// the object does not define) runs the record's own step: edit (shown on the record's
		/// page), delete after confirming, undo, the menu of more items.
		/// </summary>
		public async Task<object> ExecuteWorkflowAsync(string content, Dictionary<string, object> parameters = null, DataItemProperty.ChangeContext changeContext = null, IViewItem viewItem = null)
		{
			if (string.IsNullOrEmpty(content) || MobileHost == null)
				return null;
			switch (content)
			{
				case MobileMenuItem.DefaultNameForUpdate:
					await InteractiveEdit(true).ConfigureAwait(false);
					return null;
				case MobileMenuItem.DefaultNameForDelete:
					if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"], MobileHost.Translator["!Menu.Delete"]).ConfigureAwait(false))
						await DeleteAsync().ConfigureAwait(false);
					return null;
				case MobileMenuItem.DefaultNameForUndo:
					await UndoAsync().ConfigureAwait(false);
					return null;
				case MobileMenuItem.DefaultNameForMore:
					MobileHost.Task.ShowMenu(this, null);
					return null;
			}
			var dic = parameters == null ? new Dictionary<string, object>() : new Dictionary<string, object>(parameters);
			dic["di"] = this;
			if (viewItem != null)
				dic["vi"] = viewItem;
			System.Threading.Interlocked.Increment(ref _processingCount);
			try
			{
				return await MobileHost.ExecuteWorkflowAsync(content, dic, changeContext).ConfigureAwait(false);
			}
			finally
			{
				System.Threading.Interlocked.Decrement(ref _processingCount);
			}
		}

		/// <summary>
		/// Runs the object's action of that name (System.Saving, System.Deleted, …); an object
		/// without it returns null.
		/// </summary>
		public Task<object> InvokeActionAsync(string name, Dictionary<string, object> parameters = null)
		{
			MobileAction action = null;
			MobileObject?.Actions?.TryGetValue(name, out action);
			var content = action?.GetContent(IsClientLogicEnabled);
			return ExecuteWorkflowAsync(content, parameters);
		}

		/// <summary>
		/// Runs the object's interactive action of that name; interactive actions only run where
		/// the client logic runs.
		/// </summary>
		public Task<object> InvokeInteractiveActionAsync(string name, Dictionary<string, object> parameters = null)
		{
			if (!IsClientLogicEnabled)
				return Task.FromResult<object>(null);
			string content = null;
			MobileObject?.InteractiveActions?.TryGetValue(name, out content);
			return ExecuteWorkflowAsync(content, parameters);
		}

		/// <summary>
		/// Runs an interactive event handler; true when it handled the event (returned true), so
		/// the caller skips its own handling.
		/// </summary>
		public async Task<bool> InvokeInteractiveEventHandlerAsync(string name, Dictionary<string, object> parameters = null)
		{
			return await InvokeInteractiveActionAsync(name, parameters).ConfigureAwait(false) is bool b && b;
		}

		/// <summary>
		/// Runs the saved actions after the record was stored: the object's System.Saved action.
		/// </summary>
		public Task InvokeSavedActionsAsync()
		{
			return InvokeActionAsync("System.Saved");
		}

		/// <summary>
		/// The menu item of that name; a name the object does not define gives a default item
		/// (whose action is the name itself, e.g. "@System.Delete") when createDefault is set, else
		/// null.
		/// </summary>
		public MobileMenuItem GetMenuItem(string name, bool createDefault)
		{
			var mi = MobileObject?.MenuItems?.FirstOrDefault(m => m.Name == name);
			if (mi == null && createDefault)
				mi = new MobileMenuItem { Name = name, Action = name };
			return mi;
		}

		/// <summary>
		/// Runs the action of the named menu item with the given variables.
		/// </summary>
		public async Task<object> InvokeMenuAsync(string name, Dictionary<string, object> scope = null)
		{
			var mi = GetMenuItem(name, true);
			return await ExecuteWorkflowAsync(mi.Action, scope).ConfigureAwait(false);
		}

		/// <summary>
		/// Shows the record in its view.
		/// </summary>
		public void InteractiveView()
		{
			MobileHost.Task.NavigateToDataItem(this);
		}

		public Task InteractiveViewAsync()
		{
			InteractiveView();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Begins an edit of the record and shows it for editing.
		/// </summary>
		public async Task InteractiveEdit(bool interactive)
		{
			await BeginEditAsync(interactive).ConfigureAwait(false);
			MobileHost.Task.NavigateToDataItem(this);
		}
	}
}
