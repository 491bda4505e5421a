using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        internal static Thickness ItemMargin = new Thickness(1);
        internal static Thickness ItemBorderThickness = new Thickness(1);
        internal static double SelectedItemBorderWidth = 3;
        /// <summary>
        /// With the defaults each side is 1 - 3 / 2 = -0.5, so a selected item's border is drawn
        /// half a unit outside the normal border. Changing ItemBorderThickness or
        /// SelectedItemBorderWidth shifts that offset.
        /// </summary>
        internal static Thickness SelectedItemBorderThickness = new Thickness(ItemBorderThickness.Left - SelectedItemBorderWidth / 2.0,
                                                                               ItemBorderThickness.Top - SelectedItemBorderWidth / 2.0,
                                                                               ItemBorderThickness.Right - SelectedItemBorderWidth / 2.0,
                                                                               ItemBorderThickness.Bottom - SelectedItemBorderWidth / 2.0);
        internal static Thickness DesignBorderThickness = new Thickness(1);
        internal static Thickness DesignPadding = new Thickness(0);
        internal static Color DesignBorderColor = Color.LightGray;
        internal static Color SelectedItemBorderColor = Color.DodgerBlue;

        internal Action<bool> DesignViewChanged = null;
        public static Action ActionSetQuickFindProperties;
        public static Action ActionAddProperties;

        protected static readonly List<string> actionStyles = new List<string>
        {
            "View",
            "Menu",
            "SubMenu",
            "Category",
            "Link",
            "Action",
            "MenuItem",
            "ToolBarItem",
            "ListViewItem"
        };


