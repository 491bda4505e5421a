/*
 * Implements a user-interface activity that turns its evaluated bindings into one navigation step
 * on the mobile host: opening a URL, listing objects, logging on, running an application, going
 * home or back, or showing or editing a data item. OnExecuteAsync evaluates the bindings and picks
 * a branch from the single path part and from whether the source is null or a DataItem. The static
 * Run and Home helpers choose between two routes. On Windows they hand an app-studio URI to the
 * operating system. Otherwise they navigate inside the host with a built query string. Run also
 * backs the online entry of the menu built for the Run path.
 */
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.UserInterface)]
    public class Navigate : Activity
    {
        /// <summary>
        /// Prefix passed to GetQueryParametersAsync when the Children branch collects the extra
        /// parameters that go with the child list.
        /// </summary>
        public const string ParameterPrefix = "$";

        /// <summary>
        /// Adds each binding name that OnExecuteAsync reads to those of the base class.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding("Source"),
                new ActivityBinding("Path"),
                new ActivityBinding("ViewName"),
                new ActivityBinding("Controller"),
                new ActivityBinding("QueryString"),
                new ActivityBinding("Url"),
                new ActivityBinding("IsForcePreviewExpanded"),
                new ActivityBinding("NavigationLocation"),
                new ActivityBinding("ItemViewName")
            });
        }

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            // Check if navigating to url
            string url = await ExecuteAsync("Url", context).ConfigureAwait(false) as string;
            // A Url binding wins over everything else. When it yields a string, the URI is opened
            // and no source, path or view binding is evaluated. A value that is not a string
            // counts as absent.
            if (url != null)
            {
                // The Uri constructor throws on a malformed string, so a bad Url fails the
                // activity instead of falling through to path navigation.
                context.MobileHost.ApplicationService.UserExperience.OpenUri(new(url));
                return null;
            }

            object source = await GetObjectSourceAsync(context, "Source").ConfigureAwait(false);

            // Validate path
            string strPath = (await ExecuteAsync("Path", context).ConfigureAwait(false))?.ToString();
            // The path is parsed knowing whether a source exists, and must come down to exactly
            // one part that is not a count. For example, a two-part path throws here before any
            // navigation happens.
            ActivityPathProperty path = new(strPath, source == null);
            if (!path.IsValid || path.Parts.Count != 1 || path.IsCount)
            {
                throw new InvalidOperationException("Invalid Navigate.Path: " + strPath);
            }

            ActivityPathProperty.PathPart pp = path.Parts.First();

            // Both view names are evaluated up front and shared by the branches below, even those
            // that ignore them.
            string viewName = await ExecuteAsync("ViewName", context).ConfigureAwait(false) as string;
            string itemViewName = await ExecuteAsync("ItemViewName", context).ConfigureAwait(false) as string;

            // Navigate from null
            if (source == null)
            {
                switch (pp.Type)
                {
                    case ActivityPathProperty.PartType.Object:
                        // Lists the named object with no parent item and no parameters. A second
                        // name in the path part takes precedence over the ViewName binding.
                        context.MobileHost.Task.NavigateToList(pp.Name, null, null, pp.Name2 ?? viewName, false, null, itemViewName);
                        break;

                    case ActivityPathProperty.PartType.LogOn:
                        string queryString = await ExecuteAsync("QueryString", context).ConfigureAwait(false) as string;
                        // An explicit QueryString binding is passed through whole. Otherwise the
                        // logon query is built from two values: the path name, defaulting to the
                        // current application id, and the Controller binding, defaulting to the
                        // host's controller address.
                        if (queryString != null)
                        {
                            QueryString queryString2 = QueryString.Create(queryString);
                            context.MobileHost.Task.NavigateToLogon(queryString2);
                        }
                        else
                        {
                            string controllerAddress = (await ExecuteAsync("Controller", context).ConfigureAwait(false) as string) ?? context.MobileHost.ApplicationService.ControllerAddress.ToString();
                            string appId = pp.Name ?? context.MobileHost.Application.Id.ToString();
                            QueryString queryString2 = QueryString.Create(null);
                            queryString2["LogOnApplicationId"] = appId;
                            queryString2["ControllerAddress"] = controllerAddress;
                            context.MobileHost.Task.NavigateToLogon(queryString2);
                        }
                        break;

                    case ActivityPathProperty.PartType.Run:
                        string controllerAddress2 = (await ExecuteAsync("Controller", context).ConfigureAwait(false) as string) ?? context.MobileHost.ApplicationService.ControllerAddress.ToString();
                        // The path name must be a GUID here, because Guid.Parse throws on anything
                        // else.
                        Guid appId2 = Guid.Parse(pp.Name);

                        SettingsContext settings = SettingsContext.Current;
                        // Settings are refreshed first so that applications stored since the last
                        // load can be matched.
                        settings.RefreshApplications();

                        // Matches stored applications by id and by controller address compared as
                        // text ignoring case. They are sorted by user name, so offline entries
                        // appear in that order.
                        List<ApplicationSettings> applications = settings.Applications
                            .Where(app => app.Id == appId2 && String.Equals(app.ControllerAddress.ToString(), controllerAddress2, StringComparison.OrdinalIgnoreCase))
                            .OrderBy(app => app.UserName)
                            .ToList();

                        if (applications.Count > 0)
                        {
                            // With local copies present, the user chooses. The first entry runs
                            // online, followed by one offline entry per stored application, so two
                            // stored users give a three-entry menu.
                            List<ActionItem> menu = new()
                            {
                                new ActionItem
                                {
                                    Text = context.MobileHost.Translator["!Online"],
                                    Command = DelegateCommand.CreateWeak(a => Navigate.Run(context.MobileHost, appId2, controllerAddress2))
                                }
                            };

                            foreach (ApplicationSettings appOfflineLocal in applications)
                            {
                                // The foreach variable is fresh on each pass, so each command's
                                // lambda opens its own stored application.
                                menu.Add(new ActionItem
                                {
                                    Text = context.MobileHost.Translator["!Offline"] + " - " + appOfflineLocal.UserName,
                                    Command = DelegateCommand.CreateWeak(a => Navigate.Home(context.MobileHost, appOfflineLocal, true))
                                });
                            }

                            context.MobileHost.Task.ShowMenu(menu, true);
                        }
                        else
                        {
                            // With no stored copy, the application is run online directly.
                            Navigate.Run(context.MobileHost, appId2, controllerAddress2);
                        }
                        break;

                    case ActivityPathProperty.PartType.Home:
                        context.MobileHost.Task.NavigateToHome();
                        break;

                    case ActivityPathProperty.PartType.Back:
                        context.MobileHost.Task.NavigateBack();
                        break;
                }

                // Part types not handled in the switch fall through here with no navigation.
                return null;
            }

            // Navigate from DataItem
            DataItem di = source as DataItem;
            // A non-null source that is not a DataItem does nothing and returns null.
            if (di != null)
            {
                switch (pp.Type)
                {
                    case ActivityPathProperty.PartType.View:
                        context.MobileHost.Task.NavigateToDataItem(di, viewName);
                        break;

                    case ActivityPathProperty.PartType.Edit:
                        // Editing is started only when not already in progress, and it is awaited
                        // before the item view opens.
                        if (!di.IsEditing)
                        {
                            await di.BeginEditAsync().ConfigureAwait(false);
                        }
                        context.MobileHost.Task.NavigateToDataItem(di, viewName);
                        break;

                    case ActivityPathProperty.PartType.Children:
                        // A null IsForcePreviewExpanded value counts as false.
                        bool isForcePreviewExpanded = (bool)(await ExecuteAsync("IsForcePreviewExpanded", context).ConfigureAwait(false) ?? false);
                        string navigationLocation = await ExecuteAsync("NavigationLocation", context).ConfigureAwait(false) as string;
                        Dictionary<string, string> collectionParameters = await GetQueryParametersAsync(context, ParameterPrefix).ConfigureAwait(false);
                        // Lists the child collection named by the path, with the item as parent
                        // and the $-prefixed parameters attached.
                        context.MobileHost.Task.NavigateToList(pp.Name, di, collectionParameters, viewName, isForcePreviewExpanded, navigationLocation, itemViewName);
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// On Windows, the app-studio URI carries the application id in hyphenated D format and the
        /// escaped controller address. Elsewhere, the host navigates to logon with the same two
        /// values and also adds a ClearNavigationStack entry.
        /// </summary>
        private static void Run(MobileHost mh, Guid appId, string controllerAddress)
        {
            if (MobileHost.Configuration.Platform == MobilePlatform.Windows)
            {
                Uri runUri = new("evdanex-app-studio://run/?appId=" + Uri.EscapeDataString(appId.ToString("D")) + "&controller=" + Uri.EscapeDataString(controllerAddress));
                mh.ApplicationService.UserExperience.OpenUri(runUri);
                return;
            }

            QueryString queryString = QueryString.Create(null).SetValue("LogOnApplicationId", appId.ToString("D"));
            queryString.SetValue("ClearNavigationStack", "");
            queryString.SetValue(QueryStringExtensions.ApplicationServiceControllerAddress, controllerAddress);
            mh.Task.NavigateToLogon(queryString);
        }

        /// <summary>
        /// Uses the app-studio URI only when four conditions hold: the caller asks for it, the id
        /// is set, the platform is Windows and the Profiler option is not "true". In every other
        /// case, including a profiling run, it navigates home inside this host with the app's
        /// controller, id and user name.
        /// </summary>
        public static void Home(MobileHost mh, ApplicationSettings app, bool isAppStudio)
        {
            if (isAppStudio && app.Id != Guid.Empty && MobileHost.Configuration.Platform == MobilePlatform.Windows)
            {
                if (MobileHost.Configuration.Options["Profiler"] != "true")
                {
                    // Each value is escaped on its own, so a user name containing spaces or an
                    // ampersand stays inside its own parameter.
                    Uri runUri = new("evdanex-app-studio://home/?appId=" + Uri.EscapeDataString(app.Id.ToString("D")) + "&controller=" + Uri.EscapeDataString(app.ControllerAddress.ToString()) + "&username=" + Uri.EscapeDataString(app.UserName));
                    mh.ApplicationService.UserExperience.OpenUri(runUri);
                    return;
                }
            }

            QueryString queryString = QueryString.Create(null).SetApplicationService(app.ControllerAddress, app.Id, app.UserName);
            mh.Task.NavigateToHome(queryString);
        }
    }
}
