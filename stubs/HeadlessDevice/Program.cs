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
  tap TEXT            tap the button, row or dialog button shown with TEXT ([TEXT] on the screen)
  type FIELD = VALUE  type VALUE into the entry shown as FIELD (its placeholder or the text before it) and press Enter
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
			activity.Finished += (_, __) => Event("the app was closed");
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
						else
						{
							var editor = (Editor)entry;
							editor.Text = value;
							editor.SendCompleted();
						}
					});
					break;
				case "back":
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
			lock (_lock)
			{
				foreach (var left in _left)
				{
					Console.WriteLine("============ screen (then replaced) ============");
					Console.Write(left);
				}
				_left.Clear();
			}
			Console.WriteLine("==================== screen ====================");
			Console.Write(screen);
			lock (_lock)
			{
				foreach (var e in _events)
					Console.WriteLine("* " + e);
				_events.Clear();
				if (_request != null)
					Console.WriteLine("? The device is asked to " + _request.Value.Question);
			}
			Console.WriteLine("================================================");
		}
	}

	/// <summary>
	/// The screen as text, read off the visual tree of the page shown (on the UI thread): the
	/// page's title, labels, entries with their values, [buttons] (a button with no text of its
	/// own is the texts around it, as on a composed button, or with none its tooltip or image's
	/// name), list rows, and the alert or action
	/// sheet open. It also keeps what can be tapped and typed into, by the text shown.
	/// </summary>
	public class Screen
	{
		private readonly StringBuilder _text = new StringBuilder();

		public List<KeyValuePair<string, Action>> Tappables { get; } = new List<KeyValuePair<string, Action>>();

		public List<KeyValuePair<string, InputView>> Entries { get; } = new List<KeyValuePair<string, InputView>>();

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
			}
			return s;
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
				case InputView input when input is Entry || input is Editor:
					var placeholder = (input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder;
					var name = !string.IsNullOrEmpty(placeholder) ? placeholder : _lastText;
					Line(depth, $"<{name}: {((input as Entry)?.Text ?? (input as Editor)?.Text)}>");
					Entries.Add(new KeyValuePair<string, InputView>(name ?? "", input));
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
					// A picker shows its items by their display texts (Items).
					Line(depth, $"<{picker.Title}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.SelectedItem)}>");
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
			if (element is View view && view.GestureRecognizers.Any(g => g is TapGestureRecognizer || g is ClickGestureRecognizer)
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
			foreach (var g in view.GestureRecognizers.ToList())
			{
				if (g is TapGestureRecognizer tap)
					tap.SendTapped(view);
				else if (g is ClickGestureRecognizer click)
					click.SendClicked(view, ButtonsMask.Primary);
			}
		}
	}
}