#if OTHER_VERSION // another version of the authentication screen: it registers its parts in the designer's view-definition tree and data tree (RegisterViewDefinitionTreeNode, DataTreeContainerView, UpdateContentViewLazily, gPermissions) and links the user template through MobileApplication.RemoveUserTemplateLink/LinkUserObject, none of which this tree has; the BuildContentAuthenticationAsync below is built
        private async Task<View> BuildContentAuthenticationAsync(MobileApplication app, DataItem di)
        {
            var tc = new TabControl(MobileHost, new Client.Views.Common.LayoutSettings.ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, false, ItemLocation.Top, MobileStyleText.TextAlignmentEnum.Left);
            // Tab content is a factory, so each configuration view is built only when its tab
            // content is requested, not when this screen is built.
            var tiUser = new TabItem { Header = MobileHost.Translator["Tab.UserConfiguration"], Content = () => BuildUserConfigurationView(app) };
            var tiUserRole = new TabItem { Header = MobileHost.Translator["Tab.UserRoleConfiguration"], Content = () => BuildUserRoleConfigurationView(app) };
            var tiRole = new TabItem { Header = MobileHost.Translator["Tab.RoleConfiguration"], Content = () => BuildRoleConfigurationView(app) };
            var gMain = new SmartGrid();
            gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Layout of gMain: the Users and Roles tiles go in row 0 (columns 0 and 1), and the
            // log-on and re-log-on buttons go in row 1 below them.
            var gUser = await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemNavigationPath { PathName = "Users", ImageName = "dreamstimemedium_21682334.JPG", Style = new MobileStyle { BasedOn = "Tile:Horizontal" } }, MobileObjectViewType.View);
            gMain.Children.Add(gUser);
            var gRole = await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemNavigationPath { PathName = "Roles", ImageName = "dreamstimemedium_50831600.JPG", Style = new MobileStyle { BasedOn = "Tile:Horizontal" } }, MobileObjectViewType.View);
            gRole.SetColumn(1);
            gMain.Children.Add(gRole);
            var bLogOn = await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "ShowLogOnView", tidDisplayName = "Button.ShowLogOnView" }, MobileObjectViewType.View);
            // The second row is added before bLogOn is placed in row 1.
            gMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bLogOn.SetRow(1);
            gMain.Children.Add(bLogOn);
            var bReLogOn = await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "ShowReLogOnView", tidDisplayName = "Button.ShowReLogOnView" }, MobileObjectViewType.View);
            bReLogOn.SetColumn(1);
            bReLogOn.SetRow(1);
            gMain.Children.Add(bReLogOn);
            var pWelcomeConfig = new StackLayout { Orientation = StackOrientation.Vertical };
            var cbIsWelcomeVisible = AppendBooleanEditor(pWelcomeConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.IsWelcomeVisible), "IsWelcomeVisible", designTime: false);
            RegisterViewDefinitionTreeNode(pWelcomeConfig);
            var panelWelcomeConfig = new StackLayout { Orientation = StackOrientation.Vertical };
            // The welcome options are indented under their checkbox. Their enabled state follows
            // that checkbox through the subscription further down.
            pWelcomeConfig.Children.Add(CreateViewIndent(panelWelcomeConfig));
            panelWelcomeConfig.Children.Add(await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "ShowWelcomeView", tidDisplayName = "Button.ShowWelcomeView" }, MobileObjectViewType.View));
            var pPasswordRecoveryConfig = new StackLayout { Orientation = StackOrientation.Vertical };
            var cbIsPasswordRecoveryAllowed = AppendBooleanEditor(pPasswordRecoveryConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.IsPasswordRecoveryAllowed), "IsPasswordRecoveryAllowed", designTime: false);
            RegisterViewDefinitionTreeNode(pPasswordRecoveryConfig);
            var panelPasswordRecoveryConfig = new StackLayout { Orientation = StackOrientation.Vertical };
            pPasswordRecoveryConfig.Children.Add(CreateViewIndent(panelPasswordRecoveryConfig));
            panelPasswordRecoveryConfig.Children.Add(await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "ShowPasswordRecoveryView", tidDisplayName = "Button.ShowIsPasswordRecoveryAllowedView" }, MobileObjectViewType.View));
            // The password recovery message texts sit in the panel that is disabled while recovery
            // is not allowed.
            AppendTidEditor(panelPasswordRecoveryConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidPasswordRecoveryMessageSubject), "!Message.Subject", null);
            AppendTidEditor(panelPasswordRecoveryConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidPasswordRecoveryMessageBody), "!Message.Body(app,user,password)", null);
            AppendTidEditor(panelPasswordRecoveryConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidPasswordRecoveryConfirmation), "!Confirmation", null);
            var pIsRegistrationAllowed = new StackLayout { Orientation = StackOrientation.Vertical };
            var gDynamicUsers = new StackLayout { Orientation = StackOrientation.Vertical };
            // The initial state comes from whether a user template is set, not from
            // LogOnConfiguration.User.
            var cbDynamicUsers = new CheckBox { Text = MobileHost.Translator["DynamicUsers"], IsChecked = app.UserTemplate != null };
            RegisterEditor(cbDynamicUsers);
            RegisterViewDefinitionTreeNode(cbDynamicUsers);
            var indentDynamicUsers = CreateViewIndent(gDynamicUsers);
            RegisterViewDefinitionTreeNode(indentDynamicUsers);
            // Two handlers subscribe to the same state stream. This one runs on every change and
            // always drops the user template link first, so checking the box again does not stack
            // a second link. On a true state it relinks the user object and makes sure a
            // UserConfiguration exists.
            cbDynamicUsers.WhenStateChanged.Subscribe((v) =>
            {
                // Any value that is not exactly true counts as unchecked here.
                bool state = v == true;
                app.RemoveUserTemplateLink();
                if (state)
                {
                    app.LinkUserObject();
                    // An existing user mapping is kept when the box is checked again. A new one is
                    // created only when none is set.
                    if (app.LogOnConfiguration.User == null)
                        app.LogOnConfiguration.User = new UserConfiguration();
                }
                indentDynamicUsers.IsEnabled = state;
                // The content view is refreshed only once the designed application is initialized.
                // Before that, the initial state is applied without triggering a refresh.
                if (DesignedApplication != null && DesignedApplication.IsInitialized)
                    UpdateContentViewLazily(MobileHost.Translator["DynamicUsers"], state ? "v" : "x");
            });
            // This second handler clears the user mapping and the data tree selection only on an
            // explicit false. The first handler never clears LogOnConfiguration.User, so the two
            // together define the uncheck behaviour.
            cbDynamicUsers.WhenStateChanged.Subscribe((v) =>
            {
                bool state = v == false;
                if (state)
                {
                    app.LogOnConfiguration.User = null;
                    // The selection is cleared along with the user mapping, so the data tree does
                    // not keep showing the removed configuration.
                    DataTreeContainerView.SelectedObject = null;
                }
            });
            gDynamicUsers.Children.Add(new SmartGrid
            {
                Content = await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "UserTemplate", tidDisplayName = "Button.UserTemplate" }, MobileObjectViewType.View)
            });
            // The registration checkbox lives inside gDynamicUsers. It is disabled together with
            // the whole dynamic-users indent when dynamic users are off.
            var cbIsRegistrationAllowed = AppendBooleanEditor(pIsRegistrationAllowed, app.LogOnConfiguration, nameof(app.LogOnConfiguration.IsRegistrationAllowed), "IsRegistrationAllowed", designTime: false);
            gDynamicUsers.Children.Add(pIsRegistrationAllowed);
            var panelRegistrationConfig = new StackLayout { Orientation = StackOrientation.Vertical };
            AppendBooleanEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.AutoLogonAfterRegistration), "AutoLogonAfterRegistration", designTime: false);
            AppendBooleanEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.UserMustChangePasswordAfterRegistration), "UserMustChangePasswordAfterRegistration", designTime: false);
            AppendBooleanEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.EmailMustBeUniqueAtRegistration), "EmailMustBeUniqueAtRegistration", designTime: false);
            panelRegistrationConfig.Children.Add(await Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = "ShowRegistrationView", tidDisplayName = "Button.ShowIsRegistrationAllowedView" }, MobileObjectViewType.View));
            AppendTidEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidRegistrationMessageSubject), "!Message.Subject", null);
            AppendTidEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidRegistrationMessageBody), "!Message.Body(app,user,password)", null);
            AppendTidEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidRegistrationConfirmation), "!Confirmation", null);
            // No translation key is passed here. The fallback text is the generic message template
            // filled with the translated error text.
            AppendTidEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidErrorUserExists), null, MobileHost.Translator["Message{tid}", new object[] { MobileHost.Translator["!Error.User.Exists"] }]);
            AppendTidEditor(panelRegistrationConfig, app.LogOnConfiguration, nameof(app.LogOnConfiguration.tidErrorEmailExists), null, MobileHost.Translator["Message{tid}", new object[] { MobileHost.Translator["!Error.Email.Exists"] }]);
            gDynamicUsers.Children.Add(CreateViewIndent(panelRegistrationConfig));
            // The predicate limits which view this tree node maps to: only gDynamicUsers.
            RegisterViewDefinitionTreeNode(pIsRegistrationAllowed, view => view == gDynamicUsers);
            // Each sub-panel's enabled state mirrors its checkbox. Only an exact true enables it.
            cbIsRegistrationAllowed.WhenStateChanged.Subscribe(v =>
            {
                bool state = v == true;
                panelRegistrationConfig.IsEnabled = state;
            }).Stick(gMain);
            cbIsPasswordRecoveryAllowed.WhenStateChanged.Subscribe(v =>
            {
                bool state = v == true;
                panelPasswordRecoveryConfig.IsEnabled = state;
            }).Stick(gMain);
            cbIsWelcomeVisible.WhenStateChanged.Subscribe(v =>
            {
                bool state = v == true;
                panelWelcomeConfig.IsEnabled = state;
            }).Stick(gMain);
            var tiGeneral = new TabItem { Header = MobileHost.Translator["Tab.General"], Content = () => gMain };
            tc.Items.Add(tiGeneral);
            tc.Items.Add(tiUser);
            tc.Items.Add(tiUserRole);
            tc.Items.Add(tiRole);
            // The global permissions tab is added only when the app has a Navigation object.
            // gPermissions is read when the tab content is requested, not here.
            var objNav = app.GetObject(MobileSystemObjectName.Navigation, false);
            if (objNav != null)
            {
                // The lambda captures the field rather than its current value.
                var tiGPermissions = new TabItem { Header = MobileHost.Translator["Tab.GlobalPermissions"], Content = () => gPermissions };
                tc.Items.Add(tiGPermissions);
            }
            return tc;
        }       
