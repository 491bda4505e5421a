// Stand-in for what Xamarin.Forms' Android renderers do for the shared code, on a phone with no
// screen (not part of Xamarin.Forms): one UI thread that runs everything queued with
// Device.BeginInvokeOnMainThread (and the awaits that resume there), timers and the animation
// ticker on it, the platform services Device needs, the system resources Application reads,
// and showing the page on top: each element shown is platform-enabled, and when the page shown
// changes it is laid out at the screen's size and gets Appearing (the one it replaces
// Disappearing), as a platform does. Alerts and action sheets (Page.DisplayAlert and
// DisplayActionSheet) wait in OpenDialog for the device's answer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
	public static class HeadlessPlatform
	{
		private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		private static Thread _uiThread;
		private static Page _shownPage;

		/// <summary>The screen's size in device-independent pixels (a common phone).</summary>
		public static Size ScreenSize { get; set; } = new Size(411, 731);

		/// <summary>The page on top, as last shown.</summary>
		public static Page ShownPage => _shownPage;

		/// <summary>The alert or action sheet waiting for an answer (AlertArguments or ActionSheetArguments), or null.</summary>
		public static object OpenDialog { get; private set; }

		/// <summary>Raised on the UI thread when another page comes on top, with the page that was shown, as it still looks.</summary>
		public static event Action<Page> PageLeaving;

		/// <summary>Raised on the UI thread for a work item that throws, which would end the app on a phone.</summary>
		public static event Action<Exception> UnhandledException;

		public static bool IsUiThread => Thread.CurrentThread == _uiThread;

		internal static void Initialize()
		{
			lock (_queue)
			{
				if (_uiThread != null)
					return;
				_uiThread = new Thread(RunUiThread) { IsBackground = true, Name = "UI" };
				_uiThread.Start();
			}
			Device.PlatformServices = new PlatformServices();
			Device.Info = new HeadlessDeviceInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			MessagingCenter.Subscribe<Page, AlertArguments>(typeof(HeadlessPlatform), Page.AlertSignalName, (_, a) => OpenDialog = a);
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(HeadlessPlatform), Page.ActionSheetSignalName, (_, a) => OpenDialog = a);
		}

		/// <summary>Queues an action on the UI thread.</summary>
		public static void Post(Action action)
		{
			Initialize();
			_queue.Add(action);
		}

		/// <summary>Runs an action on the UI thread and completes when it has run.</summary>
		public static Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return 0; });

		public static Task<T> InvokeAsync<T>(Func<T> func)
		{
			var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			Post(() =>
			{
				try
				{
					tcs.TrySetResult(func());
				}
				catch (Exception ex)
				{
					tcs.TrySetException(ex);
				}
			});
			return tcs.Task;
		}

		/// <summary>
		/// Completes once the UI thread has run everything queued so far and stayed idle for the
		/// settle time, or after five seconds of work (an animation or a refresh loop keeps it busy).
		/// </summary>
		public static async Task WaitIdleAsync(TimeSpan settle)
		{
			var until = DateTime.UtcNow.AddSeconds(5);
			do
			{
				await InvokeAsync(() => { });
				await Task.Delay(settle);
			}
			while (_queue.Count > 0 && DateTime.UtcNow < until);
			await InvokeAsync(UpdateShownPage);
		}

		/// <summary>Answers the open alert (true/false) or action sheet (the button's text, null = cancel).</summary>
		public static void AnswerDialog(object answer)
		{
			var dialog = OpenDialog;
			OpenDialog = null;
			if (dialog is AlertArguments alert)
				alert.SetResult(answer is bool b && b);
			else if (dialog is ActionSheetArguments sheet)
				sheet.SetResult(answer as string);
		}

		internal static void Show(Application application)
		{
			if (application.MainPage == null)
				throw new InvalidOperationException("The application has no MainPage to show.");
			// Each element shown gets a renderer on a platform, which marks it platform-enabled
			// (measured, laid out, alerts sent).
			application.DescendantAdded += (_, e) => EnablePlatform(e.Element);
			EnablePlatform(application.MainPage);
			UpdateShownPage();
		}

		private static void EnablePlatform(Element element)
		{
			if (element is VisualElement ve)
				ve.IsPlatformEnabled = true;
			foreach (var child in ((IElementController)element).LogicalChildren)
				EnablePlatform(child);
		}

		/// <summary>The page on top: the top modal page, else the current page of the main page's containers.</summary>
		public static Page FindShownPage()
		{
			var app = Application.Current;
			var page = app?.MainPage;
			if (page == null)
				return null;
			page = page.Navigation.ModalStack.LastOrDefault() ?? page;
			while (true)
			{
				switch (page)
				{
					case FlyoutPage fp when fp.Detail != null:
						page = fp.Detail;
						continue;
					case IPageContainer<Page> c when c.CurrentPage != null && c.CurrentPage != page:
						page = c.CurrentPage;
						continue;
				}
				return page;
			}
		}

		private static void UpdateShownPage()
		{
			var page = FindShownPage();
			if (page == _shownPage)
				return;
			var old = _shownPage;
			if (old != null)
				PageLeaving?.Invoke(old);
			_shownPage = page;
			old?.SendDisappearing();
			if (page == null)
				return;
			var root = Application.Current.MainPage;
			root.Layout(new Rectangle(Point.Zero, ScreenSize));
			if (page != root)
				page.Layout(new Rectangle(Point.Zero, ScreenSize));
			page.SendAppearing();
		}

		private static void RunUiThread()
		{
			SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
			foreach (var action in _queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					UnhandledException?.Invoke(ex);
				}
				if (_queue.Count == 0 && Application.Current?.MainPage != null)
				{
					try
					{
						UpdateShownPage();
					}
					catch (Exception ex)
					{
						UnhandledException?.Invoke(ex);
					}
				}
			}
		}

		private class UiSynchronizationContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => HeadlessPlatform.Post(() => d(state));

			public override void Send(SendOrPostCallback d, object state)
			{
				if (IsUiThread)
					d(state);
				else
					InvokeAsync(() => d(state)).GetAwaiter().GetResult();
			}

			public override SynchronizationContext CreateCopy() => this;
		}

		private class HeadlessDeviceInfo : DeviceInfo
		{
			public override Size PixelScreenSize => ScreenSize;
			public override Size ScaledScreenSize => ScreenSize;
			public override double ScalingFactor => 1;
		}

		private class SystemResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources() => new ResourceDictionary();
		}

		private class HeadlessTicker : Ticker
		{
			private Timer _timer;

			protected override void EnableTimer()
			{
				_timer = new Timer(_ => HeadlessPlatform.Post(() => SendSignals()), null, 16, 16);
			}

			protected override void DisableTimer()
			{
				_timer?.Dispose();
				_timer = null;
			}
		}

		private class PlatformServices : IPlatformServices
		{
			private static readonly HttpClient _http = new HttpClient();

			public bool IsInvokeRequired => !IsUiThread;

			public string RuntimePlatform => Device.Android;

			public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

			public void BeginInvokeOnMainThread(Action action) => Post(action);

			public Ticker CreateTicker() => new HeadlessTicker();

			public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

			public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

			public string GetMD5Hash(string input) => GetHash(input);

			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
			{
				switch (size)
				{
					case NamedSize.Micro: return 10;
					case NamedSize.Small: return 12;
					case NamedSize.Large: return 22;
					case NamedSize.Title: return 24;
					case NamedSize.Header: return 96;
					case NamedSize.Subtitle: return 16;
					case NamedSize.Caption: return 12;
					default: return 14;
				}
			}

			public Color GetNamedColor(string name) => Color.Default;

			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => _http.GetStreamAsync(uri, cancellationToken);

			public IIsolatedStorageFile GetUserStoreForApplication() => throw new PlatformNotSupportedException("The headless device has no isolated storage.");

			public void OpenUriAction(Uri uri) => global::Android.App.Application.Context.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView).SetDataAndType(global::Android.Net.Uri.Parse(uri.ToString()), null));

			public void StartTimer(TimeSpan interval, Func<bool> callback)
			{
				Timer timer = null;
				timer = new Timer(_ => Post(() =>
				{
					if (!callback())
						timer.Dispose();
					else
						timer.Change(interval, Timeout.InfiniteTimeSpan);
				}), null, interval, Timeout.InfiniteTimeSpan);
			}

			public void QuitApplication() => Post(() => Environment.Exit(0));

			/// <summary>A control's own size: a line of its text at 8 px a character, else a square touch target.</summary>
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
			{
				var text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text;
				var width = text != null ? Math.Max(8 * text.Length, 40) : 40;
				var height = 40.0;
				if (!double.IsInfinity(widthConstraint) && width > widthConstraint)
				{
					height *= Math.Ceiling(width / Math.Max(widthConstraint, 1));
					width = (int)widthConstraint;
				}
				return new SizeRequest(new Size(width, height));
			}
		}
	}
}
