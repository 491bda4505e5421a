/*
 * Edits a MobileBrush: a null or solid-color brush is changed through a flyout color picker, and
 * can be upgraded to a theme selector brush holding separate light and dark brushes. For a theme
 * selector, two nested instances of this view edit the light and dark sides, and their change
 * notifications are re-emitted as this box's own. Setting MobileBrush only refreshes the display.
 * WhenMobileBrushChanged fires only on user actions: picking a color, upgrading, or deleting a
 * theme side. Deleting a side, after confirmation, collapses the selector into a clone of the
 * other side.
 */
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Linq;
using System.Reactive.Subjects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Entry = Xamarin.Forms.Entry;

namespace Evdanex.AppStudio.Client.Designer.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public sealed partial class BrushDesignBox: ContentView
	{
		static readonly Logger Log = LogManager.GetLogger("BrushDesignBox");
		/// <summary>
		/// Shown when the brush is null, and cloned as the starting color when a null brush is
		/// upgraded.
		/// </summary>
		static readonly MobileSolidColorBrush DefaultColor = new MobileSolidColorBrush("#808080");

		/// <summary>
		/// Nested light and dark boxes push the outer MobileBrush here rather than their own brush,
		/// so subscribers always receive the top-level brush.
		/// </summary>
		readonly Subject<MobileBrush> _whenMobileBrushChanged = new Subject<MobileBrush>();
		BrushDesignBox _lightThemeBrush;
		BrushDesignBox _darkThemeBrush;
		MobileBrush _mobileBrush;
		MobileHost _mh { get; set; }

		public MobileBrush MobileBrush { 
			get => _mobileBrush;
		    set {
		        _mobileBrush = value;
		        MobileBrushPropertyChanged();
                OnPropertyChanged();
            }
        }

		public IObservable<MobileBrush> WhenMobileBrushChanged => _whenMobileBrushChanged;

		public bool AllowUpgradeToThemeSelector { 
			get => upgradeToThemeSelector.IsVisible;
			set => upgradeToThemeSelector.IsVisible = value;
		}

		void MobileBrushPropertyChanged() {
			// A null brush shows the solid editor with the default gray; brush types other than
			// the three handled cases hide both panels.
			switch (MobileBrush) { 
				case null:
					solidColorBrush.IsVisible = true;
					themeSelectorBrush.IsVisible = false;
					selectColor.BackgroundColor = DefaultColor.GetColor();
					break;
				case MobileSolidColorBrush b:
					selectColor.BackgroundColor = b.GetColor();
					solidColorBrush.IsVisible = true;
					themeSelectorBrush.IsVisible = false;
					break;
				case MobileThemeSelectorBrush c:
                    themeSelectorBrush.IsVisible = true;
					solidColorBrush.IsVisible = false;
					// The nested boxes are built once, on the first theme selector, and reused for
					// later ones; both sit in column 1, with dark in row 1.
					if (_lightThemeBrush == null) { 
						_lightThemeBrush = new BrushDesignBox(_mh);
						Grid.SetColumn(_lightThemeBrush, 1);
						themeSelectorBrush.Children.Add(_lightThemeBrush);
						// The brush argument from the nested box is ignored; the outer brush is
						// emitted instead.
						_lightThemeBrush.WhenMobileBrushChanged.Subscribe(brush => _whenMobileBrushChanged.OnNext(MobileBrush)).Stick(this);
						_darkThemeBrush = new BrushDesignBox(_mh);
						Grid.SetColumn(_darkThemeBrush, 1);
						Grid.SetRow(_darkThemeBrush, 1);
						themeSelectorBrush.Children.Add(_darkThemeBrush);
						_darkThemeBrush.WhenMobileBrushChanged.Subscribe(brush => _whenMobileBrushChanged.OnNext(MobileBrush)).Stick(this);
						if (_mh != null) {
							tbLight.Text = _mh.Translator["!Settings.Theme.Light"];
							tbDark.Text = _mh.Translator["!Settings.Theme.Dark"];
						}
					}
					_lightThemeBrush.MobileBrush = c.LightThemeBrush;
					_darkThemeBrush.MobileBrush = c.DarkThemeBrush;
					break;
				default:
                    themeSelectorBrush.IsVisible = false;
					solidColorBrush.IsVisible = false;
					break;
			}
		}

		public BrushDesignBox(MobileHost mh) { 
			_mh = mh;
			InitializeComponent();
			this.selectColor.Command = DelegateCommand.CreateWeak(_=> {
				var cpm = new Xam.Plugin.SimpleColorPicker.ColorPickerMixer {
					Margin = new Thickness(8),
					Color = this.selectColor.BackgroundColor,
				};
				var entry = cpm.FindChildren<Entry>().FirstOrDefault();
				// A negative WidthRequest means no width was requested, so the picker's text entry
				// gets a fixed width.
				if (entry != null && entry.WidthRequest < 0) {
					entry.WidthRequest = 150;
				}
				// Each color change in the picker is applied immediately, so the brush updates
				// live while the flyout is open.
				cpm.SubscribeToPropertyChanged(nameof(cpm.Color), ()=> {
					color_SelectedColorChanged(cpm.Color);
				}).Stick(cpm);
				var g = new SmartGrid {
					Content = cpm,
					BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
					WidthRequest = 200,
				};
				PageState.Current.RootFrame.ShowFlyout(g, true);
			});
			this.upgradeToThemeSelector.Command = DelegateCommand.CreateWeak(_ => { 
                var b = MobileBrush;
				var solid = b as MobileSolidColorBrush;
				// Only a null or solid brush can be upgraded; a brush that is already a theme
				// selector, or of another type, is left unchanged.
				if (b != null && solid == null) {
					return;
				}
				if (solid == null) {
					solid = DefaultColor.Clone();
				}
				// Each side gets its own clone, so editing the light color does not also change
				// the dark one.
				var newBrush = new MobileThemeSelectorBrush {
					LightThemeBrush = solid.Clone(),
					DarkThemeBrush = solid.Clone()
				};
				MobileBrush = newBrush;
				_whenMobileBrushChanged.OnNext(MobileBrush);
			});
			this.deleteLight.Command = DelegateCommand.CreateWeak(async _ => {
				if (!(MobileBrush is MobileThemeSelectorBrush brush)) { 
					return;
                }
				// Uses _mh for confirmation, so these delete commands need a host.
				if (await _mh.Task.ConfirmAsync(_mh.Translator["!Confirm.Delete"], _mh.Translator["!Menu.Delete"])) {
					var newBrush =  brush.DarkThemeBrush.Clone();
					MobileBrush = newBrush;
					_whenMobileBrushChanged.OnNext(MobileBrush);
				}
			});
			this.deleteDark.Command = DelegateCommand.CreateWeak(async _ => { 
				var brushSelector = MobileBrush as MobileThemeSelectorBrush;
				if (brushSelector == null) { 
					return;
                }
                if (await _mh.Task.ConfirmAsync(_mh.Translator["!Confirm.Delete"], _mh.Translator["!Menu.Delete"])) {
					var newBrush = brushSelector.LightThemeBrush.Clone();
					MobileBrush = newBrush;
					_whenMobileBrushChanged.OnNext(MobileBrush);
				}
			});
		}

		/// <summary>
		/// For a solid brush, the color is set on the existing object in place. For a null brush, a
		/// new solid brush is created and assigned; other brush types only recolor the button. For
		/// example, picking red with a null brush assigns a new solid brush holding red's hex value
		/// and emits it.
		/// </summary>
		void color_SelectedColorChanged(Color c) {
			selectColor.BackgroundColor = c;
			var b = MobileBrush;
			var s = b as MobileSolidColorBrush;
			if (b != null && s == null) {
				return;
			}
            try {
                var brush = s ?? new MobileSolidColorBrush();
                brush.SetColor(c.ToHex());
                if (MobileBrush == null) {
                    MobileBrush = brush;
                }
                _whenMobileBrushChanged.OnNext(MobileBrush);
            } catch (Exception ex) {
                Log.Error(ex, "Color error");
            }
		}
	}
}
