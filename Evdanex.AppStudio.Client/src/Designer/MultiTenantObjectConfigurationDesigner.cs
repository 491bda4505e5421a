/*
 * Edits one multi-tenant configuration of a mobile object as a tab among the object's
 * MultiTenantConfigurations, with a default entry id of Default. Each panel maps a group property,
 * a reference flag and a per-role choice of list view. The RoleView dictionary is the shared
 * state: rows are added and removed in step with its keys, and every add or delete saves the
 * design at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using static Evdanex.AppStudio.Client.Designer.Menus.DesignerMenus;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	class MultiTenantObjectConfigurationDesigner : TabBindingsDesigner<MultiTenantObjectConfiguration>
	{
		public MultiTenantObjectConfigurationDesigner(MobileHost mh, MobileObject obj) : base(mh, obj)
		{
			Bindings = obj.MultiTenantConfigurations;
			DefaultId = "Default";
		}

		protected override string GetId(MultiTenantObjectConfiguration binding) => binding.Id;
		protected override MultiTenantObjectConfiguration CreateBinding(string id) => new MultiTenantObjectConfiguration { Id = id, };

		protected override View BuildPanel(MultiTenantObjectConfiguration mtLocal)
		{
			var sp = new StackLayout();

			// Group id candidates are non-virtual properties that are integers, text or decimals.
			var propUnion = MobileObject.Properties.Where(prop => !prop.IsVirtual && (prop.IsIntegerNumber || prop.Type == MobileObjectType.Text || prop.Type == MobileObjectType.Decimal)).Select(prop => prop.Name).ToList();

			AppendPickerEditor(sp, mtLocal, nameof(mtLocal.GroupId), propUnion, "Object.Property");
			AppendBooleanEditor(sp, mtLocal, nameof(mtLocal.IsReference), "Property.Reference");

			AppendHeader(sp, MobileHost.Translator["MultiTenant.RoleView"], "Header");

			var pRoleView = new StackLayout();
			sp.Children.Add(pRoleView);

			var viewNames = MobileObject.ListViews.Select(i => i.Name).ToList();

			// Adds one row for a role and makes sure the role has a dictionary key, initially
			// null, so the role stays listed until it is deleted even when no view is chosen.
			void AppendRoleView(string roleName)
			{
				// Creo la entrada a la coleccion
				if (!mtLocal.RoleView.ContainsKey(roleName))
					mtLocal.RoleView[roleName] = null;

				// Reads go through TryGetValue, so a removed key yields null instead of throwing.
				var mdl = new TextViewModel
				{
					GetDataContextValue = () => { mtLocal.RoleView.TryGetValue(roleName, out string viewName); return viewName; },
					SetDataContextValue = v => { mtLocal.RoleView[roleName] = v; },
				};

				var pRoleViewItem = new StackLayout();
				pRoleView.Children.Add(pRoleViewItem);

				AppendHeader(pRoleViewItem, roleName, "Data");
				AppendPickerEditor(pRoleViewItem, mdl, nameof(mdl.Value), viewNames);

				if (!IsReadOnly)
				{
					// Delete button
					var memberDeleteButton = new MobileButton
					{
						SystemImage = SystemImage.Minus,
						IsSquare = true,
						Command = DelegateCommand.CreateWeak(_ =>
						{
							// Deleting removes both the dictionary key and the row, then saves.
							mtLocal.RoleView.Remove(roleName);
							pRoleView.Children.Remove(pRoleViewItem);
							SaveChanges();
						}),
					};

					pRoleViewItem.Children.Add(memberDeleteButton);
				}
			}

			// Existing roles are listed in name order.
			foreach (var key in mtLocal.RoleView.Keys.OrderBy(i => i))
				AppendRoleView(key);

			if (!IsReadOnly)
			{
				var RoleViewAddButton = new MobileButton
				{
					SystemImage = SystemImage.Plus,
					IsSquare = true,
					Command = DelegateCommand.CreateWeak(_ =>
					{
						// Only application roles that have no entry yet are offered, sorted by
						// name; when none remain, the button does nothing.
						var roleNames = DesignedApplication.Roles.Select(r => r.Name).Where(r => !mtLocal.RoleView.ContainsKey(r)).OrderBy(r => r).ToList();

						if (roleNames.Count > 0)
						{
							var actions = roleNames.Select(r => new ActionItem { Text = r, CommandParameter = r, Command = DelegateCommand.CreateWeak(role => 
													{
														var roleName = (string)role;
														// Choosing a role creates its key and row through
														// AppendRoleView, then saves.
														AppendRoleView(roleName);
														SaveChanges();
													}), }).ToList();

							PageState.Current.RootFrame.ShowMenu(actions);
						}
					}),
				};

				sp.Children.Add(RoleViewAddButton);
			}

			return sp;
		}
	}
}