#endif

#if OTHER_VERSION // another version of the user binding: GetProperties(action, ...) and BuildConfigurationWithQuery exist nowhere in this tree
        private View BuildUserConfigurationView(MobileApplication app)
        {
            return BuildConfigurationWithQuery(
                app,
                () => app.LogOnConfiguration.User,
                (c) => app.LogOnConfiguration.User = c,
                (sp) =>
                {
                    var config = app.LogOnConfiguration.User;
                    // The available property lists all come from the object named by the user
                    // query, and obj may be null when no such object exists.
                    string objName = config.Query.ObjectName;
                    var obj = app.GetObject(objName, false);
                    // An empty type array is passed for the Id picker, unlike the other lists,
                    // which name explicit types.
                    var propertiesMemberOf = GetProperties(MobileObjectActionName.Read, false, () => Array.Empty<MobileObjectType>(), _ => false, obj);
                    var propertiesText = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.Text }, _ => false, obj);
                    var propertiesHash2Check = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.Text, MobileObjectType.Id }, _ => false, obj);
                    var propertiesName2Check = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.Text, MobileObjectType.Alias, MobileObjectType.Number }, _ => false, obj);
                    var propertiesTimeCode = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.DateTime }, _ => false, obj);
                    AppendPickerEditor(sp, config, nameof(config.Id), propertiesMemberOf, path: "Obj.User.Id", designTime: false, required: true);
                    // Name and PasswordHash are the only user pickers marked designTime: true. The
                    // others here use false.
                    AppendPickerEditor(sp, config, nameof(config.Name), propertiesName2Check, path: "Obj.User.Name", designTime: true, required: true);
                    AppendParameterEditor(sp, config.FullName, objName, "Obj.User.FullName", types: new[] { MobileObjectType.Text });
                    AppendParameterEditor(sp, config.ExternalName, objName, "Obj.User.ExternalName", types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                    AppendParameterEditor(sp, config.Email, objName, nameof(config.Email), types: new[] { MobileObjectType.Text });
                    AppendPickerEditor(sp, config, nameof(config.PasswordHash), propertiesHash2Check, path: "Obj.User.PasswordHash", designTime: true, required: true);
                    AppendPickerEditor(sp, config, nameof(config.RecoveryPassword), propertiesText, path: "Obj.User.RecoveryPassword", designTime: false, required: true);
                    AppendPickerEditor(sp, config, nameof(config.RecoveryPasswordExpirationTime), propertiesTimeCode, path: "Obj.User.RecoveryPasswordExpirationTime", designTime: false, required: true);
                    AppendParameterEditor(sp, config.IsEnabled, objName, "Obj.User.IsEnabled", types: new[] { MobileObjectType.Boolean });
                    AppendParameterEditor(sp, config.ExpirationTime, objName, "Obj.User.ExpirationTime", types: new[] { MobileObjectType.DateTime, MobileObjectType.Date });
                    AppendParameterEditor(sp, config.LockMessage, objName, "Obj.User.LockMessage", types: new[] { MobileObjectType.Text });
                    AppendHeader(sp, MobileHost.Translator["Obj.User.RegisteringAction"]);
                    // Every user action editor shares the same path under LogOnConfiguration/User
                    // and differs only by the action property name.
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.RegisteringAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Obj.User.RegisteredAction"]);
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.RegisteredAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Obj.User.PasswordRecoveringAction"]);
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.PasswordRecoveringAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Obj.User.PasswordRecoveredAction"]);
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.PasswordRecoveredAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Obj.User.PasswordChangingAction"]);
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.PasswordChangingAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Obj.User.PasswordChangedAction"]);
                    AppendActionEditor(sp, $"/{nameof(app.LogOnConfiguration)}/User", objName, nameof(config.PasswordChangedAction), XamlDesigner: false);
                    AppendHeader(sp, MobileHost.Translator["Nfz.eWUS"]);
                    var sub7 = new StackLayout();
                    sp.Children.Add(CreateViewIndent(sub7));
                    // Parameter editors in these sub-sections go into indented child layouts, so
                    // they appear nested under the header added just before them.
                    AppendParameterEditor(sub7, config.NfzEwuśIsProduction, objName, "IsProduction", types: new[] { MobileObjectType.Boolean });
                    AppendParameterEditor(sub7, config.NfzEwuśDomain, objName, "Nfz.eWUS.Domain", types: new[] { MobileObjectType.Text });
                    AppendParameterEditor(sub7, config.NfzEwuśType, objName, "Nfz.eWUS.Type", types: new[] { MobileObjectType.Text });
                    AppendParameterEditor(sub7, config.NfzEwuśId, objName, "Nfz.eWUS.Id", types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                    AppendParameterEditor(sub7, config.NfzEwuśLogin, objName, "Nfz.eWUS.Login", types: new[] { MobileObjectType.Text });
                    AppendParameterEditor(sub7, config.NfzEwuśPassword, objName, "Nfz.eWUS.Password", types: new[] { MobileObjectType.Text });
                    AppendHeader(sp, MobileHost.Translator["eZdrowie.RPWDL"]);
                    var sub8 = new StackLayout();
                    sp.Children.Add(CreateViewIndent(sub8));
                    AppendParameterEditor(sub8, config.EzdrowieRpwdlIsProduction, objName, "IsProduction", types: new[] { MobileObjectType.Boolean });
                    AppendHeader(sp, MobileHost.Translator["eZdrowie.P1"]);
                    var sub1 = new StackLayout();
                    sp.Children.Add(CreateViewIndent(sub1));
                    // The certificate property list is built once and reused for the ZUS
                    // certificate picker further down.
                    var cfp = UserConfiguration.GetCezCertificatePropertyNames(obj, DesignedApplication);
                    AppendPickerEditor(sub1, config, nameof(config.CezCertificateTls), cfp, path: "Cez.Certificate.TLS", designTime: false, required: true);
                    AppendPickerEditor(sub1, config, nameof(config.CezCertificateWss), cfp, path: "Cez.Certificate.WSS", designTime: false, required: true);
                    AppendParameterEditor(sub1, config.CezFunction, objName, "CezRecepta.Pracownik.Function", types: new[] { MobileObjectType.Text });
                    AppendParameterEditor(sub1, config.CezNumerPrawaWykonywaniaZawodu, objName, "NumerPrawaWykonywaniaZawodu", types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                    AppendParameterEditor(sub1, config.PESEL, objName, nameof(config.PESEL), types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                    var pp = UserConfiguration.GetCezPlacePropertyNames(obj);
                    AppendPickerEditor(sub1, config, nameof(config.CezPlace), pp, path: "Cez.Place", designTime: false, required: true);
                    AppendHeader(sp, MobileHost.Translator["Document.Gateway.ZusZla"]);
                    var sub2 = new StackLayout();
                    sp.Children.Add(CreateViewIndent(sub2));
                    // The path is the plain "Certificate" key here, while the eZdrowie pickers use
                    // the Cez.Certificate keys.
                    AppendPickerEditor(sub2, config, nameof(config.ZusCertificate), cfp, path: "Certificate", designTime: false, required: true);
                    AppendParameterEditor(sub2, config.ZusNumerPrawaWykonywaniaZawodu, objName, "NumerPrawaWykonywaniaZawodu", types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                    AppendHeader(sp, MobileHost.Translator["MultiTenant"]);
                    var sub3 = new StackLayout();
                    sp.Children.Add(CreateViewIndent(sub3));
                    AppendParameterEditor(sub3, config.MultiTenantId, objName, "MultiTenant.Context", types: new[] { MobileObjectType.Alias, MobileObjectType.Text, MobileObjectType.Number });
                },
                () =>
                {
                    var config = app.LogOnConfiguration.User;
                    var dico = config?.PropertyBinding;
                    if (config != null && dico != null)
                    {
                        // This runs before the config is nulled because it reads PropertyBinding
                        // from it. Properties on the user binding object whose names are keys of
                        // that dictionary are removed, then the binding is dropped. For example,
                        // bindings "A" and "B" remove the properties named A and B and nothing
                        // else. It does nothing when there is no config, no binding, or no
                        // UserBinding object.
                        app.GetObject(MobileSystemObjectName.UserBinding, false)?.Properties.RemoveAll(p => dico.ContainsKey(p.Name));
                        config.PropertyBinding = null;
                    }
                });
        }
#endif

#if OTHER_VERSION // another version of the user-role binding, built on BuildConfigurationWithQuery; AppendUserRoleConfiguration (ViewDesigner.RoleBindings) is this version's
        private View BuildUserRoleConfigurationView(MobileApplication app)
        {
            return BuildConfigurationWithQuery(
                app,
                () => app.LogOnConfiguration.UserRole,
                (c) => app.LogOnConfiguration.UserRole = c,
                (sp) =>
                {
                    var config = app.LogOnConfiguration.UserRole;
                    // The user-role tab edits only the query's object name and is validated with
                    // the Identification.Error message.
                    AppendParameterEditor(sp, config.Query.ObjectName, "Obj.Name", tidMustBeValid: "Identification.Error");
                });
        }
#endif

#if OTHER_VERSION // another version of the role binding: RoleConfiguration.Id/IsAdmin and GetProperties(action, ...) exist nowhere here; AppendRoleConfiguration (ViewDesigner.RoleBindings) is this version's
        private View BuildRoleConfigurationView(MobileApplication app)
        {
            return BuildConfigurationWithQuery(
                app,
                () => app.LogOnConfiguration.Role,
                (c) => app.LogOnConfiguration.Role = c,
                (sp) =>
                {
                    var config = app.LogOnConfiguration.Role;
                    string objName = config.Query.ObjectName;
                    var obj = app.GetObject(objName, false);
                    // The role Id and Name pickers are given Bool and File types, and Name also
                    // allows Alias.
                    var propertiesIdMemberOf = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.Boolean, MobileObjectType.File }, _ => false, obj);
                    var propertiesNameText = GetProperties(MobileObjectActionName.Read, false, () => new[] { MobileObjectType.Boolean, MobileObjectType.File, MobileObjectType.Alias }, _ => false, obj);
                    AppendPickerEditor(sp, config, nameof(config.Id), propertiesIdMemberOf, path: "Obj.Role.Id", designTime: false, required: true);
                    AppendPickerEditor(sp, config, nameof(config.Name), propertiesNameText, path: "Obj.Role.Name", designTime: true, required: true);
                    // The label key is built from the bound property's name, so renaming that
                    // property changes the translation key that is looked up.
                    AppendParameterEditor(sp, config.IsAdmin, objName, $"Obj.Role.{config.IsAdmin.Property.Name}", tidIndirectQuestion: true, types: new[] { MobileObjectType.Boolean });
                },
                null);
        }
