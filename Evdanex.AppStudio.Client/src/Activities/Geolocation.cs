/*
 * Reads the device position through Xamarin.Essentials and returns it as the app's own location
 * object, or null. The activity's Action chooses between the cached last known fix and a fresh
 * fix. Only a fresh fix uses the Accuracy binding and the Timeout in seconds. Every platform
 * exception is logged and turned into a null result, so the caller gets null both when there is no
 * fix and when a lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using NLog;
using Xamarin.Forms.Internals;

using L = Evdanex.AppStudio.Runtime.Model.Location;

namespace Evdanex.AppStudio.Client.Activities
{
    [ActivityCategory(ActivityCategory.Integration)]
    public class Geolocation : Activity
    {
        private static readonly Logger Log = LogManager.GetLogger("Geolocation");

        /// <summary>
        /// These strings are matched exactly by the switch in OnExecuteAsync; any other Action
        /// value makes the activity return null.
        /// </summary>
        public const string ActionGetLastKnownLocation = "GetLastKnownLocation";
        public const string ActionGetLocation = "GetLocation";

        /// <summary>
        /// Adds the Action, Accuracy and Timeout bindings to the base set; Union drops any binding
        /// already equal to one from the base.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(
              new[]{
                    new ActivityBinding("Action", 0, int.MaxValue, isReadOnly: true),
                    new ActivityBinding("Accuracy", 0, int.MaxValue),
                    new ActivityBinding("Timeout", 0, int.MaxValue)
              });
        }

        public string? Action
        {
            // When no Action has been set, the activity reads the cached last known position
            // rather than requesting a new fix.
            get => GetSimpleProperty("Action")?.SerializedValue ?? ActionGetLastKnownLocation;
            set => SetSimpleProperty("Action", value, MobileObjectType.SimpleString);
        }

        public string? Timeout
        {
            // The value is read as whole seconds and defaults to fifteen when unset.
            get => GetSimpleProperty("Timeout")?.SerializedValue ?? "15";
            set => SetSimpleProperty("Timeout", value, MobileObjectType.SimpleString);
        }

        /// <summary>
        /// These names are the strings that the Accuracy binding is expected to evaluate to, since
        /// OnExecuteAsync parses it back with Enum.TryParse.
        /// </summary>
        public static string[] AccuracyValues
        {
            get
            {
                return Enum.GetNames(typeof(Xamarin.Essentials.GeolocationAccuracy));
            }
        }

        protected override async Task<object?> OnExecuteAsync(ActivityContext? context)
        {
            Xamarin.Essentials.GeolocationAccuracy accuracy;
            // A non-string or unrecognised Accuracy result makes TryParse fail and leave the
            // enum's zero value. The match is case-sensitive, so "high" does not match "High".
            Enum.TryParse((await ExecuteAsync("Accuracy", context).ConfigureAwait(false)) as string ?? "", out accuracy);

            int timeout = int.Parse(Timeout);

            // Both platform calls run inside the delegate passed to SmartDispatcher.RunAsync, and
            // the catches below sit in that delegate.
            return await SmartDispatcher.RunAsync<object?>(async () =>
            {
                try
                {
                    switch (Action)
                    {
                        case ActionGetLastKnownLocation:
                            {
                                // The last known location can be null, for example when no fix has
                                // been cached yet, and that null passes through unchanged.
                                return ToAppStudioLocation(await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync());
                            }
                        case ActionGetLocation:
                            {
                                // For example, Accuracy "High" and Timeout "15" request a
                                // high-accuracy fix and allow 15 seconds for it.
                                return ToAppStudioLocation(await Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(accuracy, TimeSpan.FromSeconds(timeout))));
                            }
                    }
                }
                catch (Xamarin.Essentials.FeatureNotSupportedException ex)
                {
                    // Unsupported, disabled and permission-denied cases are logged as warnings,
                    // and any other exception as an error. Every one of them yields null.
                    Log.Warn(ex);//Can occure on desktop
                    return null;
                }
                catch(Xamarin.Essentials.FeatureNotEnabledException ex)
                {
                    Log.Warn(ex);
                    return null;
                }
                catch (Xamarin.Essentials.PermissionException ex)
                {
                    Log.Warn(ex);
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception");
                    return null;
                }

                // Reached only when Action matches neither action constant.
                return null;

            }, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies latitude, longitude, altitude and accuracy into the app's location model; a null
        /// input gives null.
        /// </summary>
        internal static object? ToAppStudioLocation(Xamarin.Essentials.Location? location)
        {
            if (location != null)
            {
                return new L
                {
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    Altitude = location.Altitude,
                    Accuracy = location.Accuracy
                };
            }
            else
                return null;
        }
    }
}
