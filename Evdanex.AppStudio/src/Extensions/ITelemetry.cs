/*
 * Records named events and exceptions, each with an optional string property dictionary that
 * defaults to null.
 */
using System;
using System.Collections.Generic;

namespace Evdanex.AppStudio.Extensions
{
    public interface ITelemetry
    {
        void TrackEvent(string name, IDictionary<string, string> properties = null);
        void TrackError(Exception exception, IDictionary<string, string> properties = null);
    }
}
