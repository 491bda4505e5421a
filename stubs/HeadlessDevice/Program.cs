// A headless phone for the program: it starts the app's activity as Android does (by the
// activity's class name, on the UI thread), shows the current screen as text and takes typed
// input in its place of a touch screen, a keyboard and the device's sensors. See Help below.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using Evdanex.AppStudio.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace HeadlessDevice
{
	public static class Program
	{
		public const string ActivityTypeName = "ObriNo.Droid.MainActivity, Evdanex.AppStudio.Platform";

		private const string Help =
@"Input (one a line):
  tap TEXT            tap the button, row or dialog button shown with TEXT ([TEXT] on the screen); TEXT #N the Nth of them
  type FIELD = VALUE  type VALUE into the entry shown as FIELD (its placeholder or the text before it) and press Enter;
                      into a search bar, and search
  pick TITLE = ITEM   pick ITEM in the picker shown as TITLE (its title or the text before it); tap TITLE lists its items
  back                press the back button
  key ctrl+f12        press a key (ctrl+f12, f12, enter, escape)
  link URI            open an app link
  answer TEXT         answer what the device is asked: a file's path, a location ""LAT LON"", a scanned code, a photo's path
  cancel              cancel what the device is asked
  (empty line)        show the screen again
  quit";

		private static readonly object _lock = new object();
		private static (string Question, TaskCompletionSource<string> Answer)? _request;
		private static readonly List<string> _events = new List<string>();
		private static readonly List<string> _left = new List<string>();
		private static Page _printed;

		public static async Task<int> Main(string[] args)
		{
			var storage = args.Length >= 2 && args[0] == "--storage" ? args[1]
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdanexHeadlessDevice");
			var activity = await StartAsync(storage);
			if (activity == null)
				return 1;
			// The app closed shows at once: its process (this one) may end right after, as
			// System.exit ends it on the phone.
			activity.Finished += (_, __) =>
			{
				Event("the app was closed");
				Print("(no page shown)" + Environment.NewLine);
			};
			Console.WriteLine(Help);
			await ShowAsync();
			string line;
			while (!activity.IsFinishing && (line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line == "quit")
					break;
				try
				{
					await RunAsync(activity, line);
				}
				catch (Exception ex)
				{
					Console.WriteLine("! " + ex.Message);
				}
				if (!activity.IsFinishing)
					await ShowAsync();
			}
			return 0;
		}

		/// <summary>
		/// Starts the app as Android does: the app's data folder is the storage folder, the
		/// activity is created by its class name and gets OnCreate on the UI thread. Null when
		/// the activity is not in the build.
		/// </summary>
		public static async Task<FormsAppCompatActivity> StartAsync(string storage)
		{
			Directory.CreateDirectory(storage);
			// .NET on Linux reads the app's data folder (LocalApplicationData) from XDG_DATA_HOME.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(storage));
			// The phone's speaker: what plays is also written as WAV files to {storage}/audio.
			Android.Media.AudioTrack.RecordingDirectory = Path.Combine(Path.GetFullPath(storage), "audio");
			ConnectDevice();
			var type = Type.GetType(ActivityTypeName);
			if (type == null)
			{
				Console.WriteLine($"The activity {ActivityTypeName} is not in the build.");
				return null;
			}
			var activity = await HeadlessPlatform.InvokeAsync(() => (FormsAppCompatActivity)Activator.CreateInstance(type));
			await activity.PerformCreateAsync(new Intent("android.intent.action.MAIN"));
			await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
			return activity;
		}

		/// <summary>The device's answers come from the user: each request waits for "answer" or "cancel".</summary>
		private static void ConnectDevice()
		{
			HeadlessPlatform.UnhandledException += ex => Event("error: " + ex);
			HeadlessPlatform.PageLeaving += page =>
			{
				// A page already printed after the last input is not printed again.
				if (page == _printed)
					return;
				var text = Screen.Read(page).Text;
				lock (_lock)
					_left.Add(text);
			};
			Android.Content.Context.ActivityStarted += intent => Event("opened in another app: " + intent);
			Android.Widget.Toast.Shown += (text, _) => Event("toast: " + text);
			Xamarin.Essentials.StandInDevice.UriOpened += uri => Event("opened in another app: " + uri);
			Xamarin.Essentials.StandInDevice.PickFile += async options => await AskAsync("pick a file: answer with its path");
			Xamarin.Essentials.StandInDevice.GetLocation += async (request, cancel) =>
			{
				var answer = await AskAsync("the device's location: answer \"LAT LON\"");
				var parts = answer?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
				return parts?.Length == 2
					? new Xamarin.Essentials.Location { Latitude = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), Longitude = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) }
					: null;
			};
			ZXing.Mobile.StandInDevice.ScanCode += async options =>
			{
				var code = await AskAsync("scan a code: answer with its text");
				return code == null ? null : new ZXing.Result(code, null, null, options.PossibleFormats.FirstOrDefault());
			};
			Plugin.Media.StandInDevice.GetMedia += async request => await AskAsync($"{request}: answer with the file's path");
		}

		private static Task<string> AskAsync(string question)
		{
			var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (_lock)
				_request = (question, tcs);
			Console.WriteLine("? The device is asked to " + question);
			return tcs.Task;
		}

		private static void Event(string text)
		{
			lock (_lock)
				_events.Add(text);
		}

		private static async Task RunAsync(FormsAppCompatActivity activity, string line)
		{
			var (command, rest) = line.IndexOf(' ') is var i && i > 0 ? (line.Substring(0, i), line.Substring(i + 1).Trim()) : (line, "");
			switch (command)
			{
				case "":
					break;
				case "tap":
					await HeadlessPlatform.InvokeAsync(() => Find(Screen.Read().Tappables, rest, "nothing to tap shown as").Value());
					break;
				case "type":
					var eq = rest.IndexOf('=');
					var field = eq >= 0 ? rest.Substring(0, eq).Trim() : "";
					var value = eq >= 0 ? rest.Substring(eq + 1).Trim() : rest;
					await HeadlessPlatform.InvokeAsync(() =>
					{
						var entries = Screen.Read().Entries;
						var entry = field.Length == 0 && entries.Count == 1 ? entries[0].Value : Find(entries, field, "no entry shown as").Value;
						if (entry is Entry e)
						{
							e.Text = value;
							e.SendCompleted();
						}
						else if (entry is SearchBar sb)
						{
							sb.Text = value;
							((ISearchBarController)sb).OnSearchButtonPressed();
						}
						else
						{
							var editor = (Editor)entry;
							editor.Text = value;
							editor.SendCompleted();
						}
					});
					break;
				case "pick":
					var eqp = rest.IndexOf('=');
					await HeadlessPlatform.InvokeAsync(() =>
					{
						var picker = Find(Screen.Read().Pickers, eqp >= 0 ? rest.Substring(0, eqp).Trim() : "", "no picker shown as").Value;
						Screen.Pick(picker, eqp >= 0 ? rest.Substring(eqp + 1).Trim() : rest);
					});
					break;
				case "back":
					// A picker's open list closes on back, as its dialog does.
					if (Screen.OpenPicker != null)
						Screen.OpenPicker = null;
					else
						await activity.PerformBackPressedAsync();
					break;
				case "key":
					var keys = rest.ToLowerInvariant().Split('+');
					var code = keys.Last() switch { "f12" => Keycode.F12, "enter" => Keycode.Enter, "escape" => Keycode.Escape, _ => throw new ArgumentException("unknown key " + rest) };
					await activity.PerformKeyEventAsync(new KeyEvent(KeyEventActions.Down, code, keys.Contains("ctrl") ? MetaKeyStates.CtrlOn : MetaKeyStates.None));
					await activity.PerformKeyEventAsync(new KeyEvent(KeyEventActions.Up, code, keys.Contains("ctrl") ? MetaKeyStates.CtrlOn : MetaKeyStates.None));
					break;
				case "link":
					await activity.PerformNewIntentAsync(new Intent(Intent.ActionView).SetDataAndType(Android.Net.Uri.Parse(rest), rest.StartsWith("file:") ? Evdanex.AppStudio.Net.ContentTypeInfo.GetContentTypesFromFileExtension(Path.GetExtension(rest))[0] : null));
					break;
				case "answer":
				case "cancel":
					TaskCompletionSource<string> answer;
					lock (_lock)
					{
						answer = _request?.Answer ?? throw new InvalidOperationException("the device is asked nothing");
						_request = null;
					}
					answer.TrySetResult(command == "answer" ? rest : null);
					break;
				default:
					throw new ArgumentException("unknown input; " + Help);
			}
			await HeadlessPlatform.WaitIdleAsync(TimeSpan.FromMilliseconds(300));
		}

		private static KeyValuePair<string, T> Find<T>(List<KeyValuePair<string, T>> items, string text, string notFound)
		{
			// "TEXT #N" is the Nth of several shown as TEXT.
			var nth = System.Text.RegularExpressions.Regex.Match(text, @"^(.+) #(\d+)$");
			if (nth.Success)
				return items.Where(p => string.Equals(p.Key, nth.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(int.Parse(nth.Groups[2].Value) - 1) is var n && n.Key != null
					? n : throw new ArgumentException($"{notFound} \"{text}\"");
			var found = items.Where(p => string.Equals(p.Key, text, StringComparison.OrdinalIgnoreCase)).ToList();
			if (found.Count == 0)
				found = items.Where(p => p.Key.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			if (found.Count == 0)
				throw new ArgumentException($"{notFound} \"{text}\"");
			return found[0];
		}

		/// <summary>
		/// Prints the screens shown since the last input that another page has replaced, the
		/// screen, then what happened outside it and what the device is asked.
		/// </summary>
		public static async Task ShowAsync()
		{
			var screen = await HeadlessPlatform.InvokeAsync(() =>
			{
				_printed = HeadlessPlatform.ShownPage;
				return Screen.Read().Text;
			});
			Print(screen);
		}

		/// <summary>Prints the screens replaced, the screen, then the events and what the device is asked.</summary>
		private static void Print(string screen)
		{
			lock (_lock)
			{
				foreach (var left in _left)
				{
					Console.WriteLine("============ screen (then replaced) ============");
					Console.Write(left);
				}
				_left.Clear();
				Console.WriteLine("==================== screen ====================");
				Console.Write(screen);
				foreach (var e in _events)
					Console.WriteLine("* " + e);
				_events.Clear();
				if (_request != null)
					Console.WriteLine("? The device is asked to " + _request.Value.Question);
				Console.WriteLine("================================================");
			}
		}
	}

	/// <summary>
	/// The screen as text, read off the visual tree of the page shown (on the UI thread): the
	/// page's title, labels, entries with their values, [buttons] (a button with no text of its
	/// own is the texts around it, as on a composed button, or with none its tooltip or image's
	/// name), list rows, pickers, and the alert, action
	/// sheet or picker's list open. It also keeps what can be tapped and typed into, by the text shown.
	/// </summary>
	public class Screen
	{
		private readonly StringBuilder _text = new StringBuilder();

		public List<KeyValuePair<string, Action>> Tappables { get; } = new List<KeyValuePair<string, Action>>();

		public List<KeyValuePair<string, View>> Entries { get; } = new List<KeyValuePair<string, View>>();

		public List<KeyValuePair<string, Picker>> Pickers { get; } = new List<KeyValuePair<string, Picker>>();

		/// <summary>The picker whose items are listed (tapped), until one is picked or back is pressed.</summary>
		public static Picker OpenPicker { get; set; }

		/// <summary>Where the tappables of the layer on top (behind the shade of an open menu or flyout) start.</summary>
		private int _layer;

		public string Text => _text.ToString();

		private string _lastText = "";

		public static Screen Read(Page page = null)
		{
			var s = new Screen();
			var dialog = page == null ? HeadlessPlatform.OpenDialog : null;
			page = page ?? HeadlessPlatform.ShownPage ?? HeadlessPlatform.FindShownPage();
			if (page == null)
			{
				s._text.AppendLine("(no page shown)");
				return s;
			}
			s._text.AppendLine("# " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title));
			foreach (var item in page.ToolbarItems)
				s.AddTappable(item.Text, 0, ((IMenuItemController)item).Activate);
			s.Walk(page, 0);
			// An open menu or flyout covers the page: its own buttons come first.
			s.MoveToFront(s._layer);
			var walked = s.Tappables.Count;
			switch (dialog)
			{
				case AlertArguments alert:
					s._text.AppendLine($"-- dialog: {alert.Title} --");
					s._text.AppendLine(alert.Message);
					if (alert.Accept != null)
						s.AddTappable(alert.Accept, 1, () => HeadlessPlatform.AnswerDialog(true));
					s.AddTappable(alert.Cancel, 1, () => HeadlessPlatform.AnswerDialog(false));
					break;
				case ActionSheetArguments sheet:
					s._text.AppendLine($"-- menu: {sheet.Title} --");
					foreach (var b in sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null))
						s.AddTappable(b, 1, () => HeadlessPlatform.AnswerDialog(b == sheet.Cancel ? null : b));
					break;
				case null when s.Pickers.Any(p => p.Value == OpenPicker):
					var picker = OpenPicker;
					s._text.AppendLine($"-- picker: {s.Pickers.FirstOrDefault(p => p.Value == picker).Key} --");
					foreach (var item in picker.Items.ToList())
						s.AddTappable(item, 1, () => Pick(picker, item));
					break;
			}
			// An alert, action sheet or picker's list covers the screen: its own buttons come first.
			s.MoveToFront(walked);
			return s;
		}

		private void MoveToFront(int index)
		{
			var covered = Tappables.GetRange(0, index);
			Tappables.RemoveRange(0, index);
			Tappables.AddRange(covered);
		}

		/// <summary>Picks the item shown as the text (the whole text, else a part of it), as a phone's picker does, and closes its list.</summary>
		public static void Pick(Picker picker, string text)
		{
			var items = picker.Items.Select((item, i) => new KeyValuePair<string, int>(item, i)).ToList();
			var found = items.FirstOrDefault(p => string.Equals(p.Key, text, StringComparison.OrdinalIgnoreCase));
			if (found.Key == null)
				found = items.FirstOrDefault(p => p.Key.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
			if (found.Key == null)
				throw new ArgumentException($"no item \"{text}\" in the picker; its items: {string.Join(", ", picker.Items)}");
			OpenPicker = null;
			picker.SelectedIndex = found.Value;
		}

		private void Line(int depth, string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return;
			_text.Append(' ', 2 * Math.Min(depth, 10)).AppendLine(text.Replace("\n", " ").Trim());
			_lastText = text.Trim();
		}

		private void AddTappable(string text, int depth, Action tap)
		{
			text = string.IsNullOrWhiteSpace(text) ? "?" : text.Replace("\n", " ").Trim();
			Line(depth, $"[{text}]");
			Tappables.Add(new KeyValuePair<string, Action>(text, tap));
		}

		private void Walk(Element element, int depth)
		{
			if (element is VisualElement ve && !ve.IsVisible)
				return;
			switch (element)
			{
				case Button button:
					AddTappable(button.Text, depth, ((IButtonController)button).SendClicked);
					return;
				case InputView input when input is Entry || input is Editor || input is SearchBar:
					var placeholder = (input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder ?? (input as SearchBar)?.Placeholder;
					var name = !string.IsNullOrEmpty(placeholder) ? placeholder : _lastText;
					Line(depth, $"<{name}: {((input as Entry)?.Text ?? (input as Editor)?.Text ?? (input as SearchBar)?.Text)}>");
					Entries.Add(new KeyValuePair<string, View>(name ?? "", input));
					return;
				case Label label:
					Line(depth, label.FormattedText?.ToString() ?? label.Text);
					return;
				case Xamarin.Forms.CheckBox checkBox:
					Line(depth, checkBox.IsChecked ? "[x]" : "[ ]");
					return;
				case Switch sw:
					Line(depth, sw.IsToggled ? "(on)" : "(off)");
					return;
				case Picker picker:
					// A picker shows its items by their display texts (Items); tapped, it lists them.
					var title = !string.IsNullOrEmpty(picker.Title) ? picker.Title : _lastText;
					Line(depth, $"<{title}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.SelectedItem)}>");
					Pickers.Add(new KeyValuePair<string, Picker>(title ?? "", picker));
					Tappables.Add(new KeyValuePair<string, Action>(title ?? "", () => OpenPicker = picker));
					return;
				case ListView list:
					WalkRows(list.ItemsSource, list.ItemTemplate, depth, (item, index) => list.NotifyRowTapped(index, null));
					return;
				case ItemsView items:
					WalkRows(items.ItemsSource, items.ItemTemplate, depth, (item, index) =>
					{
						if (items is SelectableItemsView selectable)
							selectable.SelectedItem = item;
					});
					return;
			}
			// The shade of an open menu or flyout: what follows lies on top of the page.
			if (element is VisualElement shade && shade.BackgroundColor == Evdanex.AppStudio.Client.Views.RootFrame.GlassColor)
				_layer = Tappables.Count;
			// A touch fires tap gestures and buttons, not clicks (a mouse's).
			if (element is View view && view.GestureRecognizers.Any(g => g is TapGestureRecognizer)
				|| ((IElementController)element).LogicalChildren.Any(c => c is Button b && string.IsNullOrEmpty(b.Text) && b.IsVisible))
			{
				var texts = string.Join(" ", Texts(element));
				AddTappable(texts.Length > 0 ? texts : ImageName(element), depth, () => Tap(element));
				return;
			}
			foreach (var child in ((IElementController)element).LogicalChildren.ToList())
				Walk(child, depth + 1);
		}

		private void WalkRows(IEnumerable source, DataTemplate template, int depth, Action<object, int> tap)
		{
			var index = 0;
			foreach (var item in source ?? new object[0])
			{
				var i = index++;
				var text = item?.ToString();
				if (template != null)
				{
					var content = (template is DataTemplateSelector selector ? selector.SelectTemplate(item, null) : template).CreateContent();
					var row = content is ViewCell cell ? cell.View : content as Element;
					if (row != null)
					{
						row.BindingContext = item;
						text = string.Join(" ", Texts(row));
					}
				}
				AddTappable(text, depth, () => tap(item, i));
			}
		}

		/// <summary>The texts shown inside an element.</summary>
		private static IEnumerable<string> Texts(Element element)
		{
			if (element is VisualElement ve && !ve.IsVisible)
				yield break;
			var own = (element as Label)?.Text ?? (element as Button)?.Text ?? (element as Entry)?.Text;
			if (!string.IsNullOrWhiteSpace(own))
				yield return own.Trim();
			foreach (var child in ((IElementController)element).LogicalChildren)
				foreach (var t in Texts(child))
					yield return t;
		}

		/// <summary>
		/// What an image-only button shows: its tooltip, else the name of its image (System.X for
		/// a system image, also when the platform has no picture for it).
		/// </summary>
		private static string ImageName(Element element)
		{
			var button = element as Evdanex.AppStudio.Client.Views.MobileButton ?? element.Parent as Evdanex.AppStudio.Client.Views.MobileButton;
			if (button == null)
				return ((IElementController)element).LogicalChildren.Select(ImageName).FirstOrDefault(n => n != null);
			if (!string.IsNullOrWhiteSpace(button.ToolTip))
				return button.ToolTip;
			return button.Image?.Name ?? (button.SystemImage != SystemImage.None ? "System." + button.SystemImage : null);
		}

		/// <summary>Taps an element: its own button with no text (a composed button), else its tap gestures.</summary>
		private static void Tap(Element element)
		{
			var button = ((IElementController)element).LogicalChildren.OfType<Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && b.IsVisible);
			if (button != null)
			{
				((IButtonController)button).SendClicked();
				return;
			}
			var view = (View)element;
			foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
				tap.SendTapped(view);
		}
	}
}
