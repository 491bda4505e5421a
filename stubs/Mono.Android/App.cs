// Stand-in for Android.App, Android.Content, Android.OS, Android.Net, Android.Provider and
// Android.Widget of Mono.Android: the Android workload is not on this machine. A plain device:
// what the program hands the phone (started activities, toasts) is raised as an event that a
// headless device may show. Only the members the program calls.
using System;
using System.Collections.Generic;

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		private readonly string _uriString;

		private Uri(string uriString)
		{
			_uriString = uriString;
		}

		public static Uri Parse(string uriString) => new Uri(uriString);

		public override string ToString() => _uriString;
	}
}

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x1,
		GrantWriteUriPermission = 0x2,
		NoHistory = 0x40000000,
		NewTask = 0x10000000,
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";

		public Intent(string action)
		{
			Action = action;
		}

		public string Action { get; }

		public Android.Net.Uri Data { get; private set; }

		public string Type { get; private set; }

		public ActivityFlags Flags { get; private set; }

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent SetDataAndType(Android.Net.Uri data, string type)
		{
			Data = data;
			Type = type;
			return this;
		}

		public override string ToString() => $"{Action} {Data} ({Type})";
	}

	public class ContentResolver : Java.Lang.Object
	{
	}

	public class Context : Java.Lang.Object
	{
		public const string AudioService = "audio";

		/// <summary>Raised for each activity the program starts (an app that would open on the phone).</summary>
		public static event Action<Intent> ActivityStarted;

		public ContentResolver ContentResolver { get; } = new ContentResolver();

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			return name == AudioService ? new Android.Media.AudioManager() : null;
		}

		public virtual void StartActivity(Intent intent)
		{
			if (intent == null)
				throw new ArgumentNullException(nameof(intent));
			ActivityStarted?.Invoke(intent);
		}
	}
}

namespace Android.App
{
	public class Activity : Android.Content.Context
	{
		/// <summary>Raised when the activity and the ones below it in its task are finished.</summary>
		public event EventHandler Finished;

		public bool IsFinishing { get; private set; }

		public void FinishAffinity()
		{
			IsFinishing = true;
			Finished?.Invoke(this, EventArgs.Empty);
		}
	}

	public static class Application
	{
		public static Android.Content.Context Context { get; } = new Android.Content.Context();
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		/// <summary>The device's settings by name; a name the device does not hold reads as null.</summary>
		public static class Secure
		{
			public static Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

			public static string GetString(Android.Content.ContentResolver resolver, string name)
			{
				return Values.TryGetValue(name, out var v) ? v : null;
			}
		}

		public static class Global
		{
			public static Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

			public static string GetString(Android.Content.ContentResolver resolver, string name)
			{
				return Values.TryGetValue(name, out var v) ? v : null;
			}
		}
	}
}

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1,
	}

	public class Toast : Java.Lang.Object
	{
		/// <summary>Raised with the text of each toast shown.</summary>
		public static event Action<string, ToastLength> Shown;

		private readonly string _text;
		private readonly ToastLength _duration;

		private Toast(string text, ToastLength duration)
		{
			_text = text;
			_duration = duration;
		}

		public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration)
		{
			return new Toast(text, duration);
		}

		public void Show()
		{
			Shown?.Invoke(_text, _duration);
		}
	}
}
