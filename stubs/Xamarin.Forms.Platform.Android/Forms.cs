// Stand-in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android (the Android renderers):
// the Android workload is not on this machine. Init sets the platform services of a headless
// phone (HeadlessPlatform) in place of the renderers'. Only the members the program calls.
namespace Xamarin.Forms
{
	public static class Forms
	{
		/// <summary>The activity Xamarin.Forms was started in.</summary>
		public static Android.Content.Context Context { get; private set; }

		public static bool IsInitialized { get; private set; }

		public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
		{
			Context = activity;
			if (!IsInitialized)
				Platform.Android.HeadlessPlatform.Initialize();
			// The renderers take the theme's accent colour; a theme without one gets holo blue.
			Color.SetAccent(Color.FromRgb(0x33, 0xB5, 0xE5));
			IsInitialized = true;
		}
	}
}
