// Stand-in for the device side of Xamarin.Essentials: the served 1.8.1 package only throws
// NotImplementedInReferenceAssemblyException off a phone. A plain device: its answers (the
// theme, a location, a picked file) come from the settable sources of StandInDevice, which a
// headless device fills; with nothing set the device answers as a phone where the user
// cancelled or the feature is off. Only the members the program calls.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	/// <summary>Where the stand-in device gets its answers (not part of Xamarin.Essentials).</summary>
	public static class StandInDevice
	{
		/// <summary>The theme the device's system settings ask for.</summary>
		public static AppTheme RequestedTheme { get; set; } = AppTheme.Unspecified;

		/// <summary>The last location the device knows of; null when it has none.</summary>
		public static Location LastKnownLocation { get; set; }

		/// <summary>Asks the device for a fresh location; null (or unset) when no fix is found.</summary>
		public static Func<GeolocationRequest, CancellationToken, Task<Location>> GetLocation { get; set; }

		/// <summary>Lets the user pick a file; gives its path, or null when the user cancels.</summary>
		public static Func<PickOptions, Task<string>> PickFile { get; set; }

		/// <summary>Raised for each URI the program opens in another app.</summary>
		public static event Action<Uri> UriOpened;

		internal static void OnUriOpened(Uri uri) => UriOpened?.Invoke(uri);
	}

	public enum AppTheme
	{
		Unspecified = 0,
		Light = 1,
		Dark = 2,
	}

	public static class AppInfo
	{
		public static AppTheme RequestedTheme => StandInDevice.RequestedTheme;
	}

	public static class Platform
	{
		public static Android.App.Activity CurrentActivity { get; private set; }

		public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
		{
			CurrentActivity = activity;
		}
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
		public FeatureNotSupportedException() { }
		public FeatureNotSupportedException(string message) : base(message) { }
	}

	public class FeatureNotEnabledException : InvalidOperationException
	{
		public FeatureNotEnabledException() { }
		public FeatureNotEnabledException(string message) : base(message) { }
	}

	public class PermissionException : UnauthorizedAccessException
	{
		public PermissionException(string message) : base(message) { }
	}

	public enum GeolocationAccuracy
	{
		Default = 0,
		Lowest = 1,
		Low = 2,
		Medium = 3,
		High = 4,
		Best = 5,
	}

	public class Location
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double? Altitude { get; set; }
		public double? Accuracy { get; set; }
		public bool IsFromMockProvider { get; set; }
	}

	public class GeolocationRequest
	{
		public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
		{
			DesiredAccuracy = accuracy;
			Timeout = timeout;
		}

		public GeolocationAccuracy DesiredAccuracy { get; set; }
		public TimeSpan Timeout { get; set; }
	}

	public static class Geolocation
	{
		public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(StandInDevice.LastKnownLocation);

		public static Task<Location> GetLocationAsync(GeolocationRequest request) => GetLocationAsync(request, CancellationToken.None);

		public static async Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
		{
			var source = StandInDevice.GetLocation;
			if (source == null)
				return null;
			var location = await source(request, cancelToken).ConfigureAwait(false);
			if (location != null)
				StandInDevice.LastKnownLocation = location;
			return location;
		}
	}

	public static class Clipboard
	{
		private static readonly object _lock = new object();
		private static string _text;

		public static bool HasText
		{
			get
			{
				lock (_lock)
					return !string.IsNullOrEmpty(_text);
			}
		}

		public static Task SetTextAsync(string text)
		{
			lock (_lock)
				_text = text;
			return Task.CompletedTask;
		}

		public static Task<string> GetTextAsync()
		{
			lock (_lock)
				return Task.FromResult(_text);
		}
	}

	public class PickOptions
	{
		public static PickOptions Default => new PickOptions();

		public FilePickerFileType FileTypes { get; set; }
	}

	public class FilePickerFileType
	{
		public FilePickerFileType(string[] mimeTypes)
		{
			MimeTypes = mimeTypes;
		}

		public string[] MimeTypes { get; }
	}

	public class FileResult
	{
		public FileResult(string fullPath)
		{
			FullPath = fullPath;
			FileName = Path.GetFileName(fullPath);
		}

		public string FullPath { get; }
		public string FileName { get; }

		public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
	}

	public static class FilePicker
	{
		public static async Task<FileResult> PickAsync(PickOptions options = null)
		{
			var source = StandInDevice.PickFile;
			var path = source == null ? null : await source(options ?? PickOptions.Default).ConfigureAwait(false);
			return string.IsNullOrEmpty(path) ? null : new FileResult(path);
		}
	}

	public static class Launcher
	{
		public static Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri != null && uri.IsAbsoluteUri);

		public static Task OpenAsync(Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			StandInDevice.OnUriOpened(uri);
			return Task.CompletedTask;
		}
	}
}
