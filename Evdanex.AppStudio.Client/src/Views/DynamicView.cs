/*
 * Shows a DataItem through a view chosen by ViewType and ViewName. Assigning Item, ViewType,
 * ViewName or ViewSettings schedules BuildViewAsync through a 5 ms aggregator, and the DataItem
 * bindable property reaches that path by wrapping its value in an ItemViewModel. Static helpers
 * build stand-alone views for system items (progress, loading), a progress ring, a "view not
 * found" label and buttons from view items. CreateViewSettings derives per-view settings with
 * sequencer ids. Embedded list view models are registered so DisposeEmbeddedLists can unbind and
 * dispose them together.
 */
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Threading;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using CM = Evdanex.AppStudio.Client.Extensions.MobileBrushExtensions;
using Evdanex.AppStudio.Runtime.View;
using System.Collections.Generic;
using Evdanex.AppStudio.Runtime.Model;
using System.Runtime.CompilerServices;
using Evdanex.AppStudio.Runtime;
using System.Linq;
using Evdanex.AppStudio.Net;
using System.Xml.Linq;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Views.Common;

namespace Evdanex.AppStudio.Client.Views
{
	public partial class DynamicView : ContentView, IBackgroundView, IView
	{
		#region private memebers

		private static readonly Logger Log = LogManager.GetLogger ("DynamicView");
		private ItemViewModel _item;
		private MobileObjectViewType _viewType;
		private string _viewName;
		private readonly DelayedTaskAggregator _dtaInvalidateView;
		private ViewSettings _viewSettings;
		private bool _diChanged;
		private ItemViewModel _lastItem;
		private MobileObjectViewType? _lastViewType;
		private string _lastViewName;
		private ViewSettings _lastViewSettings;
		private string _lastFrameProperties;
		private readonly object _sticker;
		private MobileObjectView _lastForceView;
		private readonly List<ObjectListViewModel> _embeddedLists;
		private Ribbon.Settings _ribbonSettings;
		#endregion

		#region public members
		public IViewItem ParentViewItem { get; set; }

		public ItemViewModel Item
		{
			get { return _item; }
			set
			{
				// An unchanged value returns early and does not schedule a rebuild.
				if (_item == value) return;
				_item = value;
				_dtaInvalidateView.Execute ();
			}
		}

		/// <summary>
		/// Prefers the wrapped item when it is a DataItem and otherwise falls back to the bindable
		/// DataItem value.
		/// </summary>
		DataItem IView.DataItem => Item?.Item as DataItem ?? DataItem;

		public bool IsMainView { get; set; }

		/// <summary>
		/// The change callback passes the new value to SetDataItem, so a null or non-DataItem value
		/// clears Item.
		/// </summary>
		public static readonly BindableProperty DataItemProperty = BindableProperty.Create (nameof (DataItem),
			typeof (DataItem), typeof (DynamicView), null,
			BindingMode.OneWay, null, (bindable, value, newValue)
				=> ((DynamicView) bindable).SetDataItem (newValue as DataItem)
		);
		public DataItem DataItem
		{
			get { return (DataItem) GetValue (DataItemProperty); }
			set { SetValue (DataItemProperty, value); }
		}

		private void SetDataItem (DataItem value)
		{
			// Every call creates a new wrapper, so Item's equality check always sees a change and
			// schedules a rebuild.
			Item = value != null ? new ItemViewModel (value) : null;
		}

		public MobileObjectViewType ViewType
		{
			get { return _viewType; }
			set
			{
				if (_viewType == value) return;
				_viewType = value;
				_dtaInvalidateView.Execute ();

			}
		}

		/// <summary>
		/// The callback forwards to the plain ViewName property. The getter reads _viewName, so
		/// assigning ViewName directly leaves ViewNameProperty's stored value as it was.
		/// </summary>
		public static readonly BindableProperty ViewNameProperty = BindableProperty.Create (nameof (ViewName),
			typeof (string), typeof (DynamicView), null, BindingMode.OneWay, null,
			(bindable, value, newValue) => ((DynamicView) bindable).ViewName = newValue as string);
		public string ViewName
		{
			get { return _viewName; }
			set
			{
				if (_viewName == value) return;
				_viewName = value;
				_dtaInvalidateView.Execute ();

			}
		}

