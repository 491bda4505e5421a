using Android.Content;
using Android.OS;
using Android.Views;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Net;
using Xamarin.Forms.Platform.Android;

namespace ObriNo.Droid
{
	/// <summary>
	/// The app's activity, the one the program is shown in. Current is the instance last created,
	/// which the platform services start other apps and pickers from. It starts the program, and
	/// hands on the keys pressed (three Ctrl+F12 open the developer tools), the app links opened and the
	/// definition files opened with it.
	/// </summary>
	public class MainActivity : FormsAppCompatActivity
	{
		public static MainActivity Current { get; private set; }

		public MainActivity()
		{
			Current = this;
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Xamarin.Forms.Forms.Init(this, savedInstanceState);
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			Evdanex.AppStudio.Platform.Startup.Initialize();
			new ApplicationManager();
			LoadApplication(new App());
			OnNewIntent(Intent);
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			// A definition file opened with the app opens for design in the current page's service.
			if (intent?.Type == ContentTypeInfo.DataTypeEvdanexAppStudio)
				PageState.Current.Service.UserExperience.Navigate(NavigationTarget.DesignerService, QueryString.Create().SetValue("Path", new System.Uri(intent.Data.ToString()).LocalPath));
			else if (intent?.Data != null)
				PageState.NavigateToUri(intent.Data.ToString());
		}

		public override bool DispatchKeyEvent(KeyEvent e)
		{
			if (e.Action == KeyEventActions.Down)
				Evdanex.AppStudio.Platform.Startup.OnKeyDeveloperTools(e.KeyCode == Keycode.F12 && e.IsCtrlPressed);
			return base.DispatchKeyEvent(e);
		}
	}
}
