/*
 * Prepares the client application and routes data item commands to navigation. The constructor
 * copies the static Default* values into the application name and version, applies a forced
 * controller address to the system settings, and runs Initialize once per process. Initialize sets
 * up the binary serializer and the settings store, then subscribes the two CommandFactory
 * handlers. Both handlers run their work through SmartDispatcher.RunAsync. IsAppStudio stays false
 * until CalcIsAppStudio runs, so that call has to come before the constructor for the
 * constructor's App Studio branch to be taken.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Extensions.Counters;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Data;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Threading;
using NLog;
using BinarySerializer = Evdanex.AppStudio.Runtime.Serialization.BinarySerializer;
using ServiceClient = Evdanex.AppStudio.Net.ServiceClient;

namespace Evdanex.AppStudio.Client {

    public class ApplicationManager {

        /// <summary>
        /// The Default* fields are read only when an ApplicationManager is constructed, so changes
        /// made after that have no effect on it.
        /// </summary>
        public static string DefaultLogOnAdapterId = "~";
        public static string DefaultLogOnWorkerAddress = "~";
        public static string DefaultPackageName = null;
        public static string DefaultApplicationName = "Evdanex App Studio";
        public static Version DefaultApplicationVersion = null;
        public static Uri DefaultForcedControllerAddress = null;
        public static Guid? DefaultForcedApplicationId = null;

        private static bool _initialized;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static string ApplicationName { get; private set; }
        public static Version ApplicationVersion { get; private set; }
        public static string DefaultCopyright { get; set; }
        public static bool IsAppStudio { get; private set; }

        private DateTime applicationStart;

        public static void CalcIsAppStudio() {
            // With no forced application id the process counts as App Studio itself; with one set,
            // it runs as that single application.
            IsAppStudio = !DefaultForcedApplicationId.HasValue;
        }

        public ApplicationManager() {
            var appName = DefaultApplicationName;
            var appVersion = DefaultApplicationVersion;
            var forcedControllerAddress = DefaultForcedControllerAddress;

            applicationStart = DateTime.UtcNow;
            MobileAction.DefaultMobileHostSide = MobileHostSide.Client;
            TimeCounter.MarkProfiler("ApplicationManager.ctor");
            // A null configured version falls back to ServiceClient.Version.
            if (appVersion == null) {
                appVersion = ServiceClient.Version;
            }
            ApplicationVersion = appVersion;
            // Initialize returns at once after its first run, but each later instance still
            // overwrites ApplicationName and ApplicationVersion.
            Initialize();
            ApplicationName = appName;
            if (forcedControllerAddress != null) {
                var system = SettingsContext.Current.System;
                // Settings are written and submitted only when the forced address differs from the
                // stored one, so an unchanged address causes no submit.
                if (system.DefaultControllerAddress != forcedControllerAddress) {
                    system.DefaultControllerAddress = forcedControllerAddress;
                    SettingsContext.Current.SubmitSystemChanges();
                }
            }
            if (IsAppStudio) {
                ApplicationService.StartupApplicationId = Guid.Empty;
            } else {
                // Outside App Studio the default log-on adapter id is replaced by an empty string.
                SystemSettings.DefaultLogOnAdapterId = "";
            }
        }

        private static void Initialize() {
            if (_initialized) {
                return;
            }
            _initialized = true;
            Log.Info("Initialize...");
            // The serializer is created and disposed at once so that its setup happens here,
            // before the "ready" log.
            using (new BinarySerializer()) { }
            Log.Info("BinarySerializer ready");
            // Reading Current, System and Applications makes the settings store load before
            // "Database ready" is logged.
            var context = SettingsContext.Current;
            var system = context.System;
            var applications = context.Applications;
            Log.Info("Database ready");
            // The _initialized guard ensures these handlers are subscribed only once, even when
            // several managers are constructed.
            CommandFactory.DataItemAction += CommandFactory_DataItemAction;
            CommandFactory.DataItemReferenceAction += CommandFactory_DataItemReferenceAction;
        }

        private static Task CommandFactory_DataItemReferenceAction(DataItemReference dir, string commandId, string commandParameter) {
            return SmartDispatcher.RunAsync(() => {
                // Only "View" is handled; it navigates only when the referenced object defines a
                // View-type view, and any other command id does nothing.
                switch (commandId) {
                    case "View":
                        var mh = dir.MobileHost;
                        var mo = mh.Application.GetObject(dir.Key.ObjectName);
                        var view = mo?.GetView(MobileObjectViewType.View);
                        if (view != null) {
                            mh.Task.NavigateToDataItem(dir);
                        }
                        break;
                }
            });
        }

        private static Task CommandFactory_DataItemAction(DataItem di, string commandId, string commandParameter) {
            return SmartDispatcher.RunAsync(async () => {
                var qs = QueryString.Create(commandParameter);
                var mh = di.MobileHost;
                // Items in a designed host are redirected to the designer of the service's host,
                // and the handler returns here whatever the command id was.
                if (mh is DesignedHost) {
                    var ems = mh.ApplicationService.MobileHost;
                    switch (commandId) {
                        case "NavigateTo":
                            CommonDesigner.NavigateToDesignedObject(ems, qs["Name"]);
                            break;
                        case "Navigate":
                            // "Navigate" resolves the named path from the item's object and opens
                            // the designer on the path's final object.
                            var nav = di.MobileObject.GetNavigationPath(qs["Name"]);
                            CommonDesigner.NavigateToDesignedObject(ems, nav.GetFinalObjectInfo().Name);
                            break;
                    }
                    return;
                }
                if (mh == null) {
                    return;
                }
                switch (commandId) {
                    case "View":
                        mh.Task.NavigateToDataItem(di);
                        return;
                }
                // "NavigateTo" opens the named list with no item, while "Navigate" passes this
                // item as the list's context; any other command id ends the handler.
                Action<QueryString, Dictionary<string, string>> doNavigate = null;
                switch (commandId) {
                    case "NavigateTo":
                        doNavigate = (pQs, pPars) => {
                            mh.Task.NavigateToList(pQs["Name"], null, pPars);
                        };
                        break;
                    case "Navigate":
                        doNavigate = (pQs, pars) => {
                            mh.Task.NavigateToList(pQs["Name"], di, pars);
                        };
                        break;
                }
                if (doNavigate == null) {
                    return;
                }
                var parameters = qs.GetDictionary("Parameters");
                // The list opens only when the parameters dialog returns true, and the dialog's
                // edited dictionary is passed to it.
                if (await mh.ApplicationService.ShowParametersDialogAsync(parameters)) {
                    doNavigate(qs, parameters);
                };
            });
        }
    }
}
