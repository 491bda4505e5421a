// Stand-in for Xam.Plugin.SimpleColorPicker: the package is not served here. ColorPickerMixer is
// a Xamarin.Forms view that mixes a colour: a swatch, one slider per channel (red, green, blue,
// alpha) and an entry with the colour's hex code; Color follows both. Only the members the
// program calls.
using System;
using Xamarin.Forms;

namespace Xam.Plugin.SimpleColorPicker
{
	public class ColorPickerMixer : ContentView
	{
		public static readonly BindableProperty ColorProperty =
			BindableProperty.Create(nameof(Color), typeof(Color), typeof(ColorPickerMixer), Color.White, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((ColorPickerMixer)b).ShowColor((Color)n));

		private readonly BoxView _swatch = new BoxView { HeightRequest = 40 };
		private readonly Slider _red = NewSlider();
		private readonly Slider _green = NewSlider();
		private readonly Slider _blue = NewSlider();
		private readonly Slider _alpha = NewSlider();
		private readonly Entry _hex = new Entry();
		private bool _isShowing;

		public ColorPickerMixer()
		{
			var layout = new StackLayout { Spacing = 4 };
			layout.Children.Add(_swatch);
			layout.Children.Add(_red);
			layout.Children.Add(_green);
			layout.Children.Add(_blue);
			layout.Children.Add(_alpha);
			layout.Children.Add(_hex);
			Content = layout;
			foreach (var s in new[] { _red, _green, _blue, _alpha })
				s.ValueChanged += (sender, e) => MixFromSliders();
			_hex.Completed += (sender, e) => MixFromHex();
			ShowColor(Color);
		}

		public Color Color
		{
			get => (Color)GetValue(ColorProperty);
			set => SetValue(ColorProperty, value);
		}

		private static Slider NewSlider() => new Slider(0, 255, 0);

		private void MixFromSliders()
		{
			if (_isShowing)
				return;
			Color = Color.FromRgba((int)_red.Value, (int)_green.Value, (int)_blue.Value, (int)_alpha.Value);
		}

		private void MixFromHex()
		{
			var hex = _hex.Text?.Trim();
			if (string.IsNullOrEmpty(hex))
				return;
			var c = Color.FromHex(hex);
			if (c == Color.Default)
				ShowColor(Color);
			else
				Color = c;
		}

		private void ShowColor(Color c)
		{
			_isShowing = true;
			try
			{
				_swatch.Color = c;
				_red.Value = Math.Round(c.R * 255);
				_green.Value = Math.Round(c.G * 255);
				_blue.Value = Math.Round(c.B * 255);
				_alpha.Value = Math.Round(c.A * 255);
				_hex.Text = c.ToHex();
			}
			finally
			{
				_isShowing = false;
			}
		}
	}
}