#endif

#if OTHER_VERSION // another version of the configuration panel: it reports to the designer's tool windows and view-definition tree (UpdateToolWindows, RegisterViewDefinitionTreeNodes) and styles its buttons through ButtonStyle, Button.ImageIsPrivate and GetLabelStyle(FontStyles), none of which this tree has; AppendConfigurationRow (ViewDesigner.RoleBindings) is this version's
        /// <summary>
        /// Shows an Add button while the config is null. Otherwise it shows a header with refresh
        /// and delete buttons followed by the editors that fillView adds. Every action rebuilds the
        /// whole content through recreate_fillView.
        /// </summary>
        private View BuildConfigurationWithQuery<T>(MobileApplication app, Func<T> getConfig, Action<T> setConfig, Action<StackLayout> fillView, Action actionBeforeDelete = null) where T : IConfigurationWithQuery, new()
        {
            var vContent = new SmartGrid();
            void recreate_fillView()
            {
                // Order matters. actionBeforeDelete must see the config before it is cleared, then
                // the view is emptied and rebuilt, which shows the Add button again.
                Action delete = () =>
                {
                    actionBeforeDelete?.Invoke();
                    // default(T) is what marks the configuration as absent for the getConfig null
                    // check below.
                    setConfig(default(T));
                    vContent.Clear();
                    recreate_fillView();
                };
                var config = getConfig();
                if (config == null)
                {
                    var bAdd = new Button { Text = MobileHost.Translator["Add"] };
                    RegisterEditor(bAdd);
                    vContent.Content = bAdd;
                    bAdd.Clicked += (sender, ea) =>
                    {
                        // This is read before Clear so it reflects the content as it was when the
                        // button was clicked.
                        bool needToHighlightUpdatedExpanders = vContent.Children.Count > 0;
                        // A fresh T replaces the null config. The rebuild then takes the filled-in
                        // branch.
                        setConfig(new T());
                        vContent.Clear();
                        recreate_fillView();
                        UpdateToolWindows(needToHighlightUpdatedExpanders);
                    };
                    return;
                }
                var sp = new StackLayout();
                string headerText = null;
                // Only the three known configuration types get a header key. Any other T leaves
                // headerText null.
                if (typeof(T) == typeof(UserConfiguration))
                    headerText = "Tab.UserConfiguration";
                else if (typeof(T) == typeof(UserRoleConfiguration))
                    headerText = "Tab.UserRoleConfiguration";
                else if (typeof(T) == typeof(RoleConfiguration))
                    headerText = "Tab.RoleConfiguration";
                var gControlPanel = new StackLayout { Orientation = StackOrientation.Horizontal };
                var lHeader = new Label { Text = MobileHost.Translator[headerText], Style = GetLabelStyle(FontStyles.SemiBold, null) };
                gControlPanel.Children.Add(new SmartGrid { Content = lHeader });
                var bRefresh = new Button { Image = ButtonStyle.GetRefreshImage(), ImageIsPrivate = true, BorderWidth = 0 };
                RegisterEditor(bRefresh);
                gControlPanel.Children.Add(new SmartGrid { Content = bRefresh });
                bRefresh.Clicked += (sender, ea) =>
                {
                    bool needToHighlightUpdatedExpanders = vContent.Children.Count > 0;
                    // Reassigns the same instance captured when this view was built, then
                    // rebuilds. The editors are re-created from its current values without
                    // replacing the object.
                    setConfig(config);
                    vContent.Clear();
                    recreate_fillView();
                    UpdateToolWindows(needToHighlightUpdatedExpanders);
                };
                var bDelete = new Button { Image = ButtonStyle.GetDeleteImage(), ImageIsPrivate = true, BorderWidth = 0 };
                RegisterEditor(bDelete);
                gControlPanel.Children.Add(new SmartGrid { Content = bDelete });
                bDelete.Clicked += (sender, ea) =>
                {
                    delete();
                    UpdateToolWindows();
                };
                sp.Children.Add(gControlPanel);
                fillView(sp);
                // Editors are registered only after fillView has added them. Nested layouts are
                // walked recursively, while plain views are registered as single nodes.
                foreach (var v in sp.Children)
                {
                    if (v is Layout layout)
                        RegisterViewDefinitionTreeNodes(layout);
                    else
                        RegisterViewDefinitionTreeNode(v);
                }
                vContent.Content = sp;
            }
            // The first build. Later builds happen only from the Add, refresh and delete handlers.
            recreate_fillView();
            return vContent;
        }
