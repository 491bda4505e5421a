/*
 * Holds several Xamarin.Forms views. A recurrence-rule view binds a data item property and builds
 * translator keys for frequency and end texts. SmartContentView is a plain, clipping Frame that
 * caps its measured size and passes outer and inner layout options to its content.
 * VerticalContentView wraps a rotated view in a RelativeLayout. Zoom sets its width or height
 * request from the content's measured size times a clamped scale.
 */
using Ical.Net.DataTypes;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Runtime;
using NLog;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Views.Internal
{
	internal partial class ScheduleRecurrenceRuleView : ContentView
	{
		public Label TextLabel { get; }

		readonly DataItemProperty _dip;
		readonly bool _isReadOnly;
		MobileHost _mh;

		/// <summary>
		/// The host is read once from the property's data item, and its Translator serves both text
		/// lookups; the binding passes this.SetValue as the handler for string values.
		/// </summary>
		public ScheduleRecurrenceRuleView(DataItemProperty dip, bool isReadOnly)
		{
			_dip = dip;
			_isReadOnly = isReadOnly;
			_mh = dip.DataItem.MobileHost;

			this.TextLabel = new Label
			{
				TextStyle = "Data",
			};

			ViewBuilder.SetBinding<string>(_dip, this, this.SetValue);
		}

		RecurrencePattern _rp;

		/// <summary>
		/// Returns an empty string for a frequency the library does not define (Ical.Net 5 has no
		/// None) without a translator lookup, so no "None" key is needed.
		/// </summary>
		string GetFrequencyText(Ical.Net.FrequencyType ft)
		{
			if (!Enum.IsDefined(typeof(Ical.Net.FrequencyType), ft))
			{
				return "";
			}
			return _mh.Translator[$"!RecurrencePattern.Frequency.{ft}"];
		}

		/// <summary>
		/// The key uses the enum member name, e.g. After gives "!RecurrencePattern.Ends.After", and
		/// the translator's result is returned unchanged.
		/// </summary>
		string GetEndText(RecurrenceEnd s)
		{
			return _mh.Translator[$"!RecurrencePattern.Ends.{s}"];
		}

		enum RecurrenceEnd
		{
			Never,
			On,
			After
		}
	}

	/// <summary>
	/// By default it fills its parent, has no radius, padding or shadow, and has a transparent
	/// background; infinite maximums mean OnMeasure does not limit anything until they are set.
	/// </summary>
	public class SmartContentView : Frame, IMaximumSizeRequest, IBorderView, IContentOptions, IToolTipView
	{
		public SmartContentView()
		{
			this._maximumWidthRequest = double.PositiveInfinity;
			this._maximumHeightRequest = double.PositiveInfinity;
			this._horizontalContentOptions = LayoutOptions.FillAndExpand;
			this._verticalContentOptions = LayoutOptions.FillAndExpand;
			this.CornerRadius = 0F;
			this.Padding = (Thickness)0;
			this.VerticalOptions = LayoutOptions.FillAndExpand;
			this.HorizontalOptions = LayoutOptions.FillAndExpand;
			this.BackgroundColor = Color.Transparent;
			this.HasShadow = false;
			this.IsClippedToBounds = true;

			this.HideBorder();
		}

		public void HideBorder()
		{
			// Android gets Color.Default, while other platforms get a transparent border.
			this.BorderColor = Device.RuntimePlatform == Device.Android ? Color.Default : Color.Transparent;
		}

		private double _borderWidth;
		public double BorderWidth
		{
			get
			{
				return this._borderWidth;
			}
			set
			{
				if (this._borderWidth == value)
				{
					return;
				}
				// The value is only stored and announced by property change, because nothing in
				// this class draws with it.
				this._borderWidth = value;
				this.OnPropertyChanged("BorderWidth");
			}
		}


		#region IMaximumSizeRequest

		private double _maximumWidthRequest;
		public double MaximumWidthRequest
		{
			get
			{
				return this._maximumWidthRequest;
			}
			set
			{
				if (this._maximumWidthRequest == value)
				{
					return;
				}
				this._maximumWidthRequest = value;
				// A new layout pass is triggered so that OnMeasure applies the changed limit.
				this.InvalidateLayout();
			}
		}

		private double _maximumHeightRequest;
		public double MaximumHeightRequest
		{
			get
			{
				return this._maximumHeightRequest;
			}
			set
			{
				if (this._maximumHeightRequest == value)
				{
					return;
				}
				this._maximumHeightRequest = value;
				this.InvalidateLayout();
			}
		}

		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			// Check for custom sizing
			var maximumWidth = this.MaximumWidthRequest;
			var maximumHeight = this.MaximumHeightRequest;

			// Example: with maximums 200 by 60, a first request of 300 by 50 is remeasured at
			// width 200; if that asks for 200 by 80, the height is clamped and the result is 200
			// by 60.
			var sizeRequest = base.OnMeasure(widthConstraint, heightConstraint);

			// Shrink Layout to fit inside maximum width
			if (sizeRequest.Request.Width > maximumWidth)
			{
				sizeRequest = base.OnMeasure(maximumWidth, heightConstraint);
			}

			// Shrinking the width can lead to a greater height demand.
			// Shrink the maximum width and allow all allocated space for height measurements.
			if (sizeRequest.Request.Width > maximumWidth || sizeRequest.Request.Height > maximumHeight)
			{
				sizeRequest.Request = new Size(
					Math.Min(sizeRequest.Request.Width, maximumWidth),
					Math.Min(sizeRequest.Request.Height, maximumHeight));
			}

			return sizeRequest;
		}
		#endregion

		#region SmartContentView

		private LayoutOptions _horizontalContentOptions;
		public LayoutOptions HorizontalContentOptions
		{
			get
			{
				return this._horizontalContentOptions;
			}
			set
			{
				// There is no equality check, so every assignment reapplies the options to both
				// content views.
				this._horizontalContentOptions = value;
				this.ConfigureLayout();
			}
		}

		private LayoutOptions _verticalContentOptions;
		public LayoutOptions VerticalContentOptions
		{
			get
			{
				return this._verticalContentOptions;
			}
			set
			{
				this._verticalContentOptions = value;
				this.ConfigureLayout();
			}
		}

		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == HorizontalOptionsProperty.PropertyName ||
				propertyName == VerticalOptionsProperty.PropertyName)
			{
				this.ConfigureLayout();
			}
		}

		private View _innerContent;

		/// <summary>
		/// Reapplies the options to the current Content and to the inner view stored by SetContent;
		/// a null view is skipped.
		/// </summary>
		private void ConfigureLayout()
		{
			var content = this.Content;
			var innerContent = this._innerContent;
			this.ConfigureLayout(content, innerContent);
		}

		private void ConfigureLayout(View fullContent, View innerContent)
		{
			if (fullContent != null)
			{
				fullContent.HorizontalOptions = this.HorizontalOptions;
				fullContent.VerticalOptions = this.VerticalOptions;
			}

			if (innerContent == null)
				return;

			innerContent.HorizontalOptions = this.HorizontalContentOptions;
			innerContent.VerticalOptions = this.VerticalContentOptions;
		}

		protected void SetContent(View content, View innerContent)
		{
			// The options are applied before Content is assigned, so the new content enters layout
			// already configured.
			this.ConfigureLayout(content, innerContent);
			this._innerContent = innerContent;
			this.Content = content;
		}
		#endregion

		#region IBorderView

		private string _toolTip;
		public string ToolTip
		{
			get
			{
				return this._toolTip;
			}
			set
			{
				if (this._toolTip == value)
				{
					return;
				}
				this._toolTip = value;
				this.OnPropertyChanged("ToolTip");
			}
		}

		float IBorderView.CornerRadius
		{
			get
			{
				return this.CornerRadius;
			}
			set
			{
				this.CornerRadius = value;
			}
		}

		/// <summary>
		/// This property is set-only through the interface; reads use the Frame's own BorderColor.
		/// </summary>
		Xamarin.Forms.Color IBorderView.BorderColor
		{
			set
			{
				this.BorderColor = value;
			}
		}
		#endregion
	}

	[ContentProperty("VerticalContent")]
	public class VerticalContentView : ContentView
	{
		public View VerticalContent
		{
			get
			{
				return this._verticalContent;
			}
			set
			{
				// Content receives the rotated wrapper, while the getter returns the unwrapped
				// view; null clears Content.
				this.SetValue(ContentProperty, this.Verticalize(value));
				this._verticalContent = value;
			}
		}

		private View _verticalContent;

		public double ContentRotation { get; set; } = -90;

		private View Verticalize(View toBeRotated)
		{
			if (toBeRotated == null)
			{
				return null;
			}
			// ContentRotation is read only here, so changing it later does not affect a view that
			// is already assigned.
			toBeRotated.Rotation = this.ContentRotation;
			var relativeLayout = new RelativeLayout();
			// The child is sized to the parent's height by the parent's width, with width and
			// height swapped. For a parent at X 0, 100 wide and 300 tall, the child is 300 by 100
			// at (-100, 100). Rotating it about its default centre anchor, which lies at (50,
			// 150), fits it upright into the parent.
			relativeLayout.Children.Add(toBeRotated, Constraint.RelativeToParent((RelativeLayout parent) => parent.X - ((parent.Height - parent.Width) / 2)), Constraint.RelativeToParent((RelativeLayout parent) => (parent.Height / 2) - (parent.Width / 2)), Constraint.RelativeToParent((RelativeLayout parent) => parent.Height), Constraint.RelativeToParent((RelativeLayout parent) => parent.Width));
			return relativeLayout;
		}
	}

	public class Zoom : ContentView
	{
		/// <summary>
		/// Set by either public scale setter; from then on AutoScale does nothing, so size changes
		/// no longer replace a scale set from outside.
		/// </summary>
		bool _wasInteraction;
		double _scaleHorizontal = 1;
		public double ScaleHorizontal
		{
			get
			{
				return this._scaleHorizontal;
			}
			set
			{
				this._wasInteraction = true;
				this.SetScaleHorizontal(value);
			}
		}
		/// <summary>
		/// The value is clamped first, so 10 becomes 4 with the default maximum; an unchanged
		/// result skips the request update.
		/// </summary>
		void SetScaleHorizontal(double v)
		{
			if (v < ScaleMinHorizontal)
				v = ScaleMinHorizontal;
			if (v > ScaleMaxHorizontal)
				v = ScaleMaxHorizontal;
			if (_scaleHorizontal == v)
				return;

			this._scaleHorizontal = v;
			this.InvalidateScale();
		}


		double _scaleVertical = 1;
		public double ScaleVertical
		{
			get
			{
				return this._scaleVertical;
			}
			set
			{
				this._wasInteraction = true;
				this.SetScaleVertical(value);
			}
		}
		void SetScaleVertical(double v)
		{
			if (v < ScaleMinVertical)
				v = ScaleMinVertical;
			if (v > ScaleMaxVertical)
				v = ScaleMaxVertical;
			if (_scaleVertical == v)
				return;

			this._scaleVertical = v;
			this.InvalidateScale();
		}

		public StackOrientation Orientation { get; set; } = StackOrientation.Horizontal;

		public double ScaleMinHorizontal { get; set; } = 0.001;
		public double ScaleMaxHorizontal { get; set; } = 4;

		public double ScaleMinVertical { get; set; } = 0.001;
		public double ScaleMaxVertical { get; set; } = 4;

		/// <summary>
		/// The default of double.MaxValue prevents any automatic shrinking until a real limit is
		/// set.
		/// </summary>
		double _initialMaximumWidth = double.MaxValue;
		public double InitialMaximumWidth
		{
			get
			{
				return this._initialMaximumWidth;
			}
			set
			{
				if (this._initialMaximumWidth == value)
				{
					return;
				}
				this._initialMaximumWidth = value;
				this.AutoScale();
			}
		}

		public Zoom()
		{
			// Auto scaling is recomputed on every size change until a scale is set through a
			// public setter.
			this.SizeChanged += Zoom_SizeChanged;
		}

		void Zoom_SizeChanged(object sender, EventArgs e)
		{
			this.AutoScale();
		}

		/// <summary>
		/// Example: content measuring 800 wide with InitialMaximumWidth 400 gives a horizontal
		/// scale of 0.5. In vertical orientation, the content height is compared with
		/// InitialMaximumWidth instead.
		/// </summary>
		void AutoScale()
		{
			if (this._wasInteraction)
				return;

			var content = this.Content;
			if (content == null)
				return;

			var sWanted = content.MeasureSafe();
			if (Orientation == StackOrientation.Horizontal && sWanted.Width > InitialMaximumWidth)
			{
				this.SetScaleHorizontal(InitialMaximumWidth / sWanted.Width);
			}

			if (Orientation == StackOrientation.Vertical && sWanted.Height > InitialMaximumWidth)
			{
				this.SetScaleVertical(InitialMaximumWidth / sWanted.Height);
			}
		}

		/// <summary>
		/// The request equals the natural measured size times the scale, so 800 at 0.5 gives
		/// WidthRequest 400; only the axis named by Orientation is set.
		/// </summary>
		void InvalidateScale()
		{
			var content = this.Content;
			if (content == null)
				return;

			var sWanted = content.MeasureSafe();
			if (Orientation == StackOrientation.Horizontal)
			{
				this.WidthRequest = sWanted.Width * this.ScaleHorizontal;
			}
			if (Orientation == StackOrientation.Vertical)
			{
				this.HeightRequest = sWanted.Height * this.ScaleVertical;
			}
		}
	}
}
