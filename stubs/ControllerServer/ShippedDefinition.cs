using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Security;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// Builds the definition folder the stand-in ships (Definition/): the plainest working
    /// application (customers and their orders, a list view and a record view, the log-on
    /// object), its user and the records it starts with.
    /// </summary>
    public static class ShippedDefinition
    {
        public static readonly Guid ApplicationId = new Guid("5d0c2a8e-3b7f-4f61-9a2c-71e4b8d0c6a1");
        public const string UserName = "demo";
        public const string UserPassword = "demo";
        public const string UserRoleName = "User";

        public static MobileApplication CreateApplication()
        {
            var logOn = new MobileObject
            {
                Name = "System.LogOn",
                SystemName = MobileSystemObjectName.LogOn,
                IsVirtual = true,
                Properties =
                {
                    new MobileObjectProperty { Name = "UserName", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "Password", Type = MobileObjectType.Text, TypeInfo = new MobileObjectProperty.TextTypeMetadata { IsSecure = true } },
                    new MobileObjectProperty { Name = "System.Message", Type = MobileObjectType.Text },
                },
            };
            // The log-on page shows the credentials in the object's input view, laid out as the
            // designer lays out a new view.
            var logOnView = new MobileObjectView { ViewType = MobileObjectViewType.Input };
            logOnView.SetDefaultView(logOn, false);
            var logOnSection = logOnView.ViewTabs[0].ViewSections[0];
            logOnSection.ViewItems.Add(Field("UserName", 0, 0));
            logOnSection.ViewItems.Add(Field("Password", 0, 1));
            logOnSection.ViewItems.Add(Field("System.Message", 0, 2));
            logOn.Views.Add(logOnView);
            // The re-logon dialog (Settings › Applications › Change credentials) edits the new
            // credentials record in its new view, laid out as the input view.
            var logOnDialogView = new MobileObjectView { ViewType = MobileObjectViewType.New };
            logOnDialogView.SetDefaultView(logOn, false);
            var logOnDialogSection = logOnDialogView.ViewTabs[0].ViewSections[0];
            logOnDialogSection.ViewItems.Add(Field("UserName", 0, 0));
            logOnDialogSection.ViewItems.Add(Field("Password", 0, 1));
            logOnDialogSection.ViewItems.Add(Field("System.Message", 0, 2));
            logOn.Views.Add(logOnDialogView);

            var customer = new MobileObject
            {
                Name = "Customer",
                tidDisplayName = "Customer",
                Properties =
                {
                    new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "City", Type = MobileObjectType.Text },
                },
                ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Customer" } } },
                NavigationPaths =
                {
                    new NavigationPath
                    {
                        Name = "Orders",
                        ListViews = { new MobileObjectListView { Name = "OfCustomer", Query = new MobileQuery { ObjectName = "Order" } } },
                    },
                },
            };
            // A record page (DataItemPage) shows the record's summary view.
            var view = new MobileObjectView { ViewType = MobileObjectViewType.View };
            var tab = view.CreateAndAddDefaultViewTab("Tab.Main");
            tab.ViewSections[0].ViewItems.Add(Field("Name", 0, 0));
            tab.ViewSections[0].ViewItems.Add(Field("City", 1, 0));
            customer.Views.Add(view);
            // A list row shows the key, laid out as the designer lays out a new list view; a new
            // or edited record shows every property.
            customer.CreateDefaultView(MobileObjectViewType.List);
            customer.CreateDefaultView(MobileObjectViewType.New);
            customer.CreateDefaultView(MobileObjectViewType.Edit);
            // Printing writes a record's form view, a list's rows through their list view, and a
            // workflow's Report "Print" the print view.
            customer.CreateDefaultView(MobileObjectViewType.Form);
            customer.Views.Add(FieldsView(customer, MobileObjectViewType.Print));
            // An order's Customer reference is written through the customer's reference view.
            customer.CreateDefaultView(MobileObjectViewType.Reference);
            // The list page's search finds customers by name or city; a second list view orders
            // them by city and shows those with a city.
            customer.QuickFindPropertyNames = new List<string> { "Name", "City" };
            customer.IsOrderVisible = true;
            customer.ListViews[0].tidDisplayName = "All";
            customer.ListViews[0].Query.Criteria = Filter.CreateQuickFindCondition(customer, customer.QuickFindPropertyNames.ToArray());
            customer.ListViews.Add(new MobileObjectListView
            {
                Name = "ByCity",
                tidDisplayName = "ByCity",
                Query = new MobileQuery
                {
                    ObjectName = "Customer",
                    Criteria = Filter.CreateQuickFindCondition(customer, customer.QuickFindPropertyNames.ToArray(),
                        new Filter { Conditions = { new FilterCondition("City", FilterConditionOperator.NotNull) } }),
                    Orders = { new ViewOrder("City") },
                },
            });
            // The customer's page leads to its orders: the path's relation joins the customer's
            // name to the order's Customer reference.
            customer.NavigationPaths[0].tidDisplayName = "Orders";
            customer.NavigationPaths[0].Relation = new Relation
            {
                Name = "Orders",
                Join = new MobileJoin { LeftObjectName = "Customer", RightObjectName = "Order", PropertyJoins = { new PropertyJoin { LeftPropertyName = "Name", RightPropertyName = "Customer" } } },
            };
            tab.ViewSections[0].ViewItems.Add(new ViewItemNavigationPath { PathName = "Orders", ViewHints = { new GridLayoutHint { Column = 0, Row = 1 } } });
            // A list shows its selected record in the header view; the list's order panel offers
            // the filter properties; a customer needs its name.
            customer.Views.Add(FieldsView(customer, MobileObjectViewType.Header));
            customer.MakeFilterProperties();
            customer.GetProperty("Name").IsRequired = true;

            var order = new MobileObject
            {
                Name = "Order",
                tidDisplayName = "Order",
                Properties =
                {
                    new MobileObjectProperty { Name = "Number", Type = MobileObjectType.Text, IsPrimaryKey = true },
                    new MobileObjectProperty
                    {
                        Name = "Customer",
                        Type = MobileObjectType.Text,
                        ReferenceInfo = new MobileObjectProperty.ReferenceMetadata
                        {
                            ReferencedObjects =
                            {
                                new MobileObjectProperty.ReferenceMetadata.ReferencedObject { ObjectName = "Customer", PropertyNames = new[] { "Name" } },
                            },
                        },
                    },
                    new MobileObjectProperty { Name = "Amount", Type = MobileObjectType.Decimal },
                },
                ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Order" } } },
            };
            var orderView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            orderView.SetDefaultView(order, false);
            orderView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("Number", 0, 0));
            orderView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("Customer", 1, 0));
            orderView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("Amount", 0, 1));
            order.Views.Add(orderView);
            order.CreateDefaultView(MobileObjectViewType.List);
            order.CreateDefaultView(MobileObjectViewType.New);
            order.CreateDefaultView(MobileObjectViewType.Edit);
            order.CreateDefaultView(MobileObjectViewType.Form);
            order.Views.Add(FieldsView(order, MobileObjectViewType.Print));
            order.Views.Add(FieldsView(order, MobileObjectViewType.Header));
            // The list's order panel offers the filter properties, Number and Amount.
            order.MakeFilterProperties("Number");
            order.MakeFilterProperties("Amount");
            order.IsOrderVisible = true;

            // The deliveries of orders: a schedule binding on their start and end shows their
            // list as a calendar (ScheduleBox); a list view lets the side menu switch back to a list.
            var delivery = new MobileObject
            {
                Name = "Delivery",
                tidDisplayName = "Delivery",
                Properties =
                {
                    new MobileObjectProperty { Name = "Number", Type = MobileObjectType.Text, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "Start", Type = MobileObjectType.DateTime },
                    new MobileObjectProperty { Name = "End", Type = MobileObjectType.DateTime },
                },
                ScheduleBindings = { new ScheduleBinding { Id = ScheduleBinding.DefaultId, StartTime = "Start", EndTime = "End" } },
                ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Delivery" } } },
            };
            var deliveryView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            deliveryView.SetDefaultView(delivery, false);
            deliveryView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("Number", 0, 0));
            deliveryView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("Start", 0, 1));
            deliveryView.ViewTabs[0].ViewSections[0].ViewItems.Add(Field("End", 0, 2));
            delivery.Views.Add(deliveryView);
            delivery.CreateDefaultView(MobileObjectViewType.List);
            delivery.CreateDefaultView(MobileObjectViewType.New);
            delivery.CreateDefaultView(MobileObjectViewType.Edit);

            // The home page the application opens on: a button to the list of each object.
            var home = new MobileObject
            {
                Name = MobileObject.GetName(MobileSystemObjectName.HomePage),
                SystemName = MobileSystemObjectName.HomePage,
                IsVirtual = true,
            };
            var homeView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            homeView.SetDefaultView(home, false);
            var homeSection = homeView.ViewTabs[0].ViewSections[0];
            homeSection.ViewItems.Add(new ViewItemNavigation { ObjectName = "Customer", ViewHints = { new GridLayoutHint { Column = 0, Row = 0 } } });
            homeSection.ViewItems.Add(new ViewItemNavigation { ObjectName = "Order", ViewHints = { new GridLayoutHint { Column = 0, Row = 1 } } });
            home.Views.Add(homeView);

            // The system objects the side menu's "Show local changes" lists the changes waiting
            // for synchronisation with, and the calls the local cache keeps apart.
            var localChange = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.LocalChange), SystemName = MobileSystemObjectName.LocalChange, IsVirtual = true };
            var call = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Call), SystemName = MobileSystemObjectName.Call, IsVirtual = true };
            // The navigator, whose tile view the customer form's "Orders" tile (Tile:App.Wide) shows.
            var navigator = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Navigator), SystemName = MobileSystemObjectName.Navigator, IsVirtual = true };
            foreach (var name in new[] { "Name", "ShortName", "Description", "ImageName" })
                navigator.Properties.Add(new MobileObjectProperty { Name = name, Type = MobileObjectType.Text });
            navigator.CreateDefaultView(MobileObjectViewType.Tile, MobileObjectView.DefaultView_Tile_App_Wide);

            var app = new MobileApplication
            {
                Id = ApplicationId,
                Name = "Orders",
                Version = new Version(1, 0),
                // The start page's tile shows it.
                tidDisplayName = "Orders",
                Objects = { logOn, home, customer, order, localChange, call, navigator },
            };
            // The role of the shipped user: reads and changes customers and orders.
            var role = new MobileUserRole { Name = UserRoleName };
            foreach (var objectName in new[] { customer.Name, order.Name })
                foreach (var permission in new[] { MobilePermissionName.Read, MobilePermissionName.Create, MobilePermissionName.Update, MobilePermissionName.Delete })
                    role.Permissions.Add(new MobilePermission { ObjectName = objectName, Name = permission });
            app.Roles.Add(role);
            // The English texts of the property and object names the views show.
            var en = new MessageDictionary();
            foreach (var (tid, text) in new[] { ("UserName", "User name"), ("Password", "Password"), ("System.Message", "Message"),
                ("Name", "Name"), ("City", "City"), ("Number", "Number"), ("Customer", "Customer"), ("Amount", "Amount"),
                ("Order", "Order"), ("Tab.Main", "Main"), ("Orders", "Orders"), ("ByCity", "By city"), ("All", "All") })
                en.Items[tid] = text;
            app.Localization.Messages["en"] = en;
            // The deliveries: a home page button, the user's permissions and their texts.
            app.Objects.Add(delivery);
            homeSection.ViewItems.Add(new ViewItemNavigation { ObjectName = "Delivery", ViewHints = { new GridLayoutHint { Column = 0, Row = 2 } } });
            foreach (var permission in new[] { MobilePermissionName.Read, MobilePermissionName.Create, MobilePermissionName.Update, MobilePermissionName.Delete })
                role.Permissions.Add(new MobilePermission { ObjectName = delivery.Name, Name = permission });
            foreach (var (tid, text) in new[] { ("Delivery", "Delivery"), ("Start", "Start"), ("End", "End") })
                en.Items[tid] = text;
            app.Objects.Add(Bin());
            // What the designer's panels and commands open: the settings, whose edit views hold a
            // navigation item's parameters; the log-on object's welcome (New "Welcome") and
            // re-log-on (Edit) views; the users object with its registration (New) and password
            // recovery (New "PasswordRecovery") views and the template of a registered user; and
            // the data source RefreshApplication reads again through the worker, with its stored
            // credentials.
            app.Objects.Add(new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Settings), SystemName = MobileSystemObjectName.Settings, IsVirtual = true });
            logOn.AddView(MobileObjectViewType.New, new Filter(), "Welcome", null).SetDefaultView(logOn);
            logOn.AddView(MobileObjectViewType.Edit, null).SetDefaultView(logOn);
            var user = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.User), SystemName = MobileSystemObjectName.User, IsVirtual = true };
            foreach (var name in new[] { "Name", "FullName", "Email", "Password" })
                user.Properties.Add(new MobileObjectProperty { Name = name, Type = MobileObjectType.Text });
            user.GetProperty("Password").TypeInfo = new MobileObjectProperty.TextTypeMetadata { IsSecure = true };
            user.AddView(MobileObjectViewType.New, null).SetDefaultView(user);
            user.AddView(MobileObjectViewType.New, "PasswordRecovery").SetDefaultView(user);
            app.Objects.Add(user);
            app.UserTemplate = new MobileUser { Name = MobileUser.TemplateUserName, IsTemplate = true, Roles = { new MobileUserRoleInGroup { RoleName = UserRoleName } } };
            app.DataSource = new DataSource { Id = "Database", WorkerAddress = "demo", AdapterId = "PostgreSQL", ObjectName = StandInWorker.LogOnObjectName };
            app.DataSource.AddPersistentParameterNames(StandInWorker.DemoCredentials.Keys.ToArray());
            foreach (var kv in StandInWorker.DemoCredentials)
                app.DataSource.PersistentParameters.SerializedValues[kv.Key] = kv.Value;
            // Numbers objects and properties as the designer does when it saves the model.
            new Metadata(app, null);
            return app;
        }

        /// <summary>
        /// The record a lookup page's state travels in (DataBox.LookupData).
        /// </summary>
        internal static MobileObject Bin()
        {
            var bin = new MobileObject { Name = "System.Bin", IsVirtual = true };
            foreach (var name in new[] { "Name", "Data", "AllowClean", "Property", "Header" })
                bin.Properties.Add(new MobileObjectProperty { Name = name, Type = MobileObjectType.Text });
            return bin;
        }

        /// <summary>
        /// A property shown at the grid position with its header above, as the designer places it.
        /// </summary>
        internal static ViewItemData Field(string propertyName, int column, int row)
        {
            var vid = new ViewItemData(propertyName, column, row);
            vid.ViewHints.Add(new HeaderViewHint { Location = HeaderLocation.Top });
            return vid;
        }

        /// <summary>
        /// A view of the type showing every property side by side (the designer's default list
        /// item and print views are empty).
        /// </summary>
        private static MobileObjectView FieldsView(MobileObject mo, MobileObjectViewType type)
        {
            var view = mo.GetNewView(type);
            for (var i = 0; i < mo.Properties.Count; i++)
                view.ViewTabs[0].ViewSections[0].ViewItems.Add(Field(mo.Properties[i].Name, i, 0));
            return view;
        }

        public static async Task WriteAsync(string folder)
        {
            Directory.CreateDirectory(folder);
            using (var s = File.Create(Path.Combine(folder, ControllerStore.ApplicationFileName)))
                await CreateApplication().SaveAsync(s).ConfigureAwait(false);
            var users = new[] { new ServerUser { Name = UserName, FullName = "Demo User", PasswordHash = Password.ComputeHash(UserPassword), Roles = new[] { UserRoleName } } };
            File.WriteAllText(Path.Combine(folder, ControllerStore.UsersFileName), JsonConvert.SerializeObject(users, Formatting.Indented));
            var records = new Dictionary<string, List<Dictionary<string, string>>>
            {
                ["Customer"] = new List<Dictionary<string, string>>
                {
                    new Dictionary<string, string> { ["Name"] = "Alpine Foods", ["City"] = "Graz" },
                    new Dictionary<string, string> { ["Name"] = "Baltic Tools", ["City"] = "Riga" },
                },
                ["Order"] = new List<Dictionary<string, string>>
                {
                    new Dictionary<string, string> { ["Number"] = "A-1", ["Customer"] = "Alpine Foods", ["Amount"] = "120.5" },
                },
            };
            // Deliveries from today on; their times are spans from today's midnight, which the
            // store turns into dates when it loads them, so the calendar always shows them.
            records["Delivery"] = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { ["Number"] = "D-1", ["Start"] = "09:00:00", ["End"] = "11:00:00" },
                new Dictionary<string, string> { ["Number"] = "D-2", ["Start"] = "2.13:00:00", ["End"] = "2.15:30:00" },
                new Dictionary<string, string> { ["Number"] = "D-3", ["Start"] = "6.08:00:00", ["End"] = "6.10:00:00" },
                new Dictionary<string, string> { ["Number"] = "D-4", ["Start"] = "13.10:00:00", ["End"] = "13.12:00:00" },
            };
            File.WriteAllText(Path.Combine(folder, ControllerStore.RecordsFileName), JsonConvert.SerializeObject(records, Formatting.Indented));
        }
    }
}
