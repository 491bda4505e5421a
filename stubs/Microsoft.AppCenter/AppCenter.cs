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

		/// <summary>The program starts App Center before it sets up its log: the record waits for the log.</summary>
		public static void Start(string appSecret, params Type[] services)
		{
			var names = string.Join(", ", services.Select(s => s.Name));
			if (LogManager.Configuration != null)
			{
				Log.Info("AppCenter.Start: services {0}", names);
				return;
			}
			EventHandler<NLog.Config.LoggingConfigurationChangedEventArgs> logged = null;
			logged = (_, e) =>
			{
				if (e.ActivatedConfiguration == null)
					return;
				LogManager.ConfigurationChanged -= logged;
				Log.Info("AppCenter.Start: services {0}", names);
			};
			LogManager.ConfigurationChanged += logged;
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
