/*
 * Builds a MobileApplication step by step through ApplicationHubClient. Each step sends the
 * current application with a requested ApplicationDefinitionPart, under a 30-minute cancellation,
 * and replaces MobileApplication with what the hub returns. Step1 creates the application and data
 * source, Step2 stores the credentials that Steps 4 and 5 require and snapshots its result for
 * RevertToStep2Result, Step3 checks requirements, Step4 fetches objects and Step5 finalizes. Every
 * step wraps any exception with MobileException.CreateException and its step name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Net;

namespace Evdanex.AppStudio.Runtime
{
    public class ApplicationGenerator
    {
        static Logger log = LogManager.GetLogger(nameof(ApplicationGenerator));

        private readonly ApplicationHubClient _hub;
        private readonly TimeSpan _timeout;

        public string Language { get; private set; }
        public MobileApplication MobileApplication { get; private set; }

        public ApplicationGenerator(ApplicationHubClient hub, string language = null)
        {
            _hub = hub;
            Language = language;
            _timeout = TimeSpan.FromMinutes(30);

            AvailableObjects = new List<string>();
            SelectedObjects = new List<string>();
        }

        /// <summary>
        /// Set by Step1, possibly to null, and read by Steps 4 and 5 for its
        /// BuildApplicationSettings.
        /// </summary>
        private MobileApplication _originalApplication;
        /// <summary>
        /// Set only by Step2; Steps 4 and 5 throw without it.
        /// </summary>
        private DataItem _credentials;

        public async Task Step1_DataSources_Async(
            string customerName, string applicationName, string workerAddress, string adapterId,
            MobileApplication originalApplication)
        {
            try
            {
                _originalApplication = originalApplication;
                // The Id is taken from the original application when one is given, otherwise a new
                // Guid is used.
                MobileApplication = new MobileApplication(true)
                {
                    Id = _originalApplication?.Id ?? Guid.NewGuid(),
                    Name = applicationName,
                    DataSource = { WorkerAddress = workerAddress, AdapterId = adapterId }
                };
                log.Debug("ApplicationDefinitionPart.DataSources");
                using (var cts = new CancellationTokenSource(_timeout))
                {
                    MobileApplication = await _hub.GetApplicationDefinitionAsync(
                        ApplicationDefinitionPart.DataSources,
                        MobileApplication,
                        cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                throw MobileException.CreateException("Step1_DataSources", ex);
            }
        }

        public async Task<bool> Step2_SystemObjects_Async(DataItem credentials)
        {
            try
            {
                _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));

                log.Debug("Setting PersistentParameters");
                // Only non-null credential values are copied, as serialized values keyed by
                // parameter name; parameters that are null in the credentials keep whatever value
                // they already had.
                foreach (var parameterName in MobileApplication.DataSource.PersistentParameterNames)
                {
                    if (!await _credentials.IsDBNullAsync(parameterName).ConfigureAwait(false))
                        MobileApplication.DataSource.PersistentParameters.SerializedValues[parameterName] = await _credentials[parameterName].GetSerializedValueAsync().ConfigureAwait(false);
                }

                // Read before the hub call, because that call replaces MobileApplication.
                var emptyName = MobileApplication.Name == null;

                log.Debug("ApplicationDefinitionPart.SystemObjects");
                var settingsDataItem = await _credentials.ToDataItemContractAsync(true).ConfigureAwait(false);
                using (var cts = new CancellationTokenSource(_timeout))
                {
                    MobileApplication = await _hub.GetApplicationDefinitionAsync(
                        ApplicationDefinitionPart.SystemObjects,
                        MobileApplication,
                        cts.Token,
                        settingsDataItem).ConfigureAwait(false);
                }

                // A returned part below Objects means the hub needs more logon data; the method
                // returns false without taking the snapshot.
                if (MobileApplication.ApplicationDefinitionPart < ApplicationDefinitionPart.Objects)
                {
                    log.Debug("Supplement LogOn data");
                    return false;
                }

                if (emptyName && MobileApplication.Name != null)
                {
                    // When the name was null and the hub supplied one, it becomes
                    // adapter:name@worker, e.g. adapter "sql", name "Sales", worker "w1" gives
                    // "sql:Sales@w1". A repeated call then sees a non-null name and goes on to the
                    // snapshot.
                    MobileApplication.Name = MobileApplication.DataSource.AdapterId + ":" + MobileApplication.Name + "@" + MobileApplication.DataSource.WorkerAddress;
                    log.Trace("Create name: {0}", MobileApplication.Name);
                    return false;
                }

                // A missing language, or one the application does not offer, falls back to the
                // default mobile user localization's language.
                if (Language == null || !MobileApplication.Localization.AvailableLanguages.Contains(Language))
                    Language = MobileApplication.Localization.DefaultMobileUserLocalization.Language;

                // Kept as a separate copy, so later steps replacing MobileApplication do not alter
                // it.
                MobileApplicationFromSystemObjects = MobileApplication.CloneUsingSerialization();

                return true;
            }
            catch (Exception ex)
            {
                throw MobileException.CreateException("Step2_SystemObjects", ex);
            }
        }

        MobileApplication MobileApplicationFromSystemObjects { get; set; }

        /// <summary>
        /// Before Step 2 has succeeded, this sets MobileApplication to null. MobileApplication gets
        /// a copy, so edits made to it leave the snapshot for the next revert.
        /// </summary>
        public void RevertToStep2Result()
        {
            MobileApplication = MobileApplicationFromSystemObjects?.CloneUsingSerialization();
        }

        public List<string> AvailableObjects { get; }
        public List<string> SelectedObjects { get; }

        public async Task Step3_Requirements_Async()
        {
            try
            {
                // The NotImplementedException thrown here is itself caught and wrapped below, so
                // callers get the MobileException-created error.
                if (MobileApplication.GetObject(MobileSystemObjectName.Requirements) != null)
                {
                    log.Debug("Checking Requirements");
                    throw new NotImplementedException("MobileSystemObjectName.Requirements");
                }
            }
            catch (Exception ex)
            {
                throw MobileException.CreateException("Step3_Requirements", ex);
            }
        }

        public async Task Step4_Objects_Async(IProgress<MobileTaskProgress> progress = null)
        {
            try
            {
                log.Debug("ApplicationDefinitionPart.Objects");

                // Step2 must have run first; otherwise this throws and the catch wraps it.
                if (_credentials == null) throw new NullReferenceException("Credentials - null");
                // Null when Step1 was given no original application; the hub then receives null
                // build settings.
                var buildSettings = _originalApplication?.BuildApplicationSettings;
                var settingsDataItem = await _credentials.ToDataItemContractAsync(true).ConfigureAwait(false);
                using (var cts = new CancellationTokenSource(_timeout))
                {
                    MobileApplication = await _hub.GetApplicationDefinitionAsync(
                        ApplicationDefinitionPart.Objects,
                        MobileApplication,
                        cts.Token,
                        settingsDataItem,
                        buildSettings).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                throw MobileException.CreateException("Step4_Objects", ex);
            }
        }

        public async Task Step5_Final_Async(IProgress<MobileTaskProgress> progress = null)
        {
            try
            {
                log.Debug("ApplicationDefinitionPart.Final");

                if (_credentials == null) throw new NullReferenceException("Credentials - null");
                var buildSettings = _originalApplication?.BuildApplicationSettings;
                // Same preconditions and inputs as Step4, but this asks for the Final part and
                // starts from the application Step4 returned.
                var settingsDataItem = await _credentials.ToDataItemContractAsync(true).ConfigureAwait(false);
                using (var cts = new CancellationTokenSource(_timeout))
                {
                    MobileApplication = await _hub.GetApplicationDefinitionAsync(
                        ApplicationDefinitionPart.Final,
                        MobileApplication,
                        cts.Token,
                        settingsDataItem,
                        buildSettings).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                throw MobileException.CreateException("Step5_Final", ex);
            }
        }

        public DataItem BuildApplicationSettings { get; set; }

        /// <summary>
        /// Replaces the current application outright, with no hub call, and leaves the Step2
        /// credentials and snapshot as they were.
        /// </summary>
        public void ImportMobileApplication(MobileApplication app)
        {
            app.Id = Guid.NewGuid(); // The Id must be new!!!

            MobileApplication = app;
        }

        public enum Platform
        {
            Windows,
            Android,
            iOS,
            macOS
        }

        /// <summary>
        /// Lists all four Platform values in declaration order.
        /// </summary>
        public static Platform[] AllPlatforms = new[] { Platform.Windows, Platform.Android, Platform.iOS, Platform.macOS };

        public class BuildPackageRequest
        {
            public Guid ApplicationId { get; set; }
            public Platform Platform { get; set; }
            public int SubscriptionUsageId { get; set; }
            public int UserId { get; set; }
        }
    }
}
