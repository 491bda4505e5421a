namespace ObriNo.Droid
{
	/// <summary>
	/// The app's activity, the one the program is shown in. Current is the instance last created,
	/// which the platform services start other apps and pickers from.
	/// </summary>
	public class MainActivity : Android.App.Activity
	{
		public static MainActivity Current { get; private set; }

		public MainActivity()
		{
			Current = this;
		}
	}
}
