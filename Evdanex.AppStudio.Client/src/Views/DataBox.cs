/*
 * Builds the Xamarin.Forms view for one property of a data item inside a generated form, choosing
 * the control from the property's metadata, its style and whether it is read-only. Setting
 * DataItem or ViewType schedules BuildViewAsync through a 50 ms DelayedTaskAggregator, so a burst
 * of changes leads to one rebuild. Each build fills a fresh FieldInfo, skips the work if it
 * matches the previous one, drops the old subscriptions held on _sticker, and then runs the
 * read-only or read-write builders. It wraps the result with tap, header, style, empty-value and
 * scroll handling before setting the content. The static Create path can return a plain view
 * without any DataBox for simple read-only list cells. Nested helpers handle date/time pickers
 * (DateTimeBinder), reference lists and lookups (including a LookupData handoff through a
 * "System.Bin" item), images, barcodes and sliders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Views
{
	/// <summary>
	/// Implements IViewItem on top of a SmartContentView. The content is set by each build that
	/// completes, through SetContent, or replaced by a red error label when the build throws.
	/// </summary>
	[DebuggerDisplay("DataBox: {ViewItemData.PropertyName}")]
	public class DataBox : Internal.SmartContentView, IViewItem
	{
		/// <summary>
		/// Shared logger; within this class it is used only by the focus, word and context handlers
		/// wired in ConfigureFocusAndWord.
		/// </summary>
		static readonly Logger Log = LogManager.GetLogger("DataBox");

		/// <summary>
		/// Key object that the current build's subscriptions are stuck to. Sticker.Reset(_sticker)
		/// at the start of each real rebuild releases them, so handlers from an older build stop
		/// reacting to the data item.
		/// </summary>
		object _sticker = new object();
		DataItem _dataItem;
		MobileObjectViewType _viewType;
		/// <summary>
		/// Coalesces rebuild requests. The DataItem and ViewType setters, conditional style changes
		/// and picklist value changes all call Execute, and BuildViewAsync runs once after the 50
		/// ms window instead of once per request.
		/// </summary>
		readonly DelayedTaskAggregator _dtaInvalidateView;
		/// <summary>
		/// Parameters of the last build that got past the equality check. AreParamsEqual compares
		/// the next FieldInfo against it. It is set to null whenever the box is hidden, so the next
		/// request rebuilds instead of being skipped.
		/// </summary>
		FieldInfo _lastFieldInfo;
		/// <summary>
		/// One prepared MobileStyle per text alignment, shared by all DataBox instances and guarded
		/// by a lock in GetNumberAlignmentStyle.
		/// </summary>
		static readonly Dictionary<MobileStyleText.TextAlignmentEnum, MobileStyle> NumberStyleCache = new Dictionary<MobileStyleText.TextAlignmentEnum, MobileStyle>();


		public IViewSection Section { get; set; }
		/// <summary>
		/// Assigning the same reference again returns early, so re-binding the same item does not
		/// schedule a rebuild.
		/// </summary>
		public DataItem DataItem
		{
			get
			{
				return _dataItem;
			}
			set
			{
				if (_dataItem == value)
				{
					return;
				}
				_dataItem = value;
				// Only schedules the build. The view is not updated until the aggregator's 50 ms
				// window has passed.
				_dtaInvalidateView.Execute();
			}
		}
		/// <summary>
		/// Like DataItem, a changed value schedules a rebuild and an equal value is ignored.
		/// </summary>
		public MobileObjectViewType ViewType
		{
			get
			{
				return _viewType;
			}
			set
			{
				if (_viewType == value)
				{
					return;
				}
				_viewType = value;
				_dtaInvalidateView.Execute();
			}
		}

		/// <summary>
		/// Changing this does not schedule a rebuild. It is read when the next build runs. Because
		/// that build is delayed, setting it in the same initializer as DataItem (as Create does)
		/// is enough, whatever the assignment order.
		/// </summary>
		public bool IsReadOnly { get; set; }

		/// <summary>
		/// Supplies the property name, styles, header and tap settings. A null value, or a null
		/// PropertyName, makes GetIsAlwaysHidden true, so BuildViewAsync returns before using it
		/// further.
		/// </summary>
		public ViewItemData ViewItemData { get; set; }
		public ViewSettings ViewSettings { get; set; }




		/// <summary>
		/// Registration with VisibilityManager comes first, because BuildViewAsync later hides this
		/// box through VisibilityManager.SetIsVisible under the "Style" and "HiddenWhenEmpty"
		/// reasons.
		/// </summary>
		public DataBox()
		{
			VisibilityManager.Register(this);
			_dtaInvalidateView = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), BuildViewAsync, true);
		}

		/// <summary>
		/// Factory used instead of the constructor. It returns either a lightweight view built
		/// synchronously, for read-only list cells whose read-only state and style are fixed, or a
		/// DataBox that builds asynchronously and can react to conditions.
		/// </summary>
		public static View Create(object sticker, ViewItemData vid, DataItem di, MobileObjectViewType vt, ViewSettings vs, ItemHeaderAlignManager itemHeaderAlignManager = null, bool isReadOnly = false, IViewSection viewSection = null)
		{
			// Hidden Property Optimization
			if (itemHeaderAlignManager == null && isReadOnly && vt == MobileObjectViewType.List && di != null && vid != null && vid.IsSettings == false)
			{
				// The shortcut applies only with no header alignment manager, a read-only List
				// view, a non-null item and view data, and a non-settings item. Any other case
				// falls through to a normal DataBox.
				var f = new FieldInfo()
				{
					ViewItemData = vid,
					DataItem = di,
					ViewType = vt,
					ViewSettings = vs,
					IsReadOnlyGlobal = true,
					Sticker = sticker
				};
				// An always-hidden property becomes an empty SmartGrid placeholder, so no DataBox
				// or subscription is created for it.
				if (f.GetIsAlwaysHidden())
				{
					return new SmartGrid();
				}
				// Resolves the property by name directly on the item. Settings items were excluded
				// above, so no host settings lookup is needed here.
				f.DataItemProperty = f.DataItem[f.PropertyName, false];
				// The shortcut needs the read-only state to come from metadata alone and a
				// non-conditional style. Otherwise the property can change between read-only and
				// editable, or change its look, at runtime, and only a DataBox rebuild can follow
				// that.
				if (f.PrepareIsReadOnlySimple() && !f.GetIsConditional())
				{
					// The final style is resolved before BuildReadOnlyView, because
					// BuildReadOnlyView can clear Header and change flags that the style path then
					// reads.
					var finalStyle = f.GetFinalStyle();
					BuildReadOnlyView(f);
					// Styling then goes on the view returned by BuildReadOnlyView, replacing any
					// inner view it chose for styling. This path adds no header, no
					// hide-when-empty handling, no scroll wrapper and no calculated-property
					// registration.
					f.ResultViewForStyle = f.ResultView;
					// No self-navigation here: the reflexive-reference handling exists only in
					// BuildViewAsync.
					ConfigureTapAction(f, false);
					// mainView is null because no DataBox owns this view.
					ConfigureStyle(f, finalStyle, null);
					return f.ResultView;
				}
			}
			// Normal
			return new DataBox
			{
				ToolTip = vid?.GetToolTip(di),
				ItemHeaderAlignManager = itemHeaderAlignManager,
				ViewItemData = vid,
				ViewType = vt,
				ViewSettings = vs,
				IsReadOnly = isReadOnly,
				DataItem = di,
				Section = viewSection,
			};
		}

		/// <summary>
		/// Builds the boolean control. Enabled gives a two-way CheckBox with the header as its
		/// text. Disabled gives a 24x24 state image plus an optional header label in a grid.
		/// </summary>
		static View BuildCheckBox(DataItemProperty dip, string header, bool isEnabled, StyleContext styleContext)
		{
			if (isEnabled)
			{
				// Optional booleans are three-state so they can hold null. A required boolean is
				// limited to true or false.
				var button = new CheckBox { TextStyle = "Header", Text = header ?? "", IsThreeState = !dip.Metadata.IsRequired };
				void UpdateChecked()
				{
					// The model callback only pushes the value to the dispatcher, so the CheckBox
					// is changed on the UI thread even if the value changes elsewhere.
					SmartDispatcher.BeginInvoke(() => button.IsChecked = (bool?)dip.BindableValue);
				}
				// Stuck to the button rather than to the DataBox sticker, so this subscription
				// lives as long as the checkbox view.
				Sticker.Stick(dip.SubscribeToValueChanged(UpdateChecked, false), button, false);
				UpdateChecked();
				// User changes are written straight into BindableValue, which closes the two-way
				// loop with UpdateChecked.
				Sticker.Stick(button.WhenStateChanged.Subscribe(v => dip.BindableValue = v), button, false);
				return button;
			}

			// Read-only display: CheckBox.GetDefaultImage picks the picture for true, false or
			// null.
			var image = new Image { WidthRequest = 24, HeightRequest = 24, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
			void UpdateImage()
			{
				// The image is chosen on the calling thread. Only the Source assignment is sent to
				// the dispatcher.
				var img = CheckBox.GetDefaultImage((bool?)dip.BindableValue);
				SmartDispatcher.BeginInvoke(() => image.Source = img);
			}
			Sticker.Stick(dip.SubscribeToValueChanged(UpdateImage, false), image, false);
			UpdateImage();

			var g = new SmartGrid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			g.Children.Add(image);
			// The label is added only for non-empty text. It sits in a star column with tail
			// truncation, so long headers are cut instead of pushing the image aside.
			if (!string.IsNullOrEmpty(header))
			{
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				var label = new Label { Text = header, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
				label.ApplyStyle(styleContext);
				Grid.SetColumn(label, 1);
				g.Children.Add(label);
			}
			return g;
		}

		/// <summary>
		/// Main build pipeline: resolve the property, decide read-only, skip unchanged builds,
		/// reset subscriptions, check visibility, build the core view, then wrap it for tap,
		/// header, style, empty-value hiding and scrolling. Any exception ends in the catch block,
		/// which shows the message in red.
		/// </summary>
		async Task BuildViewAsync()
		{
			try
			{
				// A fresh snapshot of the current inputs. It becomes _lastFieldInfo only if the
				// build proceeds, and the closures created below capture this instance.
				var f = new FieldInfo()
				{
					ViewItemData = ViewItemData,
					DataItem = DataItem,
					ViewType = ViewType,
					ViewSettings = ViewSettings,
					IsReadOnlyGlobal = IsReadOnly,
					Sticker = _sticker
				};

				// Returns without touching Content. A box that becomes hidden keeps whatever it
				// showed before.
				if (f.GetIsAlwaysHidden())
				{
					return;
				}

				if (DataItem != null)
				{
					// ViewItemData is non-null here, because GetIsAlwaysHidden returns true when
					// PropertyName (and so ViewItemData) is null. Settings properties come from
					// the host settings item, loaded on a background thread, not from DataItem.
					if (ViewItemData.IsSettings)
					{
						var di = await SmartDispatcher.RunBackgroundAsync(() => f.MobileHost.GetSettingsAsync());
						f.DataItemProperty = di.GetProperty(f.PropertyName, false);
					}
					else
					{
						f.DataItemProperty = DataItem[f.PropertyName, false];
					}
				}

				// An unresolved property shows its name in red only in the designer's design view.
				// At runtime the build ends silently.
				if (f.DataItemProperty == null)
				{
					if (f.IsDesignerInDesignView)
					{
						Content = new Label { Text = f.PropertyName, TextColor = Xamarin.Forms.Color.Red };
					}
					return;
				}

				// Read-only state must be settled before the comparison, because IsReadOnly is one
				// of the compared parameters. An item that changes from editable to read-only
				// therefore rebuilds even when everything else is equal.
				await f.PrepareIsReadOnlyAsync();

				// Skips the rebuild when item, view data, view type, settings and read-only state
				// all match the last build, unless a picklist handler set Invalidate on that last
				// FieldInfo.
				if (f.AreParamsEqual(_lastFieldInfo))
				{
					return;
				}

				// A new build starts clean. Handlers captured below set Invalidate on this same
				// instance once it is stored as _lastFieldInfo, which forces the next comparison
				// to fail.
				f.Invalidate = false;
				_lastFieldInfo = f;


				// Old subscriptions are dropped only after the comparison. A skipped build keeps
				// the previous build's handlers alive, and a real build replaces them.
				Sticker.Reset(_sticker);

				// The header style is resolved against the designer, with "Header" as the default
				// base style. The context is reused by HeaderedView, checkbox labels and
				// date-range headers.
				f.HeaderStyleContext = new StyleContext
				{
					DataItem = f.DataItem,
					DataItemProperty = f.DataItemProperty,
					Style = f.ViewItemData.HeaderStyle.WithDesigner(f.ViewSettings?.ViewDesigner, f.MobileHost, "Header", false)
				};

				// A conditional style re-triggers the aggregator when its condition inputs change.
				// The handler is stuck to _sticker, so it lives only as long as this build.
				f.GetConditionalEventSummary()?.SubscribeToConditionChanged(DataItem, () => _dtaInvalidateView.Execute(), _sticker);

				// Visibility scope rules, ignored in the designer's design view: a Content view
				// hides Edit-only items, and an editing view type hides View-only items. For
				// example, scope Edit with ViewType Content ends hidden.
				if (f.ViewItemData.VisibilityScope != ViewItemVisibilityScope.ViewOrEdit && !f.IsDesignerInDesignView)
				{
					var visible = true;
					if (ViewType == MobileObjectViewType.Content)
					{
						if (f.ViewItemData.VisibilityScope == ViewItemVisibilityScope.Edit)
						{
							visible = false;
						}
					}
					else
						if (ViewType.IsEditingType() && f.ViewItemData.VisibilityScope == ViewItemVisibilityScope.View)
						{
							visible = false;
						}
					if (!visible)
					{
						// Clearing _lastFieldInfo makes sure a later request rebuilds instead of
						// matching these parameters and staying hidden.
						VisibilityManager.SetIsVisible(this, false, "Style");
						_lastFieldInfo = null;
						return;
					}
				}

				var finalStyle = f.GetFinalStyle();
				// The compiled style can hide the item for this property and item. That is handled
				// the same way as a scope mismatch.
				var ds = await finalStyle.CompileAsync(f.DataItemProperty, f.DataItem, f.MobileHost);
				if (ds.IsVisible == false)
				{
					VisibilityManager.SetIsVisible(this, false, "Style");
					_lastFieldInfo = null;
					return;
				}
				// A height-limited layout is one of the two conditions that allow vertical
				// scrolling below.
				var isLayoutHeightLimited = ds.Layout?.IsHeightLimited ?? false;

				// The header is looked up through the translator only when ShowHeader is true,
				// that is, outside List views unless in design view.
				if (f.ShowHeader)
				{
					f.Header = f.MobileHost.Translator[f.ViewItemData.GetPropertyTidHeader(f.Metadata)];
				}

				var isSelfNavigation = false;

				// A reflexive reference points back at the item itself. Instead of a reference
				// list, the item is shown inline with its reference view, unless this box is
				// already inside a ContentInline view.
				if (!f.IsDesignerInDesignView && f.DataItemProperty.IsReflexiveReference)
				{
					if (f.ViewType != MobileObjectViewType.ContentInline)
					{
						// The inline child gets its own ViewSettings, cloned from the parent or
						// newly created when there is none.
						var vs = (f.ViewSettings?.Clone(false)) ?? new ViewSettings();
						f.ResultView = new DynamicView() { ViewType = MobileObjectViewType.ContentInline, ViewName = f.ViewItemData.GetReferenceViewName(f.DataItem.ObjectName), Item = new ItemViewModel(f.DataItem), ViewSettings = vs };
					}
					// AllowReference false keeps BuildReadOnlyView and BuildReadWriteViewAsync
					// from building a second reference UI for the same property.
					f.AllowReference = false;
					if (f.ViewItemData.IsReferenceNavigable)
					{
						// A navigable reflexive reference replaces the field's tap action with
						// navigation to the item itself, which ConfigureTapAction sets up through
						// isSelfNavigation.
						f.DisableTapAction();
						isSelfNavigation = true;
					}
				}

				// Compiled header style, used later for the border of the header action box and of
				// the "OnlyHeader" reference box.
				var headerStyleCompiled = await f.HeaderStyleContext.Style.CompileAsync(f.DataItemProperty, f.DataItem, f.MobileHost);

				// Example: IsScrollable true with a non-height-limited layout scrolls only if
				// ViewSettings.Layout.IsAutoHeight is false. A missing ViewSettings or Layout
				// counts as auto height, so no scrolling unless the layout is height-limited.
				f.AllowVerticalScroll = f.ViewItemData.IsScrollable && ((isLayoutHeightLimited) || !(f.ViewSettings?.Layout?.IsAutoHeight ?? true));
				f.DesignerPropertyText = f.PropertyName;

				var headerViewLocation = f.ViewBuilderCache.HeaderViewHint_Location;

				// Header alignment is registered only when a manager exists and the header sits
				// beside the value. Top or embedded headers need no column alignment.
				f.RegisterAlign = ItemHeaderAlignManager != null &&
				                  (headerViewLocation == HeaderLocation.Left || headerViewLocation == HeaderLocation.Right);

				View mainView = null;
				// The reflexive-reference path may already have produced the view, in which case
				// no builder runs.
				if (f.ResultView == null)
				{
					// Picklist option criteria can change which options are visible or selectable.
					// The handler marks this FieldInfo invalid before re-triggering, so the
					// equality check cannot skip the rebuild.
					f.GetConditionalEventSummaryForPicklist(f.IsReadOnly)?.SubscribeToConditionChanged(DataItem, () =>
					{
						f.Invalidate = true;
						_dtaInvalidateView.Execute();
					}, _sticker);

					if (f.IsReadOnly)
					{
						BuildReadOnlyView(f);
					}
					else
					{
						await BuildReadWriteViewAsync(f, headerStyleCompiled);
						// Editable fields get a 16 px warning button that is passed to the header
						// wrapper as its extra view. Tapping it shows the current validation
						// error, and an empty error does nothing.
						var errorButton = new MobileButton
						{
							IsSquare = true,
							ImageSize = 16,
							ItemSize = 16,
							SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Warning,
							Command = DelegateCommand.CreateWeak(async _ =>
							{
								var mrValidationError = f.DataItemProperty.ValidationError;
								if (string.IsNullOrEmpty(mrValidationError))
								{
									return;
								}
								await f.MobileHost.Task.ShowMessageAsync(mrValidationError).ConfigureAwait(false);
							}, true, f.MobileHost),
							VerticalOptions = LayoutOptions.Center
						};
						mainView = errorButton;
						// The button is visible only while ValidationError is non-empty, and its
						// tooltip mirrors that text.
						void UpdateValidationMessage()
						{
							var verr = f.DataItemProperty.ValidationError;
							errorButton.IsVisible = !string.IsNullOrEmpty(verr);
							errorButton.ToolTip = verr;
						}
						UpdateValidationMessage();
						// The subscription is tied to _sticker, so it is released together with
						// the rest of this build.
						Sticker.Stick(f.DataItemProperty.SubscribeToPropertyChanged(nameof(DataItemProperty.ValidationError), UpdateValidationMessage), _sticker, false);
					}
				}

				// In the designer's design view, markers are appended to the shown property name
				// for picklist, reference, virtual and calculated (aggregate or plain) properties.
				if (f.IsDesignerInDesignView)
				{
					if (f.Metadata.PicklistInfo != null) f.DesignerPropertyText += " 🔻";
					if (f.Metadata.IsReference) f.DesignerPropertyText += " 🔍";
					if (f.Metadata.IsVirtual) f.DesignerPropertyText += " 🎈";
					if (f.Metadata.IsCalculated)
					{
						if (f.Metadata.CalculationDefinition.IsAggregate)
						{
							f.DesignerPropertyText += " (∑)";
						}
						else
						{
							f.DesignerPropertyText += " (＝)";
						}
					}
				}

				// In the designer, the real control is replaced by a label with the designer text
				// for design view, or for any reference property. Navigable references get a
				// bordered ActionBox to show that they can be tapped.
				if (f.IsDesignerInDesignView || (f.IsDesigner && f.Metadata.IsReference))
				{
					f.ResultView = new Label { Text = f.DesignerPropertyText };
					if (f.PropDataIsNavigableReference)
					{
						var ab = new ActionBox(null) { Content = f.ResultView, IsBordered = true };
						f.ApplyBorderOn(ab);
						f.ResultView = ab;
					}
					// Clearing the style target makes the check below point it at the new
					// placeholder view.
					f.ResultViewForStyle = null;
				}

				// Fallback when no builder produced a view (for example the "List" reference style
				// or XAML text): a label with the property name, or "None" when there is no view
				// data.
				if (f.ResultView == null)
				{
					f.ResultView = new Label() { Text = ViewItemData?.PropertyName ?? "None" };
				}

				if (f.ResultViewForStyle == null)
				{
					f.ResultViewForStyle = f.ResultView;
				}

				// The tap wrapper is applied before the header wrapper, so the header stays
				// outside the tappable area.
				ConfigureTapAction(f, isSelfNavigation);
				var headerTapAction = f.ViewItemData.HeaderTapAction;
				// In the designer a configured header action becomes the empty string. The header
				// action box is still built for layout, but the real workflow name is not used.
				if (f.IsDesigner && headerTapAction != null)
				{
					headerTapAction = "";
				}
				// Keeps the inner value view before header wrapping. It is given to SetContent and
				// can be hidden alone when the tap action is skipped for empty values.
				var mainViewForSize = f.ResultView;
				// The header wrapper is needed if there is header text, an error button, or a
				// header action (including the designer's empty one).
				if (!string.IsNullOrEmpty(f.Header) || mainView != null || headerTapAction != null)
				{
					ActionBox abHeader = null;
					if (headerTapAction != null)
					{
						abHeader = new ActionBox(null) { IsBordered = true, Command = DelegateCommand.CreateWeak(_ => f.ExecutePropertyWorkflowAsync(headerTapAction), true, f.MobileHost) };
						headerStyleCompiled.ApplyBorderOn(abHeader, f.MobileHost);
					}
					// The label callback hands the header label to the alignment manager so
					// beside-value headers across items can share a column width.
					f.ResultView = HeaderedView.Create(f.ResultView, f.Header, headerViewLocation, null, "Header", f.HeaderStyleContext, label =>
					{
						if (f.RegisterAlign)
						{
							ItemHeaderAlignManager?.RegisterHeader(ViewItemData, label);
						}
					}, mainView, abHeader, f.ViewItemData?.IsHeaderTextSelectionEnabled ?? true, !f.AddDefaultMargin);
				}

				// Styling runs after header wrapping, so the default item margin lands on the
				// outermost view while the style itself goes to ResultViewForStyle.
				ConfigureStyle(f, finalStyle, this);

				// Hidden Property Optimization
				if (f.IsReadOnly && !f.IsDesigner)
				{
					// Containerless Hidden Property
					View elementToHide = null;
					// Set when the whole DataBox, not just the value, must disappear while empty.
					bool hideAll = false;
					// Without a header action, IsHiddenWhenEmpty hides the whole result and the
					// box. Otherwise, a tap action that should not run on empty values hides only
					// the inner value view, leaving the header in place.
					if (headerTapAction == null && f.ViewItemData.IsHiddenWhenEmpty)
					{
						elementToHide = f.ResultView;
						hideAll = true;
					}
					else
						if (f.TapAction != null && !f.ViewItemData.IsTapActionWhenEmpty)
						{
							elementToHide = mainViewForSize;
						}
					if (elementToHide != null)
					{
						void SetElementVisible(bool isVisible)
						{
							elementToHide.IsVisible = isVisible;
							if (hideAll)
							{
								// The whole box is also hidden through VisibilityManager under its
								// own "HiddenWhenEmpty" reason.
								VisibilityManager.SetIsVisible(this, isVisible, "HiddenWhenEmpty");
							}
						}
						System.Action visAction;
						// For references, "empty" means the observable reference list has a Count
						// of 0, tracked through its Count change notifications.
						if (f.Metadata.IsReference)
						{
							var refObs = f.DataItemProperty.GetReferencesAsObservable();
							visAction = () => SetElementVisible(refObs.Count > 0);
							Sticker.Stick(refObs.SubscribeToPropertyChanged(nameof(refObs.Count), visAction), _sticker);
						}
						else
						{
							switch (f.Metadata.Type)
							{
								// Emptiness by type: a flag boolean is empty when false, text when
								// null or "", and any other type when null. For example, a flag
								// holding false hides the item.
								case MobileObjectType.Boolean when f.Metadata.TypeInfoAsBoolean.IsFlag:
									visAction = () => SetElementVisible(Convert.ToBoolean(f.DataItemProperty.BindableValue));
									break;
								case MobileObjectType.Text:
									visAction = () => SetElementVisible(!string.IsNullOrEmpty(f.DataItemProperty.BindableValue as string));
									break;
								default:
									visAction = () => SetElementVisible(f.DataItemProperty.BindableValue != null);
									break;
							}
							Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(visAction, false), _sticker, false);
						}
						// Runs once immediately so the first layout already has the right
						// visibility.
						visAction();
					}
				}


				// Only a non-null ViewSettings with IsPreview false registers the property with
				// the root frame. A null ViewSettings skips registration.
				if (f.ViewSettings?.IsPreview == false)
				{
					PageState.Current.RootFrame.RegisterCalculatedProperty(f.DataItemProperty);
				}

				// Set only by the builders (reference and read-only text paths) when scrolling was
				// allowed and applies to the built view.
				if (f.AddVerticalScroll)
				{
					f.ResultView = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = f.ResultView };
				}

				SetContent(f.ResultView, mainViewForSize);
			}
			catch (Exception ex)
			{
				// The error label is set through the dispatcher because this catch can run after
				// awaits that resumed off the UI thread.
				await SmartDispatcher.RunAsync(() => Content = new Label { Text = ex.Message, TextColor = Xamarin.Forms.Color.Red });
			}
		}

		/// <summary>
		/// Wraps the result in an ActionBox when there is a tap action or self-navigation. In the
		/// designer the box keeps its border and look but gets no command.
		/// </summary>
		static void ConfigureTapAction(FieldInfo f, bool isSelfNavigation)
		{
			if (f.TapAction != null || isSelfNavigation)
			{
				var ab = new ActionBox(f.ViewSettings?.Layout) { Content = f.ResultView, IsBordered = f.IsActionBoxBordered, IsPaddingAutomatic = false };
				f.ApplyBorderOn(ab);
				if (!f.IsDesigner)
				{
					// Self-navigation opens the field's own data item. Otherwise the tap workflow
					// runs against the property.
					ab.Command = isSelfNavigation
							? DelegateCommand.CreateWeak(_ => f.MobileHost.Task.NavigateToDataItem(f.DataItem), true, f.MobileHost)
							: DelegateCommand.CreateWeak(_ => f.ExecutePropertyWorkflowAsync(f.TapAction), true, f.MobileHost);
				}
				f.ResultView = ab;
			}
		}

		/// <summary>
		/// Applies the default margin and the final style. For text views of numeric types it first
		/// merges a text alignment style taken from the theme.
		/// </summary>
		static void ConfigureStyle(FieldInfo f, MobileStyle finalStyle, View mainView)
		{
			if (f.AddDefaultMargin && f.ResultView != null)
			{
				f.ResultView.Margin = DynamicView.Section.DefaultItemMargin;
			}
			if (f.IsText)
			{
				switch (f.Metadata.Type)
				{
					case MobileObjectType.Number:
					case MobileObjectType.Number64:
					case MobileObjectType.NumberDecimal:
					case MobileObjectType.NumberDouble:
						var alignment = MobileStyleText.TextAlignmentEnum.Default;
						// The designer host reads the application's default theme, and a running
						// app reads the current theme.
						var mt = (f.MobileHost is DesignedHost) ? f.MobileHost.Application.GetDefaultTheme() : f.MobileHost.ApplicationService.CurrentTheme;
						if (mt != null)
						{
							alignment = mt.GetNumberAlignment(f.ViewType);
						}

						// A theme with no number alignment, or no theme at all, gives right
						// alignment. For example, a Number field in an editing view with a Default
						// theme setting ends right-aligned.
						if (alignment == MobileStyleText.TextAlignmentEnum.Default)
						{
							alignment = MobileStyleText.TextAlignmentEnum.Right;
						}
						// The cached alignment style is merged with the property's style as the
						// second argument.
						finalStyle = MobileStyle.Merge(GetNumberAlignmentStyle(alignment, f.MobileHost), finalStyle);
						break;
				}
			}
			// The style goes to ResultViewForStyle, which may be an inner view (the label of a URI
			// link or of a picklist) rather than the wrapper that is displayed.
			f.ResultViewForStyle.ApplyStyle(finalStyle, f.DataItemProperty, f.DataItem, null, mainView);
		}

		/// <summary>
		/// Editable control selection, in order: reference, picklist, secure text, HTML, boolean,
		/// image, date/time, the style names "ProgressBar", "SliderHorizontal", "SliderVertical"
		/// and "ScheduleRecurrenceRule", and finally Entry or Editor unless the style is "Color".
		/// </summary>
		async Task BuildReadWriteViewAsync(FieldInfo f, MobileStyle headerStyleCompiled)
		{
			// Marks the property as interactive for as long as this build's subscriptions live.
			Sticker.Stick(f.DataItemProperty.SubscribeInteractive(), _sticker);
			if (f.Metadata.IsReference && f.AllowReference)
			{
				// The "List" style builds nothing here, so BuildViewAsync falls back to its name
				// label.
				if (f.StyleName != "List")
				{
					// "OnlyHeader" shows just the header text as a bordered tap target that opens
					// the lookup. Header is cleared so HeaderedView does not add it a second time.
					if (f.StyleName == "OnlyHeader")
					{
						var label = new Label { IsTextSelectionEnabled = ((HeaderedViewItem)f.ViewItemData)?.IsHeaderTextSelectionEnabled ?? true };
						label.ApplyStyle(((HeaderedViewItem)f.ViewItemData).HeaderStyle.WithDesigner(f.ViewSettings?.ViewDesigner, f.MobileHost, "Header", false), f.DataItemProperty, f.DataItem, null, this);
						label.Text = f.Header;
						var ab = new ActionBox(null) { Content = label, IsBordered = true, Margin = 1 };
						headerStyleCompiled.ApplyBorderOn(ab, f.MobileHost);
						if (!f.IsDesigner)
						{
							ab.Command = DelegateCommand.CreateWeak(_ => ShowLookup(f.DataItemProperty, f.ViewItemData), false, f.MobileHost);
						}
						f.ResultView = ab;
						f.ResultViewForStyle = f.ResultView;
						f.Header = null;
					}
					else
						if (f.IsDesigner)
						{
							f.SetDesignerReferencePropData();
						}
						else
							if (f.ViewItemData?.FastLookupItemsCountLimit == -3)
							{
								var olvm = await ObjectListViewModel.CreateSelectableAsync(f.DataItemProperty, null, f.ViewItemData, PageState.Current?.Parameters, true);
								Sticker.Stick(olvm, f.Sticker);
								// Clearing is offered only for single-select references that are
								// not required for this item.
								var allowClean = !olvm.IsMultiSelect && !await f.DataItemProperty.Metadata.GetIsRequiredResolveAsync(f.DataItemProperty.DataItem);
								f.ResultView = BuildLookupListView(f.DataItemProperty, f.ViewItemData, olvm, olvm.SelectedObject, allowClean);
							}
							else
							{
								// Default editable reference: the reference list, drawn with grey
								// borders, inside a lookup block whose forward button opens
								// ShowLookup.
								View olFromRef = BuildReference(f, true);
								f.ResultView = CreateLookupBlock(f.ViewItemData, f.DataItemProperty, f.MobileHost, f.ViewSettings, olFromRef);
							}
				}
				// Scrolling is carried over only for reference results.
				f.AddVerticalScroll = f.AllowVerticalScroll;
			}
			else
				if (f.Metadata.PicklistInfo != null)
				{
					// The first callback lets the picklist element choose which inner view gets
					// the style. The second subscribes to value changes and invalidates this
					// build, so option visibility is re-evaluated.
					f.ResultView = ViewModels.PicklistViewModel.BuildElement(f.DataItemProperty, null, false, se => f.ResultViewForStyle = se, () => Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(() =>
					{
						f.Invalidate = true;
						_dtaInvalidateView.Execute();
					}), _sticker));
					if (f.ResultViewForStyle == null)
					{
						f.ResultViewForStyle = f.ResultView;
					}
				}
				else
				{
					var mt = f.Metadata.TypeInfo as MobileObjectProperty.TextTypeMetadata;
					// Secure text is edited in a password Entry bound two-way. The ViewSettings
					// commit command, if any, runs on Return.
					if (mt?.IsSecure == true)
					{
						var entry = new Entry() { IsPassword = true, Placeholder = f.MobileHost.Translator["!Placeholder.Password"], HorizontalOptions = LayoutOptions.FillAndExpand, MinimumWidthRequest = 32 };
						ViewBuilder.ConfigureTheme(entry);
						ConfigureBinding(f, entry, Entry.TextProperty, BindingMode.TwoWay);
						f.ResultView = entry;
						var cmd = f.ViewSettings?.CommitCommand;
						if (cmd != null)
						{
							entry.ReturnCommand = cmd;
						}
					}
					else
						if (mt?.IsHtml == true && !f.DataItem.IsFilterItem)
						{
							if (!f.IsDesignerInDesignView)
							{
								var hb = new HtmlBox(f.MobileHost)
								{
									IsReadOnly = false
								};
								ConfigureBinding(f, hb, HtmlBox.HtmlTextProperty, BindingMode.TwoWay);
								f.ResultView = hb;
							}
						}
						else
							if (f.Metadata.Type == MobileObjectType.Boolean)
							{
								// The checkbox carries the header as its own text unless headers
								// are aligned, in which case the aligned header stays outside.
								if (!f.ShowHeader)
								{
									f.Header = null;
								}
								f.ResultView = BuildCheckBox(f.DataItemProperty, f.RegisterAlign ? null : f.Header, true, f.HeaderStyleContext);
								if (!f.IsDesignerInDesignView && !f.RegisterAlign)
								{
									f.Header = null;
									if (f.ShowHeader && f.ViewBuilderCache.HeaderViewHint_Location == HeaderLocation.Top)
									{
										// dodaje na vrh visinu header-a, što pomaže da se checkbox-ovi nalaze u jednoj liniji.
										f.Header = " ";
									}
								}
							}
							else
								if (f.Metadata.Type == MobileObjectType.Image)
								{
									// The image's default tap menu is offered only when the field
									// has no tap action of its own.
									f.ResultView = BuildDynamicImage(f, f.TapAction == null, false);
								}
								else
									if (f.Metadata.Type == MobileObjectType.DateTime | f.Metadata.Type == MobileObjectType.Date | f.Metadata.Type == MobileObjectType.Time | (f.Metadata.TypeInfoAsINumberTypeMetadata?.UnitType == UnitType.Time && ViewItemData?.Format == "time"))
									{
										// A filter item holding both GreaterEqual and LessEqual
										// variants of the property is shown as a From/To pair of
										// pickers in a WrapLayout instead of a single picker.
										var dip = f.DataItem.GetProperty(MobileObjectProperty.SetSystemFilterPrefix(f.Metadata.Name, FilterConditionOperator.GreaterEqual), false);
										if (dip != null)
										{
											var dip2 = f.DataItem.GetProperty(MobileObjectProperty.SetSystemFilterPrefix(f.Metadata.Name, FilterConditionOperator.LessEqual), false);
											if (dip2 != null)
											{
												var fromView = HeaderedView.Create(BuildDatePicker(f.DataItem, dip, f.ViewItemData, _sticker, this),
														f.MobileHost.Translator["!Filter.From"], f.ViewBuilderCache.HeaderViewHint_Location, null, "Header",
														f.HeaderStyleContext);

												// The To picker is built with isFilterTo, so a
												// date-only bound on a DateTime property reaches the
												// end of the chosen day.
												var toView = HeaderedView.Create(BuildDatePicker(f.DataItem, dip2, f.ViewItemData, _sticker, this, true),
														f.MobileHost.Translator["!Filter.To"], f.ViewBuilderCache.HeaderViewHint_Location, null, "Header",
														f.HeaderStyleContext);

												var wrap = new WrapLayout { Spacing = 4 };
												wrap.Children.Add(fromView);
												wrap.Children.Add(toView);
												f.ResultView = wrap;
											}
										}
										// Single picker when the filter pair is missing or
										// incomplete.
										if (f.ResultView == null)
										{
											f.ResultView = BuildDatePicker(f.DataItem, f.DataItemProperty, f.ViewItemData, _sticker, this);
										}
									}
									else
										if (f.StyleName == "ProgressBar")
										{
											f.ResultView = new LasProgressBar(f.DataItemProperty);
										}
										else
											if (f.StyleName == "SliderHorizontal")
											{
												f.ResultView = CreateSlider(f.DataItemProperty, false, false, f.ViewItemData.ImageName);
											}
											else
												if (f.StyleName == "SliderVertical")
												{
													f.ResultView = CreateSlider(f.DataItemProperty, true, false, f.ViewItemData.ImageName);
												}
												else
													if (f.StyleName == "ScheduleRecurrenceRule")
													{
														f.ResultView = new Internal.ScheduleRecurrenceRuleView(f.DataItemProperty, f.IsDesigner);
													}
													else
														if (f.StyleName != "Color")
														{
															void ConfigureInputView(InputView inputView)
															{
																var ri = f.Metadata.ReferenceInfo;
																// Lookup references make the text read-only, so only
																// the lookup button changes the value. LookupEditable
																// references still allow typing.
																if (ri != null && (ri.Type == MobileObjectProperty.ReferenceType.Lookup || ri.Type == MobileObjectProperty.ReferenceType.LookupEditable))
																{
																	if (ri.Type == MobileObjectProperty.ReferenceType.Lookup)
																	{
																		inputView.IsReadOnly = true;
																	}
																	// Lookup references get a grid with the text in a
																	// star column and a 32 px forward button in an auto
																	// column that opens ShowLookup.
																	var g = new SmartGrid();
																	g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
																	g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
																	g.Children.Add(inputView);
																	var btnLookup = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Forward, IsSquare = true, ImageSize = 24, ItemSize = 32 };
																	Grid.SetColumn(btnLookup, 1);
																	btnLookup.Command = DelegateCommand.CreateWeak(_ => ShowLookup(f.DataItemProperty, f.ViewItemData), true);
																	g.Children.Add(btnLookup);
																	f.ResultView = g;
																	// The lookup branch returns before
																	// ConfigureFocusAndWord, so focus, word and context
																	// hooks are not set up for lookup references.
																	return;
																}
																f.ResultView = inputView;
																if (inputView is IInputViewActions actions)
																{
																	ConfigureFocusAndWord(f, actions);
																}
															}

															// Multiline text gets an Editor. Everything else
															// gets a single-line Entry marked IsText, so
															// ConfigureStyle can apply number alignment.
															if (f.Metadata.TypeInfoAsText != null && f.Metadata.TypeInfoAsText.IsMultiline)
															{
																var editor = new Editor();
																ConfigureBinding(f, editor, Editor.TextProperty, BindingMode.TwoWay);
																ConfigureInputView(editor);
															}
															else
															{
																f.IsText = true;
																var entry = CreateEntry();
																ViewBuilder.ConfigureTheme(entry);
																ConfigureBinding(f, entry, Entry.TextProperty, BindingMode.TwoWay);
																if (mt != null)
																{
																	// Spell checking is turned off for e-mail and phone
																	// validators so addresses and numbers are not marked
																	// as misspelled.
																	if (mt.Validator == ValidatorType.Email || mt.Validator == ValidatorType.Phone)
																	{
																		entry.IsSpellCheckEnabled = false;
																	}
																}
																ConfigureInputView(entry);
																var cmd = f.ViewSettings?.CommitCommand;
																if (cmd != null)
																{
																	entry.ReturnCommand = cmd;
																}
															}
														}
				}
		}

		/// <summary>
		/// Entries fill the row horizontally, with a minimum width of 32, or 64 on UWP.
		/// </summary>
		static Entry CreateEntry()
		{
			int minWidth = 32;
			if (Device.RuntimePlatform == Device.UWP) minWidth = 64;
			return new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, MinimumWidthRequest = minWidth };
		}

		/// <summary>
		/// Wires optional workflow hooks for the input view: focus and lost-focus actions, two-way
		/// sync of the word being typed with a property, and a context property. Each part catches
		/// and logs its own exceptions.
		/// </summary>
		static async void ConfigureFocusAndWord(FieldInfo f, IInputViewActions view)
		{
			var vid = f.ViewItemData;

			if (vid.FocusAction != null || vid.LostFocusAction != null)
			{
				// Counts focus gains. A lost-focus event remembers the count, waits, and runs the
				// lost-focus action only if no new focus arrived meanwhile. Example: focus gives
				// 1, lost records 1, refocus within 500 ms gives 2, so the lost action is skipped.
				var focusRequestId = 0;
				Sticker.Stick(view.SubscribeToPropertyChanged(nameof(view.IsFocused), async () =>
				{
					try
					{
						var hasFocus = view.IsFocused;
						var action = hasFocus ? vid.FocusAction : vid.LostFocusAction;
						if (hasFocus)
						{
							focusRequestId++;
						}
						else
						{
							var lostId = focusRequestId;
							await Task.Delay(500); // Margina za grešku. Pokušava da brine oko toga da je ustvari focus prešao na child kontrolu,
							// u kom slučaju globalni event handleri mogu uhvatiti FocusChanged event sa child kontrole.
							if (lostId != focusRequestId)
							{
								return;
							}
						}
						await f.ExecutePropertyWorkflowAsync(action).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						Log.Warn(ex, "ConfigureFocus");
					}
				}), f.Sticker);
			}

			// Sync of the current word: the typed word is written to the named property, and
			// outside changes to that property are pushed back into the view.
			if (vid.CurrentWordPropertyName != null)
			{
				try
				{
					var prop = f.DataItem[vid.CurrentWordPropertyName, false];
					if (prop != null)
					{
						// The awaited read continues with ConfigureAwait(false). The later view
						// update is sent through SmartDispatcher, so it does not depend on which
						// thread this resumes on.
						string currentValue = await prop.GetStringAsync().ConfigureAwait(false);
						int duringType = 0;
						view.InputViewActions.OnWordTyped = async text =>
						{
							// duringType stays above zero while this handler's own write is in
							// progress, so the value-change callback below ignores the echo of
							// that write.
							duringType++;
							try
							{
								currentValue = text;
								await prop.SetValueAsync(text);
							}
							catch (Exception ex)
							{
								Log.Warn(ex, "OnWordTyped");
							}
							finally
							{
								duringType--;
							}
						};
						Sticker.Stick(prop.SubscribeToValueChanged(value =>
						{
							if (duringType > 0) return;
							var newValue = value?.ToString();
							// Values equal to the last typed text are not pushed back, which keeps
							// the caret and the word unchanged while typing.
							if (newValue == currentValue) return;
							SmartDispatcher.BeginInvoke(() => view.InputViewActions.SetWord(newValue));
						}), f.Sticker);
					}
				}
				catch (Exception ex)
				{
					Log.Warn(ex, "ConfigureWord");
				}
			}

			// The context property is write-only from the view's side: text the view reports is
			// stored, and nothing is pushed back.
			if (vid.ContextPropertyName != null)
			{
				try
				{
					var prop = f.DataItem[vid.ContextPropertyName, false];
					if (prop != null)
					{
						view.InputViewActions.OnSetContext = async text =>
						{
							try
							{
								await prop.SetValueAsync(text);
							}
							catch (Exception ex)
							{
								Log.Warn(ex, "OnSetContext");
							}
						};
					}
				}
				catch (Exception ex)
				{
					Log.Warn(ex, "ContextProperty");
				}
			}
		}

		/// <summary>
		/// Read-only control selection: reference list, boolean (flag label or disabled checkbox),
		/// image, then text-based choices (secure mask, HTML, image name, barcode, colour,
		/// progress, sliders, recurrence rule, picklist, cursor-visible text, plain label). A Text
		/// property may get a vertical ScrollView at the end.
		/// </summary>
		static void BuildReadOnlyView(FieldInfo f)
		{
			if (f.Metadata.IsReference && f.AllowReference)
			{
				// Designer references only compute their placeholder text and navigable flag.
				// BuildViewAsync then shows a label.
				if (f.IsDesigner)
				{
					f.SetDesignerReferencePropData();
				}
				else
				{
					f.ResultView = BuildReference(f);
					f.ResultViewForStyle = f.ResultView;
					// Reference lists carry no default margin and take the scroll setting computed
					// by BuildViewAsync.
					f.AddVerticalScroll = f.AllowVerticalScroll;
					f.AddDefaultMargin = false;
				}
			}
			else
				if (f.Metadata.Type == MobileObjectType.Boolean && f.Metadata.PicklistInfo == null)
				{
					// Read-only booleans fall back to the translated display name when no header
					// was resolved (for example in List views).
					if (f.Header == null)
					{
						f.Header = f.DataItem.MobileHost.Translator[f.Metadata.tidDisplayName];
					}
					// A flag boolean shows its header text as a plain label. Combined with
					// IsHiddenWhenEmpty, it appears only while the value is true.
					if (f.Metadata.TypeInfoAsBoolean.IsFlag)
					{
						var label = new Label { Text = f.Header, IsTextSelectionEnabled = f.ViewItemData?.IsDataTextSelectionEnabled ?? true };
						f.ResultView = label;
					}
					else
					{
						if (!f.ShowHeader)
						{
							f.Header = null;
						}
						f.ResultView = BuildCheckBox(f.DataItemProperty, f.RegisterAlign ? null : f.Header, false, f.HeaderStyleContext);
					}
					if (!f.IsDesignerInDesignView && !f.RegisterAlign)
					{
						f.Header = null;
						if (f.ShowHeader && f.ViewBuilderCache.HeaderViewHint_Location == HeaderLocation.Top)
						{
							// dodaje na vrh visinu header-a, što pomaže da se checkbox-ovi nalaze u jednoj liniji.
							f.Header = " ";
						}
					}
				}
				else
					if (f.Metadata.Type == MobileObjectType.Image)
					{
						// The download menu is offered only without a tap action and only when the
						// view item allows downloading.
						f.ResultView = BuildDynamicImage(f, f.TapAction == null && f.ViewItemData.IsDownloadingAllowed, true);
						f.ResultViewForStyle = f.ResultView;
						f.AddDefaultMargin = false;
					}
					else
					{
						var mt = f.Metadata.TypeInfoAsText;
						// Secure text never shows its value, only a fixed mask.
						if (mt?.IsSecure == true)
						{
							f.ResultView = new Label() { Text = "******", IsTextSelectionEnabled = f.ViewItemData?.IsDataTextSelectionEnabled ?? true };
						}
						else
							if (mt?.IsHtml == true)
							{
								if (!f.IsDesignerInDesignView)
								{
									// Read-only HTML may raise notifications from script. Each one
									// is forwarded to the host's JavaScriptNotifyAsync on a
									// detached task, and failures are shown to the user.
									var hb = new HtmlBox(f.MobileHost, mt.IsJavaScriptNotifyEnabled)
									{
										IsReadOnly = true
									};
									ConfigureBinding(f, hb, HtmlBox.HtmlTextProperty, BindingMode.OneWay);
									Sticker.Stick(hb.WhenNotified.Subscribe(s =>
									{
										SmartDispatcher.RunDetachedTask(async () =>
										{
											try
											{
												await f.MobileHost.JavaScriptNotifyAsync(s, f.DataItem).ConfigureAwait(false);
											}
											catch (Exception ex)
											{
												f.MobileHost.Task.ShowException(ex, null);
											}
										});
									}), f.Sticker);
									f.ResultView = hb;
								}
							}
							else
								if (mt?.IsXaml != true)
								{
									// Local copy of the scroll flag. Image, barcode and
									// cursor-visible branches turn it off because they size
									// themselves.
									var addVerticalScroll = f.AllowVerticalScroll;
									if (f.StyleName == "ImageName")
									{
										addVerticalScroll = false;
										var image = new Image
										{
											Tailor = f.ViewSettings?.Tailor
										};
										// For an application whose Id is Guid.Empty showing an
										// item of object "MADS:Image", the image is the item's
										// DataContext itself instead of a name lookup.
										if (f.MobileHost.Application.Id == Guid.Empty && f.DataItem.ObjectName == "MADS:Image")
										{
											image.Source = f.DataItem.DataContext as MobileImage;
										}
										else
										{
											// Last-request-wins counter. Example: two quick
											// changes get counters 1 and 2. If request 1 finishes
											// its async read after request 2 started, 1 != 2 and
											// its result is dropped.
											int imgCounter = 0;
											void UpdateImageSource()
											{
												SmartDispatcher.BeginInvoke(async () =>
												{
													var counter = ++imgCounter;
													var ma = f.MobileHost.Application;
													var val = await f.DataItemProperty.GetStringAsync();
													var img = ma.GetImage(val, false);
													if (counter != imgCounter)
													{
														return;
													}
													image.Source = img;
												});
											}
											Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(UpdateImageSource), f.Sticker);
											UpdateImageSource();
										}
										f.ResultView = image;
										f.IsActionBoxBordered = false;
										f.AddDefaultMargin = false;
									}
									else
										if (f.StyleName?.StartsWith("Barcode:") == true)
										{
											var image = new ZXing.Net.Mobile.Forms.ZXingBarcodeImageView();
											switch (f.StyleName)
											{
												case "Barcode:EAN-8": image.BarcodeFormat = ZXing.BarcodeFormat.EAN_8; break;
												case "Barcode:EAN-13": image.BarcodeFormat = ZXing.BarcodeFormat.EAN_13; break;
												case "Barcode:Code 128": image.BarcodeFormat = ZXing.BarcodeFormat.CODE_128; break;
												case "Barcode:QR code": image.BarcodeFormat = ZXing.BarcodeFormat.QR_CODE; break;
												case "Barcode:Aztec Code": image.BarcodeFormat = ZXing.BarcodeFormat.AZTEC; break;
												case "Barcode:PDF417": image.BarcodeFormat = ZXing.BarcodeFormat.PDF_417; break;
												default: throw new IndexOutOfRangeException("Invalid style: " + f.StyleName);
											}
											addVerticalScroll = false;
											int imgCounter = 0;
											string barcodeValue = null;
											// Renders the barcode at the view's real pixel size
											// once both sides exceed 10. Setting BarcodeValue to
											// null first forces regeneration even when the value
											// itself did not change.
											var dtaSize = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(100), () =>
											{
												var imgWidth = (int)image.Width;
												var imgHeight = (int)image.Height;
												if (imgWidth > 10 && imgHeight > 10)
												{
													image.BarcodeOptions.Width = imgWidth;
													image.BarcodeOptions.Height = imgHeight;
													image.BarcodeValue = null;
													image.BarcodeValue = barcodeValue;
												}
											}, true);
											void UpdateBarcodeValue()
											{
												SmartDispatcher.BeginInvoke(async () =>
												{
													var counter = ++imgCounter;
													var val = await f.DataItemProperty.GetStringAsync();
													if (counter != imgCounter)
													{
														return;
													}
													switch (image.BarcodeFormat)
													{
														case ZXing.BarcodeFormat.EAN_8:
															// EAN values of the wrong length render nothing
															// rather than failing. EAN-8 needs exactly 8
															// characters and EAN-13 exactly 13. A null value
															// stays null.
															if (val?.Length != 8) val = null; // just length, do not calculate checksum
															break;
														case ZXing.BarcodeFormat.EAN_13:
															if (val != null && val.Length != 13) val = null;
															break;
													}
													// The value is stored and rendering is left to the
													// size aggregator, so value and size changes share
													// one render path.
													barcodeValue = val;
													dtaSize.Execute();
												});
											}
											Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(UpdateBarcodeValue), f.Sticker);
											UpdateBarcodeValue();
											Sticker.Stick(image.SubscribeToSizeChangedEvent(() =>
											{
												dtaSize.Execute();
											}), f.Sticker);
											// The aggregator is stuck to the build's sticker so it
											// is released with the other subscriptions.
											Sticker.Stick(dtaSize, f.Sticker);
											dtaSize.Execute();
											f.ResultView = image;
											f.IsActionBoxBordered = false;
											f.AddDefaultMargin = false;
										}
										else
											if (f.StyleName == "Color")
											{
												// The colour string is read once after construction.
												// An empty value leaves the box transparent.
												var boxView = new BoxView { MinimumWidthRequest = 24, MinimumHeightRequest = 24, BackgroundColor = Xamarin.Forms.Color.Transparent };
												f.IsActionBoxBordered = false;
												SmartDispatcher.CallLaterAsync(async () =>
												{
													var color = await f.DataItemProperty.GetStringAsync();
													if (!string.IsNullOrEmpty(color))
													{
														boxView.BackgroundColor = new MobileSolidColorBrush(color).GetColor(f.MobileHost);
													}
												});
												f.ResultView = boxView;
											}
											else
												if (f.StyleName == "ProgressBar")
												{
													f.ResultView = new LasProgressBar(f.DataItemProperty);
												}
												else
													if (f.StyleName == "SliderHorizontal")
													{
														f.ResultView = CreateSlider(f.DataItemProperty, false, true, f.ViewItemData.ImageName);
													}
													else
														if (f.StyleName == "SliderVertical")
														{
															f.ResultView = CreateSlider(f.DataItemProperty, true, true, f.ViewItemData.ImageName);
														}
														else
															if (f.StyleName == "ScheduleRecurrenceRule")
															{
																f.ResultView = new Internal.ScheduleRecurrenceRuleView(f.DataItemProperty, true);
															}
															else
																if (f.DataItemProperty.Metadata.PicklistInfo != null)
																{
																	// Without a PicklistViewHint the appearance is Text.
																	// Image shows only option images, and the mixed
																	// appearances show both.
																	var pvh = f.ViewItemData.GetViewHint<PicklistViewHint>(false);
																	var appearance = pvh?.Appearance ?? PicklistAppearance.Text;
																	Label text = null;
																	if (appearance != PicklistAppearance.Image)
																	{
																		text = new Label() { IsTextSelectionEnabled = f.ViewItemData?.IsDataTextSelectionEnabled ?? true };
																		ConfigureBinding(f, text, Label.TextProperty, BindingMode.OneWay);

																		// The label is the style target even when the
																		// displayed view is a grid containing it.
																		f.ResultViewForStyle = text; // overridetuje ResultView
																	}
																	SmartGrid stackImage = null;
																	if (appearance != PicklistAppearance.Text)
																	{
																		stackImage = new SmartGrid();
																		stackImage.RowDefinitions.Add(new RowDefinition { Height = f.ViewSettings?.Layout?.RowHeight ?? GridLength.Auto });
																		// Rebuilds the image strip on every value change:
																		// one column per selected option that has an image,
																		// in option order.
																		async void InitImages()
																		{
																			try
																			{
																				using (var bp = await f.DataItemProperty.CreateBindablePicklistAsync())
																				{
																					stackImage.Children.Clear();
																					var cnt = 0;
																					foreach (var item in bp.ItemsSource)
																					{
																						if (item.IsSelected)
																						{
																							var img = f.MobileHost.Application.GetImage(item.Option.ImageName, false);
																							if (img != null)
																							{
																								var i = new Image { Source = img };
																								// pvh is non-null here, because a missing hint
																								// yields the Text appearance, which skips this
																								// block.
																								var (w, h) = pvh.GetImageSize();
																								// A negative size leaves that dimension to the
																								// image's own measurement.
																								if (w >= 0) i.WidthRequest = w;
																								if (h >= 0) i.HeightRequest = h;
																								Grid.SetColumn(i, cnt++);
																								stackImage.ColumnDefinitions.Add(new ColumnDefinition { Width = f.ViewSettings?.Layout?.ColumnWidth ?? GridLength.Auto });
																								stackImage.Children.Add(i);
																							}
																						}
																					}
																				}
																			}
																			catch (Exception ex)
																			{
																				f.MobileHost.Task.ShowException(ex, null);
																			}
																		}
																		Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(() =>
																		{
																			InitImages();
																		}), f.Sticker);
																		InitImages();
																		f.AddDefaultMargin = false;
																	}
																	if (stackImage != null && text != null)
																	{
																		// ImageAfter and TextImage put the text first and the
																		// images in column 1. Every other mixed layout puts the
																		// images first.
																		var tp = appearance == PicklistAppearance.ImageAfter || appearance == PicklistAppearance.TextImage ? 0 : 1;
																		var g = new SmartGrid();
																		g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
																		if (tp == 0)
																		{
																			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
																			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
																		}
																		else
																		{
																			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
																			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
																		}
																		stackImage.VerticalOptions = LayoutOptions.CenterAndExpand;
																		g.Children.Add(stackImage);
																		g.Children.Add(text);
																		Grid.SetColumn(tp == 1 ? (View)text : stackImage, 1);
																		f.ResultView = g;
																	}
																	else
																	{
																		// Exactly one of the two exists here: images for the
																		// Image appearance, text for the Text appearance.
																		f.ResultView = stackImage ?? (View)text;
																	}
																}
																else
																	if (mt?.IsCursorVisibleIfReadOnly == true)
																	{
																		// Read-only text with a visible cursor uses a real
																		// Entry or Editor flagged IsReadOnlyWithCursor, so
																		// the user can place the cursor, and it gets the
																		// same focus and word hooks as editable text.
																		addVerticalScroll = false;
																		InputView inputView;
																		if (mt.IsMultiline)
																		{
																			var editor = new Editor() { InputViewActions = { IsReadOnlyWithCursor = true } };
																			ConfigureBinding(f, editor, Editor.TextProperty, BindingMode.TwoWay);
																			inputView = editor;
																		}
																		else
																		{
																			var entry = CreateEntry();
																			entry.InputViewActions.IsReadOnlyWithCursor = true;
																			ViewBuilder.ConfigureTheme(entry);
																			ConfigureBinding(f, entry, Entry.TextProperty, BindingMode.TwoWay);
																			inputView = entry;
																		}
																		if (inputView is IInputViewActions actions)
																		{
																			ConfigureFocusAndWord(f, actions);
																		}
																		f.ResultView = inputView;
																	}
																	else
																	{
																		var label = new Label();
																		// With an embedded header the label shows the header
																		// text instead of the bound value, and the header is
																		// moved into DesignerPropertyText.
																		if (f.ViewBuilderCache.HeaderViewHint_Location == HeaderLocation.Embedded)
																		{
																			// Workaround za header na control-u koji se bindu-je
																			label.Text = f.Header ?? "";
																			label.IsTextSelectionEnabled = ((HeaderedViewItem)f.ViewItemData)?.IsHeaderTextSelectionEnabled ?? true;
																			f.DesignerPropertyText = f.Header ?? "";
																			f.Header = null;
																		}
																		else
																		{
																			label.IsTextSelectionEnabled = f.ViewItemData?.IsDataTextSelectionEnabled ?? true;
																			ConfigureBinding(f, label, Label.TextProperty, BindingMode.OneWay);
																		}

																		if (mt?.IsUri == true)
																		{
																			label.TextColor = new Xamarin.Forms.Color(0, 0.4, 0.8);
																			if (f.TapAction == null)
																			{
																				f.ResultViewForStyle = label;
																				f.ResultView = new ActionBox(null) { Content = label, Command = DelegateCommand.CreateWeak(async _ =>
																						{
																							var uri = await f.DataItemProperty.GetValueAsync() as string;
																							if (string.IsNullOrEmpty(uri))
																							{
																								return;
																							}
																							if (!uri.Contains("://"))
																							{
																								uri = "http://" + uri;
																							}
																							Device.OpenUri(new Uri(uri));
																						}, false, f.MobileHost) };
																			}
																			else
																			{
																				f.ResultView = label;
																			}
																		}
																		else
																		{
																			f.ResultView = label;
																			f.IsText = true;
																		}
																	}
									// Only Text properties get the scroll wrapper. The style
									// target keeps pointing at the inner view so the style does
									// not land on the ScrollView.
									if (addVerticalScroll)
									{
										if (f.Metadata.Type == MobileObjectType.Text)
										{
											if (f.ResultViewForStyle == null)
											{
												f.ResultViewForStyle = f.ResultView;
											}
											f.ResultView = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = f.ResultView };
										}
									}
								}
					}
		}

		/// <summary>
		/// Returns the cached alignment style, creating and preparing it on first use. The first
		/// caller's host prepares it, and later callers with any host reuse that instance.
		/// </summary>
		static MobileStyle GetNumberAlignmentStyle(MobileStyleText.TextAlignmentEnum textAlignment, MobileHost mh)
		{
			lock (NumberStyleCache)
			{
				if (NumberStyleCache.TryGetValue(textAlignment, out var style))
				{
					return style;
				}
				style = new MobileStyle { Text = new MobileStyleText { TextAlignment = textAlignment } };
				style.Prepare(mh);
				NumberStyleCache[textAlignment] = style;
				return style;
			}
		}

		/// <summary>
		/// Builds the reference display. A single-select reference uses a SmartGrid that holds one
		/// view. A horizontal or wrapped multi-reference uses a WrapLayout with an optional
		/// translated separator. Any other case uses a vertical stack. isDisabled greys the borders
		/// and turns off deletion.
		/// </summary>
		static View BuildReference(FieldInfo f, bool isDisabled = false)
		{
			Layout<View> spList = null;
			SmartGrid spView = null;
			string refSeparator = null;
			var referenceMetadata = f.Metadata?.ReferenceInfo;
			// A missing ReferenceInfo does not match IsMultiSelect == false, so it is treated as a
			// list.
			if (referenceMetadata?.IsMultiSelect == false)
			{
				spView = SmartGrid.Create(f.ViewSettings?.Layout);
			}
			else
				if (f.ViewItemData.ReferenceListOrientation == MobileObjectViewOrientation.Horizontal || f.ViewItemData.ReferenceListOrientation == MobileObjectViewOrientation.WrappedHorizontal)
				{
					spList = new WrapLayout { Spacing = 0, HorizontalOptions = LayoutOptions.StartAndExpand };
					if (f.ViewItemData.tidReferenceHorizontalListSeparator != null)
					{
						refSeparator = f.MobileHost.Translator[f.ViewItemData.tidReferenceHorizontalListSeparator];
					}
				}
				else
				{
					spList = new Layouts.StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
				}

			var lista = f.DataItemProperty.GetReferencesAsObservable();

			var isReferenceNavigable = false;
			// Deletion requires an enabled view, a view item that allows it, and either an owning
			// item in edit mode or a pure virtual property.
			var isReferenceDeletable = !isDisabled && f.ViewItemData.IsReferenceDeletable && (f.DataItemProperty.DataItem.IsEditing || f.DataItemProperty.Metadata.IsPureVirtual);
			string refTapAction = null;
			// The field's tap action moves onto each reference entry and is disabled on the field,
			// so ConfigureTapAction does not also wrap the whole list. Navigation is used only
			// when there is no tap action.
			if (f.TapAction != null)
			{
				refTapAction = f.TapAction;
				f.DisableTapAction();
			}
			else
			{
				isReferenceNavigable = f.ViewItemData.IsReferenceNavigable;
			}

			// One cloned ViewSettings is shared by all inline child views of this list.
			var vsChild = f.ViewSettings?.Clone(false) ?? new ViewSettings();

			// Rebuilds the whole list from scratch on each collection change, coalesced within 50
			// ms. Errors are shown to the user instead of ending the build.
			var dtaLoadList = new DelayedTaskAggregator(TimeSpan.FromMilliseconds(50), () =>
			{
				try
				{
					spList?.Children.Clear();
					if (spView != null)
					{
						spView.Content = null;
					}

					var resolver = referenceMetadata != null ? new ReferenceResolver(referenceMetadata) : null;
					// Iterates over a copy, so changes to the observable collection during the
					// loop do not affect this pass.
					var localList = new List<DataItemReference>(lista);
					for (var i = 0; i < localList.Count; i++)
					{
						Label lblSeparator = null;
						// Dodaje separator pre elementa liste
						if (i > 0 && refSeparator != null && spList != null)
						{
							lblSeparator = new Label() { Text = refSeparator };
							spList.Children.Add(lblSeparator);
						}

						var dir = localList[i];
						var item = new ItemViewModel(dir);

						var viewname = f.ViewItemData.GetReferenceViewName(dir);
						var dv = new DynamicView() { ViewType = MobileObjectViewType.ContentInline, ViewName = viewname, Item = item, ViewSettings = vsChild };

						View referenceView = dv;

						if (isReferenceNavigable || refTapAction != null)
						{
							var ab = new ActionBox(null) { Content = referenceView, IsBordered = true, Margin = 1 };
							f.ApplyBorderOn(ab);
							referenceView = ab;
							if (isDisabled)
							{
								// Disabled lists (the editable lookup block) draw their tap
								// borders in light grey.
								ab.BorderColor = Xamarin.Forms.Color.LightGray;
							}
							ab.Command = DelegateCommand.CreateWeak(async _ =>
							{
								if (isReferenceNavigable)
								{
									f.MobileHost.Task.NavigateToDataItem(dir);
								}
								else
									if (refTapAction != null)
									{
										// The tap workflow runs on the referenced item, loaded on
										// demand, and is skipped if it cannot be loaded.
										var refItem = await dir.GetDataItemAsync(f.MobileHost).ConfigureAwait(false);
										if (refItem != null)
										{
											await refItem.ExecuteWorkflowAsync(refTapAction).ConfigureAwait(false);
										}
									}
							}, true, f.MobileHost);
						}

						if (isReferenceDeletable)
						{
							var g = new SmartGrid();
							// Deletable entries are placed in a grid: the view in a star column
							// and a 16 px delete button in an auto column.
							g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
							g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
							g.Children.Add(referenceView);
							referenceView = g;

							var btnDelete = new MobileButton
							{
								IsSquare = true,
								ImageSize = 16,
								ItemSize = 16,
								SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Delete,
								ToolTip = f.MobileHost.Translator["!Menu.Delete"],
								Command = DelegateCommand.CreateWeak(async _ =>
							   {
									await f.DataItemProperty.RemoveReferenceAsync(dir).ConfigureAwait(false);

								}, true, f.MobileHost),
								VerticalOptions = LayoutOptions.Center
							};
							Grid.SetColumn(btnDelete, 1);
							g.Children.Add(btnDelete);
						}

					    var isReferenceInlineEditing = f.ViewItemData.IsReferenceInlineEditing;
						var di = dir.DataItem;
						// Entries switch to an inline editor when inline editing is configured or
						// the referenced item is new and in edit mode. vSwitch then swaps between
						// the read-only view and editor-plus-ribbon on every IsEditing change.
						if (isReferenceInlineEditing || (di != null && di.IsEditing && !di.IsPersistent))
						{
							var mh = f.MobileHost;
							var vReadOnly = referenceView;
							var vSwitch = new SmartContentView();
							referenceView = vSwitch;
							var vsChildAdd = (f.ViewSettings?.Clone(false)) ?? new ViewSettings();
							void UpdateReferenceView()
							{
								SmartDispatcher.BeginInvoke(() =>
								{
									if (di != null && di.IsEditing)
									{
										if (isReferenceInlineEditing || !di.IsPersistent)
										{
											var content = new DynamicView() { ViewType = di.GetViewTypeFromState(MobileObjectViewType.ContentInline), Item = item, ViewSettings = vsChildAdd };
											var g = new SmartGrid { DefaultColumnWidth = GridLength.Star, DefaultRowHeight = GridLength.Auto };
											g.Add(content, 0, 0);
											// Save ends the edit and, when online, waits up to 30
											// seconds for sync. It then recalculates the property
											// from its references and refreshes. Any failure is
											// shown and stops the save before the recalculation.
											async Task Save(object _)
											{
												try
												{
													await di.EndEditAsync().ConfigureAwait(false);
													if (di.MobileHost.IsOnline)
													{
														await di.WhenSynchronized(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
													}
												}
												catch (Exception ex)
												{
													mh.Task.ShowException(ex, null);
													return;
												}
												await f.DataItemProperty.CalculateValueFromReferencesAsync().ConfigureAwait(false);
												UpdateReferenceView();
											}
											// Cancel ends the edit. A never-persisted item is also
											// removed from the references so the placeholder
											// disappears.
											async Task Cancel(object _)
											{
												await di.CancelEditAsync().ConfigureAwait(false);
												if (!di.IsPersistent)
												{
													await f.DataItemProperty.RemoveReferenceAsync(dir).ConfigureAwait(false);
												}
												UpdateReferenceView();
											}
											var ribbon = new DynamicView
											{
												RibbonSettings =
												{
													CommitCommand = DelegateCommand.CreateWeak(Save, false, mh),
													CancelCommand = DelegateCommand.CreateWeak(Cancel, false, mh),
													IsCancelVisible = true
												},
												ViewType = MobileObjectViewType.Layout,
												DataItem = di
											};
											ribbon.FadeInSafe(250);
											g.Add(ribbon, 1, 0);
											vSwitch.Content = g;
											return;
										}
									}
									vSwitch.Content = vReadOnly;
								});
							}
							// di may be unknown at first. The entry then watches dir.DataItem and
							// starts a load, and once the item appears its IsEditing changes drive
							// the switch.
							void SubscribeToEditing()
							{
								di = di ?? dir.DataItem;
								if (di == null)
								{
									return;
								}
								Sticker.Stick(di.SubscribeToPropertyChanged(nameof(di.IsEditing), UpdateReferenceView), vSwitch);
								UpdateReferenceView();
							}
							UpdateReferenceView();
							if (di == null)
							{
								Sticker.Stick(dir.SubscribeToPropertyChanged(nameof(dir.DataItem), SubscribeToEditing), vSwitch);
								SubscribeToEditing();
								SmartDispatcher.RunDetachedTask(async () =>
								{
									di = await dir.GetDataItemAsync(mh).ConfigureAwait(false);
								});
							}
							else
							{
								SubscribeToEditing();
							}
						}

						// The resolver gets both the inline view and, if wrapped, its wrapper,
						// plus the separator, so it can act on every piece belonging to one
						// reference.
						if (resolver != null)
						{
							resolver.AppendTarget(item, dv);
							if (referenceView != dv)
							{
								resolver.AppendTarget(item, referenceView);
							}
							if (lblSeparator != null)
							{
								resolver.AppendSeparatorBefore(item, lblSeparator);
							}
							dv.ReferenceResolver = resolver;
						}

						spList?.Children.Add(referenceView);

						// The single-select grid holds one view. With several references the last
						// one in the list is what stays shown.
						if (spView != null)
						{
							spView.Content = referenceView;
						}
					}
					// Items with a nonzero ItemId and no loaded DataItem are fetched in the
					// background after the views exist, so the inline views fill in as the data
					// arrives.
					if (localList.Count > 0)
					{
						SmartDispatcher.RunDetachedTask(async () =>
						{
							foreach (var dir in localList)
							{
								if (dir.DataItem == null && dir.ItemId != 0)
								{
									await dir.GetDataItemAsync(f.MobileHost, false).ConfigureAwait(false);
								}
							}
						});
					}
				}
				catch (Exception ex)
				{
					f.MobileHost.Task.ShowException(ex);
				}
			}, true);
			// Collection changes re-run the loader, and the first load is started right after
			// subscribing.
			Sticker.Stick(lista.SubscribeToCollectionChanged(() => dtaLoadList.Execute(false)), f.Sticker);

			SubscribeToValueChangedForReference(f);
			dtaLoadList.Execute(true);
			return spView ?? spList;
		}

		/// <summary>
		/// Reads and discards BindableValue once now and again on every value change. The
		/// subscription is tied to the build's sticker.
		/// </summary>
		static void SubscribeToValueChangedForReference(FieldInfo f)
		{
			Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(() => _ = f.DataItemProperty.BindableValue), f.Sticker);
			_ = f.DataItemProperty.BindableValue;
		}

		/// <summary>
		/// OneWay bindings format through PropertyConverter with the view item and property. TwoWay
		/// bindings on Entry or Editor convert through EditorConverter. Other TwoWay targets, such
		/// as HtmlBox, bind with no converter.
		/// </summary>
		static void ConfigureBinding(FieldInfo f, VisualElement element, BindableProperty bindableProperty, BindingMode bm = BindingMode.TwoWay)
		{
			var bind = new Binding { Source = f.DataItemProperty, Path = nameof(DataItemProperty.BindableValue), Mode = bm };
			if (bm == BindingMode.OneWay)
			{
				bind.Converter = new PropertyConverter { ViewItemData = f.ViewItemData };
				bind.ConverterParameter = f.DataItemProperty;
			}
			if (bm == BindingMode.TwoWay)
			{
				if (element is Entry || element is Editor)
				{
					bind.Converter = new EditorConverter(element, f.DataItemProperty);
				}
			}
			element.SetBinding(bindableProperty, bind);
		}

		/// <summary>
		/// Read by BuildViewAsync. When set and the header sits left or right, header labels are
		/// registered for alignment.
		/// </summary>
		public ItemHeaderAlignManager ItemHeaderAlignManager { get; set; }

		/// <summary>
		/// Chooses the picker mode from the property type: DateTime gives date and time, Date gives
		/// date, Time gives time, and a time-unit number formatted as "time" gives time. Any other
		/// type returns null.
		/// </summary>
		static View BuildDatePicker(DataItem di, DataItemProperty dip, ViewItemData vid, object sticker, View parent, bool isFilterTo = false)
		{
			var mh = dip.DataItem.MobileHost;

			DataItemProperty prop_Has = null;
			var mode = DateTimePickerMode.None;
			var propMetadata = dip.Metadata;
			var sb = dip.DataItem.MobileObject?.GetScheduleBindingByTimePropertyName(propMetadata.Name);
			switch (propMetadata.Type)
			{
				case MobileObjectType.DateTime:
					mode = DateTimePickerMode.Date | DateTimePickerMode.Time;
					// A DateTime that is the time property of a schedule binding with an IsAllDay
					// property switches between a date-only picker and a date-and-time picker
					// whenever that flag changes.
					if (sb?.IsAllDay != null)
					{
						prop_Has = dip.DataItem.GetProperty(sb.IsAllDay, false);
					}
					break;
				case MobileObjectType.Date:
					mode = DateTimePickerMode.Date;
					break;
				case MobileObjectType.Time:
					mode = DateTimePickerMode.Time;
					break;
				default:
					if (propMetadata.TypeInfoAsINumberTypeMetadata?.UnitType == UnitType.Time && vid.Format == "time")
					{
						mode = DateTimePickerMode.Time;
					}
					break;
			}

			if (mode == DateTimePickerMode.None)
			{
				return null;
			}

			View result;
			if (prop_Has != null)
			{
				var grid = new SmartGrid();
				// Each call builds a new picker, so a flag change replaces the whole picker inside
				// the grid.
				Func<DateTimePickerMode, View> mkView = m => BuildDatePicker(mh, m, di, dip, vid, sticker, parent, isFilterTo);

				async void SetAppropriateContent()
				{
					try
					{
						// A null all-day value counts as false, so the full mode is kept.
						var isAllDay = (await dip.DataItem.GetNullableBooleanAsync(sb.IsAllDay)).GetValueOrDefault();
						grid.Content = mkView(isAllDay ? DateTimePickerMode.Date : mode);
					}
					catch
					{ }
				}
				Sticker.Stick(prop_Has.SubscribeToValueChanged(SetAppropriateContent), sticker);
				SetAppropriateContent();
				result = grid;
			}
			else
			{
				result = (mode == DateTimePickerMode.Date) ? BuildDatePicker(mh, DateTimePickerMode.Date, di, dip, vid, sticker, parent, isFilterTo) :
					(mode == DateTimePickerMode.Time) ? BuildDatePicker(mh, DateTimePickerMode.Time, di, dip, vid, sticker, parent, isFilterTo) :
					BuildDatePicker(mh, DateTimePickerMode.Date | DateTimePickerMode.Time, di, dip, vid, sticker, parent, isFilterTo);
			}
			return result;
		}

		/// <summary>
		/// Builds one picker group for a fixed mode. The format comes from the type's Format, is
		/// replaced by a non-empty EditFormat, and that is replaced by a non-empty view item
		/// Format.
		/// </summary>
		static View BuildDatePicker(MobileHost mh, DateTimePickerMode mode, DataItem di, DataItemProperty dip, ViewItemData vid, object sticker, View parent, bool isFilterTo)
		{
			string datePattern = null;
			string timePattern = null;
			string pattern = dip.Metadata.TypeInfo.Format;
			if (!string.IsNullOrEmpty(dip.Metadata.TypeInfo.EditFormat))
			{
				pattern = dip.Metadata.TypeInfo.EditFormat;
			}
			if (!string.IsNullOrEmpty(vid.Format))
			{
				// Override format from lajout view-a
				pattern = vid.Format;
			}
			if (!string.IsNullOrEmpty(pattern))
			{
				// Multi-character patterns: a space splits date and time, for example "dd.MM.yyyy
				// HH:mm" gives "dd.MM.yyyy" and "HH:mm". Without a space, a pattern containing y,
				// M or d is date-only, any other pattern is time-only, and a combined mode is
				// reduced to match.
				if (pattern.Length > 1)
				{
					var i = pattern.IndexOf(' ');
					if (i >= 0)
					{
						datePattern = pattern.Substring(0, i);
						timePattern = pattern.Substring(i + 1);
					}
					else
					{
						// Ako nije specificiran TimeSpan format u Format-u
						if (pattern.IndexOfAny(new[] { 'y', 'M', 'd' }) >= 0)
						{
							datePattern = pattern;
							timePattern = null;
							if (mode.HasFlag(DateTimePickerMode.Date) && mode.HasFlag(DateTimePickerMode.Time))
							{
								mode = DateTimePickerMode.Date;
							}
						}
						else
						{
							datePattern = null;
							timePattern = pattern;
							if (mode.HasFlag(DateTimePickerMode.Date) && mode.HasFlag(DateTimePickerMode.Time))
							{
								mode = DateTimePickerMode.Time;
							}
						}
					}
					// Parts the final mode does not show lose their pattern.
					if (!mode.HasFlag(DateTimePickerMode.Date))
					{
						datePattern = null;
					}
					if (!mode.HasFlag(DateTimePickerMode.Time))
					{
						timePattern = null;
					}
				}
				else
				{
					// Single-character standard patterns only narrow a combined mode: d, D, m and
					// y mean date, t and T mean time. The pickers keep their own default formats.
					if (mode.HasFlag(DateTimePickerMode.Date) && mode.HasFlag(DateTimePickerMode.Time))
					{
						switch (pattern)
						{
							case "d":
							case "D":
							case "m":
							case "y":
								mode = DateTimePickerMode.Date;
								break;
							case "t":
							case "T":
								mode = DateTimePickerMode.Time;
								break;
						}
					}
				}
			}

			// The binder moves values between the controls and the property and applies the
			// filter-bound offset.
			var dtb = new DateTimeBinder(mode, dip);
			// Used as a non-blocking guard. WaitOne(0) takes it only if free and Set frees it, so
			// a model-to-view update and a view-to-model commit do not run over each other.
			var allowManipulation = new AutoResetEvent(true);

			var isRequired = dip.Metadata.IsRequired;
			CheckBox chk = null;
			// A checkbox appears for optional properties, and also for required ones that are
			// currently empty. Its text is the translated placeholder for the mode.
			if (!isRequired || dip.BindableValue == null)
			{
				string tidPlaceholder = null;
				if (mode.HasFlag(DateTimePickerMode.Date) && mode.HasFlag(DateTimePickerMode.Time))
				{
					tidPlaceholder = mh.Translator["!Placeholder.DateTime"];
				}
				else
					if (mode.HasFlag(DateTimePickerMode.Date))
					{
						tidPlaceholder = mh.Translator["!Placeholder.Date"];
					}
					else
						if (mode.HasFlag(DateTimePickerMode.Time))
						{
							tidPlaceholder = mh.Translator["!Placeholder.Time"];
						}
				chk = new CheckBox { TextStyle = "Data", VerticalOptions = LayoutOptions.CenterAndExpand, IsThreeState = false, Text = tidPlaceholder };
			}

			var visTimeChange = mode.HasFlag(DateTimePickerMode.Time);
			if (isFilterTo && !visTimeChange && dip.Metadata.Type == MobileObjectType.DateTime)
			{
				// Za granicu datuma, dodaje se 1 dan da bi obuhvatio do kraja označeni datum
				dtb.DateOffset = TimeSpan.FromDays(1);
			}

			LasDatePicker ldp = null;
			if (mode.HasFlag(DateTimePickerMode.Date))
			{
				ldp = new LasDatePicker();
				ViewBuilder.ConfigureEditorSize(ldp);
				if ((datePattern != null))
				{
					ldp.Format = datePattern;
				}

				// The date setter ignores null, so clearing leaves the last date in the control.
				dtb.RegisterDateControl(ldp, () => ldp.Date, dt => { if (dt != null) { ldp.Date = dt.Value; } });
				ldp.ApplyStyle(vid.Style, dip, di, null, parent);

				string aIsDateBlackout;
				// Optional interactive workflows from the property metadata: a date blackout check
				// and per-date density colours.
				dip.Metadata.InteractiveActions.TryGetValue("IsDateBlackout", out aIsDateBlackout);
				string aGetDateDensityColors;
				dip.Metadata.InteractiveActions.TryGetValue("GetDateDensityColors", out aGetDateDensityColors);
				if (aIsDateBlackout != null)
				{
					async Task<bool> isDateBlackout(DateTimeOffset dt)
					{
						var obj = await mh.ExecuteWorkflowAsync(aIsDateBlackout, new Dictionary<string, object>()
						{
							{ "di", di },
							{ "date", dt.Date }
						}).ConfigureAwait(false);
						// Any result other than a bool counts as not blacked out.
						if (obj is bool flag)
						{
							return flag;
						}
						return false;
					}
					ldp.IsBlackoutActionAsync = isDateBlackout;
				}
				if (aGetDateDensityColors != null)
				{
					async Task<string[]> getDateDensityColors(DateTimeOffset dt)
					{
						var str = (await mh.ExecuteWorkflowAsync(aGetDateDensityColors, new Dictionary<string, object>()
						{
							{ "di", di },
							{ "date", dt.Date }
						}).ConfigureAwait(false)) as string;
						if (string.IsNullOrEmpty(str))
						{
							return null;
						}
						// The density result is a comma-separated list with empty parts dropped.
						// For example "a,,b" gives two entries, and an empty result gives null.
						var arr = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						if (arr.Length == 0)
						{
							return null;
						}
						return arr;
					}
					ldp.GetDensityColorsActionAsync = getDateDensityColors;
				}
			}
			TimePicker tp = null;
			if (visTimeChange)
			{
				tp = new TimePicker();
				ViewBuilder.ConfigureEditorSize(tp);
				// Seconds are dropped when a value is shown: 10:15:42 appears as 10:15.
				dtb.RegisterTimeControl(tp, () => tp.Time, dt => { if (dt != null) { TimeSpan ts = dt.Value; tp.Time = new TimeSpan(ts.Hours, ts.Minutes, 0); } });
			}
			if (tp != null)
			{
				if ((timePattern != null))
				{
					tp.Format = timePattern;
				}
				tp.ApplyStyle(vid.Style, dip, di, null, parent);
			}

			// Layout order: the optional checkbox first, then the pickers added by the binder.
			var result = new WrapLayout { Spacing = 0 };
			if (chk != null)
			{
				result.Children.Add(chk);
			}
			if (ldp != null || tp != null)
			{
				dtb.AddToPanel(result);
			}

			// Writes the controls' values to the property. A normal commit is skipped while the
			// guard is held (a model update is running). A forced commit skips the guard because
			// its caller already holds it.
			async Task CommitAsync(bool force)
			{
				try
				{
					if (!force)
					{
						if (!allowManipulation.WaitOne(0))
						{
							return;
						}
					}
					try
					{
						await dtb.UpdateModelAsync().ConfigureAwait(false);
					}
					finally
					{
						if (!force)
						{
							allowManipulation.Set();
						}
					}
				}
				catch (Exception ex)
				{
					mh.Task.ShowException(ex, null);
				}
			}

			// Refreshes the controls from the property. Empty unchecks and hides the pickers,
			// shows the checkbox for required properties, and without a checkbox commits the
			// cleared state. A value fills and shows the pickers, checks the box and hides it for
			// required properties.
			async Task UpdateOnReadOrWriteAsync()
			{
				// allow manipulation says if there is an event generated from visual component or from provider change
				if (allowManipulation.WaitOne(0))
				{
					try
					{
						var t = await dip.GetIsNullOrEmptyAsync();
						if (t)
						{
							if (chk != null)
							{
								chk.IsChecked = false;
								dtb.Hide();
								chk.IsSquare = false;
								if (isRequired)
								{
									chk.IsVisible = true;
								}
							}
							dtb.ClearView();
							if (chk == null)
							{
								await CommitAsync(true); // commit to provider when there is no checkbox
							}
						}
						else
						{
							await dtb.UpdateViewAsync();
							if (chk != null)
							{
								chk.IsChecked = true;
								dtb.Show();
								chk.IsSquare = true;
								if (isRequired)
								{
									chk.IsVisible = false;
								}
							}
						}
					}
					catch
					{ }
					finally
					{
						allowManipulation.Set();
					}
				}
			}

			// Checking the box starts the property at the current date or time if it is empty.
			// Unchecking writes null.
			async void InitOnEmbededValueChanging(bool visible)
			{
				try
				{
					if (visible)
					{
						await dtb.InitModelAsync();
						return;
					}
					await dip.SetValueAsync(null);
				}
				catch (Exception ex)
				{
					mh.Task.ShowException(ex, null);
				}
			}

			// Every property change refreshes the controls on the dispatcher.
			Sticker.Stick(dip.SubscribeToValueChanged(() => SmartDispatcher.BeginInvoke(UpdateOnReadOrWriteAsync)), sticker);

			// Control subscriptions are attached only after the first refresh, so loading the
			// initial value into the pickers does not trigger CommitAsync.
			SmartDispatcher.BeginInvoke(async () =>
			{
				await UpdateOnReadOrWriteAsync();
				if (chk != null)
				{
					Sticker.Stick(chk.WhenStateChanged.Subscribe(s => InitOnEmbededValueChanging(s ?? false)), chk);
				}
				if (tp != null)
				{
					Sticker.Stick(tp.SubscribeToPropertyChanged(nameof(tp.Time), async () => await CommitAsync(false).ConfigureAwait(false)), tp);
				}
				if (ldp != null)
				{
					Sticker.Stick(ldp.SubscribeToPropertyChanged(nameof(ldp.Date), async () => await CommitAsync(false).ConfigureAwait(false)), ldp);
				}
			});

			return result;
		}

		/// <summary>
		/// Shows the property's binary value as an image. In read-write mode an empty value shows
		/// the system Add image. With useDefaultAction the image is wrapped in an ActionBox whose
		/// tap opens the binary menu or the file picker.
		/// </summary>
		static View BuildDynamicImage(FieldInfo f, bool useDefaultAction, bool isReadOnly)
		{
			var result = new Image();

			void UpdateImage()
			{
				SmartDispatcher.BeginInvoke(async () =>
				{
					var img = await MobileImage.CreateAsync(f.DataItemProperty);
					if (img != null)
					{
						result.Source = img;
					}
					else if (!isReadOnly)
					{
						// U read-write modu je realizovano da se u image moze dodati slika
						result.Source = f.MobileHost.GetSystemImage(Evdanex.AppStudio.Extensions.SystemImage.Add);
					}
				});
			}
			Sticker.Stick(f.DataItemProperty.SubscribeToValueChanged(UpdateImage), f.Sticker);
			UpdateImage();

			if (!useDefaultAction)
			{
				return result;
			}

			// With data, the menu offers Save and Open, plus Edit and Delete in read-write mode.
			// Without data, read-only does nothing and read-write asks for a file straight away.
			Func<object, Task> readOnlyAction = async _ =>
			{
				var mh = f.MobileHost;
				var data = await f.DataItemProperty.GetValueAsync().ConfigureAwait(false) as byte[];
				if (data != null)
				{
					var menu = new List<ActionItem>();
					if (!isReadOnly)
					{
						menu.Add(new ActionItem { Text = mh.Translator["!Menu.Edit"], Command = DelegateCommand.CreateWeak(async __ => { await mh.Data.SetBinaryFromFileAsync(f.DataItem, f.Metadata.Name).ConfigureAwait(false); }, true, mh) });
						menu.Add(new ActionItem { Text = mh.Translator["!Menu.Delete"], Command = DelegateCommand.CreateWeak((__) => f.DataItemProperty.SetBindableValue(null), true, mh) });
					}
					menu.Add(new ActionItem { Text = mh.Translator["!Menu.Save"], Command = DelegateCommand.CreateWeak(async __ =>
					{
						var ci = await ContentTypeInfo.CreateAsync(f.DataItemProperty).ConfigureAwait(false);
						using (var sf = await mh.ApplicationService.UserExperience.PickSaveFileAsync("", ci))
						{
							sf?.Write(data);
						}
					}, true, mh) });
					menu.Add(new ActionItem
					{
						Text = mh.Translator["!Menu.Open"],
						Command = DelegateCommand.CreateWeak(async __ =>
						{
							var ci = await ContentTypeInfo.CreateAsync(f.DataItemProperty).ConfigureAwait(false);
							// Open writes the bytes under the storage path in a "binary" folder,
							// named from the property name, the item Id and the content type's
							// first extension. An existing file is replaced and the folder is
							// created if needed.
							var fn = PathBuilder.CombineWithEscape(mh.ApplicationService.StoragePath, "binary", $"{f.Metadata.Name}.{f.DataItem.Id}{ci.FileExtensions.First()}");
							if (System.IO.File.Exists(fn))
							{
								System.IO.File.Delete(fn);
							}
							var dir = System.IO.Path.GetDirectoryName(fn);
							if (!System.IO.Directory.Exists(dir))
							{
								System.IO.Directory.CreateDirectory(dir);
							}
							System.IO.File.WriteAllBytes(fn, data);
							mh.ApplicationService.UserExperience.LaunchFile(fn, System.IO.Path.GetFileName(fn), false);
						}, true, mh)
					});
					mh.Task.ShowMenu(menu);
				}
				else if (!isReadOnly)
				{
					try
					{
						// Potrebno je da se ucita iz file-a
						await mh.Data.SetBinaryFromFileAsync(f.DataItem, f.Metadata.Name).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						mh.Task.ShowException(ex, null);
					}
				}
			};

			ActionBox result2 = new ActionBox(null);
			result2.Content = result;
			result2.Command = DelegateCommand.CreateWeak(readOnlyAction, true);
			return result2;
		}

		/// <summary>
		/// Opens the reference lookup. It acts only for references with at least one referenced
		/// object and a host. Errors are shown, and the call finishes after a 250 ms pause.
		/// </summary>
		public static async void ShowLookup(DataItemProperty dip, ViewItemData vid, Filter criteria = null, string commitScript = null, string rollbackScript = null)
		{
			try
			{
				var pm = dip.Metadata;
				if (pm.ReferenceInfo != null && pm.ReferenceInfo.ReferencedObjects.Count > 0)
				{
					var mh = dip.DataItem.MobileHost;
					if (mh != null)
					{
						try
						{
							// The theme maps the view item's limit (0 when unset) to an effective
							// maximum. -2 means always use the flyout, and a positive configured
							// limit marks the reference set as filtered.
							var maxCount = mh.ApplicationService.CurrentTheme.GetFastLookupItemsCountLimit((vid?.FastLookupItemsCountLimit) ?? default);
							var showFlyout = maxCount == -2;
							var isReferenceSetFiltered = (vid?.FastLookupItemsCountLimit > 0);
							var allowClean = (await dip.GetValueAsync().ConfigureAwait(false) != null) && !await dip.Metadata.GetIsRequiredResolveAsync(dip.DataItem).ConfigureAwait(false);
							using (var olvm = await ObjectListViewModel.CreateSelectableAsync(dip, criteria, vid, PageState.Current?.Parameters).ConfigureAwait(false))
							{
								// The flyout is considered only for one referenced object. If it
								// is not forced, the row count across views (bounded by maxCount)
								// decides: with maxCount 20, a total of 12 gives the flyout and 35
								// gives the full lookup page.
								if (pm.ReferenceInfo.ReferencedObjects.Count == 1)
								{
									if (showFlyout || maxCount >= 0)
									{
										var selObject = olvm.SelectedObject;
										var views = selObject.Views.ToList();
										if (views.Count == 1 || isReferenceSetFiltered || showFlyout)
										{
											if (!showFlyout)
											{
												var allViewsTotalCount = await selObject.GetAllViewsMaxTotalCountAsync(maxCount).ConfigureAwait(false);
												showFlyout = allViewsTotalCount <= maxCount;
											}
											if (showFlyout)
											{
												await ShowLookupFlyoutAsync(dip, vid, commitScript, rollbackScript, olvm, selObject, allowClean).ConfigureAwait(false);
												return;
											}
										}
									}
								}
								// The full lookup packs the list state into a LookupData item and
								// navigates to it with a dialog-update action that runs
								// commitScript. rollbackScript is passed on for the cancel path.
								var headerId = (vid as HeaderedViewItem)?.tidHeader ?? "!*";
								var lookup = new LookupData() { ViewModel = olvm, AllowClean = allowClean, Property = dip, Header = mh.Translator[ViewItemData.GetPropertyTidHeader(headerId, dip.Metadata)] };

								var di = await lookup.ToDataItemAsync(vid).ConfigureAwait(false);
								var action = mh.Task.BuildSystemAction_DialogUpdate(dip.Metadata.Name, commitScript, dip.DataItem.IsEditing);
								mh.Task.NavigateToDataItem(dip.DataItem, di, null, action, rollbackScript);
							}
						}
						catch (Exception ex)
						{
							mh.Task.ShowException(ex);
						}
					}
				}
			}
			finally
			{
				await Task.Delay(250).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Shows the lookup list in a root-frame flyout and returns only after the flyout closes,
		/// so the list model the caller disposes afterwards stays alive while the flyout is open.
		/// </summary>
		static async Task ShowLookupFlyoutAsync(DataItemProperty dip, ViewItemData vid, string commitScript, string rollbackScript, ObjectListViewModel olvm, ObjectListViewModel.ObjectItem selObject, bool allowClean)
		{
			// Asynchronous continuations keep TrySetResult in the close handler from running the
			// waiting caller inline on the close path.
			var waitForFlyout = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
			await SmartDispatcher.RunAsync(() =>
			{
				var f = PageState.Current.RootFrame.CreateFlyout(true);
				var mh = dip.DataItem.MobileHost;
				var gFlyout = BuildLookupListView(dip, vid, olvm, selObject, allowClean, f);
				var currentRootFrame = PageState.Current.RootFrame;
				// The flyout content is limited to the root frame's current size and follows its
				// size changes.
				void Resize()
				{
					gFlyout.MaximumHeightRequest = currentRootFrame.Height;
					gFlyout.MaximumWidthRequest = currentRootFrame.Width;
				}
				Sticker.Stick(currentRootFrame.SubscribeToSizeChangedEvent(Resize), gFlyout);
				Resize();
				Sticker.Stick(f.WhenClosed.Subscribe(async res =>
				{
					try
					{
						waitForFlyout.TrySetResult(0);
						// A positive close runs commitScript, any other close runs rollbackScript.
						// Both get the property's item as "di".
						if (res)
						{
							if (commitScript != null)
							{
								var di = new Dictionary<string, object>() { { "di", dip.DataItem } };
								await mh.ExecuteWorkflowAsync(commitScript, di).ConfigureAwait(false);
							}
						}
						else
						{
							if (rollbackScript != null)
							{
								var di = new Dictionary<string, object>() { { "di", dip.DataItem } };
								await mh.ExecuteWorkflowAsync(rollbackScript, di).ConfigureAwait(false);
							}
						}
					}
					catch (Exception ex)
					{
						mh.Task.ShowException(ex);
					}
				}), gFlyout);

				f.Show(gFlyout);
			}).ConfigureAwait(false);

			await waitForFlyout.Task.ConfigureAwait(false);
		}

		/// <summary>
		/// Carries the lookup state through navigation as a "System.Bin" data item. ToDataItemAsync
		/// writes the fields as strings under the constant names, and CreateAsync reads them back.
		/// </summary>
		internal class LookupData
		{
			public ObjectListViewModel ViewModel { get; set; }
			public bool AllowClean { get; set; }
			public DataItemProperty Property { get; set; }
			public string Header { get; set; }
			private const string SystemBinName = "Name";
			private const string SystemBinLookup = "Lookup";
			private const string SystemBinLookupData = "Data";
			private const string SystemBinLookupAllowClean = "AllowClean";
			private const string SystemBinLookupProperty = "Property";
			private const string SystemBinLookupHeader = "Header";

			public static async Task<LookupData> CreateAsync(DataItem di, DataItem diBin)
			{
				// Returns null unless the item is a "System.Bin" whose Name field equals the
				// Lookup marker.
				if (diBin.ObjectName == "System.Bin" && await diBin.GetStringAsync(SystemBinName).ConfigureAwait(false) == SystemBinLookup)
				{
					var ld = new LookupData();
					var s = await diBin.GetStringAsync(SystemBinLookupData).ConfigureAwait(false);
					ld.ViewModel = new ObjectListViewModel(di.MobileHost);
					await ld.ViewModel.SetSerializedStateAsync(s).ConfigureAwait(false);
					// AllowClean round-trips through bool.ToString and bool.Parse
					// ("True"/"False").
					ld.AllowClean = bool.Parse(await diBin.GetStringAsync(SystemBinLookupAllowClean).ConfigureAwait(false));
					ld.Property = di.GetProperty(await diBin.GetStringAsync(SystemBinLookupProperty).ConfigureAwait(false), false);
					ld.Header = await diBin.GetStringAsync(SystemBinLookupHeader).ConfigureAwait(false);
					return ld;
				}
				return null;
			}

			public async Task<DataItem> ToDataItemAsync(ViewItemData vid)
			{
				var result = new DataItem { ObjectName = "System.Bin", MobileHost = Property.DataItem.MobileHost };
				await result.SetValueAsync(SystemBinName, SystemBinLookup).ConfigureAwait(false);
				var value = await ViewModel.GetSerializedStateAsync().ConfigureAwait(false);
				await result.SetValueAsync(SystemBinLookupData, value).ConfigureAwait(false);
				await result.SetValueAsync(SystemBinLookupAllowClean, AllowClean.ToString()).ConfigureAwait(false);
				await result.SetValueAsync(SystemBinLookupProperty, Property.Metadata.Name).ConfigureAwait(false);
				await result.SetValueAsync(SystemBinLookupHeader, Header).ConfigureAwait(false);
				return result;
			}
		}


		/// <summary>
		/// Builds the lookup list panel, used inline or inside a flyout when f is given. Rows are
		/// appended in order, each placed at the current RowDefinitions.Count. With header, several
		/// views, filter and search: header 0, selector 1, filter 2, search 3, margin 4, list 5
		/// (star), margin 6, buttons 7.
		/// </summary>
		static SmartGrid BuildLookupListView(DataItemProperty dip, ViewItemData vid, ObjectListViewModel olvm, ObjectListViewModel.ObjectItem selObject, bool allowClean, RootFrame.Flyout f = null)
		{
			var pm = dip.Metadata;
			var mh = dip.DataItem.MobileHost;
			var views = selObject.Views.ToList();
			var result = new SmartGrid();
			// Only the flyout version gets a background, padding and a 200x200 minimum size.
			if (f != null)
			{
				result.BackgroundColor = MobileView.SystemBackgroundColor.GetColor(null);
				result.Padding = ViewBuilder.Default_Margin;
				result.MinimumWidthRequest = 200;
				result.MinimumHeightRequest = 200;
			}
			// Hosts marked as fast for this object appear at once, and others fade in over 500 ms.
			result.FadeInSafe(mh.ApplicationService.GetIsFastGetData(selObject.MobileObject?.Name) ? 0 : 500);
			result.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			var header = olvm.Header;
			if (!string.IsNullOrEmpty(header))
			{
				result.Children.Add(new Label { Text = header, Margin = new Thickness(0, 2) });
				result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			}

			if (views.Count > 1)
			{
				var views2 = new ObjectListViewSelector();
				Grid.SetRow(views2, result.RowDefinitions.Count);
				result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				result.Children.Add(views2);
			}
			var fastLookupObjectListConfiguration = vid?.FastLookupObjectListConfiguration;
			if (fastLookupObjectListConfiguration?.IsFilterVisible == true)
			{
				var view0 = new ObjectListFilter();
				Grid.SetRow(view0, result.RowDefinitions.Count);
				result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				result.Children.Add(view0);
			}
			else
			{
				// A hidden filter row also blocks user filtering in the model.
				olvm.AllowUserFilter = false;
			}
			// Unless configured, search is shown when the model has a positive quick-find minimum
			// length, and ordering is hidden.
			var isSearchVisible = fastLookupObjectListConfiguration?.IsSearchVisible ?? (olvm.GetQuickFindCriteriaMinimumLength() > 0);
			var isOrderVisible = fastLookupObjectListConfiguration?.IsOrderVisible ?? false;
			if (isSearchVisible || isOrderVisible)
			{
				var g = new SmartGrid { DefaultRowHeight = GridLength.Auto };
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				Grid.SetRow(g, result.RowDefinitions.Count);
				result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				result.Children.Add(g);
				if (isSearchVisible)
				{
					var view = new ObjectListSearchBox();
					view.ForceFocus();
					g.Add(view, 0, 0);
				}
				if (isOrderVisible)
				{
					var view = new ObjectListOrderButton();
					g.Add(view, 0, 1);
				}
			}

			result.RowDefinitions.Add(new RowDefinition { Height = ViewBuilder.Default_Margin.Top });
			var si = new ObjectList() { IsHeaderVisible = false };

			// The wrapped horizontal layout applies only to the inline list, not to the flyout.
			if (f == null && vid != null)
			{
				if (vid.ReferenceListOrientation == MobileObjectViewOrientation.WrappedHorizontal)
				{
					si.Layout = new ListLayout() { Orientation = MobileObjectViewOrientation.WrappedHorizontal, IsWrapping = true };
				}
			}

			Grid.SetRow(si, result.RowDefinitions.Count);
			result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			result.Children.Add(si);
			result.RowDefinitions.Add(new RowDefinition { Height = ViewBuilder.Default_Margin.Top });

			// The list uses the reference's inline view when configured. Otherwise it uses the
			// model's data template, if there is one.
			if (vid != null && vid.ShowReferencesInFastLookup)
			{
				var viewName = vid.GetReferenceViewName(pm.ReferenceInfo.ReferencedObjects[0].ObjectName);
				si.ViewType = MobileObjectViewType.ContentInline;
				si.ViewName = viewName;
			}
			else
			{
				var dtpSettings = olvm.GetDataTemplate();
				if (dtpSettings != null)
				{
					si.ViewType = dtpSettings.ViewType;
					si.ViewName = dtpSettings.ViewName;
				}
			}

			// Five auto columns; each button takes the column equal to the current child count.
			// Add is 0 and Cancel is 1. Select all, clear and refresh (flyout multi-select only)
			// follow, so at most five buttons.
			const int visibleColumns = 5;
			SmartGrid spButtons = new SmartGrid();
			for (int i = 0; i < visibleColumns; i++)
			{
				spButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			}
			Grid.SetRow(spButtons, result.RowDefinitions.Count);
			result.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			result.Children.Add(spButtons);

			var btnAdd = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Add, IsSquare = true };
			Grid.SetColumn(btnAdd, spButtons.Children.Count);
			spButtons.Children.Add(btnAdd);
			olvm.CreateAddBehavior(btnAdd);
			if (allowClean)
			{
				// In the flyout, cancel clears the property through the flyout's command. Inline,
				// it only clears the list selection.
				var btnCancel = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Cancel, IsSquare = true, Command = f != null ? f.CreateCommand(() => dip.SetValueAsync(null)) : DelegateCommand.CreateWeak((_) => olvm.ClearSelection(), false) };
				Grid.SetColumn(btnCancel, spButtons.Children.Count);
				spButtons.Children.Add(btnCancel);
			}

			// Multi-select in a flyout is confirmed through explicit buttons. In every other case
			// a selection change is written to the property at once and closes the flyout if there
			// is one.
			if (olvm.IsMultiSelect && f != null)
			{
				var btnSelectAll = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.SelectAll, IsSquare = true, Command = DelegateCommand.CreateWeak(_ => olvm.SelectAllAsync(), true) };
				Grid.SetColumn(btnSelectAll, spButtons.Children.Count);
				spButtons.Children.Add(btnSelectAll);

				var btnClearSelection = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.ClearSelection, IsSquare = true, Command = DelegateCommand.CreateWeak((_) => olvm.ClearSelection(), false) };
				Grid.SetColumn(btnClearSelection, spButtons.Children.Count);
				spButtons.Children.Add(btnClearSelection);

				var btnRefresh2 = new MobileButton { SystemImage = Evdanex.AppStudio.Extensions.SystemImage.Refresh, IsSquare = true, Command = f.CreateCommand(() => olvm.UpdateAsync(dip)) };
				Grid.SetColumn(btnRefresh2, spButtons.Children.Count);
				spButtons.Children.Add(btnRefresh2);
			}
			else
			{
				Sticker.Stick(olvm.WhenSelectionChanged.Subscribe(async _ =>
				{
					try
					{
						await olvm.UpdateAsync(dip).ConfigureAwait(false);
						if (f != null)
						{
							await SmartDispatcher.RunAsync(() => f.Close()).ConfigureAwait(false);
						}
					}
					catch (Exception ex)
					{
						mh.Task.ShowException(ex, null);
					}
				}), olvm);
			}

			// The child list controls get the model through BindingContext inheritance.
			result.BindingContext = olvm;
			return result;
		}

		/// <summary>
		/// Wraps the reference view in a lookup action box with a forward icon. Tapping it opens
		/// ShowLookup for this property.
		/// </summary>
		static View CreateLookupBlock(ViewItemData vid, DataItemProperty dip, MobileHost mh, ViewSettings vs, View ol)
		{
			var ab = ViewBuilder.BuildLookupActionBox(ol, Evdanex.AppStudio.Extensions.SystemImage.Forward, mh, vs);
			ab.Command = DelegateCommand.CreateWeak(_ => ShowLookup(dip, vid), false, mh);
			return ab;
		}

		/// <summary>
		/// The slider works on a 0..1 scale. LasProgressBar.SetBinding pushes the property into it
		/// and returns the converter back from a fraction. User moves are written through that
		/// converter, and write errors are ignored.
		/// </summary>
		static View CreateSlider(DataItemProperty dip, bool isVertical, bool isReadOnly, string imageName)
		{
			var slider = new Slider(0, 1, 0) { IsEnabled = !isReadOnly };
			var fromPercent = LasProgressBar.SetBinding(dip, slider, proc => slider.Value = proc);
			slider.ValueChanged += async (object s, ValueChangedEventArgs e) =>
			{
				try
				{
					var slide = s as Slider;
					await dip.SetValueAsync(fromPercent(slide.Value)).ConfigureAwait(false);
				}
				catch { }
			};
			View result = slider;
			if (isVertical)
			{
				// Vertical sliders are rotated through VerticalContentView. On WebApp they are
				// also centred vertically.
				if (dip.DataItem.MobileHost.Platform == MobilePlatform.WebApp)
				{
					slider.VerticalOptions = LayoutOptions.Center;
				}
				result = new VerticalContentView { VerticalContent = slider };
			}

			// With an image, the slider is made transparent and stacked above the image. Its
			// position drives the image's animation frame, so the image shows the value.
			if (imageName != null)
			{
				var image = dip.DataItem.MobileHost.Application.GetImage(imageName, false);
				var g = new SmartGrid();
				var img = new Image() { Source = image, AutoStartAnimation = false };
				g.Children.Add(img);
				g.Children.Add(result);
				slider.ValueChanged += (s, e) =>
				{
					img.AnimationPositionPercent = slider.Value;
				};
				img.AnimationPositionPercent = slider.Value;
				slider.Opacity = 0;
				result = g;
			}

			return result;
		}

		/// <summary>
		/// Static colour set once by the static constructor.
		/// </summary>
		internal static readonly Color DefaultInputBorderColor;
		public static double DefaultInputBorderSize = 1;
		static DataBox()
		{
			DefaultInputBorderColor = new MobileSolidColorBrush("#cccccc").GetColor(null);
		}

		/// <summary>
		/// Flag combination: Date|Time (3) is the combined picker mode, and None means no picker
		/// applies.
		/// </summary>
		[Flags]
		enum DateTimePickerMode
		{
			None = 0,
			Date = 1,
			Time = 2
		}


		/// <summary>
		/// Bridges picker controls and one property. It is registered either with a combined
		/// date-time control or with separate date and time controls, and keeps DateOffset
		/// consistent on write and read.
		/// </summary>
		class DateTimeBinder
		{
			DateTimePickerMode mode;
			DataItemProperty di_prop;

			View _viewDateTime;
			public DateTimeBinder(DateTimePickerMode mode, DataItemProperty di_prop)
			{
				this.mode = mode;
				this.di_prop = di_prop;
			}

			/// <summary>
			/// Added on every write and subtracted on every read (zero unless set for a filter To
			/// bound).
			/// </summary>
			public TimeSpan DateOffset { get; set; }

			Func<DateTime?> _getDateTime;
			Action<DateTime?> _setDateTime;
			public void RegisterDateTimeControl(View view, Func<DateTime?> getDateTime, Action<DateTime?> setDateTime)
			{
				_viewDateTime = view;
				_getDateTime = getDateTime;
				_setDateTime = setDateTime;
			}

			View _viewDate;
			Func<DateTime?> _getDate;
			Action<DateTime?> _setDate;
			public void RegisterDateControl(View view, Func<DateTime?> getDate, Action<DateTime?> setDate)
			{
				_viewDate = view;
				_getDate = getDate;
				_setDate = setDate;
			}

			View _viewTime;
			Func<TimeSpan?> _getTime;
			Action<TimeSpan?> _setTime;
			public void RegisterTimeControl(View view, Func<TimeSpan?> getTime, Action<TimeSpan?> setTime)
			{
				_viewTime = view;
				_getTime = getTime;
				_setTime = setTime;
			}

			public void Show()
			{
				SetIsVisible(true);
			}
			public void Hide()
			{
				SetIsVisible(false);
			}
			private void SetIsVisible(bool isVisible)
			{
				if (_viewDateTime != null)
				{
					_viewDateTime.IsVisible = isVisible;
				}
				if (_viewDate != null)
				{
					_viewDate.IsVisible = isVisible;
				}
				if (_viewTime != null)
				{
					_viewTime.IsVisible = isVisible;
				}
			}

			/// <summary>
			/// Reads the controls and writes the property. With both parts, the stored value is the
			/// date's ticks plus the time's ticks. If only a time is picked for a Date or DateTime
			/// property, the date comes from the current property value. A missing required part
			/// writes null, and no input at all writes nothing.
			/// </summary>
			public async Task UpdateModelAsync()
			{
				var value = 0L;
				var date = default(DateTime?);
				var time = default(TimeSpan?);
				if (_getDateTime != null)
				{
					var dt = _getDateTime();
					if (dt != null)
					{
						date = dt.Value.Date;
						time = date - dt.Value;
					}
				}
				else
				{
					date = _getDate?.Invoke()?.Date;
					time = _getTime?.Invoke();
				}
				var isTime = false;
				var isNull = false;
				if (date != null || time != null)
				{
					var isPropertyWithDate = di_prop.Metadata.Type == MobileObjectType.DateTime || di_prop.Metadata.Type == MobileObjectType.Date;
					if (isPropertyWithDate && date == null)
					{
						var mDate = await di_prop.GetNullableDateTimeAsync().ConfigureAwait(false);
						if (mDate != null)
						{
							date = mDate.Value.Date;
						}
					}
					var hasDate = mode.HasFlag(DateTimePickerMode.Date) || isPropertyWithDate;
					if (hasDate && mode.HasFlag(DateTimePickerMode.Time))
					{
						if ((date == null || time == null))
						{
							isNull = true;
						}
						else
						{
							value = date.Value.Ticks + time.Value.Ticks;
						}
					}
					else
						if (hasDate)
						{
							if (date == null)
							{
								isNull = true;
							}
							else
							{
								value = date.Value.Ticks;
							}
						}
						else
						{
							if (time == null)
							{
								isNull = true;
							}
							else
							{
								value = time.Value.Ticks;
							}
							// Without any date, the result is a TimeSpan, not a DateTime.
							isTime = true;
						}
				}
				else
				{
					return;
				}
				// Dates are written as Unspecified-kind DateTime values plus DateOffset.
				var mValue = isNull ? (object)null : isTime ? (object)TimeSpan.FromTicks(value) : new DateTime(value, DateTimeKind.Unspecified) + DateOffset;
				await di_prop.SetValueAsync(mValue).ConfigureAwait(false);
			}

			/// <summary>
			/// Passes null to every registered setter, and each setter decides how to treat null.
			/// </summary>
			public void ClearView()
			{
				_setDateTime?.Invoke(null);
				_setDate?.Invoke(null);
				_setTime?.Invoke(null);
			}

			/// <summary>
			/// Date modes read the DateTime minus the offset into all controls. Time-only modes
			/// read the time of day of a date property, or the TimeSpan of a time property, and
			/// give a combined control today's date plus that time.
			/// </summary>
			public async Task UpdateViewAsync()
			{
				if (mode.HasFlag(DateTimePickerMode.Date))
				{
					var d = await di_prop.GetDateTimeAsync();
					d -= DateOffset;
					_setDateTime?.Invoke(d);
					_setDate?.Invoke(d);
					_setTime?.Invoke(d.TimeOfDay);
				}
				else
				{
					var d = (di_prop.Metadata.Type == MobileObjectType.DateTime || di_prop.Metadata.Type == MobileObjectType.Date)
							? (await di_prop.DataItem.GetDateTimeAsync(di_prop.Metadata.Name)).TimeOfDay
							: await di_prop.DataItem.GetTimeAsync(di_prop.Metadata.Name);
					_setDateTime?.Invoke(DateTime.Now.Date.Add(d));
					_setTime?.Invoke(d);
				}
			}

			/// <summary>
			/// A combined control is added alone. Otherwise date then time are added, with a 5 px
			/// margin on each facing side when both exist.
			/// </summary>
			internal void AddToPanel(IViewContainer<View> g)
			{
				if (_viewDateTime != null)
				{
					_viewDateTime.VerticalOptions = LayoutOptions.CenterAndExpand;
					g.Children.Add(_viewDateTime);
					return;
				}
				else
					if (_viewDate != null)
					{
						_viewDate.VerticalOptions = LayoutOptions.CenterAndExpand;
						if (_viewTime != null)
						{
							_viewDate.Margin = new Thickness(0, 0, 5, 0);
						}
						g.Children.Add(_viewDate);
					}
				if (_viewTime != null)
				{
					_viewTime.VerticalOptions = LayoutOptions.CenterAndExpand;
					if (_viewDate != null)
					{
						_viewTime.Margin = new Thickness(5, 0, 0, 0);
					}
					g.Children.Add(_viewTime);
				}
			}

			/// <summary>
			/// Only an empty property is initialised. A date with time gives now plus offset, date
			/// only gives today plus offset, and time only gives the current time of day.
			/// </summary>
			internal async Task InitModelAsync()
			{
				if (await di_prop.GetIsNullOrEmptyAsync().ConfigureAwait(false))
				{
					var d = (mode.HasFlag(DateTimePickerMode.Date) || (di_prop.Metadata.Type == MobileObjectType.DateTime || di_prop.Metadata.Type == MobileObjectType.Date)) && mode.HasFlag(DateTimePickerMode.Time) ? (object)(DateTime.Now + DateOffset)
					  : mode.HasFlag(DateTimePickerMode.Date) ? (((object)(DateTime.Now.Date + DateOffset)))
					  : DateTime.Now.TimeOfDay;
					await di_prop.SetValueAsync(d).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Per-build state shared by the static builders. Inputs are fixed at creation, while
		/// outputs (ResultView, ResultViewForStyle, Header and the margin, scroll and border flags)
		/// are set by whichever builder runs. It is also the snapshot AreParamsEqual compares.
		/// </summary>
		class FieldInfo
		{
			public DataItemProperty DataItemProperty { get; set; }
			public ViewItemData ViewItemData { get; set; }
			public DataItem DataItem { get; set; }
			public MobileObjectViewType ViewType { get; set; }
			public ViewSettings ViewSettings { get; set; }
			/// <summary>
			/// True by default. Builders clear it for references, images, barcodes and picklist
			/// images, which manage their own spacing.
			/// </summary>
			public bool AddDefaultMargin { get; set; } = true;

			public string PropertyName
			{
				get
				{
					return ViewItemData?.PropertyName;
				}
			}
			public MobileHost MobileHost
			{
				get
				{
					return DataItem?.MobileHost;
				}
			}
			public MobileStyle Style
			{
				get
				{
					return ViewItemData.Style;
				}
			}
			public string StyleName
			{
				get
				{
					return Style.BasedOn;
				}
			}

			/// <summary>
			/// Once disabled for this build, TapAction returns null, so no later step wraps the
			/// view for it.
			/// </summary>
			bool _tapActionDisabled;
			public string TapAction
			{
				get
				{
					return _tapActionDisabled ? null : ViewItemData.TapAction;
				}
			}
			public void DisableTapAction()
			{
				_tapActionDisabled = true;
			}

			public string DesignerPropertyText { get; set; }

			/// <summary>
			/// The view that receives styling, which can differ from ResultView, the view that is
			/// actually shown.
			/// </summary>
			public View ResultViewForStyle { get; set; }
			public View ResultView { get; set; }

			public MobileObjectProperty Metadata
			{
				get
				{
					return DataItemProperty.Metadata;
				}
			}

			public bool IsReadOnlyGlobal { get; set; }
			public bool IsReadOnly { get; private set; }
			public bool AllowReference { get; set; } = true;
			public bool IsActionBoxBordered { get; set; } = true;
			public bool IsDesigner
			{
				get
				{
					return ViewSettings?.IsDesigner ?? false;
				}
			}
			public bool IsDesignerInDesignView
			{
				get
				{
					return ViewSettings?.IsDesignerInDesignView ?? false;
				}
			}
			public MobileStyle DataStyleCompiled { get; private set; }
			public string Header { get; set; }
			/// <summary>
			/// Headers are hidden in List views except in the designer's design view.
			/// </summary>
			public bool ShowHeader
			{
				get
				{
					return ViewType != MobileObjectViewType.List || IsDesignerInDesignView;
				}
			}

			ViewBuilderCache _viewBuilderCache;
			bool _viewBuilderCacheReady;
			/// <summary>
			/// Computed once on first use. The ready flag also caches a null result.
			/// </summary>
			public ViewBuilderCache ViewBuilderCache
			{
				get
				{
					if (!_viewBuilderCacheReady)
					{
						_viewBuilderCache = ViewItemData.GetViewBuilderCache(ViewSettings);
						_viewBuilderCacheReady = true;
					}
					return _viewBuilderCache;
				}
			}

			public bool AllowVerticalScroll { get; set; }
			public bool AddVerticalScroll { get; set; }
			public bool IsText { get; set; }
			public bool RegisterAlign { get; set; }

			public StyleContext HeaderStyleContext { get; set; }

			/// <summary>
			/// Hidden when there is no property name, or when the style says always-hidden outside
			/// the designed host.
			/// </summary>
			public bool GetIsAlwaysHidden()
			{
				if (PropertyName == null)
				{
					return true;
				}

				if (Style.GetIsAlwaysHidden() && !(MobileHost is DesignedHost))
				{
					return true;
				}

				return false;
			}

			/// <summary>
			/// Without a style name, the default base style for the view type is used.
			/// </summary>
			public MobileStyle GetFinalStyle()
			{
				string value = null;
				if (string.IsNullOrEmpty(StyleName))
				{
					value = MobileStyle.GetDefaultBasedOn(ViewType, ViewItemData);
				}
				return Style.WithDesigner(ViewSettings?.ViewDesigner, MobileHost, value);
			}


			/// <summary>
			/// Starts from the metadata rule. If that leaves the property editable, the style is
			/// compiled on a background thread and its view-specific answer replaces the result.
			/// </summary>
			public async Task PrepareIsReadOnlyAsync()
			{
				var isReadOnly = PrepareIsReadOnlySimple();
				if (!isReadOnly)
				{
					await SmartDispatcher.RunBackgroundAsync(async () =>
					{
						var ds = await ViewItemData.Style.CompileAsync(DataItemProperty, DataItem, DataItem.MobileHost).ConfigureAwait(false);
						isReadOnly = ds.GetIsReadOnlyOnView(DataItem, Metadata, ViewItemData, ViewType);
					}).ConfigureAwait(false);
				}
				IsReadOnly = isReadOnly;
			}

			public bool PrepareIsReadOnlySimple()
			{
				// Example: a globally read-only form with an always-editable property stays
				// editable unless the metadata itself is read-only.
				var isReadOnly = (IsReadOnlyGlobal && !Metadata.IsAlwaysEditable) || Metadata.IsReadOnly;
				IsReadOnly = isReadOnly;
				return isReadOnly;
			}

			/// <summary>
			/// Items and settings are compared by reference. A last build marked Invalidate never
			/// matches.
			/// </summary>
			public bool AreParamsEqual(FieldInfo last)
			{
				return last != null && last.ViewItemData == ViewItemData && last.DataItem == DataItem && last.ViewType == ViewType && last.ViewSettings == ViewSettings && last.IsReadOnly == IsReadOnly && !last.Invalidate;
			}

			public bool Invalidate { get; set; }
			public bool PropDataIsNavigableReference { get; private set; }
			public object Sticker { get; set; }

			/// <summary>
			/// Designer only: works out whether the reference looks navigable (a tap action counts
			/// and is then disabled) and uses the referenced object's inline view display text as
			/// placeholder.
			/// </summary>
			public void SetDesignerReferencePropData()
			{
				if (Metadata.IsReference)
				{
					if (TapAction != null)
					{
						PropDataIsNavigableReference = true;
						DisableTapAction();
					}
					else
					{
						PropDataIsNavigableReference = ViewItemData.IsReferenceNavigable;
					}
					var mori = Metadata.ReferenceInfo.ReferencedObjects.FirstOrDefault();
					if (mori != null)
					{
						var viewName = mori.ObjectName;
						var mv = MobileHost.Application.GetObject(viewName, false);
						var view = mv?.GetView(MobileObjectViewType.ContentInline, ViewItemData.GetReferenceViewName(viewName));
						if (view != null)
						{
							DesignerPropertyText = view.GetDisplayText(MobileHost);
						}
					}
				}
			}

			public MobileStyle.ConditionalEventSummary GetConditionalEventSummary()
			{
				return Style.Prepare(MobileHost).GetConditionalEventSummary(DataItemProperty);
			}

			/// <summary>
			/// Collects picklist option criteria that can change the options. Visibility criteria
			/// always count, and selectable criteria count only when editable. Returns null when
			/// none apply.
			/// </summary>
			public MobileStyle.ConditionalEventSummary GetConditionalEventSummaryForPicklist(bool isReadOnly)
			{
				MobileStyle.ConditionalEventSummary ces = null;
				var isCopy = false;
				void CreateCopy()
				{
					if (isCopy)
					{
						return;
					}
					ces = new MobileStyle.ConditionalEventSummary(ces);
					isCopy = true;
				}
				var pm = DataItemProperty.Metadata.PicklistInfo;
				if (pm != null)
				{
					foreach (var option in pm.Options)
					{
						if (option.VisibilityCriteria != null)
						{
							CreateCopy();
							ces.AppendCriteriaInfo(option.VisibilityCriteria);
						}
						if (option.SelectableCriteria != null && !isReadOnly)
						{
							CreateCopy();
							ces.AppendCriteriaInfo(option.SelectableCriteria);
						}
					}
				}
				if (ces?.IsEmpty == false)
				{
					return ces;
				}
				return null;
			}

			public bool GetIsConditional()
			{
				return Style.Prepare(MobileHost).GetIsConditional(DataItemProperty);
			}

			/// <summary>
			/// Compiles the data style on first use and keeps it for later boxes. The border may
			/// therefore be applied after the ActionBox is already shown, and errors are shown to
			/// the user.
			/// </summary>
			public async void ApplyBorderOn(ActionBox ab)
			{
				try
				{
					if (DataStyleCompiled == null)
					{
						DataStyleCompiled = await ViewItemData.DataStyle.CompileAsync(DataItemProperty, DataItem, MobileHost);
					}
					DataStyleCompiled.ApplyBorderOn(ab, MobileHost);
				}
				catch (Exception ex)
				{
					MobileHost.Task.ShowException(ex);
				}
			}

			/// <summary>
			/// ResultView is read when the action runs, so the workflow receives the final wrapped
			/// view's parent as IViewItem, or null if it is not one.
			/// </summary>
			public async Task ExecutePropertyWorkflowAsync(string action)
			{
				await DataItemProperty.ExecuteWorkflowAsync(action, null, ResultView.Parent as IViewItem).ConfigureAwait(false);
			}

		}
	}
}
