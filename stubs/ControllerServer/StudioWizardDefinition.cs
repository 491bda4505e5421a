using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// The studio's wizard, part of the studio definition (StudioDefinition.CreateApplication):
    /// the dialog Dialog.CreateApplication, opened from the home page, with the fields the
    /// wizard's commands in App.xaml.cs read and set and a button for each command; and the
    /// object Application, a record per application with the definition as its file, which the
    /// wizard's last step creates and synchronises.
    /// </summary>
    public static class StudioWizardDefinition
    {
        public const string DialogName = "Dialog.CreateApplication";
        public const string ApplicationName = "Application";

        /// <summary>The wizard's commands a user runs from the dialog, in their order.</summary>
        public static readonly string[] Commands =
        {
            "CreateApplication-Step1", "CreateApplication-Step1-DataSource", "CreateApplication-Step2-SelectObjects",
            "CreateApplication-Step5-CreateFinalize", "ImportApplication-Step1", "CreateDataSource",
        };

        public static void Add(MobileApplication app)
        {
            var dialog = new MobileObject { Name = DialogName, tidDisplayName = "=Create application", IsVirtual = true };
            foreach (var (name, type) in new[]
            {
                ("WorkerAddress", MobileObjectType.Text), ("AdapterId", MobileObjectType.Text), ("AdapterIdAppend", MobileObjectType.Text),
                ("Name", MobileObjectType.Text), ("CustomerName", MobileObjectType.Integer),
                ("AllowCreateOrImportApplication", MobileObjectType.Boolean), ("AllowDataSource", MobileObjectType.Boolean),
                ("AllowSelectObjects", MobileObjectType.Boolean), ("IsDataSourceValid", MobileObjectType.Boolean), ("IsValid", MobileObjectType.Boolean),
            })
                dialog.Properties.Add(new MobileObjectProperty { Name = name, Type = type, IsPrimaryKey = name == "Name" });
            foreach (var command in Commands)
                dialog.MenuItems.Add(new MobileMenuItem { Name = command, tidDisplayName = "=" + command, Action = MobileAction.BuildSystemCommandAction(command) });
            // The new record is edited in its new view; the fields, then a button per command.
            foreach (var type in new[] { MobileObjectViewType.New, MobileObjectViewType.View })
            {
                var view = new MobileObjectView { ViewType = type };
                view.SetDefaultView(dialog, false);
                var items = view.ViewTabs[0].ViewSections[0].ViewItems;
                foreach (var p in dialog.Properties)
                    items.Add(ShippedDefinition.Field(p.Name, 0, items.Count));
                foreach (var command in Commands)
                    items.Add(new ViewItemButton { MenuName = command, ViewHints = { new GridLayoutHint { Row = items.Count } } });
                dialog.Views.Add(view);
            }

            // The record of an application: its definition is the record's file (Path).
            var application = new MobileObject
            {
                Name = ApplicationName,
                tidDisplayName = "=Application",
                Properties =
                {
                    new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "CustomerId", Type = MobileObjectType.Integer },
                    new MobileObjectProperty { Name = "IsHidden", Type = MobileObjectType.Boolean },
                    new MobileObjectProperty { Name = "Path", Type = MobileObjectType.Text },
                    // Images offered for import into a designed application (ImportImagesFromServer).
                    new MobileObjectProperty
                    {
                        Name = "Virtual.Lookup.Image",
                        Type = MobileObjectType.Text,
                        ReferenceInfo = new MobileObjectProperty.ReferenceMetadata
                        {
                            IsMultiSelect = true,
                            ReferencedObjects = { new MobileObjectProperty.ReferenceMetadata.ReferencedObject { ObjectName = "Image", PropertyNames = new[] { "Name" } } },
                        },
                    },
                    new MobileObjectProperty { Name = "Virtual.Lookup.Image.ParentName", Type = MobileObjectType.Text },
                },
                FileBindings = { new FileBinding { Path = "Path" } },
                ListViews = { new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = ApplicationName } } },
            };
            var appView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            appView.SetDefaultView(application, false);
            foreach (var p in application.Properties.Take(4))
                appView.ViewTabs[0].ViewSections[0].ViewItems.Add(ShippedDefinition.Field(p.Name, 0, appView.ViewTabs[0].ViewSections[0].ViewItems.Count));
            application.Views.Add(appView);
            application.CreateDefaultView(MobileObjectViewType.List);
            var image = new MobileObject
            {
                Name = "Image",
                Properties = { new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text, IsPrimaryKey = true }, new MobileObjectProperty { Name = "Uri", Type = MobileObjectType.Text } },
            };
            app.Objects.Add(dialog);
            app.Objects.Add(application);
            app.Objects.Add(image);

            // The home page opens a new dialog record for editing.
            var creator = new Creator();
            creator.SetSimpleProperty("ObjectName", DialogName);
            creator.AddItem("NavigateToEdit", Constant.CreateFromValue(true));
            var home = app.GetObject(MobileObject.GetName(MobileSystemObjectName.HomePage));
            home.MenuItems.Add(new MobileMenuItem { Name = "CreateApplication", tidDisplayName = "=Create application", Action = creator.ToJson() });
            var homeItems = home.Views[0].ViewTabs[0].ViewSections[0].ViewItems;
            homeItems.Add(new ViewItemButton { MenuName = "CreateApplication", ViewHints = { new GridLayoutHint { Row = homeItems.Count } } });
            homeItems.Add(new ViewItemNavigation { ObjectName = ApplicationName, ViewHints = { new GridLayoutHint { Row = homeItems.Count } } });

            var role = app.Roles.First(r => r.Name == StudioDefinition.UserRoleName);
            foreach (var permission in new[] { MobilePermissionName.Read, MobilePermissionName.Create, MobilePermissionName.Update })
                role.Permissions.Add(new MobilePermission { ObjectName = ApplicationName, Name = permission });
            role.Permissions.Add(new MobilePermission { ObjectName = image.Name, Name = MobilePermissionName.Read });
            // The buttons run their menu items by special permission.
            role.Permissions.Add(new MobilePermission { ObjectName = home.Name, Name = MobilePermissionName.Special, SpecialName = "CreateApplication" });
            foreach (var command in Commands)
                role.Permissions.Add(new MobilePermission { ObjectName = DialogName, Name = MobilePermissionName.Special, SpecialName = command });
        }
    }
}
