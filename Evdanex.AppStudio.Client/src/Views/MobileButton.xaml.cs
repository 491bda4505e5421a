/*
 * A Xamarin.Forms view composed of a button control, an image and a label laid out in a grid with
 * an image column, a label column and a main row. Most setters skip unchanged values and push the
 * new value onto the named child controls. Size-related setters all funnel into CalculateSize,
 * which derives the image column width, the root size and the main row height from ItemSize,
 * ImageColumnWidth, IsImageVisible, ImageLocation and IsSquare. ConfigureLayout separately picks
 * star or auto column widths from the horizontal options and width request. Assigned commands are
 * wrapped so RootFrame.CurrentView is set to this button before the inner command runs.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;

using static Evdanex.AppStudio.Client.Extensions.MobileStyleExtensions;

namespace Evdanex.AppStudio.Client.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MobileButton : ContentView, IContentOptions, IBorderView, IToolTipView
	{
		#region Fields

		MobileImage _image;
		ICommand _command;

		double _itemSize = 48;
		double _imageWidth = 24, _imageHeight = 24;

		ItemLocation _imageLocation = ItemLocation.Left;

		string _text;
		string _textStyle;
		string _toolTip;

		bool _isSquare;

		bool _isImageVisible = true;

		SystemImage _systemImage;

		#endregion

		#region Height/width and image behavior

		/// <summary>
		/// Restores the field defaults through the setters, so CalculateSize runs only if ItemSize
		/// actually changed.
		/// </summary>
		public void ResetSizeForMobileButton()
		{
			ItemSize = 48;
			ImageSize = 24;
		}

		public double ItemSize
		{
			get => _itemSize;
			set
			{
				if (_itemSize == value)
					return;
				_itemSize = value;
				CalculateSize();
			}
		}

		/// <summary>
		/// Write-only shortcut; the single value goes through both ImageHeight and ImageWidth, so
		/// both are normalized and applied to ButtonImage.
		/// </summary>
		public double ImageSize { set { ImageWidth = ImageHeight = value; } }

		public double ImageWidth
		{
			get => _imageWidth;
			set
			{
				// The value is passed through ToFiniteNumber with 24 as its argument before the
				// equality check, so the check and the stored field both use that result.
				var nv = value.ToFiniteNumber(24);
				if (_imageWidth == nv)
					return;
				_imageWidth = nv;
				ButtonImage.WidthRequest = _imageWidth;
			}
		}

		public double ImageHeight
		{
			get => _imageHeight;
			set
			{
				var nv = value.ToFiniteNumber(24);
				if (_imageHeight == nv)
					return;
				_imageHeight = nv;
				ButtonImage.HeightRequest = _imageHeight;
			}
		}

		/// <summary>
		/// Negative means no override: CalculateSize then uses ItemSize as the image column width.
		/// </summary>
		public double ImageColumnWidth { get; set; } = -1;

		public LayoutOptions ImageHorizontalOptions
		{
			get => ButtonImage.HorizontalOptions;
			set => ButtonImage.HorizontalOptions = value;
		}

		public LayoutOptions ImageVerticalOptions
		{
			get => ButtonImage.VerticalOptions;
			set => ButtonImage.VerticalOptions = value;
		}

		public double ImageTranslationX
		{
			get => ButtonImage.TranslationX;
			set => ButtonImage.TranslationX = value;
		}

		public ItemLocation ImageLocation
		{
			get => _imageLocation;
			set
			{
				if (_imageLocation == value)
					return;

				// Moves ImageColumn to index poz and puts the label in the other column: poz 0
				// gives label column 1, poz 1 gives label column 0. If the column is not in the
				// grid (idx < 0), nothing changes.
				void SwitchImage(int poz)
				{
					var idx = ContentContainer.ColumnDefinitions.IndexOf(ImageColumn);
					if (idx == poz)
						return;
					if (idx < 0)
						return;
					ContentContainer.ColumnDefinitions.Remove(ImageColumn);
					ContentContainer.ColumnDefinitions.Insert(poz, ImageColumn);
					Grid.SetColumn(ButtonImage, poz);
					Grid.SetColumn(ButtonLabel, (poz + 1) % 2);
					CalculateSize();
				}

				// Stored before the switch because CalculateSize reads ImageLocation, e.g. Center
				// must already be set for it to yield a zero-width image column.
				_imageLocation = value;
				switch (_imageLocation)
				{
					default:
						break;
					case ItemLocation.Left:
						SwitchImage(0);
						break;
					case ItemLocation.Right:
						SwitchImage(1);
						break;
					case ItemLocation.Top:
						break;
					case ItemLocation.Bottom:
						break;
					case ItemLocation.Center:
						CalculateSize();
						break;
					// Removes the image column entirely and stacks image and label in column 0.
					case ItemLocation.None:
						ContentContainer.ColumnDefinitions.Remove(ImageColumn);
						Grid.SetColumn(ButtonImage, 0);
						Grid.SetColumn(ButtonLabel, 0);
						CalculateSize();
						break;
				}
			}
		}

		#endregion

		#region Constructor

		public MobileButton()
		{
			InitializeComponent();

			IsClippedToBounds = true;

			TextLabel.TextColor = MobileView.SystemForegroundColor.GetColor();

			// Applies the initial sizes: 48 for the row height and the image column.
			CalculateSize();
		}

		#endregion

		#region Layout Options

		public LayoutOptions HorizontalContentOptions
		{
			get => ContentContainer.HorizontalOptions;
			set
			{
				ContentContainer.HorizontalOptions = value;
				// The label column width depends on the content alignment, so it is recomputed
				// here.
				ConfigureLayout();
			}
		}
		public LayoutOptions VerticalContentOptions { get; set; }

		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			switch (propertyName)
			{
				case "IsEnabled":
					// A disabled button stays visible but its content is dimmed to 40% opacity.
					ContentContainer.Opacity = IsEnabled ? 1 : 0.4;
					break;
				case "HorizontalOptions":
				case "WidthRequest":
					ConfigureLayout();
					break;
			}
		}

		void ConfigureLayout()
		{
			//Set Widths correctly
			var gl = HorizontalOptions.Alignment == LayoutAlignment.Fill || WidthRequest >= 0 ? GridLength.Star : GridLength.Auto;
			// Example: HorizontalOptions Fill, or WidthRequest 100, gives Star; Start with the
			// default WidthRequest of -1 gives Auto. The label column inherits this only when the
			// content itself fills.
			RootColumn.Width = gl;
			LabelColumn.Width = HorizontalContentOptions.Alignment == LayoutAlignment.Fill ? gl : GridLength.Auto;
		}

		#endregion

		#region Simple visual properties

		public bool Focus()
		{
			return ButtonControl.Focus();
		}

		public Label TextLabel => ButtonLabel;

		public string Text
		{
			get => _text;
			set
			{
				if (_text == value)
					return;
				_text = value;
				ButtonLabel.Text = _text;
				// PropertyChanged fires only on an actual change because of the early return
				// above.
				OnPropertyChanged(nameof(Text));
			}
		}

		public string TextStyle
		{
			get => _textStyle;
			set
			{
				if (_textStyle == value)
					return;
				_textStyle = value;
				// The style is looked up by name in the current theme's styles each time TextStyle
				// changes.
				var ms = ApplicationService.Browser.CurrentTheme.Styles[TextStyle];
				ButtonLabel.ApplyStaticStyle(ms);
			}
		}

		public string ToolTip
		{
			get => _toolTip;
			set
			{
				if (_toolTip == value)
					return;
				_toolTip = value;
				this.OnPropertyChanged(nameof(ToolTip));
			}
		}

		public ICommand Command
		{
			get => _command;
			set
			{
				if (ReferenceEquals(_command, value))
					return;
				// oldCommand actually holds the new command; the wrapper receives the
				// CommandParameter as p and forwards it. Assigning null clears the command on
				// ButtonControl.
				var oldCommand = _command = value;
				if (oldCommand != null)
					ButtonControl.Command = DelegateCommand.CreateWeak(p =>
					{
						RootFrame.CurrentView = this;
						oldCommand.Execute(p);
					}, false, null, null, oldCommand);
				else
					ButtonControl.Command = null;
			}
		}

		public MobileImage Image
		{
			get => _image;
			set
			{
				if (ReferenceEquals(_image, value))
					return;
				_image = value;
				ButtonImage.Source = value;
				// The stored image size is reapplied to ButtonImage after every source change.
				ButtonImage.WidthRequest = ImageWidth;
				ButtonImage.HeightRequest = ImageHeight;
			}
		}

		public SystemImage SystemImage
		{
			get => _systemImage;
			set
			{
				// There is no equality check, so setting the same value again still re-fetches the
				// image.
				_systemImage = value;
				RefreshTheme();
			}
		}

		/// <summary>
		/// With SystemImage.None the current Image is left as it is; otherwise the image is fetched
		/// again from the mobile host.
		/// </summary>
		public void RefreshTheme()
		{
			var si = SystemImage;
			if (si == SystemImage.None)
				return;
			Image = ApplicationService.Browser.MobileHost.GetSystemImage(si);
		}

		public bool IsSquare
		{
			get => _isSquare;
			set
			{
				if (_isSquare == value)
					return;
				_isSquare = value;
				// A square button hides its label and starts at the left; CalculateSize then makes
				// its width equal to its height.
				Root.HorizontalOptions = value ? LayoutOptions.Start : LayoutOptions.FillAndExpand;
				ButtonLabel.IsVisible = !value;
				CalculateSize();
			}
		}

		public bool IsImageVisible
		{
			get => _isImageVisible;
			set
			{
				if (_isImageVisible == value)
					return;
				_isImageVisible = value;
				CalculateSize();
				// CalculateSize runs first so the image column shrinks to 16 before the image is
				// hidden.
				ButtonImage.IsVisible = IsImageVisible;
			}
		}

		void CalculateSize()
		{
			// Example: visible image with ImageColumnWidth -1 and ItemSize 48 gives 48;
			// ImageColumnWidth 30 gives 30; hidden image gives 16; Center overrides any of these
			// to 0.
			var nw = IsImageVisible ? ImageColumnWidth >= 0 ? ImageColumnWidth : ItemSize : 16;
			if (ImageLocation == ItemLocation.Center)
				nw = 0;

			// The column and row lengths are replaced only when their value differs.
			if (ImageColumn.Width.Value != nw)
				ImageColumn.Width = new GridLength(nw);

			var nh = ItemSize;
			Root.HeightRequest = nh;

			if (IsSquare)
				Root.WidthRequest = nh;
			else
				Root.WidthRequest = -1;

			// A negative ItemSize makes the main row auto-sized, while Root.HeightRequest still
			// receives that negative value.
			if (nh >= 0)
			{
				if (!MainRow.Height.IsAbsolute || MainRow.Height.Value != nh)
					MainRow.Height = new GridLength(nh);
			}
			else
			{
				if (!MainRow.Height.IsAuto)
					MainRow.Height = GridLength.Auto;
			}
		}

		public object CommandParameter
		{
			get => ButtonControl.CommandParameter;
			set => ButtonControl.CommandParameter = value;
		}

		public ActionItem ActionItem { get; private set; }

		public static MobileButton Create(ActionItem ai)
		{
			var result = new MobileButton
			{
				Image = ai.Image,
				ImageWidth = ai.ImageWidth,
				ImageHeight = ai.ImageHeight,
				ImageLocation = ai.ImageLocation,
				Text = ai.Text,
				ToolTip = ai.ToolTip,
				Command = ai.Command,
				CommandParameter = ai.CommandParameter,
				ActionItem = ai
			};
			// Mirrors later IsVisible changes of the item; the handler captures result, so the
			// item keeps a reference to the button.
			ai.PropertyChanged += delegate (object s, PropertyChangedEventArgs e)
			{
				if (e.PropertyName != "IsVisible")
					return;
				result.IsVisible = ai.IsVisible;
			};
			result.IsVisible = ai.IsVisible;

			// This runs after the initializer: an item with no command but child items gets a
			// command that opens a menu of those items, and this command is wrapped by the Command
			// setter like any other.
			if (ai.Command == null && ai.Count > 0)
				result.Command = DelegateCommand.CreateWeak(_ =>
				{
					PageState.Current.RootFrame.ShowMenu(ai.Items, true);
				});

			return result;
		}

		/// <summary>
		/// Builds a square trash-bin button whose action runs only when the translated delete
		/// confirmation resolves to true.
		/// </summary>
		public static MobileButton CreateDeleteSquare(MobileHost mh, Action action)
		{
			return new MobileButton
			{
				Text = mh.Translator["!Menu.Delete"],
				SystemImage = SystemImage.TrashBin,
				IsSquare = true,
				Command = DelegateCommand.CreateWeak(async _ =>
				{
					if (await mh.Task.ConfirmAsync(mh.Translator["!Confirm.Delete"], mh.Translator["!Menu.Delete"]))
						action();
				})
			};
		}
		#endregion

		#region Interface properties related

		/// <summary>
		/// Arbitrary content is not supported; any access throws and callers must use Text.
		/// </summary>
		public object Content
		{
			get => throw new InvalidOperationException("Use Text");
			set => throw new InvalidOperationException("Use Text");
		}

		float _cornerRadius;
		/// <summary>
		/// Tracks whether the size-changed handlers are attached, so they are detached exactly once
		/// before any new radius is applied.
		/// </summary>
		bool _wasRoundCorner;
		public float CornerRadius
		{
			get => _cornerRadius;
			set
			{
				if (_cornerRadius == value)
					return;
				_cornerRadius = value;

				if (_wasRoundCorner)
				{
					ButtonControl.SizeChanged -= View_SizeChanged_RoundCornerHandler;
					ContentFrame.SizeChanged -= View_SizeChanged_RoundCornerHandler;
					_wasRoundCorner = false;
				}

				// -1 requests radius recalculation on every size change of both controls, plus an
				// immediate pass for the current sizes.
				if (value == -1)
				{
					ButtonControl.SizeChanged += View_SizeChanged_RoundCornerHandler;
					ContentFrame.SizeChanged += View_SizeChanged_RoundCornerHandler;
					_wasRoundCorner = true;
					View_SizeChanged_RoundCornerHandler(ButtonControl, EventArgs.Empty);
					View_SizeChanged_RoundCornerHandler(ContentFrame, EventArgs.Empty);
					return;
				}

				// The button takes an integer radius, so a fractional value such as 4.7 becomes 4
				// there, while the frame keeps 4.7.
				ButtonControl.CornerRadius = (int)value;
				ContentFrame.CornerRadius = value;
			}
		}

		public double BorderWidth
		{
			get => ButtonControl.BorderWidth;
			set => ButtonControl.BorderWidth = value;
		}

		public Color BorderColor
		{
			get => ButtonControl.BorderColor;
			set => ButtonControl.BorderColor = value;
		}

		/// <summary>
		/// Margin applies to the inner grid, inside the frame and button.
		/// </summary>
		public Thickness ContentMargin
		{
			get => ContentContainer.Margin;
			set => ContentContainer.Margin = value;
		}

		public Color ContentBackgroundColor
		{
			get => ContentFrame.BackgroundColor;
			set => ContentFrame.BackgroundColor = value;
		}

		public LineBreakMode LabelLineBreakMode
		{
			get => ButtonLabel.LineBreakMode;
			set => ButtonLabel.LineBreakMode = value;
		}
		#endregion
	}
}