		internal ViewSettings ViewSettings
		{
			get { return _viewSettings; }
			set
			{
				if (_viewSettings == value) return;
				_viewSettings = value;
				_dtaInvalidateView.Execute ();
			}
		}

		public MobileObjectView View { get; set; }

		public DynamicView ()
		{
			_sticker = new object ();
			_embeddedLists = new List<ObjectListViewModel> ();
			// These go through the setters, so CalcBackgroundColor runs once per assignment during
			// construction.
			BackgroundColorFromMouseOver = Color.Default;
			BackgroundColorFromSelection = Color.Default;
			BackgroundColorFromStyle = Color.Default;
			// The 5 ms delay merges bursts of Item, ViewType, ViewName and ViewSettings changes
			// into one BuildViewAsync call, run on the UI thread (it builds the content views).
			_dtaInvalidateView = new DelayedTaskAggregator (TimeSpan.FromMilliseconds (5), BuildViewAsync, true);
		}

		public ReferenceResolver ReferenceResolver { get; set; }

		#endregion

		#region Embedded Lists

		/// <summary>
		/// Runs under the same lock as RegisterEmbeddedList. A failure on one model is logged and
		/// the loop continues, and the list is emptied afterwards in every case.
		/// </summary>
		private void DisposeEmbeddedLists ()
		{
			lock (_embeddedLists)
			{
				foreach (var olvm in _embeddedLists)
				{
					try
					{
						olvm.ClearBinding ();
						olvm.Dispose ();
					}
					catch (Exception ex)
					{
						Log.Warn (ex, "DisposeEmbeddedLists");
					}
				}
				_embeddedLists.Clear ();
			}
		}

		public void RegisterEmbeddedList (ObjectListViewModel vm)
		{
			lock (_embeddedLists)
			{
				_embeddedLists.Add (vm);
			}
		}

		#endregion

		public event EventHandler<SwipedEventArgs> Swiped;

		/// <summary>
		/// On Android, a main view with swiping enabled always gets a GestureScrollView that
		/// re-raises Swiped with this view as sender, even for Neither. Otherwise, Neither returns
		/// the content unwrapped.
		/// </summary>
		private View CreateMainScrollView (View content, ScrollOrientation orientation)
		{
			if (Device.RuntimePlatform == Device.Android)
			{
				if (IsMainView && IsSwipeEnabled)
				{
					var gsw = new GestureScrollView
					{
						Orientation = orientation,
						Content = content
					};
					gsw.Swiped += (s, e) =>
					{
						Swiped?.Invoke (this, e);
					};
					return gsw;
				}
			}
			if (orientation == ScrollOrientation.Neither)
				return content;
			return new ScrollView { Orientation = orientation, Content = content };
		}

