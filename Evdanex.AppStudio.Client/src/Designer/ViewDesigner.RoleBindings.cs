/*
 * Builds the designer rows that edit the application's log-on user-role and role bindings. Each of
 * the two Append methods passes AppendConfigurationRow a getter and setter over
 * DesignedApplication.LogOnConfiguration, plus a callback that adds that binding's property
 * editors. AppendConfigurationRow shows an object picker while no configuration exists; otherwise
 * it shows a query designer with a binding tab added in front. Creating or deleting a binding
 * writes through the setter, calls SaveChanges, then rebuilds the row, replacing vContent.Content.
 */
using System;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
		/// <summary>
		/// The local functions capture app and read LogOnConfiguration.UserRole each time they run,
		/// so every rebuild sees the current value. AppendConfigurationRow calls fillViewUR only
		/// once the configuration is non-null.
		/// </summary>
		void AppendUserRoleConfiguration(SmartGrid vContent)
		{
			var app = DesignedApplication;

			// wrapper
			UserRoleConfiguration getConfigUR()
			{
				return app.LogOnConfiguration.UserRole;
			}

			void setConfigUR(UserRoleConfiguration c)
			{
				app.LogOnConfiguration.UserRole = c;
			}

			void fillViewUR(StackLayout sp)
			{
				var config = app.LogOnConfiguration.UserRole;
				var queryObj = config.Query.ObjectName;

				// The ?. leaves both lists null when GetObject returns null. activeProp holds
				// every property name; intProps holds only properties whose type is Integer or
				// that report IsIntegerNumber.
				var activeProp = app.GetObject(queryObj, false)
					?.Properties.Select(p => p.Name).ToList();
				var intProps = app.GetObject(queryObj, false)?.Properties
					.Where(p => p.Type == MobileObjectType.Integer || p.IsIntegerNumber)
					.Select(p => p.Name)
					.ToList();

				AppendPickerEditor(sp, config, nameof(UserRoleConfiguration.UserId),
					activeProp, "Obj.User.Id", false, null, null, true);
				AppendPickerEditor(sp, config, nameof(UserRoleConfiguration.UserName),
					intProps, "Obj.UserRole.UserName", true, null, null, true);
				AppendPickerEditor(sp, config, nameof(UserRoleConfiguration.RoleId),
					activeProp, "Obj.Role.Id", false, null, null, true);

				// role & group name
				AppendParameterEditor(sp, config.RoleName, queryObj, "Obj.UserRole.RoleName",
					null, null, new[] { MobileObjectType.Integer, MobileObjectType.Text,
					MobileObjectType.MobileReference }, null);
				AppendParameterEditor(sp, config.GroupName, queryObj, "Obj.UserRole.GroupName",
					null, null, new[] { MobileObjectType.Integer, MobileObjectType.Text,
					MobileObjectType.MobileReference }, null);
			}

			AppendConfigurationRow(vContent, getConfigUR, setConfigUR, fillViewUR);
		}

		void AppendRoleConfiguration(SmartGrid vContent)
		{
			var app = DesignedApplication;

			// wrapper
			RoleConfiguration getConfigR()
			{
				return app.LogOnConfiguration.Role;
			}

			void setConfigR(RoleConfiguration c)
			{
				app.LogOnConfiguration.Role = c;
			}

			void fillViewR(StackLayout sp)
			{
				var config = app.LogOnConfiguration.Role;
				var queryObj = config.Query.ObjectName;

				// Same lookup as the user-role case, here against the Role query object.
				var activeProp = app.GetObject(queryObj, false)
					?.Properties.Select(p => p.Name).ToList();
				var intProps = app.GetObject(queryObj, false)?.Properties
					.Where(p => p.Type == MobileObjectType.Integer || p.IsIntegerNumber)
					.Select(p => p.Name)
					.ToList();

				AppendPickerEditor(sp, config, nameof(RoleConfiguration.RoleId),
					activeProp, "Obj.Role.Id", false, null, null, true);
				AppendPickerEditor(sp, config, nameof(RoleConfiguration.Name),
					intProps, "Obj.Role.Name", true, null, null, true);
			}

			AppendConfigurationRow(vContent, getConfigR, setConfigR, fillViewR);
		}

		/// <summary>
		/// T needs a parameterless constructor so a configuration can be created from a picked
		/// object name. actionBeforeDelete runs before the configuration is cleared.
		/// </summary>
		void AppendConfigurationRow<T>(SmartGrid vContent, Func<T> getConfig, Action<T> setConfig, Action<StackLayout> fillView,
			Action actionBeforeDelete = null)
			where T : IConfigurationWithQuery, new()
		{
			var app = DesignedApplication;

			void buildRow()
			{
				var c = getConfig();
				// With no configuration, only a picker over all object names is shown. Picking a
				// name creates a T whose query targets that object, stores it, saves it, and
				// rebuilds the row.
				if (c == null)
				{
					var sp0 = new StackLayout { Orientation = StackOrientation.Vertical };
					AppendPickerEditor(sp0, app.Objects.Select(o => o.Name), selection =>
					{
						if (selection is string objectName)
						{
							c = new T
							{
								Query = new MobileQuery
								{
									ObjectName = objectName
								}
							};
							setConfig(c);
							SaveChanges();
							// The recursive call reads getConfig again, which now returns c, so
							// the full editor replaces the picker.
							buildRow();
						}
					}, true);
					vContent.Content = sp0;
					return;
				}

				var designer = new MobileQueryDesigner(MobileHost);
				var tab = designer.BuildDesignMobileQueryView(c.Query);

				// This keeps only the designer's first tab and puts the binding tab in front,
				// inside one batch update. For example, with three designer tabs, index 1 is
				// removed twice; after the insert, the binding tab is at 0 and the kept tab at 1.
				tab.BeginBatchItemsUpdate();
				while (tab.Items.Count > 1)
				{
					tab.Items.RemoveAt(1);
				}

				var spDiv = new StackLayout { Orientation = StackOrientation.Vertical };

				tab.Items.Insert(0, new TabItem
				{
					Header = MobileHost.Translator["Tab.Binding"],
					Content = () => spDiv
				});

				tab.EndBatchItemsUpdate();

				// headers
				AppendHeader(spDiv, MobileHost.Translator["Object.Object"], "Header");
				AppendHeader(spDiv, c.Query.ObjectName, "BoldData");

				//props
				fillView(spDiv);

				// The delete button is added only when the designer is editable.
				if (!IsReadOnly)
				{
					spDiv.Children.Add(new MobileButton
					{
						SystemImage = SystemImage.Delete,
						Text = MobileHost.Translator["Delete.Binding"],
						Margin = new Thickness(0, 20, 0, 0),
						Command = DelegateCommand.CreateWeak(async a =>
						{
							if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["Confirm.Delete.Binding"], MobileHost.Translator["Delete.Binding"]))
							{
								actionBeforeDelete?.Invoke();
								// For a class T, default is null, so the rebuild falls back to the
								// object picker.
								setConfig(default(T));
								SaveChanges();
								buildRow();
							}
						})
					});
				}

				vContent.Content = tab;
			}

			buildRow();
		}
	}
}
