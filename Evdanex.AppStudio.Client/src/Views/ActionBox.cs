/*
 * ActionBox shows arbitrary content inside a transparent Frame and lays a transparent Button over
 * it in a SmartGrid, so the whole area is clickable while the content stays visible. Setting
 * Command wraps the given command so that RootFrame.CurrentView is set to this box before the
 * command runs. The border properties all go through CalcBorder, which applies width and radius to
 * the button and derives the frame's padding from them. On the Windows platforms, the button's
 * height is recomputed after each grid size change.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Xamarin.Forms;


namespace Evdanex.AppStudio.Client.Views
{
    public class ActionBox : ContentView, IBorderView, IBackgroundView, IToolTipView
    {

        #region IBackgroundView

        /// <summary>
        /// The three background color sources are kept separately. Each setter stores its value and
        /// then calls CalcBackgroundColor, so the displayed background is recomputed whichever
        /// source changes and in whatever order.
        /// </summary>
        private Color _backgroundColorFromMouseOver = Color.Default;
        private Color _backgroundColorFromSelection = Color.Default;
        private Color _backgroundColorFromStyle = Color.Default;

        public Color BackgroundColorFromMouseOver
        {
            get => _backgroundColorFromMouseOver;
            set { _backgroundColorFromMouseOver = value; this.CalcBackgroundColor(); }        
        }

        public Color BackgroundColorFromSelection
        {
            get => _backgroundColorFromSelection;
            set { _backgroundColorFromSelection = value; this.CalcBackgroundColor(); }
        }

        public Color BackgroundColorFromStyle
        {
            get => _backgroundColorFromStyle;
            set { _backgroundColorFromStyle = value; this.CalcBackgroundColor(); }
        }

        #endregion

        #region IToolTipView

        private string _toolTip;

        public string ToolTip
        {
            get => _toolTip;
            // PropertyChanged is raised only when the text actually changes, so assigning the same
            // tooltip again does not notify bindings.
            set {
                if (_toolTip != value) { _toolTip = value; OnPropertyChanged(); }
            }
        }

        #endregion

        /// <summary>
        /// The frame holds the caller's content. The button is added to the grid after it so that
        /// it covers the same area, and its transparent background lets the content show through.
        /// </summary>
        private readonly Frame _contentContainer;
      
        private readonly Button _button;
        private bool _isBordered;
        private string _actionStyleName;
        private ICommand _command;
        private readonly SmartGrid _gMain;

        #region Public Properties

        public ICommand ContextCommand { get; set; }

        public object ContextCommandParameter { get; set; }


        public ICommand Command
        {
            get => _command;
            set
            {
                // Commands are compared by reference, so assigning the same command again keeps
                // the existing wrapper rather than building a new one.
                if (_command == value)
                {
                    return;
                }

                // The lambda captures the local copy, so each wrapper runs the command that was
                // assigned when the wrapper was created. A later assignment replaces
                // _button.Command with a new wrapper.
                var command = _command = value;
                if (command != null)
                {
                    _button.Command = DelegateCommand.CreateWeak(new Action<object>(p =>
                    {
                        // CurrentView is set before Execute, so the command runs with this box as
                        // RootFrame's current view. The parameter p is the button's
                        // CommandParameter.
                        RootFrame.CurrentView = this;
                        command.Execute(p);
                    }));
                }                         
                else
                {
                    _button.Command = null;           
                }
            }
        }


        public object CommandParameter
        {
            // The parameter is stored only on the button, which passes it to the wrapper built in
            // Command.
            get => _button.CommandParameter;
            set => _button.CommandParameter = value;
        }


        private double _borderWidth = 1;

        public double BorderWidth
        {
            get => _borderWidth;
            set
            {
                if (_borderWidth == value)
                {
                    return;
                }
                _borderWidth = value;
                CalcBorder();
            }
        }

        private float _cornerRadius = 8;

        public float CornerRadius
        {
            get => _cornerRadius;
            set
            {
                if (_cornerRadius == value)
                {
                    return;
                }
                _cornerRadius = value;
                CalcBorder();
            }
        }

        public bool IsBordered
        {
            get => _isBordered;
            set
            {
                if (_isBordered == value)
                {
                    return;
                }
                _isBordered = value;
                CalcBorder();
            }
        }

        private bool _isPaddingAutomatic = true;

        public bool IsPaddingAutomatic
        {
            get => _isPaddingAutomatic;
            set
            {
                if (_isPaddingAutomatic == value)
                {
                    return;
                }

                _isPaddingAutomatic = value;
                CalcBorder();
            }
        }

        /// <summary>
        /// For example, with BorderWidth 1 and CornerRadius 8, margin is 2 and spaceHorizontal is 2
        /// + 8/2 = 6, giving a padding of (6,2,6,2). The button takes the radius truncated to int,
        /// so 7.5 becomes 7. When unbordered, the frame keeps its last CornerRadius and only the
        /// button border and the padding are zeroed.
        /// </summary>
        private void CalcBorder()
        {
            if (_isBordered)
            {
                _button.BorderWidth = BorderWidth;
                _button.CornerRadius = (int) CornerRadius;

                _contentContainer.CornerRadius = CornerRadius;
                if (IsPaddingAutomatic)
                {
                    int margin = (int)(BorderWidth * 2);
                    float spaceHorizontal = margin + CornerRadius / 2f;
                    _contentContainer.Padding = new Thickness(spaceHorizontal, margin, spaceHorizontal, margin);
                }
                else
                {
                    _contentContainer.Padding = new Thickness(0);
                }               
            }
            else
            {
                _button.BorderWidth = 0;
                _button.CornerRadius = 0;
                _contentContainer.Padding = new Thickness(0);
            }
        }


        /// <summary>
        /// The color is kept on the button, whose default is ViewBuilder.EvdanexColor. It shows
        /// only while IsBordered is true, because otherwise CalcBorder sets the button's border
        /// width to 0.
        /// </summary>
        public Color BorderColor {
            get => _button.BorderColor;
            set => _button.BorderColor = value;
        }

        #endregion

        /// <summary>
        /// Content hides ContentView.Content. The caller's view goes into the frame, while the base
        /// Content is the grid set at the end of the constructor.
        /// </summary>
        public View Content
        {
            get => _contentContainer.Content;
            set => _contentContainer.Content = value;
        }


        /// <summary>
        /// A null ls falls back to LayoutSettings.Default. The same settings are used both to
        /// create the grid and, on Windows, to decide whether the height is measured.
        /// </summary>
        public ActionBox(LayoutSettings ls = null)
        {         
            
                
                // Children are clipped to the box's bounds.
                IsClippedToBounds = true;
            _contentContainer = new Frame {
                CornerRadius = 0f,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = 0d,
                BackgroundColor = Color.Transparent,
                HasShadow = false
            };


            // 24 is both the initial button height on Windows and the box's minimum width and
            // height.
            const int buttonHeightAndWidth = 24;
           

            _button = new Button()  { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand};
            _button.BackgroundColor = Color.Transparent;
            _button.BorderColor = ViewBuilder.EvdanexColor;
            _button.BorderWidth = 0;
            _button.Margin = 0;

            if (ls == null) ls = LayoutSettings.Default;
            _gMain = SmartGrid.Create(ls);
            _gMain.Children.Add(_contentContainer);
            _gMain.Children.Add(_button);

            if(MobileHost.Configuration.Platform == MobilePlatform.WindowsStore ||
               MobileHost.Configuration.Platform == MobilePlatform.Windows10)
            {
                _button.HeightRequest = buttonHeightAndWidth;

                _gMain.SubscribeToSizeChangedEvent((EventPattern<EventArgs> _) =>
                {
                    // The height calculation is handed to SmartDispatcher.CallLaterAsync rather
                    // than run inside the size-change handler itself.
                    SmartDispatcher.CallLaterAsync(() =>
                    {
                        try
                        {                            
                            var rectGm = _gMain.Bounds;
                            // Negative bounds are skipped, and the button keeps its current
                            // HeightRequest.
                            if (rectGm.Height < 0 || rectGm.Width < 0) return;

                            var hGm = rectGm.Height;
                            // With auto height, the content's own height at the grid's current
                            // width, with unlimited height, is used instead of the grid's height.
                            if (ls.IsAutoHeight)
                            {
                                var size = _contentContainer.MeasureSafe(rectGm.Width, double.PositiveInfinity, true);
                                hGm = size.Height;
                            }


                            // Below 48 the button is pinned to that height: 30 gives 30. At 48 or
                            // more, -1 clears the explicit request, so 60 gives -1.
                            _button.HeightRequest = hGm < 48 ? hGm : -1;

                        }
                        catch
                        {
                            // ignored
                        }
                    });
                }).Stick(this);
            }

            MinimumHeightRequest = buttonHeightAndWidth;
            MinimumWidthRequest = buttonHeightAndWidth;

            base.Content = _gMain;
        }

    }
}
