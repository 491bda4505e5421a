// Stand-in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android (the Android renderers):
// the Android workload is not on this machine. Only the members the program calls.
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
			IsInitialized = true;
		}
	}
}
