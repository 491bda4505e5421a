// Stand-in for Xam.Plugin.Media: the package is not served here. The camera and the gallery are
// those of a plain device: each takes or picks the file whose path the settable source of
// StandInDevice gives (not part of the plug-in); with no source set the device has no camera
// and an empty gallery. Only the members the program calls.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
	public class StoreMediaOptions
	{
		public string Directory { get; set; }
		public string Name { get; set; }
	}

	public class StoreCameraMediaOptions : StoreMediaOptions
	{
	}

	public class StoreVideoOptions : StoreCameraMediaOptions
	{
	}

	public class MediaFile : IDisposable
	{
		public MediaFile(string path)
		{
			Path = path;
		}

		public string Path { get; }

		public Stream GetStream() => File.OpenRead(Path);

		public void Dispose()
		{
		}
	}

	/// <summary>What the device is asked for: a photo or a video, from the camera or the gallery.</summary>
	public enum MediaRequest
	{
		TakePhoto,
		PickPhoto,
		TakeVideo,
		PickVideo,
	}

	public interface IMedia
	{
		Task<bool> Initialize();
		bool IsCameraAvailable { get; }
		bool IsTakePhotoSupported { get; }
		bool IsPickPhotoSupported { get; }
		bool IsTakeVideoSupported { get; }
		bool IsPickVideoSupported { get; }
		Task<MediaFile> PickPhotoAsync();
		Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
		Task<MediaFile> PickVideoAsync();
		Task<MediaFile> TakeVideoAsync(StoreVideoOptions options);
	}
}

namespace Plugin.Media
{
	/// <summary>Where the stand-in camera and gallery get their files (not part of the plug-in).</summary>
	public static class StandInDevice
	{
		/// <summary>Gives the path of the photo or video taken or picked; null when the user cancels.</summary>
		public static Func<MediaRequest, Task<string>> GetMedia { get; set; }
	}

	public static class CrossMedia
	{
		private static readonly Lazy<IMedia> _current = new Lazy<IMedia>(() => new DeviceMedia());

		public static IMedia Current => _current.Value;

		private class DeviceMedia : IMedia
		{
			public Task<bool> Initialize() => Task.FromResult(true);

			public bool IsCameraAvailable => StandInDevice.GetMedia != null;
			public bool IsTakePhotoSupported => true;
			public bool IsPickPhotoSupported => true;
			public bool IsTakeVideoSupported => true;
			public bool IsPickVideoSupported => true;

			public Task<MediaFile> PickPhotoAsync() => GetAsync(MediaRequest.PickPhoto);

			public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => GetAsync(MediaRequest.TakePhoto);

			public Task<MediaFile> PickVideoAsync() => GetAsync(MediaRequest.PickVideo);

			public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options) => GetAsync(MediaRequest.TakeVideo);

			private static async Task<MediaFile> GetAsync(MediaRequest request)
			{
				var source = StandInDevice.GetMedia;
				var path = source == null ? null : await source(request).ConfigureAwait(false);
				return string.IsNullOrEmpty(path) ? null : new MediaFile(path);
			}
		}
	}
}