		/// <summary>
		/// Values inherited from the parent settings win; CommitCommand and DynamicView are filled
		/// only when unset. di must not be null.
		/// </summary>
		private ViewSettings CreateViewSettings (ViewSettings vsParent, DataItem di, MobileObjectView mov, ICommand commitCommand)
		{
			var vs = vsParent?.Clone () ?? new ViewSettings ();
			if (vs.CommitCommand == null)
			{
				vs.CommitCommand = commitCommand;
			}
			if (vs.DynamicView == null)
			{
				vs.DynamicView = this;
			}
			// With parent id "P", object "Order" and a View-type view named "Main" with an empty
			// SubName, the id is "PObject:Order;ViewType:View;ViewName:Main;ViewSubName:". The
			// second id is "PObject:Order;ViewName:Main;ViewSubName:". There is no separator after
			// the parent id.
			var sb = new System.Text.StringBuilder (vsParent?.Sequencer?.Id ?? "");
			if (vs.IsDesigner)
				sb.Append ("IsDesigner;");
			sb.Append ("Object:").Append (di.ObjectName);

			// This stays null unless the view type is View, Home or Root, so the sequencer then
			// receives null as its second id.
			System.Text.StringBuilder ssNoDetails = null;
			if (mov != null)
			{
				if (mov.ViewType == MobileObjectViewType.View
					|| mov.ViewType == MobileObjectViewType.Home
					|| mov.ViewType == MobileObjectViewType.Root
					)
				{
					ssNoDetails = new System.Text.StringBuilder (sb.ToString ());
					ssNoDetails.Append (";ViewName:").Append (mov.Name);
					ssNoDetails.Append (";ViewSubName:").Append (mov.SubName);
				}
				sb.Append (";ViewType:").Append (mov.ViewType);
				sb.Append (";ViewName:").Append (mov.Name);
				sb.Append (";ViewSubName:").Append (mov.SubName);
			}

			vs.Sequencer = new ViewSequencer (di, sb.ToString (), ssNoDetails?.ToString ());
			return vs;
		}

		/// <summary>
		/// The two named system items are built only when a MobileHost is present. Any other item
		/// becomes a label showing its Name, or null if it has no Name.
		/// </summary>
		public static View BuildSystemItemView (DataItem di)
		{
			var mh = di.MobileHost;
			if (mh != null)
			{
				switch (di.ObjectName)
				{
					case "System.Item.Progress":
						{
							// Four auto rows and one star column: title in row 0, progress bar and
							// percent label sharing row 1, status in row 2 and the go-offline
							// button in row 3.
							var g = new SmartGrid { MinimumWidthRequest = 200 };
							g.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
							g.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
							g.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });
							g.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto });

