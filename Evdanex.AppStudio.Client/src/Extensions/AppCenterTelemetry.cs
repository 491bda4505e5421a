/*
 * Forwards telemetry through the ITelemetry interface to App Center: named events with optional
 * string properties go to Analytics, and exceptions with their properties go to Crashes.
 */
using Evdanex.AppStudio.Extensions;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Client.Extensions
{
    public class AppCenterTelemetry : ITelemetry
    {
        public void TrackEvent(string name, IDictionary<string, string>? properties = null)
        {
            Analytics.TrackEvent(name, properties);
        }

        public void TrackError(Exception exception, IDictionary<string, string>? properties = null)
        {
            Crashes.TrackError(exception, properties);
        }
    }
}
