// Stand-in for Xam.Plugin.LatestVersion: the package is not served here and the app stores are
// not reached. The store reports the installed version as the latest, unless LatestVersionNumber
// is set (not part of the plug-in). Only the members the program calls.
using System;
using System.Reflection;
using System.Threading.Tasks;
using NLog;

namespace Plugin.LatestVersion
{
	public interface ILatestVersion
	{
		string InstalledVersionNumber { get; }
		Task<string> GetLatestVersionNumber();
		Task<bool> IsUsingLatestVersion();
		Task OpenAppInStore();
	}

	public static class CrossLatestVersion
	{
		private static readonly Lazy<ILatestVersion> _current = new Lazy<ILatestVersion>(() => new StandInStore());

		public static ILatestVersion Current => _current.Value;

		/// <summary>The version the store offers; null means the installed one.</summary>
		public static string LatestVersionNumber { get; set; }

		private class StandInStore : ILatestVersion
		{
			private static readonly Logger Log = LogManager.GetLogger("LatestVersion");

			public string InstalledVersionNumber => (Assembly.GetEntryAssembly() ?? typeof(CrossLatestVersion).Assembly).GetName().Version?.ToString();

			public Task<string> GetLatestVersionNumber() => Task.FromResult(LatestVersionNumber ?? InstalledVersionNumber);

			public async Task<bool> IsUsingLatestVersion()
			{
				var latest = await GetLatestVersionNumber().ConfigureAwait(false);
				if (Version.TryParse(latest, out var l) && Version.TryParse(InstalledVersionNumber, out var i))
					return i >= l;
				return latest == InstalledVersionNumber;
			}

			public Task OpenAppInStore()
			{
				Log.Info("OpenAppInStore: the store is not reached from this device");
				return Task.CompletedTask;
			}
		}
	}
}
