using System;
using System.Collections.Generic;
using System.IO;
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

        public static MobileApplication CreateApplication()
        {
            var logOn = new MobileObject
            {
                Name = "System.LogOn",
                IsVirtual = true,
                Properties =
                {
                    new MobileObjectProperty { Name = "UserName", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "Password", Type = MobileObjectType.Text },
                    new MobileObjectProperty { Name = "System.Message", Type = MobileObjectType.Text },
                },
            };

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
            var view = new MobileObjectView { ViewType = MobileObjectViewType.View };
            var tab = view.CreateAndAddDefaultViewTab("Tab.Main");
            tab.ViewSections[0].ViewItems.Add(new ViewItemData("Name", 0, 0));
            tab.ViewSections[0].ViewItems.Add(new ViewItemData("City", 1, 0));
            customer.Views.Add(view);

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

            var app = new MobileApplication
            {
                Id = ApplicationId,
                Name = "Orders",
                Version = new Version(1, 0),
                Objects = { logOn, customer, order },
            };
            // Numbers objects and properties as the designer does when it saves the model.
            new Metadata(app, null);
            return app;
        }

        public static async Task WriteAsync(string folder)
        {
            Directory.CreateDirectory(folder);
            using (var s = File.Create(Path.Combine(folder, ControllerStore.ApplicationFileName)))
                await CreateApplication().SaveAsync(s).ConfigureAwait(false);
            var users = new[] { new ServerUser { Name = UserName, FullName = "Demo User", PasswordHash = Password.ComputeHash(UserPassword) } };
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
            File.WriteAllText(Path.Combine(folder, ControllerStore.RecordsFileName), JsonConvert.SerializeObject(records, Formatting.Indented));
        }
    }
}