							g.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });

							var lTitle = new Label
							{
								Text = mh.Translator["!PleaseWait"],
								LineBreakMode = LineBreakMode.WordWrap,
								MinimumHeightRequest = 20,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								TextColor = MobileView.SystemForegroundColor.GetColor ()
							};
							lTitle.ConfigureEditorSize ();
							var pdProgress = di.GetProperty ("Progress");

							var pbProgress = new LasProgressBar (pdProgress);

							var lProgress = new Label
							{
								VerticalOptions = LayoutOptions.CenterAndExpand,
								LineBreakMode = LineBreakMode.NoWrap,
								TextColor = MobileView.SystemForegroundColor.GetColor ()
							};
							// "{0:0%}" shows 0.42 as "42%".
							lProgress.SetBinding (Label.TextProperty, new Binding ("BindableValue", stringFormat: "{0:0%}", source: pdProgress));

							var lStatus = new Label
							{
								LineBreakMode = LineBreakMode.TailTruncation
							};
							lStatus.ConfigureEditorSize ();

							var pdStatus = di.GetProperty ("Status");

							lStatus.SetBinding (Label.TextProperty, new Binding ("BindableValue", source: pdStatus));
							var ii = 0;
							Grid.SetRow (lTitle, ii);
							g.Children.Add (lTitle);
							ii += 1;
							Grid.SetRow (pbProgress, ii);
							g.Children.Add (pbProgress);
							Grid.SetRow (lProgress, ii); // same row
							g.Children.Add (lProgress);
							ii += 1;
							Grid.SetRow (lStatus, ii);
							g.Children.Add (lStatus);
							var ahc = mh.ApplicationService.Connection;
							ii += 1;
							var bOffline = new MobileButton
							{
								SystemImage = SystemImage.Clear,
								Text = mh.Translator["!GoOffline"],
								Command = DelegateCommand.Create (_ =>
								{
									// Cancelling is disabled before the host is switched offline.
									ahc.IsCancelConnectingAllowed = false;
									mh.SetIsOnline (false, "Progress");
								}),
								IsVisible = ahc.IsCancelConnectingAllowed
							};
							Grid.SetRow (bOffline, ii);
							g.Children.Add (bOffline);
							// A weak reference lets the subscription update the button without
							// holding it. Once the button is gone, updates are skipped.
							var bOfflineWeak = new WeakReference<MobileButton> (bOffline);

							ahc.WhenIsCancelConnectingAllowedChanged.Subscribe (b =>
							{
								SmartDispatcher.BeginInvoke (() =>
								{
									if (!bOfflineWeak.TryGetTarget (out var tBOffline))
										return;
									tBOffline.IsVisible = b;
								});
							}).Stick (g);

							return g;
						}
					case "System.Item.Loading":
						{
							return BuildSystemItemViewForLoading (di, null);
						}
				}
			}

			if (di.Name != null)
			{
				var l = new Label
				{
					Text = di.Name
				};

				return l;
			}

			return null;
		}

		/// <summary>
		/// The ring and the expand button share one grid cell and bind to IsBusy in opposite
		/// senses, so only one of them is visible. A null onLoadMore makes the button do nothing.
		/// </summary>
		public static View BuildSystemItemViewForLoading (DataItem di, Action onLoadMore)
		{
			var g = new SmartGrid
			{
				HeightRequest = 48,
				VerticalOptions = LayoutOptions.Center
			};
			var pr = BuildProgressRing ();
			pr.SetBinding (Xamarin.Forms.VisualElement.IsVisibleProperty, new Binding (nameof (DataItem.IsBusy), source: di));
			var bExpand = new MobileButton
			{
				Image = MobileMenuItem.GetDefaultMenuIcon (di.MobileHost, "@System.More"),
				IsSquare = true,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				Command = DelegateCommand.CreateWeak (_ => onLoadMore?.Invoke ())
			};
			bExpand.SetBinding (Xamarin.Forms.VisualElement.IsVisibleProperty, new Binding (nameof (DataItem.IsBusy),
				converter: new BooleanConverter { IsInverted = true }, source: di));
			g.Children.Add (pr);
			g.Children.Add (bExpand);
			return g;
		}

		public static View BuildProgressRing ()
		{
			var apr = new ActivityIndicator
			{
				WidthRequest = 48,
				HeightRequest = 48,
				IsRunning = true,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			};
			apr.Color = ViewBuilder.EvdanexColor;
			return apr;
		}

		private static View BuildSystem_ViewNotFound (MobileHost mh, string context = "")
		{
			// Without a host there is no translator, so no view is built. The default empty
			// context leaves a trailing space after the message.
			if (mh == null)
				return null;
			var viewNotFoundText = $"{mh.Translator["!Error.ViewNotFound"]} {context}";

			var v = new Label
			{
				Text = viewNotFoundText,
				TextColor = Xamarin.Forms.Color.Red
			};

			return v;
		}

		public Task<MobileObjectView> GetCurrentViewAsync ()
		{
			// Yields a null Task, not a completed one, when Item is missing or does not wrap a
			// DataItem.
			return (Item?.Item as DataItem)?.GetViewAsync (ViewType, ViewName);
		}

		/// <summary>
		/// The parent and navigation path come from the settings' list view model when there is
		/// one. In designer mode the command is removed, so the button does nothing when tapped.
		/// </summary>
		internal static MobileButton BuildViewFromViewItem (ViewItemButton vib, ViewSettings vs, DataItem di, string viewNameForEditing = null, bool isPermissionRequired = true, IViewItem vi = null)
		{
			var miParent = vs.ObjectListViewModel;
			var actionItem = ActionItem.Create (di, vib, new ActionItem.Settings ()
			{
				Parent = miParent?.Parent,
				NavigationPath = miParent?.SelectedObject?.NavigationPath,
				ViewNameForEditing = viewNameForEditing,
				IsPermissionRequired = isPermissionRequired,
				ViewItem = vi
			});
			if (vs.IsDesigner)
			{
				actionItem.Command = null;
			}
			return MobileButton.Create (actionItem);
		}
	}
}
