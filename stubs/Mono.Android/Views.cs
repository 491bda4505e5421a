// Stand-in for Android.Views.KeyEvent of Mono.Android: the key
// events a device's keyboard hands the activity. Only the members the program calls.
namespace Android.Views
{
	public enum Keycode
	{
		Unknown = 0,
		Enter = 66,
		Escape = 111,
		F12 = 142,
	}

	public enum KeyEventActions
	{
		Down = 0,
		Up = 1,
	}

	[System.Flags]
	public enum MetaKeyStates
	{
		None = 0,
		ShiftOn = 0x1,
		AltOn = 0x2,
		CtrlOn = 0x1000,
	}

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code, MetaKeyStates metaState)
		{
			Action = action;
			KeyCode = code;
			MetaState = metaState;
		}

		public KeyEventActions Action { get; }

		public Keycode KeyCode { get; }

		public MetaKeyStates MetaState { get; }

		public bool IsCtrlPressed => (MetaState & MetaKeyStates.CtrlOn) != 0;
	}
}
