using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Activities = Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Security;
using Newtonsoft.Json;
using SkiaSharp;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// Builds the folder of the studio's own application (id Guid.Empty, StudioDefinition/), the
    /// controller's data that the studio build logs on to and designs definitions in: the log-on
    /// object, a home page, the Translation records of the translation editor, the "MADS:" objects
    /// the designer turns a definition into (with the record views whose designer panels it
    /// shows, and the menu items whose commands App.CommandFactory_DataItemAction runs) and the
    /// dialogs the designer opens; the shipped user in a studio role and the Translator role.
    /// </summary>
    public static class StudioDefinition
    {
        public const string UserRoleName = "Designer";
        public const string TranslatorRoleName = "Translator";

        public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "StudioDefinition");

        public static MobileApplication CreateApplication()
        {
            var logOn = new MobileObject
            {
                Name = "System.LogOn",
                IsVirtual = true,
                Properties = { P("UserName"), P("Password"), P("System.Message") },
            };
            logOn.Properties[1].TypeInfo = new MobileObjectProperty.TextTypeMetadata { IsSecure = true };
            foreach (var type in new[] { MobileObjectViewType.Input, MobileObjectViewType.View })
            {
                var v = new MobileObjectView { ViewType = type };
                v.SetDefaultView(logOn, false);
                for (var i = 0; i < 3; i++)
                    v.ViewTabs[0].ViewSections[0].ViewItems.Add(ShippedDefinition.Field(logOn.Properties[i].Name, 0, i));
                logOn.Views.Add(v);
            }

            var home = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.HomePage), SystemName = MobileSystemObjectName.HomePage, IsVirtual = true };
            var homeView = new MobileObjectView { ViewType = MobileObjectViewType.View };
            homeView.SetDefaultView(home, false);
            homeView.ViewTabs[0].ViewSections[0].ViewItems.Add(new ViewItemNavigation { ObjectName = "Translation", ViewHints = { new GridLayoutHint { Column = 0, Row = 0 } } });
            home.Views.Add(homeView);

            // The translation editor's records (Startup's developer tools): a text of an id in a
            // language, and who changed it when.
            var translation = Mads("Translation", "*Id *Language Translation ModifiedBy:Integer ModifiedDate:DateTime");
            translation.tidDisplayName = "=Translation";
            translation.IsVirtual = false;
            translation.ListViews.Add(new MobileObjectListView { Name = "All", Query = new MobileQuery { ObjectName = "Translation" } });
            // The record page and header show every property below the keys; a new or edited
            // record takes every property.
            foreach (var view in translation.Views.Take(2))
                for (var i = 2; i < translation.Properties.Count; i++)
                    view.ViewTabs[0].ViewSections[0].ViewItems.Add(ShippedDefinition.Field(translation.Properties[i].Name, 0, i));
            translation.CreateDefaultView(MobileObjectViewType.New);
            translation.CreateDefaultView(MobileObjectViewType.Edit);
            // A text needs its id and language (the client's required-field check refuses a record without).
            translation.GetProperty("Id").IsRequired = true;
            translation.GetProperty("Language").IsRequired = true;

            var app = new MobileApplication
            {
                Id = Guid.Empty,
                Name = "Studio",
                Version = new Version(1, 0),
                Objects =
                {
                    logOn, home, translation,
                    // A navigation item's parameters panel lists the designed application's settings.
                    new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.Settings), SystemName = MobileSystemObjectName.Settings, IsVirtual = true },
                    Mads("MADS:Application", "*Id:Guid Name tidDescription Description BuildWarnings MajorVersion:Integer MinorVersion:Integer Copyright SupportEmail PrivacyPolicyUrl TokenSecret Language AvailableLanguages Objects>MADS:Object MissingRelatedObjects>MADS:MissingRelatedObject",
                        "HomeView", "Script", "Style", "Authentication", "Data", "Themes"),
                    Mads("MADS:Object", "ApplicationId:Guid ObjectId:Integer *Name Type tidDisplayName DisplayName tidDisplayCollectionName DisplayCollectionName IsSystem:Boolean IsVirtual:Boolean System.Error",
                        "Menu", "Permissions", "History", "FileBindings", "EmailBinding", "ScheduleBindings", "LogBinding", "MapBinding", "CertificateBinding", "QueryConfiguration", "MultiTenant"),
                    Mads("MADS:ObjectProperty", "*ObjectName PropertyId:Integer *Name Type IsPrimaryKey:Boolean *IsFilter:Boolean IsVirtual:Boolean IsPersistent:Boolean ExternalType",
                        "Dictionary", "DefaultValueSequence", "IsRequiredCriteria"),
                    Mads("MADS:ObjectView", "*ObjectName *Name *SubName *ViewType IsSystem:Boolean", "View", "Condition"),
                    Mads("MADS:ObjectListView", "*ObjectName *Name tidDisplayName DisplayName", "Query"),
                    Mads("MADS:Action", "*Name *ObjectName *PropertyName DisplayName ToolTip IsModified:Boolean *IsInteractive:Boolean *IsFilterProperty:Boolean *IsMenu:Boolean *IsPath:Boolean", "Script"),
                    Mads("MADS:Style", "*Name", "Style"),
                    Mads("MADS:Image", "ApplicationId:Guid *ParentName *Name TailoringRule"),
                    Mads("MADS:User", "ApplicationId:Guid *Name FullName Email ExternalName"),
                    Mads("MADS:Role", "ApplicationId:Guid *Name tidDescription IsEverythingPermitted:Boolean IsMultiTenantEnabled:Boolean IsFromDataSource:Boolean Permissions>MADS:Permission", "Permissions"),
                    Mads("MADS:Permission", "*ObjectName *Name *SpecialName *IsEnabledAction:Boolean DisplayName", "Main"),
                    Mads("MADS:UserRoleInGroup", "*UserName *RoleName"),
                    Mads("MADS:NavigationPath", "*Name tidDisplayName DisplayName *SourceObjectName DestinationObjectName", "Relation"),
                    Mads("MADS:DiscoveredNavigationPath", "*Name RelationName SourceObjectName DestinationObjectName", "View"),
                    Mads("MADS:MissingRelatedObject", "*Name Relations"),
                    Mads("MADS:DataSource", "ApplicationId:Guid *Id WorkerAddress AdapterId MetadataTimestamp IsPublic:Boolean", "PersistentParameters"),
                    Mads("MADS:NotificationConfiguration", "*Id:Integer Name ObjectName TriggerType ToastType Interval:Time"),
                    Mads("MADS:EmailServerConfiguration", "*Id ObjectName Type", "Configuration"),
                    Mads("MADS:EmailServiceConfiguration", "*Id:Integer EmailServerId MessageObjectName Interval:Time", "Configuration"),
                    Mads("MADS:PaymentServiceConfiguration", "*Id GatewayObjectName PaymentObjectName", "Configuration"),
                    Mads("MADS:DocumentServiceConfiguration", "*Id GatewayObjectName DocumentObjectName", "Configuration"),
                    Mads("Dialog.Lookup", "ObjectName QuickFindProperties>MADS:ObjectProperty Properties>MADS:ObjectProperty FilterProperties>MADS:ObjectProperty"),
                    Mads("Dialog.CreateNavigationPath", "SourceObjectName DestinationObjectName RelationId Name TemplateKey ViewItemStyle"),
                },
            };

            // Dialog.Lookup's lists offer the properties of its object (the add box's AddProperties),
            // resp. its filter properties (AddFilterProperties).
            foreach (var p in app.GetObject("Dialog.Lookup").Properties.Where(p => p.IsReference))
            {
                var ro = p.ReferenceInfo.ReferencedObjects[0];
                ro.PropertyJoins.Add(new PropertyJoin { LeftPropertyName = "ObjectName", RightPropertyName = "ObjectName" });
                ro.LookupCriteria = new Filter { Conditions = { new FilterCondition("IsFilter", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, p.Name == "FilterProperties")) } };
            }

            // The add box's new navigation path runs MADS:NavigationPath's System.Creating (variables
            // sourceObjectName, templateKey, viewItemStyle): Dialog.CreateNavigationPath, shown
            // read-only (the designer's data edits MADS records only), takes the destination object
            // and the name typed; its page, once shown ("Seen"), offers in its RelationId lookup the
            // paths the designer finds to it (MADS:DiscoveredNavigationPath); the lookup's commit
            // runs CreateNavigationPath on the dialog (its "di"), and its commit and cancel close
            // the page (a read-only ShowDialog opens its page only after Init).
            var createPath = app.GetObject("Dialog.CreateNavigationPath");
            createPath.GetProperty("RelationId").ReferenceInfo = new MobileObjectProperty.ReferenceMetadata
            {
                ReferencedObjects =
                {
                    new MobileObjectProperty.ReferenceMetadata.ReferencedObject
                    {
                        ObjectName = "MADS:DiscoveredNavigationPath", PropertyNames = new[] { "Name" },
                        PropertyJoins = { new PropertyJoin { LeftPropertyName = "SourceObjectName", RightPropertyName = "SourceObjectName" }, new PropertyJoin { LeftPropertyName = "DestinationObjectName", RightPropertyName = "DestinationObjectName" } },
                    },
                },
            };
            var init = new Activities.Setter { Name = "dialog" };
            foreach (var (property, variable) in new[] { ("SourceObjectName", "sourceObjectName"), ("TemplateKey", "templateKey"), ("ViewItemStyle", "viewItemStyle") })
                init.AddItem(Activities.Setter.PropertyPrefix + property, new Activities.Expression { Content = variable });
            foreach (var property in new[] { "DestinationObjectName", "Name" })
            {
                var input = new Activities.ShowInput();
                input.AddItem("Message", property);
                init.AddItem(Activities.Setter.PropertyPrefix + property, input);
            }
            Activities.Activity Back()
            {
                var back = new Activities.Navigate();
                back.AddItem("Path", "//Back");
                return back;
            }
            var lookup = new Activities.ShowLookup { Name = "di" };
            lookup.AddItem("PropertyName", "RelationId");
            lookup.AddItems("Commit", new[] { Activities.Activity.Create(MobileAction.BuildSystemCommandAction("CreateNavigationPath")), Back() });
            lookup.AddItem("Cancel", Back());
            createPath.InteractiveActions["Seen"] = lookup.ToJson();
            var showDialog = new Activities.ShowDialog { Name = "dialog" };
            showDialog.SetSimpleProperty("ObjectName", createPath.Name);
            showDialog.AddItem("IsReadOnly", Activities.Constant.Create(MobileObjectType.Boolean, true));
            showDialog.AddItem("Init", init);
            app.GetObject("MADS:NavigationPath").InteractiveActions["System.Creating"] = showDialog.ToJson();
            // The record a lookup page's state travels in, as in Orders.
            app.Objects.Add(ShippedDefinition.Bin());

            // The application's record opens its objects; an object's record lists its views.
            var application = app.GetObject("MADS:Application");
            var main = application.Views[0].ViewTabs[0].ViewSections[0].ViewItems;
            main.Add(new ViewItemNavigation { ObjectName = "MADS:Object", ViewHints = { new GridLayoutHint { Row = main.Count } } });
            // The designer's commands, run by the record (App.CommandFactory_DataItemAction).
            Menu(application, "ShowLogOnView", "ShowReLogOnView", "ShowWelcomeView", "ShowPasswordRecoveryView", "ShowRegistrationView",
                "UserTemplate", "ImportImages", "ExportToFile", "Validate", "SetCurrentDesignerService");
            Menu(app.GetObject("MADS:ObjectView"), "CreateDefaultView", "CreateEmptyView");
            Menu(app.GetObject("MADS:Image"), "ImportFromFile", "ExportToFile", "ImportImages");
            var mo = app.GetObject("MADS:Object");
            // A new object needs its name, as Orders' customer does.
            mo.GetProperty("Name").IsRequired = true;
            // An object's record lists the object's records of another MADS object (its views, its
            // properties, not its filter properties), joined by the object's name.
            void AddObjectPath(string name, string objectName, Filter criteria = null)
            {
                mo.NavigationPaths.Add(new NavigationPath
                {
                    Name = name,
                    tidDisplayName = "=" + name,
                    Relation = new Relation { Join = new MobileJoin { LeftObjectName = mo.Name, RightObjectName = objectName, PropertyJoins = { new PropertyJoin { LeftPropertyName = "Name", RightPropertyName = "ObjectName" } }, Criteria = criteria } },
                });
                foreach (var objectMain in mo.Views.Take(2).Select(v => v.ViewTabs[0].ViewSections[0].ViewItems))
                    objectMain.Add(new ViewItemNavigationPath { PathName = name, ViewHints = { new GridLayoutHint { Row = objectMain.Count } } });
            }
            AddObjectPath("Views", "MADS:ObjectView");
            // The application's record also runs RefreshApplication (the data source read again
            // through the worker) and ImportImagesFromServer, and opens its images; an object's
            // record lists its properties, each property's record shows its panels.
            Menu(application, "RefreshApplication", "ImportImagesFromServer");
            main.Add(new ViewItemNavigation { ObjectName = "MADS:Image", ViewHints = { new GridLayoutHint { Row = main.Count } } });
            AddObjectPath("Properties", "MADS:ObjectProperty", new Filter { Conditions = { new FilterCondition("IsFilter", MobileObjectProperty.SerializeValue(MobileObjectType.Boolean, false)) } });

            // The shipped user reads the designer's records and runs their commands, and translates.
            var role = new MobileUserRole { Name = UserRoleName };
            foreach (var o in app.Objects.Where(o => o.Name.StartsWith("MADS:")))
            {
                role.Permissions.Add(new MobilePermission { ObjectName = o.Name, Name = MobilePermissionName.Read });
                foreach (var mi in o.MenuItems)
                    role.Permissions.Add(new MobilePermission { ObjectName = o.Name, Name = MobilePermissionName.Special, SpecialName = mi.Name });
            }
            foreach (var permission in new[] { MobilePermissionName.Read, MobilePermissionName.Create, MobilePermissionName.Update, MobilePermissionName.Delete })
                role.Permissions.Add(new MobilePermission { ObjectName = translation.Name, Name = permission });
            // Adding, changing and deleting the designed application's objects, views and properties:
            // a record is edited in its new and edit views (its keys and the kind the designer's
            // converter reads: Type, IsPrimaryKey, IsVirtual, IsPersistent), and DesignerData keeps
            // a new one by its System.Id meanwhile.
            foreach (var name in new[] { "MADS:Object", "MADS:ObjectView", "MADS:ObjectProperty" })
            {
                var added = app.GetObject(name);
                foreach (var type in new[] { MobileObjectViewType.New, MobileObjectViewType.Edit })
                {
                    var items = added.AddView(type, null).CreateAndAddDefaultViewTab("=" + name).ViewSections[0].ViewItems;
                    foreach (var p in added.Properties.Where(p => p.IsPrimaryKey || new[] { "Type", "IsPrimaryKey", "IsVirtual", "IsPersistent" }.Contains(p.Name)))
                        items.Add(ShippedDefinition.Field(p.Name, 0, items.Count));
                }
                added.Properties.Add(P("System.Id", MobileObjectType.Integer));
                foreach (var permission in new[] { MobilePermissionName.Create, MobilePermissionName.Update, MobilePermissionName.Delete })
                    role.Permissions.Add(new MobilePermission { ObjectName = name, Name = permission });
            }
            app.Roles.Add(role);
            app.Roles.Add(new MobileUserRole { Name = TranslatorRoleName });
            var en = new MessageDictionary();
            foreach (var (tid, text) in new[] { ("UserName", "User name"), ("Password", "Password"), ("System.Message", "Message") })
                en.Items[tid] = text;
            app.Localization.Messages["en"] = en;
            foreach (var (tid, text) in new[] { ("Id", "Id"), ("Language", "Language"), ("Translation", "Translation"), ("ModifiedBy", "Modified by"), ("ModifiedDate", "Modified date") })
                en.Items[tid] = text;
            StudioWizardDefinition.Add(app);
            new Metadata(app, null);
            return app;
        }

        private static MobileObjectProperty P(string name, MobileObjectType type = MobileObjectType.Text)
            => new MobileObjectProperty { Name = name, Type = type };

        /// <summary>
        /// A virtual object with its properties ("Name", "Name:Type", "*Key", "Name>ReferencedObject"
        /// for a list of references) and its record view: the key fields, then one tab per
        /// designer panel; a list row shows the keys.
        /// </summary>
        private static MobileObject Mads(string name, string properties, params string[] panels)
        {
            var mo = new MobileObject { Name = name, tidDisplayName = "=" + name, IsVirtual = true };
            foreach (var spec in properties.Split(' '))
            {
                var parts = spec.TrimStart('*').Split('>');
                var typed = parts[0].Split(':');
                var p = P(typed[0], typed.Length > 1 ? Enum.Parse<MobileObjectType>(typed[1]) : MobileObjectType.Text);
                p.IsPrimaryKey = spec.StartsWith("*");
                if (parts.Length > 1)
                    p.ReferenceInfo = new MobileObjectProperty.ReferenceMetadata
                    {
                        IsMultiSelect = true,
                        ReferencedObjects = { new MobileObjectProperty.ReferenceMetadata.ReferencedObject { ObjectName = parts[1], PropertyNames = new[] { "Name" } } },
                    };
                mo.Properties.Add(p);
            }
            // The record page shows the summary view; a list shows its selected record in the header view.
            foreach (var type in new[] { MobileObjectViewType.View, MobileObjectViewType.Header })
            {
                var view = new MobileObjectView { ViewType = type };
                var items = view.CreateAndAddDefaultViewTab("=" + name).ViewSections[0].ViewItems;
                foreach (var key in mo.Properties.Where(p => p.IsPrimaryKey))
                    items.Add(ShippedDefinition.Field(key.Name, 0, items.Count));
                foreach (var panel in panels)
                    view.CreateAndAddDefaultViewTab("=" + panel).ViewSections[0].ViewItems.Add(new ViewItemPartialView { ViewName = panel, IsDesigner = true });
                mo.Views.Add(view);
            }
            mo.CreateDefaultView(MobileObjectViewType.List);
            return mo;
        }

        /// <summary>Menu items that run the record's command of the same name, each shown as a button of its record view.</summary>
        private static void Menu(MobileObject mo, params string[] commands)
        {
            foreach (var command in commands)
            {
                mo.MenuItems.Add(new MobileMenuItem { Name = command, tidDisplayName = "=" + command, Action = MobileAction.BuildSystemCommandAction(command) });
                foreach (var items in mo.Views.Take(2).Select(v => v.ViewTabs[0].ViewSections[0].ViewItems))
                    items.Add(new ViewItemButton { MenuName = command, ViewHints = { new GridLayoutHint { Row = items.Count } } });
            }
        }

        public static async Task WriteAsync(string folder)
        {
            Directory.CreateDirectory(folder);
            using (var s = File.Create(Path.Combine(folder, ControllerStore.ApplicationFileName)))
                await CreateApplication().SaveAsync(s).ConfigureAwait(false);
            var users = new[] { new ServerUser { Name = ShippedDefinition.UserName, FullName = "Demo User", PasswordHash = Password.ComputeHash(ShippedDefinition.UserPassword), Roles = new[] { UserRoleName, TranslatorRoleName },
                // The translation editor writes it as the number of who changed a text.
                ExternalName = "1" } };
            File.WriteAllText(Path.Combine(folder, ControllerStore.UsersFileName), JsonConvert.SerializeObject(users, Formatting.Indented));
            // The images ImportImagesFromServer offers: two plain coloured squares.
            Directory.CreateDirectory(Path.Combine(folder, ControllerStore.ImagesFolderName));
            foreach (var (name, color) in new[] { ("Red.png", SKColors.Firebrick), ("Blue.png", SKColors.SteelBlue) })
                using (var bitmap = new SKBitmap(32, 32))
                using (var s = File.Create(Path.Combine(folder, ControllerStore.ImagesFolderName, name)))
                {
                    bitmap.Erase(color);
                    bitmap.Encode(s, SKEncodedImageFormat.Png, 100);
                }
        }
    }
}
