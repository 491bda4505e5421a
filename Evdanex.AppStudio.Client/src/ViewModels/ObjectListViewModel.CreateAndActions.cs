using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Client.ViewModels
{
	public partial class ObjectListViewModel : ViewModelBase, IDisposable, IObjectListViewModel
	{
		// Funktion za kreiranje novog sloga
		public async Task<DataItem> CreateDataItemAsync(MobileObject obj)
		{
			try
			{
				DataItem dip = Parent;
				ObjectItem oi = SelectedObject;
				NavigationPath np = oi.NavigationPath;
				Dictionary<string, string> dictParams = oi.Parameters;
				DataItem filter = oi.Filter;

				Dictionary<string, object> parameters = new Dictionary<string, object>();
				if (OnDataItemCreatingCalcParametersAsync != null)
				{
					await OnDataItemCreatingCalcParametersAsync(parameters).ConfigureAwait(false);
				}
				parameters["diParent"] = dip;
				parameters["np"] = np;
				parameters["objectName"] = obj.Name;
				// A true result from System.Creating cancels creation before any item exists; any
				// other result, including non-bool, continues.
				if (await obj.InvokeInteractiveActionAsync("System.Creating", MobileHost, parameters).ConfigureAwait(false) is bool bCancel && bCancel)
				{
					return null; // ovo je true kad interactive odustaje i ništa se ne kreira (nas zanima što se dešava u workflow action metodama) !
				}

				// Parent keys are added only when both parent and navigation path exist; a null
				// Parameters dictionary is replaced so they can be stored.
				if (dip != null && np != null)
				{
					if (dictParams == null)
					{
						dictParams = new Dictionary<string, string>();
					}
					dictParams["System.Parent.ObjectName"] = dip.ObjectName;
					dictParams["System.NavigationPath.Name"] = np.Name;
				}
				QueryString qs = QueryString.Create().SetDictionary("Parameters", dictParams);
				DataItem xdi = await obj.CreateDataItemAsync(MobileHost).ConfigureAwait(false);
				// Editing starts before the parent link and creating hook, so both change an item
				// that is still in edit.
				await xdi.BeginEditAsync(false).ConfigureAwait(false);

				// One-to-many links the new item directly to the parent; many-to-many is handled
				// later through a relation item.
				if (dip != null && np != null && np.Relation.IsOneToMany)
				{
					await xdi.SetParentAsync(dip, np, dictParams).ConfigureAwait(false);
				}

				if (OnDataItemCreatingAsync != null)
				{
					await OnDataItemCreatingAsync(xdi).ConfigureAwait(false);
				}

				parameters["di"] = xdi;
				parameters["filter"] = filter;
				bool bx = true;
				// A true result from System.Creating.Finalize keeps the user on the current view:
				// no navigation and no inline row, and editing is ended below.
				if (await  obj.InvokeInteractiveActionAsync("System.Creating.Finalize", MobileHost, parameters).ConfigureAwait(false) is bool bStay && bStay)
				{
					bx = false; // ovo je true ako se u Finalize metodi želi ostati na tekućem viewu
				}

				if (!bx && xdi.IsEditing)
				{
					await xdi.EndEditAsync().ConfigureAwait(false);
				}
				// Dodano za MxN relaciju 
				if (dip != null && np != null && np.Relation.IsManyToMany)
				{
					// The relation item is created at once; the commit and rollback system actions
					// carry its id so the navigated view can confirm or undo the link when it
					// closes.
					DataItem xmRn = await dip.CreateRelationAsync(xdi, np).ConfigureAwait(false);
					QueryString qsRn = QueryString.Create().SetValue("id", xmRn.Id); 
					string sActionCommit = MobileAction.BuildSystemAction("CreateDataItem.MxN.Commit", qsRn);
					string sActionRollback = MobileAction.BuildSystemAction("CreateDataItem.MxN.Rollback", qsRn);
					if (bx)
					{
						CreatingItemId = xdi.Id;
						MobileHost.Task.NavigateToDataItem(xdi, null, ViewNameForCreating, sActionCommit, sActionRollback, qs.ToString());
					}
					else
					{
						// When staying, the relation is committed immediately since no view will
						// do it later.
						await xdi.ExecuteWorkflowAsync(sActionCommit).ConfigureAwait(false);
					}
				}
				else if (bx)
				{
					if (IsInlineCreating)
					{
						// Only one inline row may be active, so a pending one is cancelled before
						// the new item takes its place.
						if (IsInlineCreatingActive)
						{
							await InlineCreatingCancelAsync().ConfigureAwait(false);
						}
						InlineCreatingBegin(xdi);
					}
					else
					{
						CreatingItemId = xdi.Id;
						MobileHost.Task.NavigateToDataItem(xdi, null, ViewNameForCreating, null, null, qs.ToString());
					}
				}
				return xdi;
			}
			catch (Exception ex)
			{
				// Errors are shown to the user instead of thrown, so callers get null both on
				// failure and on cancellation.
				MobileHost.Task.ShowException(ex);
				return null;
			}
		}
		// Funkcija kojom se osvježavaju informacije u vezi selektiranih (odabranih) objekata.
		internal async Task CalcSelectedItemsActionsAsync(bool includeRecordCount)
		{
				ApplicationService service = this.MobileHost.ApplicationService;
				List<DataItem> items = new List<DataItem>();

				// Iterates over a copy so changes to SelectedItems during the awaits do not break
				// the loop; references that resolve to null are left out of the count.
				foreach (DataItemReference dir in new List<DataItemReference>(SelectedItems))
				{
					DataItem di = await dir.GetDataItemAsync(service.MobileHost).ConfigureAwait(false);
					if (di != null)
					{
						items.Add(di);
					}
				}
				int selectedCount = items.Count;
				if (includeRecordCount && SelectedObject.SelectedView.IsRecordCountVisible)
				{
					SelectedItemsMessage = service.Translator["!SelectedItems{2}", selectedCount, RecordCountText];
				}
				else
				{
					SelectedItemsMessage = service.Translator["!SelectedItems{1}", selectedCount];
				}

				List<MultipleActionItem> listActions = null;
				Dictionary<string, MultipleActionItem> mapMai = new Dictionary<string, MultipleActionItem>();
				// With nothing selected, SelectedItemsActions becomes null rather than an empty
				// list.
				if (selectedCount > 0)
				{
					// Napuni listu "listActions" sa listom MultipleActions (jednu ili više).
					listActions = new List<MultipleActionItem>();

					foreach (DataItem di in items)
					{
						MobileObjectView movRibbon = await di.GetViewAsync(MobileObjectViewType.Ribbon).ConfigureAwait(false);

						void AddActionItem(string menuName, MultipleActionItem mai)
						{
							mapMai[menuName] = mai;
							listActions.Add(mai);
							// Icon comes from the matching ribbon button of the first item that
							// adds this action, otherwise from the default menu icon.
							mai.ActionItem.Image = movRibbon?.GetAllViewItems().OfType<ViewItemButton>().FirstOrDefault(b => b.MenuName == menuName)?.GetButtonImage(service.MobileHost, true) ?? MobileMenuItem.GetDefaultMenuIcon(service.MobileHost, mai.ActionItem.MenuName);
						}

						foreach (MobileMenuItem mi in di.MobileObject.MenuItems)
						{
							if (mi.IsVisible == false || mi.MultipleMode == MobileMenuItem.MultipleModeEnum.Disabled)
								continue;
							// Permission is checked per item, so one action may apply to only some
							// of the selected records.
							if (await service.HasSpecialPermissionDataItemAsync(di, mi.Name, this.Parent, SelectedObject.NavigationPath).ConfigureAwait(false))
							{
								string sMenuName = mi.Name;
								// One action entry per menu name is shared by all items; each
								// permitted item is added to its Items list.
								mapMai.TryGetValue(sMenuName, out MultipleActionItem mai);
								if (mai == null)
								{
									MultipleActionItem maiLocal = mai = new MultipleActionItem(mi);

									// Text, ToolTip i Image metoda DataItem.GetMenuVisualAttributes() ne vidi našu privremenu mobileMenuItem pa mu tu ne možemo pristupiti :
									maiLocal.ActionItem = new ActionItem()
									{
										MenuName = sMenuName,
										Text = service.Translator[mi.tidDisplayName],
										ToolTip = service.Translator[mi.tidToolTip],
										// Runs the action for the selected records its Items hold (ForEach or
										// ForAll); a tap while it runs is dropped.
										Command = DelegateCommand.CreateWeak(_ => maiLocal.RunAsync(service.MobileHost), allowsMultipleExecutions: false)
									};
									AddActionItem(sMenuName, mai);
								}
								mai.Items.Add(di);
							}
						} //foreach mi in mobileObject.MenuItems

						// Sada idemo prema skupini menu itema @System.Delete - tako da sve najvažnije (koje su Visible) ostanu ispred u listActions :
						if (await service.AllowDeleteDataItemAsync(di, this.Parent, SelectedObject.NavigationPath).ConfigureAwait(false))
						{
							mapMai.TryGetValue("@System.Delete", out MultipleActionItem maiSysDelete);
							if (maiSysDelete == null)
							{
								MultipleActionItem maiSysDeleteLocal = maiSysDelete = new MultipleActionItem(new MobileMenuItem()
								{
									MultipleMode = MobileMenuItem.MultipleModeEnum.EnabledForEach,
									Action = new Expression() { Content = "di.Delete()" }.ToJson(false)
								});
								maiSysDeleteLocal.ActionItem = new ActionItem()
								{
									MenuName = "@System.Delete",
									Text = MobileMenuItem.GetDefaultTranslation(service.MobileHost, "@System.Delete"),
									Command = DelegateCommand.CreateWeak(async _ =>
									{  // One confirmation, as a record's own delete asks, then each selected record is deleted
										// and leaves the selection; records it did not delete stay selected.
										if (await service.MobileHost.Task.ConfirmAsync(service.Translator["!Confirm.Delete"], service.Translator["!Menu.Delete"]))
											try
											{
												await maiSysDeleteLocal.RunAsync(service.MobileHost);
											}
											finally
											{
												foreach (DataItem deleted in maiSysDeleteLocal.Items.Where(d => d.IsDeleted))
													using (DataItemReference dir = await DataItemReference.CreateAsync(deleted))
														SelectedItemsRemove(dir);
											}
									}, allowsMultipleExecutions: false)
								};
								AddActionItem("@System.Delete", maiSysDeleteLocal);
							}
							maiSysDelete.Items.Add(di);
						}
					} // foreach di in List Items

					// Update napisa "1/2" i "2/2" na svakoj dugmadi kod selektiranja recorda vs. napisa kada je selekcija 0 odnosno veća od 1 :
					foreach (MultipleActionItem mai in listActions)
					{
						// Status keeps the plain text before the count is added.
						mai.Status = mai.ActionItem.Text;
						// The count suffix is shown only for partial coverage, e.g. an action
						// allowed on 2 of 3 selected records reads "Text (2/3)"; full coverage
						// keeps the plain text.
						if (mai.Items.Count != selectedCount)
						{
							mai.ActionItem.Text = mai.ActionItem.Text + $" ({mai.Items.Count}/{selectedCount})";
						}
					}
				} // endif if (selectedCount > 0)
				this.SelectedItemsActions = listActions;
		}
	}
}
