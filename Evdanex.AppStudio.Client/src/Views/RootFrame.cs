/*
 * Hosts a page's content in a grid and stacks overlays above it. The layers are a developer side
 * panel, a glass layer while the root menu is expanded, a busy layer while registered calculated
 * properties are invalid, the root menu, and a stack of flyouts. Flyouts come from CreateFlyout,
 * which records them in _flyouts and leaves only the newest active. Flyout.Show adds the flyout's
 * grid to _gMain, and Close removes it and reactivates the one below. ShowMenuAsync,
 * ShowMessagePromptAsync and ShowInputAsync each build content, show it in a flyout and return a
 * task that a TaskCompletionSource completes from a button or a close. The frame binds to its
 * PageState when its Parent is set, and Release detaches the grids.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views
{
	public class RootFrame : ContentView
	{
		/// <summary>
		/// One brush serves both themes, so the glass looks the same in light and dark mode.
		/// </summary>
		private static readonly MobileBrush GlassBrush = new MobileThemeSelectorBrush()
		{
			LightThemeBrush = new MobileSolidColorBrush("#D0808080"),
			DarkThemeBrush = new MobileSolidColorBrush("#D0808080")
		};
		public static Color GlassColor => GlassBrush.GetColor();
		/// <summary>
		/// Supplies FrameSmallMaxSize, the width threshold used by SetupRootMenuCollapsedWidth.
		/// </summary>
		private static readonly Tailor Tailor = new Tailor();

		private SmartGrid _gMain;
		private SmartGrid _gDeveloper;
		private ContentPresenter _mainContent;
		private readonly SmartGrid _calculatingBorder;
		private bool _isCalculating;
		/// <summary>
		/// Debounces re-evaluation of IsCalculating after any registered calculated property
		/// changes validity.
		/// </summary>
		private readonly DelayedTaskAggregator _dtaIsValidCalculatedBindableValue;
		/// <summary>
		/// Used as a set of registered properties and as the lock guarding it.
		/// </summary>
		private readonly Dictionary<DataItemProperty, DataItemProperty> _calculatedProperties = new Dictionary<DataItemProperty, DataItemProperty>();

		private PageState _ps;
		/// <summary>
		/// Starts at false and replays the latest value to each new subscriber.
		/// </summary>
		private readonly BehaviorSubject<bool> _whenIsMenuButtonVisibleChanged = new BehaviorSubject<Boolean>(false);
		private DelayedTaskAggregator _dtaDeveloperPanelChange;
		/// <summary>
		/// Set by InvokeDeveloperPanelChange and cleared by DeveloperInvoke, so a pending change
		/// can be flushed before the callback is replaced.
		/// </summary>
		private bool _wasDeveloperPanelOnChangeRequest;
		private Action _developerPanelOnChange;
		private View _developerPanelSticker;
		private readonly List<Flyout> _flyouts = new List<Flyout>();

		/// <summary>
		/// Null when there is no current PageState or it has no RootFrame yet.
		/// </summary>
		public static RootFrame Current => PageState.Current?.RootFrame;

		/// <summary>
		/// The setter shows or hides the busy overlay directly and raises no change notification.
		/// </summary>
		public bool IsCalculating
		{
			get => _isCalculating;
			set
			{
				_isCalculating = value;
				_calculatingBorder.IsVisible = value;
			}
		}
		public RootFrame()
		{
			// Column 0 (star) holds the page content and column 1 (auto) the developer panel.
			// Children added later draw above earlier ones, so the add order below sets the
			// stacking.
			_gMain = new KeyboardView();
			_gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			_gMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			_gMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			_mainContent = new ContentPresenter();
			_gMain.Children.Add(_mainContent);

			_gDeveloper = new SmartGrid
			{
				WidthRequest = 300,
				Padding = new Thickness(4),
				IsVisible = false
			};
			Grid.SetColumn(_gDeveloper, 1);
			_gMain.Children.Add(_gDeveloper);

			// Tapping the glass outside the expanded menu collapses it.
			var b = new Button { Command = DelegateCommand.CreateWeak(_ => RootMenu.IsExpanded = false) };
			ConfigureGlassButton(b);
			var glass = new SmartGrid
			{
				BackgroundColor = GlassColor,
				IsVisible = false,
				Content = b
			};
			// Spans both columns so the developer panel is covered too.
			Grid.SetColumnSpan(glass, 2);
			_gMain.Children.Add(glass);

			var ai = new RingActivityIndicator
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				IsRunning = true,
				IsEnabled = true,
				Color = ViewBuilder.EvdanexColor
			};
			// On macOS the indicator fills the width at a fixed height and is scaled up.
			if (MobileHost.Configuration.Platform == MobilePlatform.MacOS)
			{
				ai.HorizontalOptions = LayoutOptions.Fill;
				ai.VerticalOptions = LayoutOptions.Center;
				ai.HeightRequest = 60;
				ai.Scale = 2;
			}
			_calculatingBorder = new SmartGrid
			{
				BackgroundColor = GlassColor,
				Content = ai
			};

			// Must run after _calculatingBorder is assigned, because the setter dereferences it.
			IsCalculating = false;
			_gMain.Children.Add(_calculatingBorder);

			// Runs 25 ms after the last trigger. If every registered property is valid, the
			// overlay hides at once. Otherwise it waits a second and shows the overlay only if
			// something is still invalid, so short recalculations cause no flash.
			_dtaIsValidCalculatedBindableValue = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(25), async () =>
			{
				if (GetIsValidCalculatedBindableValue())
				{
					IsCalculating = false;
				}
				else
				{
					await Task.Delay(1000);
					if (GetIsValidCalculatedBindableValue())
						return;

					IsCalculating = true;
				}
			}, true);

			// Added after the glass and busy layers, so the menu stays above them.
			RootMenu = new RootMenu();
			_gMain.Children.Add(RootMenu);
			((INotifyPropertyChanged)RootMenu).SubscribeToPropertyChanged(nameof(RootMenu.CollapsedWidth), OnRootMenuWidthChanged).Stick(this);
			((INotifyPropertyChanged)RootMenu).SubscribeToPropertyChanged(nameof(RootMenu.IsExpanded), () =>
			{
				// The glass exists only while the menu is expanded.
				glass.IsVisible = RootMenu.IsExpanded;
				CalcIsEnabled();
			}).Stick(this);
			// The subscriptions fire only on later changes, so the current state is applied once
			// here.
			CalcIsEnabled();
			OnRootMenuWidthChanged();


			Content = _gMain;
			// Re-evaluated on each resize because the menu mode depends on the frame width.
			SizeChanged += (s, e) =>
			{
				SetupRootMenuCollapsedWidth();
			};
		}
		/// <summary>
		/// Makes the button invisible but still tappable. On platforms other than iOS and Android
		/// it is also set to opacity 0.01.
		/// </summary>
		private static void ConfigureGlassButton(Button glassButton)
		{
			glassButton.BackgroundColor = Color.Transparent;
			glassButton.BorderColor = Color.Transparent;
			glassButton.BorderWidth = 0;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
				case Device.Android:
					break;
				default:
					glassButton.Opacity = 0.01;
					break;
			}
		}

		public bool IsReleased { get; private set; }

		/// <summary>
		/// After this, _gMain and _gDeveloper are null. Flyout checks IsReleased, and
		/// HideDeveloperPanel and OnRootMenuWidthChanged check for null, before touching them.
		/// </summary>
		public void Release()
		{
			IsReleased = true;
			Content = null;

			_gMain.Children.Clear();
			_gMain = null;
			_gDeveloper.Children.Clear();
			_gDeveloper = null;
			_mainContent = null;
		}

		/// <summary>
		/// Only calculated properties outside the designer host are tracked.
		/// </summary>
		internal void RegisterCalculatedProperty(DataItemProperty dip)
		{
			if (!dip.Metadata.IsCalculated)
				return;
			if (dip.DataItem.MobileHost is Designer.DesignedHost)
				return;

			// The duplicate check runs under the lock, so each property is subscribed only once.
			// The subscription is stuck to the dictionary's lifetime.
			var newRegistration = false;
			lock (_calculatedProperties)
			{
				if (!_calculatedProperties.ContainsKey(dip))
				{
					newRegistration = true;
					_calculatedProperties[dip] = dip;
				}
			}
			if (!newRegistration)
				return;

			((INotifyPropertyChanged)dip).SubscribeToPropertyChanged(nameof(DataItemProperty.IsValidCalculatedBindableValue), () => _dtaIsValidCalculatedBindableValue.Execute()).Stick(_calculatedProperties);
			// Re-evaluates at once, since the new property may already be invalid.
			_dtaIsValidCalculatedBindableValue.Execute();
		}
		/// <summary>
		/// An empty set yields true, so nothing registered means no overlay.
		/// </summary>
		private bool GetIsValidCalculatedBindableValue()
		{
			lock (_calculatedProperties)
				return _calculatedProperties.Keys.All(i => i.IsValidCalculatedBindableValue);
		}
		/// <summary>
		/// Returns a snapshot list taken under the lock.
		/// </summary>
		public List<DataItemProperty> GetInvalidCalculatedProperties()
		{
			lock (_calculatedProperties)
				return _calculatedProperties.Keys.Where(i => !i.IsValidCalculatedBindableValue).ToList();
		}

		/// <summary>
		/// Binds to the page's state only the first time Parent is set, and later changes are
		/// ignored. It throws if the parent is not an IPageWithState with a PageState.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == nameof(Parent))
			{
				if (_ps != null)
					return;

				_ps = (Parent as IPageWithState)?.PageState;
				if (_ps == null)
					throw new NullReferenceException("Set PageState before InitializeComponent()");
				_ps.RootFrame = this;
			}
		}

		public RootMenu RootMenu { get; }

		/// <summary>
		/// Shifts the content right by the collapsed menu width so the collapsed menu does not
		/// cover it. A CollapsedWidth of 48 gives a left margin of 48.
		/// </summary>
		internal void OnRootMenuWidthChanged()
		{
			var gMain = _mainContent;
			if (gMain == null)
				return;
			var rootMenuCollapsedWidth = RootMenu?.CollapsedWidth ?? 0;
			gMain.Margin = new Thickness(rootMenuCollapsedWidth, 0, 0, 0);
		}
		public IObservable<bool> WhenIsMenuButtonVisibleChanged => _whenIsMenuButtonVisibleChanged;
		private void SetupRootMenuCollapsedWidth()
		{
			// True when the frame is at least Tailor.FrameSmallMaxSize wide. Then the collapsed
			// menu stays visible and observers receive false, while narrower frames hide it and
			// receive true.
			var isSmallFrameSize = Width >= Tailor.FrameSmallMaxSize;
			RootMenu.IsHiddenWhenCollapsed = !isSmallFrameSize;
			_whenIsMenuButtonVisibleChanged.OnNext(!isSmallFrameSize);
		}
		/// <summary>
		/// Fire-and-forget wrapper that discards the chosen item's name.
		/// </summary>
		public async void ShowMenu(IList<ActionItem> menuItems, bool useTapPosition = false, View preview = null)
		{
			await ShowMenuAsync(menuItems, useTapPosition, preview).ConfigureAwait(false);
		}
		/// <summary>
		/// Returns null without showing anything for an empty list. Otherwise it returns the
		/// MenuName of the tapped item, or null if the flyout closes first. Continuations run
		/// asynchronously, so awaiting code does not run inside the button handler.
		/// </summary>
		public async Task<string> ShowMenuAsync(IList<ActionItem> menuItems, bool useTapPosition, View preview = null)
		{
			var result = default(string);
			if (menuItems.Count == 0)
				return result;

			var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			Flyout flyout = CreateFlyout(useTapPosition);

			var g = new SmartGrid
			{
				BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
			};
			// With a preview, the buttons sit side by side in one auto row. Without one, they
			// stack in one auto column.
			if (preview != null)
			{
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}
			else
			{
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			}

			var buttonsAndActions = new List<MobileButton>();
			foreach (var ai in menuItems)
			{
				var b = MobileButton.Create(ai);
				var baseCommand = b.Command;

				// The result is set before the item's own command runs, and then the flyout closes
				// through CreateCommand.
				b.Command = flyout.CreateCommand(p =>
				{
					tcs.TrySetResult(ai.MenuName);
					baseCommand?.Execute(p);
				});
				buttonsAndActions.Add(b);
			}

			// If any item has an image, every button reserves the image area so the texts line up.
			var isAnyImage = buttonsAndActions.Any(b => b.Image != null);
			for (var i = 0; i < buttonsAndActions.Count; i++)
			{
				var b = buttonsAndActions[i];
				if (preview != null)
				{
					g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					b.IsImageVisible = isAnyImage;
					Grid.SetColumn(b, i);
				}
				else
				{
					g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					b.IsImageVisible = isAnyImage;
					Grid.SetRow(b, i);
				}
				g.Children.Add(b);
			}
			// Wraps everything in a grid with the buttons right-aligned in row 0 and the preview
			// in row 1.
			if (preview != null)
			{
				var g2 = new SmartGrid
				{
					BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
				};
				g2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				g2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				g2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				g.HorizontalOptions = LayoutOptions.End;
				g2.Children.Add(g);

				Grid.SetRow(preview, 1);
				g2.Children.Add(preview);
				g = g2;
			}
			// The later close after a tap cannot overwrite the result, because TrySetResult keeps
			// the first value.
			flyout.WhenClosed.Subscribe(b => tcs.TrySetResult(default)).Stick(flyout);
			var sv = new ScrollView
			{
				Content = g,
				Orientation = ScrollOrientation.Both
			};
			flyout.Show(sv, true);

			result = await tcs.Task.ConfigureAwait(false);

			return result;
		}
		/// <summary>
		/// Yields true for an IsDefault action, false for an IsCancel action and null for any
		/// other. WhenClosed is not subscribed, so only a button completes the task.
		/// </summary>
		public Task<bool?> ShowMessagePromptAsync(MessagePromptSettings mps)
		{
			var tsc = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
			Flyout flyout = CreateFlyout(false);

			var s = new SmartGrid
			{
				BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
				Padding = 16
			};
			var columnDefinitionWindow = new ColumnDefinition { Width = GridLength.Auto };
			s.ColumnDefinitions.Add(columnDefinitionWindow);
			var rowDefinitionMessage = new RowDefinition { Height = GridLength.Auto };
			s.RowDefinitions.Add(rowDefinitionMessage);
			s.RowDefinitions.Add(new RowDefinition { Height = 2 });
			s.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var s2 = new Layouts.StackLayout() { Orientation = StackOrientation.Vertical, Margin = 4 };
			// Splits the message into labels of at most 100 lines each. A 250-line message gives
			// labels of 100, 100 and 50 lines.
			var ls = mps.Message.Split('\n').ToList();
			while (ls.Count > 0)
			{
				var cnt = Math.Min(ls.Count, 100);
				s2.Children.Add(new Label
				{
					Text = string.Join("\n", ls.Take(cnt)),
					HorizontalTextAlignment = TextAlignment.Start,
					TextColor = MobileView.SystemForegroundColor.GetColor()
				});
				ls.RemoveRange(0, cnt);
			}
			var sv = new ScrollView
			{
				Orientation = ScrollOrientation.Vertical,
				Content = s2
			};
			s.Children.Add(sv);
			var stickToFrameH = false;
			var stickToFrameW = false;
			// Once the dialog grows to within 10 units of the frame, its message row or column
			// switches to star and the dialog is pinned to the frame size minus 10, so the text
			// scrolls. With a frame height of 600, a dialog of 595 triggers this (605 >= 600) and
			// gets HeightRequest 590. The flags make the switch one-way, and Height > 0 skips it
			// before the frame is measured.
			s.SubscribeToSizeChangedEvent(() =>
			{
				if (!stickToFrameH && s.Height + 10 >= Height && Height > 0)
				{
					rowDefinitionMessage.Height = GridLength.Star;
					stickToFrameH = true;
				}
				if (!stickToFrameW && s.Width + 10 >= Width && Width > 0)
				{
					columnDefinitionWindow.Width = GridLength.Star;
					stickToFrameW = true;
				}
				WhenSizeChanged();
			}).Stick(s);

			void WhenSizeChanged()
			{
				if (stickToFrameH)
				{
					s.HeightRequest = Height - 10;
				}
				if (stickToFrameW)
				{
					s.WidthRequest = Width - 10;
				}
			}
			// Keeps a pinned dialog matched to the frame when the frame resizes.
			this.SubscribeToSizeChangedEvent(WhenSizeChanged).Stick(s);

			var g = new WrapLayout
			{
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetRow(g, 2);
			s.Children.Add(g);

			var actionItems = mps.ActionItems;
			MobileButton defaultButton = default, cancelButton = default;
			for (var i = 0; i < actionItems.Length; i++)
			{
				// A per-iteration copy, so each command reports its own button index.
				var localIndex = i;
				var ai = actionItems[i];
				var b = new MobileButton
				{
					Text = ai.Text,
					Image = ai.Image,
					IsImageVisible = ai.Image != null,
					Command = flyout.CreateCommand(p =>
					{
						// Runs the action's command, then records the clicked index, then
						// completes the task.
						ai.Command?.Execute(p);
						mps.SetButtonClicked(localIndex);
						if (ai.IsDefault)
						{
							tsc.TrySetResult(true);
						}
						else if (ai.IsCancel)
						{
							tsc.TrySetResult(false);
						}
						else
						{
							tsc.TrySetResult(default);
						}
					}),
					CommandParameter = ai.CommandParameter,
					BackgroundColor = GetButtonColor(ai.IsDefault),
				};
				g.Children.Add(b);
				// defaultButton ends as the first action and cancelButton as the first IsDefault
				// action. Focus goes to the latter, or to the first action if none is IsDefault.
				if (defaultButton is null)
					defaultButton = b;
				if (cancelButton is null && ai.IsDefault)
					cancelButton = b;
			}

			flyout.Show(s, false);
			(cancelButton??defaultButton)?.Focus();

			return tsc.Task;
		}
		/// <summary>
		/// Asks for a text: the message, an entry (an editor when multiline) and the commit and
		/// cancel buttons. Gives the text typed on commit, null on cancel or close.
		/// </summary>
		public Task<string> ShowInputAsync(string message, string msgCommit = null, string msgCancel = null, bool isMultiline = false, MobileObjectType inputType = MobileObjectType.Text)
		{
			// The captions fall back to translated texts read through _ps, so the frame must
			// already be bound to its PageState.
			var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			Flyout flyout = CreateFlyout(false);
			var s = new Layouts.StackLayout { Orientation = StackOrientation.Vertical, Padding = 16, BackgroundColor = MobileView.SystemBackgroundColor.GetColor() };
			s.Children.Add(new Label { Text = message, TextColor = MobileView.SystemForegroundColor.GetColor() });
			// The numeric types only pick the numeric keyboard. The result is still the raw text.
			var isNumber = inputType == MobileObjectType.Integer || inputType == MobileObjectType.LongInteger || inputType == MobileObjectType.Double || inputType == MobileObjectType.Decimal;
			InputView input = isMultiline ? new Editor { AutoSize = EditorAutoSizeOption.TextChanges } : (InputView)new Entry();
			input.Keyboard = isNumber ? Keyboard.Numeric : Keyboard.Default;
			s.Children.Add(input);
			var g = new WrapLayout { HorizontalOptions = LayoutOptions.Center };
			// Commit turns a null Text into an empty string, so a commit is never confused with
			// cancel's null.
			g.Children.Add(new MobileButton { Text = msgCommit ?? _ps.Service.MobileHost.Translator["!Menu.OK"], BackgroundColor = GetButtonColor(true), Command = flyout.CreateCommand(() => tcs.TrySetResult(input.Text ?? string.Empty)) });
			g.Children.Add(new MobileButton { Text = msgCancel ?? _ps.Service.MobileHost.Translator["!Menu.Cancel"], BackgroundColor = GetButtonColor(false), Command = flyout.CreateCommand(() => tcs.TrySetResult(null)) });
			s.Children.Add(g);
			// After a button has completed the task, this close has no effect on the result.
			flyout.WhenClosed.Subscribe(b => tcs.TrySetResult(null)).Stick(flyout);
			flyout.Show(s, true);
			input.Focus();
			return tcs.Task;
		}
		/// <summary>
		/// In dark mode the buttons are accent or gray. In light mode they are accent at 30% alpha
		/// or light gray.
		/// </summary>
		private Color GetButtonColor(bool isDefault)
		{
			if (MobileHost.CurrentColorMode == ThemeColorMode.Dark)
			{
				return isDefault ? Color.Accent : Color.Gray;
			}
			else
			{
				return isDefault ? Color.Accent.MultiplyAlpha(0.3) : Color.LightGray;
			}
		}
		/// <summary>
		/// Flyouts anchor to this view when no pointer position is available.
		/// </summary>
		public static View CurrentView { get; internal set; }

		private void CalcIsEnabled()
		{
			var isEnabled = _flyouts.Count == 0 && !RootMenu.IsExpanded;
		}

		/// <summary>
		/// Returns true when the back press was handled. The top flyout takes the press even when
		/// it cannot close. Otherwise an expanded menu is collapsed, and false lets the platform
		/// handle it.
		/// </summary>
		public bool OnBackButtonPressed()
		{
			Flyout flyout;
			lock (_flyouts)
				flyout = _flyouts.LastOrDefault();
			if (flyout != null)
			{
				if (flyout.AllowClose)
					flyout.Close(false);
				return true;
			}

			var rootMenu = RootMenu;
			if (rootMenu?.IsExpanded == true)
			{
				rootMenu.IsExpanded = false;
				return true;
			}
			return false;
		}

		public void HideDeveloperPanel()
		{
			if (_gDeveloper == null)
				return;
			_gDeveloper.IsVisible = false;
			_gDeveloper.Children.Clear();
		}
		/// <summary>
		/// Exceptions from the callback are swallowed, and the pending flag is always cleared.
		/// </summary>
		private void DeveloperInvoke()
		{
			try
			{
				_developerPanelOnChange?.Invoke();
			}
			catch
			{
			}
			finally
			{
				_wasDeveloperPanelOnChangeRequest = false;
			}
		}
		public void ShowDeveloperPanel(string header, View view, Action onChange, View sticker = null, Func<List<ActionItem>> getMenuMore = null)
		{
			// The 0.75 s aggregator is created once. When it fires, it runs the callback and then
			// hides the panel if a sticker was given but no Page is found among its ancestors.
			if (_dtaDeveloperPanelChange == null)
				_dtaDeveloperPanelChange = new DelayedTaskAggregator(TimeSpan.FromSeconds(0.75), () =>
				{
					DeveloperInvoke();
					Element parent = _developerPanelSticker;
					if (parent != null)
					{
						while (parent != null)
						{
							parent = parent.Parent;
							if (parent is Page)
							{
								break;
							}
						}
						if (parent == null && _gDeveloper != null)
						{
							_gDeveloper.IsVisible = false;
						}
					}
				}, true);

			// Row 0 holds the header and the optional More button, and row 1 holds the supplied
			// view.
			var g = new SmartGrid();
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			var g2 = new SmartGrid();
			g2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			g2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			g2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g2.Children.Add(new Label { Text = header, TextStyle = "ViewHeader", VerticalOptions = LayoutOptions.Center });
			if (getMenuMore != null)
			{
				// The items are read when tapped, and the menu opens at the tap position only if
				// there are some.
				var ai = MobileMenuItem.GetDefaultActionItemPart(RootMenu.Service.MobileHost, "@System.More");
				ai.Command = DelegateCommand.CreateWeak(_ =>
				{
					var items = getMenuMore();
					if (items != null && items.Count > 0)
					{
						ShowMenu(items, true);
					}
				});
				var button = MobileButton.Create(ai);
				button.IsSquare = true;
				Grid.SetColumn(button, 1);
				g2.Children.Add(button);
			}
			g.Children.Add(g2);
			Grid.SetRow(view, 1);
			g.Children.Add(view);

			// Replaces any earlier panel content. The theme colour is resolved once, here.
			_gDeveloper.Content = g;
			_gDeveloper.BackgroundColor = new MobileThemeSelectorBrush()
			{
				LightThemeBrush = new MobileSolidColorBrush("#FFD3D3D3"),
				DarkThemeBrush = new MobileSolidColorBrush("#FF606060"),
			}.GetColor();
			_gDeveloper.IsVisible = true;
			// Flushes a pending change to the previous callback before it is replaced.
			if (_wasDeveloperPanelOnChangeRequest)
				DeveloperInvoke();
			_developerPanelOnChange = onChange;
			_developerPanelSticker = sticker;
		}
		/// <summary>
		/// The flag is set even before any panel exists, and the aggregator runs only once
		/// ShowDeveloperPanel has created it.
		/// </summary>
		public void InvokeDeveloperPanelChange()
		{
			_wasDeveloperPanelOnChangeRequest = true;
			_dtaDeveloperPanelChange?.Execute();
		}
		public void OnReturnToPage()
		{
			RootMenu.OnReturnToPage();
			InvokeDeveloperPanelChange();
		}

		/// <summary>
		/// Computes its position at construction and marks every older flyout inactive. It is
		/// registered here but appears only when Show adds it to _gMain.
		/// </summary>
		public Flyout CreateFlyout(bool nearCurrentView = true)
		{
			var flyout = new Flyout(this, nearCurrentView);
			lock (_flyouts)
			{
				foreach (var f in _flyouts)
					f.IsActive = false;
				_flyouts.Add(flyout);
				flyout.IsActive = true;
			}
			CalcIsEnabled();
			return flyout;
		}
		/// <summary>
		/// Defaults to placing the content near the current view or pointer.
		/// </summary>
		public void ShowFlyout(View v, bool allowClose, bool isFullScreen = false)
		{
			CreateFlyout().Show(v, allowClose, isFullScreen);
		}
		/// <summary>
		/// The close is deferred through the dispatcher and uses Close's default result, true.
		/// </summary>
		public void OnEscape()
		{
			Flyout flyout;
			lock (_flyouts)
				flyout = _flyouts.LastOrDefault();
			if (flyout == null)
				return;
			if (!flyout.AllowClose)
				return;
			SmartDispatcher.CallLaterAsync(() => flyout.Close());
		}

		/// <summary>
		/// A frame-sized 3x3 grid whose auto centre cell holds the content. The outer star rows and
		/// columns are weighted by the space left, right, above and below the anchor.
		/// </summary>
		public class Flyout
		{
			private readonly SmartGrid _menu;
			private readonly Subject<bool> _whenClosed = new Subject<bool>();
			private bool _isActive;
			private readonly RootFrame _rf;
			public Flyout(RootFrame rf, bool nearCurrentView = true)
			{
				_rf = rf;
				// With equal weights of 1 the content is centred, which is what happens when no
				// anchor is known.
				double avh = 1, avb = 1;
				double avl = 1, avr = 1;
				var ptr = ApplicationService.Browser.UserExperience.PointerPosition;
				var v = CurrentView;
				if (nearCurrentView)
				{
					if (v != null || ptr != null)
					{
						// The pointer position wins over CurrentView. For a pointer at (100, 50)
						// in a 400x300 frame, the columns are 100*:auto:300* and the rows
						// 50*:auto:250*.
						if (ptr != null)
						{
							avl = ptr.Item1;
							avr = rf.Width - avl;
							avh = ptr.Item2;
							avb = rf.Height - avh;
						}
						else
						{
							// For a view, the right and bottom spaces exclude the view's own size.
							// A failed lookup leaves the centred weights.
							try
							{
								var p = v.GetScreenCoordinates(rf);
								avl = p.X;
								avr = rf.Width - avl - v.Width;
								avh = p.Y;
								avb = rf.Height - avh - v.Height;
							}
							catch
							{ }
						}
					}
				}
				// Clamped at zero because a star weight must not be negative.
				if (avl < 0) avl = 0;
				if (avr < 0) avr = 0;
				if (avh < 0) avh = 0;
				if (avb < 0) avb = 0;
				var menu = new SmartGrid
				{
					BackgroundColor = GlassColor,
				};
				menu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(avl, GridUnitType.Star) });
				menu.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				menu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(avr, GridUnitType.Star) });
				menu.RowDefinitions.Add(new RowDefinition { Height = new GridLength(avh, GridUnitType.Star) });
				menu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				menu.RowDefinitions.Add(new RowDefinition { Height = new GridLength(avb, GridUnitType.Star) });
				// Spans both columns of _gMain so it covers the developer panel as well.
				Grid.SetColumnSpan(menu, 2);
				_menu = menu;
			}
			/// <summary>
			/// Promotes the new top flyout, removes the grid unless the frame is released, then
			/// emits the result and completes WhenClosed.
			/// </summary>
			public void Close(Boolean result = true)
			{
				lock (_rf._flyouts)
				{
					_rf._flyouts.Remove(this);
					IsActive = false;
					var lastFlyout = _rf._flyouts.LastOrDefault();
					if (lastFlyout != null)
						lastFlyout.IsActive = true;
				}
				_rf.CalcIsEnabled();
				if (!_rf.IsReleased)
					_rf._gMain.Children.Remove(_menu);
				_whenClosed.OnNext(result);
				_whenClosed.OnCompleted();
			}
			/// <summary>
			/// OnActivateAction runs only on a change from inactive to active.
			/// </summary>
			public bool IsActive
			{
				get => _isActive;
				internal set
				{
					if (_isActive == value)
						return;
					_isActive = value;
					if (value)
					{
						OnActivateAction?.Invoke();
					}
				}
			}
			public Action OnActivateAction { get; set; }
			/// <summary>
			/// Every overload returns a weak command that runs the work, then closes this flyout on
			/// the dispatcher with result true. The close action is created on first use and
			/// reused.
			/// </summary>
			public ICommand CreateCommand(ICommand c)
			{
				return CreateCommand(new Action<object>(c.Execute));
			}
			public ICommand CreateCommand(Func<Task> task)
			{
				Action onCloseAction = default;
				return DelegateCommand.CreateWeak(async p =>
				{
					await task().ConfigureAwait(false);
					await SmartDispatcher.RunAsync(onCloseAction ?? (onCloseAction = () => Close()), false).ConfigureAwait(false);
				}, false, null, null);
			}
			public ICommand CreateCommand(Func<object, Task> task)
			{
				Action onCloseAction = default;
				return DelegateCommand.CreateWeak(async p =>
				{
					await task(p).ConfigureAwait(false);
					await SmartDispatcher.RunAsync(onCloseAction ?? (onCloseAction = () => Close()), false).ConfigureAwait(false);
				}, false, null, null);
			}
			public ICommand CreateCommand(Action action)
			{
				Action onCloseAction = default;
				return DelegateCommand.CreateWeak(async p =>
				{
					action();
					await SmartDispatcher.RunAsync(onCloseAction ?? (onCloseAction = () => Close()), false).ConfigureAwait(false);
				}, false, null, null);
			}
			public ICommand CreateCommand(Action<object> action)
			{
				Action onCloseAction = default;
				return DelegateCommand.CreateWeak(async p =>
				{
					action(p);
					await SmartDispatcher.RunAsync(onCloseAction ?? (onCloseAction = () => Close()), false).ConfigureAwait(false);
				}, false, null, null);
			}
			public bool AllowClose { get; private set; }
			public IObservable<bool> WhenClosed => _whenClosed;
			/// <summary>
			/// Marks the page visible before adding anything.
			/// </summary>
			public void Show(View v, bool allowClose = true, bool isFullScreen = false)
			{
				PageState.Current?.SetPageVisible();
				// Full-screen content tracks the frame size for as long as the view lives.
				if (isFullScreen)
				{
					_rf.SubscribeToSizeChangedEvent(() =>
					{
						v.WidthRequest = _rf.Width;
						v.HeightRequest = _rf.Height;
					}).Stick(v);
					v.WidthRequest = _rf.Width;
					v.HeightRequest = _rf.Height;
				}
				AllowClose = allowClose;
				// Tapping outside the content closes with result false, only when closing is
				// allowed.
				var glass = new Button { Command = DelegateCommand.CreateWeak(_ => { if (allowClose) Close(false); }) };
				ConfigureGlassButton(glass);
				var gGlass = new SmartGrid
				{
					BackgroundColor = Color.Transparent,
					Content = glass
				};
				Grid.SetRowSpan(gGlass, 3);
				Grid.SetColumnSpan(gGlass, 3);
				_menu.Children.Add(gGlass);
				if (!_rf.IsReleased)
					_rf._gMain.Children.Add(_menu);
				// On iOS, closeable content is pushed 48 units down from the top.
				if (allowClose && Device.RuntimePlatform == Device.iOS)
				{
					v.Margin = new Thickness(0, 48, 0, 0);
				}
				// The centre cell is capped at the overlay's size, so the content cannot exceed
				// the frame and is kept capped on resize.
				var gLimited = new SmartGrid();
				Grid.SetRow(gLimited, 1);
				Grid.SetColumn(gLimited, 1);
				_menu.Children.Add(gLimited);
				gLimited.Content = v;
				_menu.SubscribeToSizeChangedEvent(() =>
				{
					gLimited.MaximumWidthRequest = _menu.Width;
					gLimited.MaximumHeightRequest = _menu.Height;
				}).Stick(_menu);
				gLimited.MaximumWidthRequest = _menu.Width;
				gLimited.MaximumHeightRequest = _menu.Height;
			}
		}

	}
}
