// Stand-in for the platform's worker, a server that reads a customer's database and is not part
// of this code: the application definition parts of the studio's wizard, for one database.
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model.Database;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.ControllerServer
{
    /// <summary>
    /// Stand-in for the platform's worker, the server that reads a customer's database for the
    /// studio's wizard (GetApplicationDefinitionRequest, ApplicationGenerator), which is not part
    /// of this code. It knows one database, whatever the worker and adapter: the stand-in's own
    /// customers and orders, reached with the demo credentials the wizard fills for PostgreSQL.
    /// Each answer is the draft application one part further on (ApplicationDefinitionPart names
    /// the part the definition is ready for): DataSources gives the adapter's log-on object,
    /// SystemObjects checks the credentials (refused ones leave it where it was), Objects gives
    /// the database's tables (those of BuildApplicationSettings' System.SelectedObjects, when
    /// given), Final their views and a home page.
    /// </summary>
    public static class StandInWorker
    {
        public const string LogOnObjectName = "Database.LogOn";
        public const string SelectedObjectsName = "System.SelectedObjects";

        /// <summary>The credentials the database accepts (App.CreateDemoCredentialsAsync, PostgreSQL).</summary>
        public static readonly Dictionary<string, string> DemoCredentials = new Dictionary<string, string>
        {
            ["DataSource"] = "demo", ["UserId"] = "demo", ["Password"] = "demo", ["Database"] = "dvdrental",
        };

        private static readonly string[] Tables = { "Customer", "Order" };

        public static MobileApplication GetDefinition(GetApplicationDefinitionRequest request)
        {
            var app = request.MobileApplication ?? throw MobileException.CreateError("No application");
            switch (request.ApplicationDefinitionPart)
            {
                case ApplicationDefinitionPart.DataSources:
                    var logOn = new MobileObject { Name = LogOnObjectName, IsVirtual = true };
                    foreach (var name in DemoCredentials.Keys)
                        logOn.Properties.Add(new MobileObjectProperty { Name = name, Type = MobileObjectType.Text });
                    logOn.GetProperty("Password").TypeInfo = new MobileObjectProperty.TextTypeMetadata { IsSecure = true };
                    // The designer keeps a new record it edits by this id (DesignerData.BeginEditAsync).
                    logOn.Properties.Add(new MobileObjectProperty { Name = "System.Id", Type = MobileObjectType.Integer });
                    var view = new MobileObjectView { ViewType = MobileObjectViewType.New };
                    view.SetDefaultView(logOn, false);
                    foreach (var p in logOn.Properties.Take(DemoCredentials.Count))
                        view.ViewTabs[0].ViewSections[0].ViewItems.Add(ShippedDefinition.Field(p.Name, 0, view.ViewTabs[0].ViewSections[0].ViewItems.Count));
                    logOn.Views.Add(view);
                    app.Objects.Add(logOn);
                    app.DataSource.ObjectName = LogOnObjectName;
                    app.DataSource.UserNameParameterName = "UserId";
                    app.LogOnConfiguration.DataSource = app.DataSource;
                    app.Localization.DefaultMobileUserLocalization.Language = MobileApplicationLocalization.CoreLanguage;
                    app.ApplicationDefinitionPart = ApplicationDefinitionPart.SystemObjects;
                    break;
                case ApplicationDefinitionPart.SystemObjects:
                    var values = request.Credentials?.SerializedValues;
                    if (values == null || DemoCredentials.Any(kv => !values.TryGetValue(kv.Key, out var v) || v != kv.Value))
                        break;
                    // The objects to build the application of are a setting of the build.
                    app.Objects.Add(new MobileObject
                    {
                        Name = MobileObject.GetName(MobileSystemObjectName.BuildApplicationSettings),
                        SystemName = MobileSystemObjectName.BuildApplicationSettings,
                        IsVirtual = true,
                        Properties = { new MobileObjectProperty { Name = SelectedObjectsName, Type = MobileObjectType.Text } },
                    });
                    app.ApplicationDefinitionPart = ApplicationDefinitionPart.Objects;
                    break;
                case ApplicationDefinitionPart.Objects:
                    string selected = null;
                    (request.BuildApplicationSettings ?? app.BuildApplicationSettings)?.SerializedValues?.TryGetValue(SelectedObjectsName, out selected);
                    foreach (var mo in ShippedDefinition.CreateApplication().Objects.Where(o => Tables.Contains(o.Name)))
                        if (app.GetObject(mo.Name, false) == null && (selected == null || selected.Contains(mo.Name)))
                        {
                            mo.Type = "Table";
                            mo.Views.Clear();
                            app.Objects.Add(mo);
                        }
                    app.ApplicationDefinitionPart = ApplicationDefinitionPart.Final;
                    break;
                case ApplicationDefinitionPart.Final:
                    var shipped = ShippedDefinition.CreateApplication();
                    var home = new MobileObject { Name = MobileObject.GetName(MobileSystemObjectName.HomePage), SystemName = MobileSystemObjectName.HomePage, IsVirtual = true };
                    var homeView = new MobileObjectView { ViewType = MobileObjectViewType.View };
                    homeView.SetDefaultView(home, false);
                    home.Views.Add(homeView);
                    foreach (var mo in app.Objects.Where(o => Tables.Contains(o.Name)))
                    {
                        mo.Views.AddRange(shipped.GetObject(mo.Name).Views);
                        homeView.ViewTabs[0].ViewSections[0].ViewItems.Add(new ViewItemNavigation { ObjectName = mo.Name, ViewHints = { new GridLayoutHint { Row = homeView.ViewTabs[0].ViewSections[0].ViewItems.Count } } });
                    }
                    if (app.GetObject(home.Name, false) == null)
                        app.Objects.Add(home);
                    break;
                default:
                    throw MobileException.CreateError("Unsupported application definition part: " + request.ApplicationDefinitionPart);
            }
            // Numbers the objects and properties, and gives them their system properties.
            new Metadata(app, null);
            return app;
        }
    }
}
