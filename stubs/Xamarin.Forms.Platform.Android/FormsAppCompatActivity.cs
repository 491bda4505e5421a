// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity base that
// shows a Xamarin.Forms Application. Here it hands the application to HeadlessPlatform, which
// shows its pages as a platform does. The lifecycle calls an Android device makes (create, new
// intent, key events) are the Perform… methods, which run on the UI thread.
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		/// <summary>The intent the activity was started or last resumed with.</summary>
		public Intent Intent { get; set; }

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnNewIntent(Intent intent)
		{
		}

		public virtual bool DispatchKeyEvent(KeyEvent e) => false;

		/// <summary>The back button: the page shown handles it (a navigation page pops), else the app closes.</summary>
		public virtual void OnBackPressed()
		{
			if (!(Application.Current?.MainPage?.SendBackButtonPressed() ?? false))
				FinishAffinity();
		}

		protected void LoadApplication(Application application)
		{
			HeadlessPlatform.Show(application ?? throw new ArgumentNullException(nameof(application)));
		}

		/// <summary>Creates the activity as the device does when the app is started.</summary>
		public Task PerformCreateAsync(Intent intent) => HeadlessPlatform.InvokeAsync(() =>
		{
			Intent = intent;
			OnCreate(null);
		});

		/// <summary>Hands the running activity a new intent (an app link opened on the device).</summary>
		public Task PerformNewIntentAsync(Intent intent) => HeadlessPlatform.InvokeAsync(() =>
		{
			Intent = intent;
			OnNewIntent(intent);
		});

		/// <summary>Presses the device's back button.</summary>
		public Task PerformBackPressedAsync() => HeadlessPlatform.InvokeAsync(OnBackPressed);

		/// <summary>Hands the activity a key event, as the device's keyboard does.</summary>
		public Task PerformKeyEventAsync(KeyEvent e) => HeadlessPlatform.InvokeAsync(() => { DispatchKeyEvent(e); });
	}
}
