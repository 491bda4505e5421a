/*
 * Turns a MobileStyle into concrete settings on Xamarin.Forms views: border color, width and
 * corner radius, and background and foreground colors resolved through a MobileHost. ApplyBorderOn
 * fills in a missing border color or width from the other one. For a corner radius of -1 it either
 * hands the work to MobileButton or hooks View_SizeChanged_RoundCornerHandler, so the radius
 * follows half the view's height. For designer views, WithDesigner works on a trimmed clone and
 * leaves the caller's style object as it was. For every non-null style, it then resolves the base
 * style through GetWithBase.
 */
using System;
using System.Reactive.Linq;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Extensions
{
    /// <summary>
    /// Стилі
    /// </summary>
    internal static class MobileStyleExtensions
    {
        #region Методи розширення

        /// <summary>
        /// Обрамлення
        /// </summary>
        public static void ApplyBorderOn(this MobileStyle style, IBorderView view, MobileHost mh)
        {
            if (style.IsFrameEnabled)
            {
                var width = style.BorderWidth;
                var color = style.BorderColor;
                // If only a color is set, the width becomes 1; if only a finite width is set, the
                // color becomes ViewBuilder.EvdanexColorBrush. Either setting alone therefore
                // still draws a border.
                if (color != null && !width.IsFiniteNumber())
                {
                    width = 1;
                }
                if (color == null && width.IsFiniteNumber())
                {
                    color = ViewBuilder.EvdanexColorBrush;
                }
                if (color != null)
                {
                    view.BorderColor = color.GetColor(mh);
                }
                if (width.IsFiniteNumber())
                {
                    // A SmartContentView with zero width hides its border through HideBorder
                    // instead of receiving BorderWidth 0.
                    if (width == 0 && view as SmartContentView != null)
                    {
                        ((SmartContentView)view).HideBorder();
                    }
                    else
                    {
                        view.BorderWidth = width;
                    }
                }
                var layout = style.Layout;
                if (layout != null)
                {
                    var radius = layout.CornerRadius;
                    // A NaN radius means none was set, so the view keeps its current CornerRadius.
                    if (!double.IsNaN(radius))
                    {
                        // -1 is a marker for fully rounded ends, not a size, so it is never
                        // scaled.
                        if (radius == -1) // Заокруглі кути кнопки
                        {
                            var button = view as MobileButton;
                            if (button != null)
                            {
                                button.CornerRadius = -1;
                            }
                            else
                            {
                                var element = view as View;
                                if (element != null)
                                {
                                    // The handler is attached and then called once by hand. The
                                    // radius is set now from the current height and updated again
                                    // on each later resize.
                                    element.SizeChanged += View_SizeChanged_RoundCornerHandler;
                                    View_SizeChanged_RoundCornerHandler(element, EventArgs.Empty);
                                }
                            }
                        }
                        else
                        {
                            // Any other radius is passed through GetScaledValue with the layout's
                            // IsSizeFixed flag before it is stored as a float.
                            radius = ViewBuilder.GetScaledValue(radius, layout.IsSizeFixed);
                            view.CornerRadius = (float)radius;
                        }
                    }
                }
            }
            else
            {
                // With the frame disabled, SmartContentView hides its border through HideBorder
                // and other views get a transparent color. Both then get zero width and zero
                // radius.
                if (view is SmartContentView)
                {
                    ((SmartContentView)view).HideBorder();
                }
                else
                {
                    view.BorderColor = Color.Transparent;
                }
                view.BorderWidth = 0;
                view.CornerRadius = 0;
            }
        }

        // Зміна обрамлення за зміною розмірів: кнопка робиться круглою
        public static void View_SizeChanged_RoundCornerHandler(object sender, EventArgs e)
        {
            // Xamarin.Forms reports a negative Height before the first layout pass, so nothing
            // changes until a real height exists.
            var h = ((View)sender).Height;
            if (h >= 0)
            {
                // The radius is half the height: a height of 40 gives 20. Button takes an int, so
                // a height of 41 truncates to 20, while Frame and IBorderView get 20.5. A sender
                // that matches several of these types gets every assignment.
                var button = sender as Button;
                if (button != null)
                {
                    button.CornerRadius = (int)(h / 2);
                }
                var frame = sender as Frame;
                if (frame != null)
                {
                    frame.CornerRadius = (float)(h / 2);
                }
                var view = sender as IBorderView;
                if (view != null)
                {
                    view.CornerRadius = (float)(h / 2);
                }
            }
        }

        /// <summary>
        /// Застосовує колір фону до елемента
        /// </summary>
        public static bool UseBackground(this MobileStyle style, Action<Color> setAction, DataItem di = null, MobileHost mh = null)
        {
            // The optional DataItem is passed to GetBackground. A null brush means no color
            // applies, so the setter is not called and false tells the caller nothing was applied.
            var br = style.GetBackground(di);
            if (br == null)
            {
                return false;
            }
            // An explicit MobileHost wins; otherwise the DataItem's own host is used, or null if
            // neither is given.
            setAction(br.GetColor(mh ?? di?.MobileHost));
            return true;
        }

        /// <summary>
        /// Застосовує колір шрифту до елемента
        /// </summary>
        public static bool UseForeground(this MobileStyle style, Action<Color> setAction, DataItem di = null, MobileHost mh = null)
        {
            // Resolves the host the same way as UseBackground, but with the foreground brush.
            var br = style.GetForeground(di);
            if (br == null)
            {
                return false;
            }
            setAction(br.GetColor(mh ?? di?.MobileHost));
            return true;
        }

        /// <summary>
        /// Returns null for a null style. With a designer it returns a trimmed clone; otherwise it
        /// returns the passed style, prepared against mh when one is given. In both cases the
        /// result is merged with baseStyleName through GetWithBase.
        /// </summary>
        public static MobileStyle WithDesigner(this MobileStyle ms, Designer.CommonDesigner vd,
            MobileHost mh = null, string baseStyleName = null, bool noLimitWidth = false)
        {
            if (ms == null)
            {
                return null;
            }
            if (vd != null) // Designer
            {
                // Edits go to a clone. Conditional styles and binding are dropped, so the designer
                // shows only the static look.
                ms = ms.ShallowClone();
                ms.ConditionalStyles = null;
                ms.Binding = null;
                // Hidden elements stay visible in the designer, but at 0.4 opacity.
                if (ms.IsVisible == false) // Елемент, що не показується
                {
                    ms.IsVisible = null;
                    ms.Opacity = 0.4;
                }
                if(ms.Layout != null) // Візуальні атрибути
                {
                    // Only a non-preview ViewDesigner changes the layout, and the layout is cloned
                    // first so the edits land on a separate object.
                    var vDesigner = vd as Designer.ViewDesigner; // view
                    if (vDesigner != null && !vDesigner.IsPreview)
                    {
                        ms.Layout = ms.Layout.Clone();

                        // Finite heights below 48 are raised to 48: a height of 30 becomes 48, 60
                        // is kept, and NaN stays NaN.
                        if (ms.Layout.Height.IsFiniteNumber() && ms.Layout.Height < 48)
                        {
                            ms.Layout.Height = 48;
                        }

                        if (ms.Layout.MaxHeight.IsFiniteNumber() && ms.Layout.MaxHeight < 48)
                        {
                            ms.Layout.MaxHeight = 48;
                        }

                        // With noLimitWidth, width and max width are cleared to NaN (unset).
                        // Otherwise they get the same floor of 48 as the heights.
                        if (noLimitWidth)
                        {
                            ms.Layout.Width = double.NaN;
                            ms.Layout.MaxWidth = double.NaN;
                        }
                        else
                        {
                            if (ms.Layout.Width.IsFiniteNumber() && ms.Layout.Width < 48)
                            {
                                ms.Layout.Width = 48;
                            }

                            if (ms.Layout.MaxWidth.IsFiniteNumber() && ms.Layout.MaxWidth < 48)
                            {
                                ms.Layout.MaxWidth = 48;
                            }
                        }

                        // All paddings and margins are reset to NaN, which GetPadding and
                        // GetMargin turn into 0 or into the base margin.
                        ms.Layout.LeftPadding = double.NaN;
                        ms.Layout.TopPadding = double.NaN;
                        ms.Layout.RightPadding = double.NaN;
                        ms.Layout.BottomPadding = double.NaN;

                        ms.Layout.LeftMargin = double.NaN;
                        ms.Layout.TopMargin = double.NaN;
                        ms.Layout.RightMargin = double.NaN;
                        ms.Layout.BottomMargin = double.NaN;
                    }
                }
                ms.Binding = null;
            }
            else if (mh != null)
            {
                // Outside the designer no clone is made, so Prepare runs on the style object the
                // caller passed in.
                ms.Prepare(mh);
            }
            // Reached for every non-null style, including when both vd and mh are null.
            ms = ms.GetWithBase(mh, baseStyleName);
            return ms;
        }

        #endregion
    }
}