#endif

        /// <summary>
        /// The designed application's "Authentication" view: on the first tab the log-on,
        /// password-recovery and registration options with their messages and the buttons that
        /// preview those views; then the bindings of users, of users' roles and of roles to
        /// objects of the application (each built by AppendConfigurationRow).
        /// </summary>
        private async Task<View> BuildContentAuthenticationAsync(MobileApplication app, DataItem di)
        {
            var lc = app.LogOnConfiguration;
            var tc = new TabControl(MobileHost, new Client.Views.Common.LayoutSettings.ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, false, ItemLocation.Top, MobileStyleText.TextAlignmentEnum.Left);
            var sp = new StackLayout { Orientation = StackOrientation.Vertical };
            Task<View> button(string menuName, string tid) => Client.Views.DynamicView.Section.BuildItemViewAsync(di, new ViewItemButton { MenuName = menuName, tidDisplayName = tid }, MobileObjectViewType.View);
            sp.Children.Add(await button("ShowLogOnView", "Button.ShowLogOnView"));
            sp.Children.Add(await button("ShowReLogOnView", "Button.ShowReLogOnView"));
            // Each group's settings sit indented under its switch and are enabled while it is on.
            async Task<StackLayout> group(string propertyName, string menuName, string tidButton)
            {
                var panel = new StackLayout { Orientation = StackOrientation.Vertical };
                var cb = AppendBooleanEditor(sp, lc, propertyName, propertyName, designTime: false);
                sp.Children.Add(CreateViewIndent(panel));
                panel.Children.Add(await button(menuName, tidButton));
                panel.IsEnabled = cb.IsChecked == true;
                cb.WhenStateChanged.Subscribe(v => panel.IsEnabled = v == true).Stick(panel);
                return panel;
            }
            await group(nameof(lc.IsWelcomeVisible), "ShowWelcomeView", "Button.ShowWelcomeView");
            var pRecovery = await group(nameof(lc.IsPasswordRecoveryAllowed), "ShowPasswordRecoveryView", "Button.ShowIsPasswordRecoveryAllowedView");
            AppendTidEditor(pRecovery, lc, nameof(lc.tidPasswordRecoveryMessageSubject), "!Message.Subject", null);
            AppendTidEditor(pRecovery, lc, nameof(lc.tidPasswordRecoveryMessageBody), "!Message.Body(app,user,password)", null);
            AppendTidEditor(pRecovery, lc, nameof(lc.tidPasswordRecoveryConfirmation), "!Confirmation", null);
            sp.Children.Add(await button("UserTemplate", "Button.UserTemplate"));
            var pRegistration = await group(nameof(lc.IsRegistrationAllowed), "ShowRegistrationView", "Button.ShowIsRegistrationAllowedView");
            AppendBooleanEditor(pRegistration, lc, nameof(lc.AutoLogonAfterRegistration), nameof(lc.AutoLogonAfterRegistration), designTime: false);
            AppendBooleanEditor(pRegistration, lc, nameof(lc.UserMustChangePasswordAfterRegistration), nameof(lc.UserMustChangePasswordAfterRegistration), designTime: false);
            AppendBooleanEditor(pRegistration, lc, nameof(lc.EmailMustBeUniqueAtRegistration), nameof(lc.EmailMustBeUniqueAtRegistration), designTime: false);
            AppendTidEditor(pRegistration, lc, nameof(lc.tidRegistrationMessageSubject), "!Message.Subject", null);
            AppendTidEditor(pRegistration, lc, nameof(lc.tidRegistrationMessageBody), "!Message.Body(app,user,password)", null);
            AppendTidEditor(pRegistration, lc, nameof(lc.tidRegistrationConfirmation), "!Confirmation", null);
            AppendTidEditor(pRegistration, lc, nameof(lc.tidErrorUserExists), null, MobileHost.Translator["Message{tid}", new object[] { MobileHost.Translator["!Error.User.Exists"] }]);
            AppendTidEditor(pRegistration, lc, nameof(lc.tidErrorEmailExists), null, MobileHost.Translator["Message{tid}", new object[] { MobileHost.Translator["!Error.Email.Exists"] }]);

            var gUser = new SmartGrid();
            AppendConfigurationRow(gUser, () => lc.User, c => lc.User = c, s =>
            {
                var config = lc.User;
                var objName = config.Query.ObjectName;
                var names = app.GetObject(objName, false)?.Properties.Select(p => p.Name).ToList() ?? new List<string>();
                AppendPickerEditor(s, config, nameof(config.Id), names, path: "Obj.User.Id", required: true);
                AppendPickerEditor(s, config, nameof(config.Name), names, path: "Obj.User.Name", required: true);
                AppendPickerEditor(s, config, nameof(config.PasswordHash), names, path: "Obj.User.PasswordHash", required: true);
                AppendParameterEditor(s, config.FullName, objName, "Obj.User.FullName", new[] { MobileObjectType.Text });
                AppendParameterEditor(s, config.Email, objName, nameof(config.Email), new[] { MobileObjectType.Text });
                AppendParameterEditor(s, config.IsEnabled, objName, "Obj.User.IsEnabled", new[] { MobileObjectType.Boolean });
                AppendParameterEditor(s, config.Roles, objName, "Obj.User.Roles", new[] { MobileObjectType.Text });
            });
            var gUserRole = new SmartGrid();
            AppendUserRoleConfiguration(gUserRole);
            var gRole = new SmartGrid();
            AppendRoleConfiguration(gRole);
            tc.Items.Add(new TabItem { Header = MobileHost.Translator["Tab.General"], Content = () => sp });
            tc.Items.Add(new TabItem { Header = MobileHost.Translator["Tab.UserConfiguration"], Content = () => gUser });
            tc.Items.Add(new TabItem { Header = MobileHost.Translator["Tab.UserRoleConfiguration"], Content = () => gUserRole });
            tc.Items.Add(new TabItem { Header = MobileHost.Translator["Tab.RoleConfiguration"], Content = () => gRole });
            return tc;
        }

        internal DesignerSettingsViewFragment GetDesignerSettingsViewFragment()
        {
            return new DesignerSettingsViewFragment(this);
        }

    }
}
