/*
 * Extension helpers for Xamarin.Forms views. They walk up the parent chain and down into children,
 * and turn model style and layout values (grid lengths, alignments, font weights, list layouts,
 * image sizes) into Forms settings. PlaceInScrollView wraps a view in a ScrollView and a
 * SmartGrid, and recomputes the grid's size requests from the scroll view's size through a
 * DelayedTaskAggregator. The style overload of ApplyLayout prepares the style and reapplies its
 * static layout whenever a bound data item's condition changes. The layout overload of ApplyLayout
 * sets size requests, padding, alignment and margin, in that order. Other helpers compute
 * coordinates and page visibility through GetParent, clamp measurements to the minimum and maximum
 * requests, and fade views in with a fallback on Android.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Builders;
using Xamarin.Forms;
using DataItemListViewHint = Evdanex.AppStudio.Model.DataItemListViewHint;
using DataTemplateSettings = Evdanex.AppStudio.Model.ViewItemData.DataTemplateSettings;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Evdanex.AppStudio.Runtime.Weak;
using Evdanex.AppStudio.Client.Views.Internal;
using System.Text;
using Evdanex.AppStudio.Client.Helpers;
using System.Reactive;
using Editor = Xamarin.Forms.Editor;
using Entry = Xamarin.Forms.Entry;
using Layout = Xamarin.Forms.Layout;

namespace Evdanex.AppStudio.Client.Extensions
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Returns the nearest ancestor of type T, not counting child itself, by recursing through
        /// GetParentObject; it returns null when child is null or no ancestor matches. The
        /// recursion is as deep as the tree.
        /// </summary>
        public static T TryFindParent<T>(this Element child)
            where T : Element
        {
            Element ph = GetParentObject(child);

            if (ph == null)
            {
                return null;
            }

            if (ph is T t)
            {
                return t;
            }

            return TryFindParent<T>(ph);
        }
        /// <summary>
        /// Returns child.Parent; a null child and a child with no parent both give null.
        /// </summary>
        public static Element GetParentObject(this Element child)
        {

            if (child == null)
            {
                return null;
            }

            Element rv = child;

            if (rv != null)
            {
                Element p = rv.Parent;
                if (p != null)
                {
                    return p;
                }
            }

            return null;
        }
        /// <summary>
        /// Returns source itself when it is a T; otherwise it descends only through a Grid that has
        /// exactly one child. A Grid with zero or several children, or any other container, gives
        /// null; for example, Grid &gt; Grid &gt; Entry finds the Entry when T is Entry.
        /// </summary>
        public static T TryFindOnlyChild<T>(this Element source)
            where T : class
        {
            if (source is T o)
            {
                return o;
            }
            if (source is Grid g && g.Children.Count == 1)
            {
                return TryFindOnlyChild<T>(g.Children[0]);
            }
            return null;
        }
        /// <summary>
        /// Depth-first search for the first Editor or Entry that is visible, enabled and not
        /// read-only. A hidden or disabled element cuts off its whole subtree.
        /// </summary>
        public static VisualElement TryFindVisibleEditorChild(this VisualElement source)
        {
            if (source == null || source.IsVisible == false || source.IsEnabled == false)
            {
                return null;
            }
            switch (source)
            {
                case Editor e1:
                    if (e1.IsReadOnly)
                    {
                        return null;
                    }
                    return source;
                case Entry e2:
                    if (e2.IsReadOnly)
                    {
                        return null;
                    }
                    return source;
                // Children are searched in order, and because Select is lazy, FirstOrDefault stops
                // at the first hit; any type not matched here gives null.
                case Layout l:
                    return l.Children
                        .OfType<VisualElement>()
                        .Select(TryFindVisibleEditorChild)
                        .Where(r => r != null)
                        .FirstOrDefault();
            }
            return null;
        }
        /// <summary>
        /// Lazy iterator that never yields source itself and yields nothing for null. Inside a
        /// Layout&lt;View&gt; it first yields every direct child that matches, in order, then
        /// recurses into each child in turn. Only Layout&lt;View&gt; and ContentView are descended;
        /// with allGenerations false, only direct children or the content are checked.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this View source,
            bool allGenerations = true) where T : View
        {
            if (source != null)
            {
                switch (source)
                {
                    case Layout<View> l:
                        {
                            // Holds the children for the second pass, so all matches on this level
                            // are yielded before any grandchild.
                            List<View> children = new List<View>();
                            foreach (View c in l.Children)
                            {
                                if (c is T t)
                                {
                                    yield return t;
                                }

                                if (allGenerations)
                                {
                                    children.Add(c);
                                }
                            }
                            if (allGenerations)
                            {
                                foreach (View c in children)
                                {
                                    // The recursive call uses the default allGenerations of true,
                                    // which is correct because this branch runs only when
                                    // allGenerations is already true.
                                    foreach (T t in FindChildren<T>(c))
                                    {
                                        yield return t;
                                    }
                                }
                            }
                            break;
                        }
                    case ContentView cv:
                        {
                            View c = cv.Content;
                            if (c != null)
                            {
                                if (c is T t)
                                {
                                    yield return t;
                                }

                                if (allGenerations)
                                {
                                    foreach (T tc in FindChildren<T>(c))
                                    {
                                        yield return tc;
                                    }
                                }
                            }
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Builds diagnostic text for the view and each ancestor, numbered from 1 at the view
        /// itself, with the full type name and hash code. Entries that are Views also get
        /// VisualTreeInspector details. A null view gives an empty string.
        /// </summary>
        public static string ReportTreeBranch(this View view)
        {
            StringBuilder sb = new StringBuilder();
            int n = 1;
            for (Element e = view; e != null; e = e.Parent)
            {
                sb.AppendLine($"{n}: {e.GetType().FullName}#{e.GetHashCode()}");
                if (e is View v)
                {
                    VisualTreeInspector.AppendViewInfo(sb, v, 8, false);
                }
                n++;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Auto maps to GridLength.Auto. Star keeps its raw Value unscaled, so a star value of 2
        /// gives 2*. Any other length is absolute and goes through GetScaledValue with IsSizeFixed.
        /// </summary>
        public static GridLength ToGridLength(this MobileGridLength gl)
        {
            if (gl.IsAuto)
            {
                return GridLength.Auto;
            }
            if (gl.IsStar)
            {
                return new GridLength(gl.Value, GridUnitType.Star);
            }
            return new GridLength(ViewBuilder.GetScaledValue(gl.Value, gl.IsSizeFixed));
        }
        // Grid placement of a view inside a SmartGrid (or Grid), in the form the views call it.
        public static void SetRow(this View v, int row) => Grid.SetRow(v, row);
        public static void SetColumn(this View v, int column) => Grid.SetColumn(v, column);
        public static void SetRowSpan(this View v, int rowSpan) => Grid.SetRowSpan(v, rowSpan);
        public static void SetColumnSpan(this View v, int columnSpan) => Grid.SetColumnSpan(v, columnSpan);
        /// <summary>
        /// These two forward to ViewBuilder so callers can use extension syntax.
        /// </summary>
        public static void ConfigureEditorSize(this View v) => ViewBuilder.ConfigureEditorSize(v);
        public static void ConfigureFontSize(this View v) => ViewBuilder.ConfigureFontSize(v);

        /// <summary>
        /// Builds a WeakEvent over SizeChanged, with lambdas that add and remove the handler, and
        /// wraps the delegate it is given into an EventHandler through a.Invoke. The returned
        /// IDisposable is that WeakEvent. This overload passes a trailing null, which the
        /// EventPattern overload below leaves out.
        /// </summary>
        public static IDisposable SubscribeToSizeChangedEvent(this View fe, Action action)
        {
            return new WeakEvent<View, EventHandler, EventArgs>(
                fe,
                a => new EventHandler(a.Invoke),
                (sender, handler) => sender.SizeChanged += handler,
                (sender, handler) => sender.SizeChanged -= handler,
                action,
                null
                );
        }
        public static IDisposable SubscribeToSizeChangedEvent(this View fe, Action<EventPattern<EventArgs>> action)
        {
            return new WeakEvent<View, EventHandler, EventArgs>(
                fe,
                a => new EventHandler(a.Invoke),
                (sender, handler) => sender.SizeChanged += handler,
                (sender, handler) => sender.SizeChanged -= handler,
                action);
        }
        /// <summary>
        /// Looks up the theme's "Root" style and applies it with setLayout false, so only
        /// non-layout settings apply. It returns the style, or null when the theme has none.
        /// Exceptions are shown through the host's Task and then null is returned.
        /// </summary>
        public static MobileStyle ApplyRootStyle(this View fe, ApplicationService service)
        {
            try
            {
                service.CurrentTheme.Styles.TryGetValue("Root", out MobileStyle style);
                if (style != null)
                {
                    fe.ApplyStyle(style, service.MobileHost, setLayout: false);
                }
                return style;
            }
            catch (Exception ex)
            {
                service.MobileHost.Task.ShowException(ex);
            }
            return null;
        }
        /// <summary>
        /// A scale range where max is greater than min forces scrolling on that axis. When neither
        /// axis scrolls, fe comes back unchanged and onRegister is not called. Otherwise fe becomes
        /// the content of a SmartGrid inside a new ScrollView. For example, vertical scrolling with
        /// no scaling gives Vertical orientation and pins the grid's width to the viewport.
        /// </summary>
        public static View PlaceInScrollView(this View fe, bool addScrollHorizontal, bool addScrollVertical,
            bool isVisibleScrollHorizontal = true,
            bool isVisibleScrollVertical = true,
            Action<ScrollView> onRegister = null,
            double scaleMinHorizontal = 1d,
            double scaleMaxHorizontal = 1d,
            double scaleMinVertical = 1d,
            double scaleMaxVertical = 1d,
            List<View> scaleSubjects = null)
        {
            bool scaleHorizontal = scaleMaxHorizontal > scaleMinHorizontal;
            bool scaleVertical = scaleMaxVertical > scaleMinVertical;
            bool addScrollHorizontalItem = addScrollHorizontal || scaleHorizontal;
            bool addScrollVerticalItem = addScrollVertical || scaleVertical;
            if (addScrollHorizontalItem || addScrollVerticalItem)
            {
                ScrollView sv = new ScrollView();
                if (addScrollHorizontalItem && addScrollVerticalItem)
                {
                    sv.Orientation = ScrollOrientation.Both;
                }
                else if (addScrollHorizontalItem)
                {
                    sv.Orientation = ScrollOrientation.Horizontal;
                }
                else
                {
                    sv.Orientation = ScrollOrientation.Vertical;
                }
                SmartGrid g = new SmartGrid()
                {
                    MinimumHeightRequest = 1,
                    MinimumWidthRequest = 1,
                    Margin = 0,
                    Padding = 0,
                    Content = fe,
                };
                // An axis that does not scroll, or that scales, gets its grid size tied to the
                // scroll view's size times the scale. A scrolling axis without scaling is left
                // free, so the content can grow along it.
                bool setFixedWidth = !addScrollHorizontal || scaleHorizontal;
                bool setFixedHeight = !addScrollVertical || scaleVertical;
                if (setFixedWidth || setFixedHeight)
                {
                    // Before layout, Width and Height are Forms' unset value of -1; they are
                    // overwritten only for the pinned axes.
                    double newW = g.Width;
                    double newH = g.Height;
                    // Declared as null first so the lambda below can capture it; inside the lambda
                    // it stays null until CreateSizeChanged returns, hence the ?. calls.
                    DelayedTaskAggregator dtaSizeChanged = null;
                    double skalaH = 1.0;
                    double skalaV = 1.0;
                    if (scaleHorizontal || scaleVertical)
                    {
                        g.BackgroundColor = Color.Transparent;
                        if (scaleSubjects != null)
                        {
                            foreach (View subject in scaleSubjects)
                            {
                            }
                        }
                    }
                    // Three states: null means not yet run, a nonzero value is a deadline one
                    // second ahead, and 0 means settled. Until the deadline passes, each run only
                    // calls Execute again and returns; from then on, every run applies the sizes
                    // at once.
                    long? sizeNextTicks = null;
                    dtaSizeChanged = DelayedTaskAggregator.CreateSizeChanged(
                        () =>
                        {
                            if (sizeNextTicks == null)
                            {
                                sizeNextTicks = DateTime.UtcNow.AddMilliseconds(1000).Ticks;
                                dtaSizeChanged?.Execute();
                                return;
                            }
                            if (sizeNextTicks != 0 && DateTime.UtcNow.Ticks < sizeNextTicks)
                            {
                                dtaSizeChanged?.Execute();
                                return;
                            }
                            sizeNextTicks = 0;

                            if (setFixedWidth)
                            {
                                // Example: a viewport 300 wide, grid margins 0 and skalaH 1.5 give
                                // 450, so the content is wider than the viewport and scrolls
                                // horizontally.
                                newW = (sv.Width - g.Margin.Left - g.Margin.Right) * skalaH;
                            }
                            if (setFixedHeight)
                            {
                                newH = (sv.Height - g.Margin.Top - g.Margin.Bottom) * skalaV;
                            }
                            // Requests are written only when the grid's current size differs, so
                            // an unchanged size does not start another layout pass.
                            if (setFixedWidth && g.Width != newW)
                            {
                                g.WidthRequest = newW;
                            }
                            if (setFixedHeight && g.Height != newH)
                            {
                                g.HeightRequest = newH;
                            }
                        });
                    // Each resize of the scroll view goes through the aggregator rather than
                    // setting sizes directly.
                    sv.SizeChanged += (s, e) =>
                    {
                        dtaSizeChanged.Execute();
                    };
                    // Clamps each scaling axis to its own min–max range and leaves axes without a
                    // range alone. It recomputes sizes only when a factor actually changes. With
                    // min 1 and max 3, a request of 4 becomes 3.
                    void setScale(double newSkalaH, double newSkalaV)
                    {
                        bool changed = false;
                        if (scaleHorizontal)
                        {
                            if (newSkalaH < scaleMinHorizontal)
                            {
                                newSkalaH = scaleMinHorizontal;
                            }
                            if (newSkalaH > scaleMaxHorizontal)
                            {
                                newSkalaH = scaleMaxHorizontal;
                            }
                            if (skalaH != newSkalaH)
                            {
                                skalaH = newSkalaH;
                                changed = true;
                            }
                        }
                        if (scaleVertical)
                        {
                            if (newSkalaV < scaleMinVertical)
                            {
                                newSkalaV = scaleMinVertical;
                            }
                            if (newSkalaV > scaleMaxVertical)
                            {
                                newSkalaV = scaleMaxVertical;
                            }
                            if (skalaV != newSkalaV)
                            {
                                skalaV = newSkalaV;
                                changed = true;
                            }
                        }
                        if (changed)
                        {
                            dtaSizeChanged?.Execute();
                        }
                    }
                    // Multiplies the current factors by scale; setScale then clamps the result.
                    void updateScale(double scale)
                    {
                        setScale(skalaH * scale, skalaV * scale);
                    }
                    Sticker.Stick(dtaSizeChanged, sv, false);
                }
                sv.Content = g;
                // Receives the scroll view after its content is set, and only when a wrapper was
                // created.
                onRegister?.Invoke(sv);
                return sv;
            }
            return fe;
        }
        /// <summary>
        /// A null control gives null, and a null style returns the control unchanged. The style is
        /// prepared once with the host, and its static layout is applied. With a data item, each
        /// condition change reapplies the same static layout after 50 ms, and control is passed to
        /// the subscription along with the callback. The control is returned for chaining.
        /// </summary>
        internal static View ApplyLayout(this View control, MobileStyle style,
          MobileHost mh,
          DataItem di = null,
          bool isPrinting = false)
        {
            if (control == null)
            {
                return null;
            }
            if (style == null)
            {
                return control;
            }
            MobileStyleCode msc = style.Prepare(mh);
            control.ApplyLayout(msc.StaticStyle.Layout, msc.StaticStyle, di, isPrinting);
            if (di != null)
            {
                msc.GetConditionalEventSummary()?.SubscribeToConditionChanged(di, async () =>
                {
                    await Task.Delay(50);
                    control.ApplyLayout(msc.StaticStyle.Layout, msc.StaticStyle, di, isPrinting);
                }, control);
            }
            return control;
        }
        /// <summary>
        /// Order: width and height requests, then maximum and minimum sizes, then padding, then
        /// alignment and margin. ms is dereferenced whenever layout is non-null. With a null
        /// layout, both alignment pairs are still reset to Fill and the margin is left as it is.
        /// </summary>
        internal static View ApplyLayout(this View control, MobileStyleLayout layout, MobileStyle ms, DataItem di,
            bool isPrinting = false)
        {
            if (control == null)
            {
                return null;
            }
            if (layout != null)
            {
                Thickness padding = layout.GetPadding();
                SmartGrid smartGrid = control as SmartGrid;
                MobileButton mb = control as MobileButton;
                SmartContentView cv = control as SmartContentView;

                // make sure width and height are valid
                double w = layout.Width;
                // A value bound under "Layout.Width" for the data item overrides layout.Width. If
                // conversion to double throws, the catch below swallows it and w keeps
                // layout.Width.
                object wo = ms.GetBindingValue("Layout.Width", di);
                if (wo != null)
                {
                    try
                    {
                        w = Convert.ToDouble(wo);
                        if (w == 0)
                        {
                            // auto-width is interpreted as 0 for buttons and content views
                            if (control is MobileButton || control is SmartContentView)
                            {
                                w = 1;
                            }
                        }
                    }
                    catch { }
                }
                // Passes the value through ToFiniteNumber with NaN as its argument, then scales
                // it. A NaN result means unset: it is either skipped when ignoreNaN is true, or
                // written as -1, Forms' unset request. The setter runs only when the value differs
                // from the current one by EqualsSafe.
                void scaleSet(double value, double originalValue, Action<double> setter, bool ignoreNaN = false)
                {
                    value = ViewBuilder.GetScaledValue(value.ToFiniteNumber(double.NaN), layout.IsSizeFixed);
                    if (double.IsNaN(value))
                    {
                        if (ignoreNaN)
                        {
                            return;
                        }
                        value = -1;
                    }
                    if (!originalValue.EqualsSafe(value))
                    {
                        setter(value);
                    }
                }
                // Like scaleSet, but ToFiniteNumber gets PositiveInfinity and there is no NaN
                // branch. The result is written whenever it differs.
                void scaleSetFiniteFixed(double value, double originalValue, Action<double> setter)
                {
                    value = ViewBuilder.GetScaledValue(value.ToFiniteNumber(double.PositiveInfinity), layout.IsSizeFixed);
                    if (!originalValue.EqualsSafe(value))
                    {
                        setter(value);
                    }
                }
                // Math.Max with the current minimum means a style never lowers an existing minimum
                // request. For example, a current value of 20 and a scaled 10 stay at 20, while a
                // scaled 40 sets 40. A result of 0 or less becomes -1.
                void scaleSetMin(double value, double originalValue, Action<double> setter)
                {
                    value = Math.Max(ViewBuilder.GetScaledValue(value.ToFiniteNumber(0), layout.IsSizeFixed), originalValue);
                    if (value <= 0)
                    {
                        value = -1;
                    }
                    if (!originalValue.EqualsSafe(value))
                    {
                        setter(value);
                    }
                }

                scaleSet(w, control.WidthRequest, v => control.WidthRequest = v);
                if (mb != null)
                {
                    // Buttons take their height through ItemSize, and ignoreNaN leaves ItemSize
                    // untouched when the height is unset.
                    scaleSet(layout.Height, mb.ItemSize, v => mb.ItemSize = v, true);
                }
                else
                {
                    scaleSet(layout.Height, control.HeightRequest, v => control.HeightRequest = v);
                }
                // Maximum sizes apply only to controls that implement IMaximumSizeRequest. While
                // printing, the maximum height is left as it is.
                if (control is IMaximumSizeRequest mx)
                {
                    scaleSetFiniteFixed(layout.MaxWidth, mx.MaximumWidthRequest, v => mx.MaximumWidthRequest = v);
                    if (!isPrinting)
                    {
                        scaleSetFiniteFixed(layout.MaxHeight, mx.MaximumHeightRequest, v => mx.MaximumHeightRequest = v);
                    }
                }
                scaleSetMin(layout.MinWidth, control.MinimumWidthRequest, v => control.MinimumWidthRequest = v);
                scaleSetMin(layout.MinHeight, control.MinimumHeightRequest, v => control.MinimumHeightRequest = v);

                // SmartGrid and SmartContentView take the padding directly. Other controls keep
                // their own padding, except that MobileButton gets it as ContentMargin.
                if (smartGrid != null || cv != null)
                {
                    if (smartGrid != null)
                    {
                        smartGrid.Padding = padding;
                    }
                    if (cv != null)
                    {
                        cv.Padding = padding;
                    }
                }
                else
                {
                    if (mb != null)
                    {
                        mb.ContentMargin = padding;
                    }
                    // An explicit request (0 or more) is reduced by the total padding and floored
                    // at 0; for example, a width of 100 with left and right padding of 8 gives 84.
                    // Reapplying gives 84 again, because scaleSet first restores 100. An unset -1
                    // is not touched.
                    double paddingX = layout.LeftPadding.ToFiniteNumber(0) + layout.RightPadding.ToFiniteNumber(0);
                    if (paddingX > 0)
                    {
                        double w1 = control.WidthRequest;
                        if (w1 >= 0)
                        {
                            control.WidthRequest = Math.Max(0, w1 - paddingX);
                        }
                    }
                    double paddingY = layout.TopPadding.ToFiniteNumber(0) + layout.BottomPadding.ToFiniteNumber(0);
                    if (paddingY > 0)
                    {
                        double h = control.HeightRequest;
                        if (h >= 0)
                        {
                            control.HeightRequest = Math.Max(0, h - paddingY);
                        }
                    }
                }
            }
            // The first call sets the control's own options; the second sets content options,
            // which only IContentOptions controls accept.
            control.SetAlignment(layout?.HorizontalAlignment, layout?.VerticalAlignment, false);
            control.SetAlignment(layout?.HorizontalContentAlignment, layout?.VerticalContentAlignment, true);
            if (layout != null)
            {
                control.Margin = layout.GetMargin();
            }

            return control;
        }
        /// <summary>
        /// Null or unlisted enum values map to Fill; Left and Top map to Start, Right and Bottom
        /// map to End. Options are replaced only when the alignment differs, and new ones always
        /// have expands set to false, so an existing option with the same alignment keeps its
        /// Expands flag.
        /// </summary>
        public static void SetAlignment(this View fe, MobileStyleLayout.HorizontalAlignmentEnum? ha = null, MobileStyleLayout.VerticalAlignmentEnum? va = null, bool contentAlignment = false)
        {
            LayoutAlignment ah = LayoutAlignment.Fill;
            LayoutAlignment av = LayoutAlignment.Fill;
            if (ha != null)
            {
                switch (ha)
                {
                    case MobileStyleLayout.HorizontalAlignmentEnum.Center:
                        ah = LayoutAlignment.Center;
                        break;
                    case MobileStyleLayout.HorizontalAlignmentEnum.Left:
                        ah = LayoutAlignment.Start;
                        break;
                    case MobileStyleLayout.HorizontalAlignmentEnum.Right:
                        ah = LayoutAlignment.End;
                        break;
                }
            }
            if (va != null)
            {
                switch (va)
                {
                    case MobileStyleLayout.VerticalAlignmentEnum.Center:
                        av = LayoutAlignment.Center;
                        break;
                    case MobileStyleLayout.VerticalAlignmentEnum.Top:
                        av = LayoutAlignment.Start;
                        break;
                    case MobileStyleLayout.VerticalAlignmentEnum.Bottom:
                        av = LayoutAlignment.End;
                        break;
                }
            }
            if (contentAlignment)
            {
                if (fe is Views.IContentOptions co)
                {
                    if (co.HorizontalContentOptions.Alignment != ah)
                    {
                        co.HorizontalContentOptions = new LayoutOptions(ah, false);
                    }
                    if (co.VerticalContentOptions.Alignment != av)
                    {
                        co.VerticalContentOptions = new LayoutOptions(av, false);
                    }
                }
            }
            else
            {
                if (fe.HorizontalOptions.Alignment != ah)
                {
                    fe.HorizontalOptions = new LayoutOptions(ah, false);
                }
                if (fe.VerticalOptions.Alignment != av)
                {
                    fe.VerticalOptions = new LayoutOptions(av, false);
                }
            }
        }
        /// <summary>
        /// The context's MainView receives background and visibility. In the designer,
        /// SetIsVisibleAction is replaced with an empty action before the style is applied.
        /// </summary>
        public static void ApplyStyle(this View fe, StyleContext styleContext)
        {
            var sb = new StyleBinding(fe)
            {
                BackgroundView = styleContext.MainView,
                IsVisibleView = styleContext.MainView
            };
            if (styleContext.IsDesigner)
            {
                sb.SetIsVisibleAction = (value) =>
                {
                };
            }
            sb.ApplyStyle(styleContext.Style, styleContext.DataItemProperty, styleContext.DataItem, null, false);
        }
        /// <summary>
        /// These overloads differ only in what they pass to StyleBinding: data item, property,
        /// host, main view and setLayout.
        /// </summary>
        public static void ApplyStyle(this View fe, MobileStyle style, DataItem di, View feMain = null, bool setLayout = false)
        {
            new StyleBinding(fe)
            {
                IsVisibleView = feMain,
                BackgroundView = feMain
            }.ApplyStyle(style, di, setLayout);
        }
        /// <summary>
        /// Any exception from the lookup or from applying the style is shown through the host's
        /// Task and swallowed. Unlike ApplyRootStyle, this overload applies layout as well.
        /// </summary>
        public static void ApplyStyle(this View fe, ApplicationService service, string styleName)
        {
            try
            {
                var style = service.CurrentTheme.Styles[styleName];
                fe.ApplyStyle(style, service.MobileHost, setLayout: true);
            }
            catch (Exception ex)
            {
                service.MobileHost.Task.ShowException(ex);
            }
        }
        public static void ApplyStyle(this View fe, MobileStyle style, DataItemProperty dip, DataItem di, MobileHost mh = null, View mainView = null, bool setLayout = false)
        {
            new StyleBinding(fe)
            {
                IsVisibleView = mainView,
                BackgroundView = mainView
            }.ApplyStyle(style, dip, di, mh, setLayout);
        }
        /// <summary>
        /// Applies only the static part of the style, with no data item and no property.
        /// </summary>
        public static void ApplyStyle(this View fe, MobileStyle style, MobileHost mh, View feMain = null, bool setLayout = false)
        {
            new StyleBinding(fe)
            {
                IsVisibleView = feMain,
                BackgroundView = feMain
            }.ApplyStaticStyle(style, null, null, mh, setLayout);
        }
        /// <summary>
        /// Static style with no host and no main view, using StyleBinding's defaults for the
        /// remaining arguments.
        /// </summary>
        public static void ApplyStaticStyle(this View fe, MobileStyle style)
        {
            var sb = new StyleBinding(fe);
            sb.ApplyStaticStyle(style, null, null, null);
        }
        /// <summary>
        /// Returns a family name only on Android; every other platform gets null. For example, Bold
        /// maps to sans-serif-medium, and weights with no case of their own fall to plain
        /// sans-serif.
        /// </summary>
        public static string ToFontFamily(this MobileStyleText.FontWeightEnum fwn)
        {
            string rs = null;
            if (Device.RuntimePlatform == "Android")
            {
                switch (fwn)
                {
                    case MobileStyleText.FontWeightEnum.Thin:
                        rs = "sans-serif-thin";
                        break;
                    case MobileStyleText.FontWeightEnum.ExtraLight:
                    case MobileStyleText.FontWeightEnum.Light:
                    case MobileStyleText.FontWeightEnum.SemiLight:
                        rs = "sans-serif-light";
                        break;
                    case MobileStyleText.FontWeightEnum.Medium:
                    case MobileStyleText.FontWeightEnum.SemiBold:
                    case MobileStyleText.FontWeightEnum.Bold:
                    case MobileStyleText.FontWeightEnum.ExtraBold:
                        rs = "sans-serif-medium";
                        break;
                    case MobileStyleText.FontWeightEnum.Black:
                    case MobileStyleText.FontWeightEnum.ExtraBlack:
                        rs = "sans-serif-black";
                        break;
                    default:
                        rs = "sans-serif";
                        break;
                }
            }
            return rs;
        }
        /// <summary>
        /// Returns null when lvc is null or neither default is set. When only a name is set, the
        /// view type falls back to GridRow.
        /// </summary>
        public static DataTemplateSettings GetDataTemplate(this IListViewsCollection lvc)
        {
            if (lvc != null)
            {
                if (lvc.DefaultViewType != null ||
                    lvc.DefaultViewName != null)
                {
                    return new DataTemplateSettings
                    {
                        ViewType = lvc.DefaultViewType ?? MobileObjectViewType.GridRow,
                        ViewName = lvc.DefaultViewName
                    };
                }
            }
            return null;
        }
        /// <summary>
        /// Holder that pairs a ListView with a ScrollView.
        /// </summary>
        public class ListViewParts
        {
            public ListView ListView { get; set; }
            public ScrollView ScrollViewer { get; set; }
        }
        /// <summary>
        /// Steps over a Cell to the cell's parent, so walks go on past list cells, and stops with
        /// null at App. A null parent gives null, and any other parent must be a VisualElement for
        /// the cast to succeed.
        /// </summary>
        private static VisualElement GetParent(VisualElement ve)
        {
            Element parent = ve.Parent;
            if (parent is Cell)
            {
                parent = parent.Parent;
            }
            if (parent is App)
            {
                return null;
            }
            return (VisualElement)parent;
        }
        /// <summary>
        /// Adds the view's X and Y and those of each ancestor up to, but not including, relative,
        /// and subtracts the scroll offsets of ScrollViews passed on the way. For example, a view
        /// at y 20 in a ScrollView at y 50 scrolled by 30 gives y 40. If relative is not an
        /// ancestor, the walk reaches the root and relative's own absolute position is subtracted.
        /// </summary>
        public static Point GetScreenCoordinates(this VisualElement view, VisualElement relative = null)
        {
            double x;
            double y;
            x = view.X;
            y = view.Y;
            VisualElement p = GetParent(view);
            for (; p != null && p != relative; p = GetParent(p))
            {
                x += p.X;
                y += p.Y;
                if (p is ScrollView sv)
                {
                    x -= sv.ScrollX;
                    y -= sv.ScrollY;
                }
            }
            if (relative != null && p == null)
            {
                Point rp = relative.GetScreenCoordinates();
                x -= rp.X;
                y -= rp.Y;
            }
            return new Point(x, y);
        }

        /// <summary>
        /// True only when the view and every ancestor up to and including the nearest Page are
        /// visible. A view that reaches no Page gives false.
        /// </summary>
        public static bool GetIsVisibleOnPage(this VisualElement view)
        {
            if (!view.IsVisible)
            {
                return false;
            }
            for (VisualElement p = GetParent(view); p != null; p = GetParent(p))
            {
                if (!p.IsVisible)
                {
                    return false;
                }
                if (p is Page)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The cache stored on the item is reused, except when vs is null, in designer or preview
        /// mode, or when alwaysCalc is set; then it is rebuilt. During the rebuild a later hint of
        /// the same kind overrides an earlier one. The new cache is stored on the item before the
        /// hints are scanned.
        /// </summary>
        internal static ViewBuilderCache GetViewBuilderCache(this IViewBuilderCacheable item, ViewSettings vs, bool alwaysCalc = false)
        {
            ViewBuilderCache vbc = item.ViewBuilderCache as ViewBuilderCache;
            if (vs == null || vs.IsDesigner || vs.IsPreview || alwaysCalc)
            {
                vbc = null;
            }
            if (vbc == null)
            {
                // An item without a header hint takes the hint's default place, Top.
                vbc = new ViewBuilderCache
                {
                    HeaderViewHint_Location = HeaderLocation.Top
                };
                item.ViewBuilderCache = vbc;
                foreach (var hint in item.ViewHints)
                {
                    switch (hint)
                    {
                        case GridLayoutHint glh:
                            vbc.GridLayoutHint = glh;
                            break;
                        case HeaderViewHint hvh:
                            vbc.HeaderViewHint_Location = hvh.Location;
                            break;
                        case DataItemListViewHint dilvh:
                            vbc.DataItemListViewHint = dilvh;
                            break;
                    }
                }
            }
            return vbc;
        }
        /// <summary>
        /// Runs a Forms Measure. If the width request is unset (negative), the width is raised to
        /// the measured minimum and to MinimumWidthRequest; height works the same way. For example,
        /// a measured width of 30, a minimum of 50 and margins of 5 on each side give 60. A
        /// SmartLayout is then capped by its maximum requests, whatever its size requests are.
        /// </summary>
        public static Size MeasureSafe(this View view, double widthConstraint = double.PositiveInfinity, double heightConstraint = double.PositiveInfinity, bool includeMargins = true)
        {
            var sr = view.Measure(widthConstraint, heightConstraint, includeMargins ? MeasureFlags.IncludeMargins : MeasureFlags.None);
            var r = sr.Request;

            if (view.WidthRequest < 0)
            {
                if (r.Width < sr.Minimum.Width)
                {
                    r.Width = sr.Minimum.Width;
                }
                double mw = view.MinimumWidthRequest;
                if (mw > 0)
                {
                    if (includeMargins)
                    {
                        mw += view.Margin.HorizontalThickness;
                    }
                    if (r.Width < mw)
                    {
                        r.Width = mw;
                    }
                }
            }
            if (view.HeightRequest < 0)
            {
                if (r.Height < sr.Minimum.Height)
                {
                    r.Height = sr.Minimum.Height;
                }
                double mh = view.MinimumHeightRequest;
                if (mh > 0)
                {
                    if (includeMargins)
                    {
                        mh += view.Margin.VerticalThickness;
                    }
                    if (r.Height < mh)
                    {
                        r.Height = mh;
                    }
                }
            }
            if (view is SmartLayout sl)
            {
                double mw = sl.MaximumWidthRequest;
                double mh = sl.MaximumHeightRequest;
                // Margins are added to the maximum sizes as well, so the caps and the request are
                // compared on the same basis.
                if (includeMargins)
                {
                    mw += view.Margin.HorizontalThickness;
                    mh += view.Margin.VerticalThickness;
                }
                if (r.Width > mw)
                {
                    r.Width = mw;
                }
                if (r.Height > mh)
                {
                    r.Height = mh;
                }
            }
            return r;
        }
        /// <summary>
        /// Sets the opacity that FadeInSafe fades from; FadeInSafe calls this itself.
        /// </summary>
        public static void FadeInSafeInit(this View view)
        {
            view.Opacity = 0;
        }
        /// <summary>
        /// async void, so nothing reaches the caller: the view goes to opacity 0, waits for the
        /// delay, then fades to 1 over 250 ms. On any exception the error is tracked and opacity is
        /// forced to 1.
        /// </summary>
        public static async void FadeInSafe(this View view, int millisecondsDelay = 250)
        {
            try
            {
                view.FadeInSafeInit();
                await Task.Delay(millisecondsDelay);

                int opacity = 1;

                bool finished = false;

                if (Device.RuntimePlatform == Device.Android) // note: Android has th problem that the first FadeTo usually stucks
                {
                    // Runs 375 ms after the fade starts, longer than the 250 ms fade. It sets
                    // opacity 1 on the UI thread in every case, and logs a telemetry event if the
                    // fade has not finished by then.
                    Task.Delay(375).ContinueWith(t =>
                    {
                        SmartDispatcher.BeginInvoke(() =>
                        {
                            view.Opacity = opacity;
                        });
                        if (!finished)
                        {
                            Telemetry.TrackEvent("FadeTo Deadlock");
                        }
                    });
                }

                // FadeTo may cause sporadic deadlocks on Android, so the opacity is also set after a delay above
                await view.FadeTo(opacity, 250);

                finished = true;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                try
                {
                    view.Opacity = 1;
                }
                catch { } // prevent any exception in this method to evade to the UI layer in all cases
            }
        }
        /// <summary>
        /// Wrapping takes priority over orientation. Horizontal gives a horizontal StackLayout (the
        /// Client.Layouts one) aligned to the start, and every other orientation gives a vertical
        /// one aligned to the top.
        /// </summary>
        public static Layout<View> ToLayoutView(this ListLayout layout)
        {
            if (layout.IsWrapping)
            {
                return new WrapLayout
                {
                    Spacing = layout.Spacing,
                    VerticalOptions = LayoutOptions.Start,
                };
            }
            switch (layout.ActualOrientation)
            {
                case MobileObjectViewOrientation.Horizontal:
                    return new StackLayout
                    {
                        Spacing = layout.Spacing,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Start,
                    };
                case MobileObjectViewOrientation.Undefined:
                case MobileObjectViewOrientation.Vertical:
                default:
                    return new StackLayout
                    {
                        Spacing = layout.Spacing,
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.Start
                    };
            }
        }
        /// <summary>
        /// Each axis is scaled on its own and used only if the result is finite. If neither is
        /// finite, both become 16; if only one is, the other stays -1. For example, a width scaling
        /// to 24 with a non-finite height gives (24, -1).
        /// </summary>
        public static (double width, double height) GetImageSize(this PicklistViewHint pvh)
        {
            double imageWidth = -1;
            double imageHeight = -1;
            double al = ViewBuilder.GetScaledValue(pvh.ImageWidth, pvh.IsImageSizeFixed);
            double at = ViewBuilder.GetScaledValue(pvh.ImageHeight, pvh.IsImageSizeFixed);
            bool scalePrior = true;
            if (al.IsFiniteNumber())
            {
                imageWidth = al;
                scalePrior = false;
            }
            if (at.IsFiniteNumber())
            {
                imageHeight = at;
                scalePrior = false;
            }
            if (scalePrior)
            {
                imageWidth = 16;
                imageHeight = 16;
            }
            return (imageWidth, imageHeight);
        }
        public enum ButtonType
        {
            Button = 0,
            ToggleButton,
            RadioButton
        }
        /// <summary>
        /// Blends each channel, alpha included, linearly: a proportion of 0 keeps color and 1 gives
        /// colorAdd. For example, at 0.25 with R 1.0 in color and 0.0 in colorAdd, R becomes 0.75.
        /// </summary>
        public static Color Mix(this Color color, Color colorAdd, double addProportion)
        {
            return Color.FromRgba(
                colorAdd.R * addProportion + color.R * (1 - addProportion),
                colorAdd.G * addProportion + color.G * (1 - addProportion),
                colorAdd.B * addProportion + color.B * (1 - addProportion),
                colorAdd.A * addProportion + color.A * (1 - addProportion));
        }
        /// <summary>
        /// Counts the element itself, follows Parent directly rather than GetParent, and ignores
        /// visibility, unlike GetIsVisibleOnPage.
        /// </summary>
        public static bool IsAttachedToPage(this Element view)
        {
            for (Element e = view; e != null; e = e.Parent)
            {
                if (e is Page)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Priority is mouse-over, then selection, then style, where Color.Default means unset. If
        /// all three are Default, Default is assigned.
        /// </summary>
        public static void CalcBackgroundColor<T>(this T bv)
          where T : VisualElement, IBackgroundView
        {
            Color bc;
            bc = bv.BackgroundColorFromMouseOver;
            if (bc.IsDefault)
            {
                bc = bv.BackgroundColorFromSelection;
            }
            if (bc.IsDefault)
            {
                bc = bv.BackgroundColorFromStyle;
            }
            bv.BackgroundColor = bc;
        }
    }
}
