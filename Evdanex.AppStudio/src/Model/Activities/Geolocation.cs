/*
 * Reads the device location through the host's user-experience service. The Action property picks
 * the branch: the last known location is returned directly, while a fresh fix first evaluates the
 * Accuracy binding into a GeolocationAccuracy value and parses Timeout as a number of seconds.
 * Both branches return whatever the service yields, and an unrecognized action returns null.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class Geolocation : Activity
    {
        public const string ActionGetLastKnownLocation = "GetLastKnownLocation";
        public const string ActionGetLocation = "GetLocation";

        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[]
            {
                new ActivityBinding("Action", 0, int.MaxValue, true, false, false, false),
                new ActivityBinding("Accuracy", 0, int.MaxValue, false, false, false, false),
                new ActivityBinding("Timeout", 0, int.MaxValue, false, false, false, false)
            });
        }

        public string Action
        {
            // With no stored Action, the activity falls back to the last known location, which
            // needs no accuracy or timeout.
            get { return GetSimpleProperty(nameof(Action))?.SerializedValue ?? ActionGetLastKnownLocation; }
            set { SetSimpleProperty(nameof(Action), value, MobileObjectType.Text); }
        }

        public string Timeout
        {
            // Timeout is stored as text and only parsed when GetLocation runs, so text that is not
            // an integer makes int.Parse throw there rather than when it is set.
            get { return GetSimpleProperty(nameof(Timeout))?.SerializedValue ?? "15"; }
            set { SetSimpleProperty(nameof(Timeout), value, MobileObjectType.Text); }
        }

        /// <summary>
        /// These names are the exact strings that the case-sensitive TryParse below accepts for
        /// Accuracy.
        /// </summary>
        public static string[] AccuracyValues => Enum.GetNames(typeof(GeolocationAccuracy));

        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            var ux = context.MobileHost.ApplicationService.UserExperience;

            switch (Action)
            {
                case ActionGetLastKnownLocation:
                    return await ux.GetLastKnownLocationAsync().ConfigureAwait(false);

                case ActionGetLocation:
                    // If Accuracy is not a string or is not an exact enum name, TryParse fails and
                    // accuracy stays default(GeolocationAccuracy); the failure itself is ignored.
                    Enum.TryParse<GeolocationAccuracy>(await ExecuteAsync("Accuracy", context).ConfigureAwait(false) as string ?? "", false, out var accuracy);
                    return await ux.GetLocationAsync(accuracy, TimeSpan.FromSeconds(int.Parse(Timeout))).ConfigureAwait(false);

                default:
                    return null;
            }
        }
    }
}
