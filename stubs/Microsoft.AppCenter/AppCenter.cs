// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes:
// the packages are not served here and the service is not rebuilt. What the program hands them
// is written to the program's log (NLog, logger "AppCenter"). Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		internal static readonly Logger Log = LogManager.GetLogger("AppCenter");

		public static void Start(string appSecret, params Type[] services)
		{
			Log.Info("AppCenter.Start: services {0}", string.Join(", ", services.Select(s => s.Name)));
		}

		internal static string Format(IDictionary<string, string> properties)
		{
			return properties == null || properties.Count == 0 ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			AppCenter.Log.Info("Analytics.TrackEvent: {0}{1}", name, AppCenter.Format(properties));
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			AppCenter.Log.Error(exception, "Crashes.TrackError{0}", AppCenter.Format(properties));
		}
	}
}
