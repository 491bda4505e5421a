/*
 * Applies a MobileStyle to a single Xamarin.Forms view. ApplyStyle subscribes to the style's
 * condition changes so the style is re-applied, and then calls ApplyStaticStyle. ApplyStaticStyle
 * prepares the style: a fully static result is applied at once, while dynamic parts are compiled
 * on the background aggregator and applied on the foreground one. A static dictionary keyed by
 * view counts the compilations in flight and numbers them, so only the newest result is applied.
 * ConfigureViewStyle sets text and foreground per view type, then opacity, visibility, background,
 * border and, if asked, layout.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Editor = Xamarin.Forms.Editor;
using Entry = Xamarin.Forms.Entry;

namespace Evdanex.AppStudio.Client.Extensions
{
    public class StyleBinding
    {
        public View View { get; }

        /// <summary>
        /// Throws at once on a null view, so View is always set afterwards.
        /// </summary>
        public StyleBinding(View view)
        {
            View = view ?? throw new ArgumentNullException(nameof(view), "StyleBinding, 'view' is null");
        }

        /// <summary>
        /// When set, this takes over visibility changes entirely, and IsVisibleView and View are
        /// not touched.
        /// </summary>
        public Action<bool>? SetIsVisibleAction { get; set; }

        /// <summary>
        /// Target for visibility when no SetIsVisibleAction is given; falls back to View.
        /// </summary>
        public View? IsVisibleView { get; set; }

        private void SetIsVisible(bool v)
        {
            if (SetIsVisibleAction != null)
            {
                SetIsVisibleAction(v);
            }
            else
            {
                var view = IsVisibleView ?? View;

                if (view == null)
                {
                    return;
                }

                VisibilityManager.SetIsVisible(view, v, "Style");
            }
        }

        /// <summary>
        /// Target for the background colour, and the first candidate for the border when it
        /// implements IBorderView; falls back to View.
        /// </summary>
        public View? BackgroundView { get; set; }

        /// <summary>
        /// A null brush returns early, so the view keeps its current colour. MobileButton is
        /// checked before IBackgroundView, so a button always gets ContentBackgroundColor.
        /// </summary>
        private void SetBackground(MobileBrush? background, MobileHost mh)
        {
            if (background == null)
            {
                return;
            }

            var view = BackgroundView != null ? BackgroundView : View;

            if (view == null)
            {
                return;
            }

            var color = background.GetColor(mh);

            if (view is MobileButton mButton)
            {
                mButton.ContentBackgroundColor = color;
            }
            else if (view is IBackgroundView ibv)
            {
                ibv.BackgroundColorFromStyle = color;
            }
            else
            {
                view.BackgroundColor = color;
            }
        }

        /// <summary>
        /// Set on the first dynamic application, so the placeholder style and FadeInSafeInit run
        /// only once per binding.
        /// </summary>
        public bool WasInit { get; set; }

        /// <summary>
        /// Raised after a static application, after a dynamic one, and on failures. It is not
        /// raised for a compiled result that a newer request has superseded.
        /// </summary>
        public Action? OnReady { get; set; }

        /// <summary>
        /// Passed to Prepare so the style can differ for Entry and Editor views.
        /// </summary>
        private bool IsInput => View is Entry || View is Editor;

        /// <summary>
        /// Despite its name, this handles static and dynamic styles alike. di falls back to
        /// dip.DataItem, and mh falls back to di.MobileHost.
        /// </summary>
        public void ApplyStaticStyle(MobileStyle? style, DataItemProperty? dip, DataItem? di, MobileHost? mh, bool setLayout = false)
        {
            if (style == null)
            {
                return;
            }

            if (di == null)
            {
                di = dip?.DataItem;
            }

            if (mh == null)
            {
                mh = di?.MobileHost;
            }

            try
            {
                bool isInput = IsInput;

                var sc = style.Prepare(mh, isInput);

                // A static style needs no compilation and is applied synchronously. No request is
                // recorded for it.
                if (sc.IsStatic)
                {
                    ConfigureViewStyle(sc.StaticStyle, mh, di, setLayout);
                    OnReady?.Invoke();
                    return;
                }

                StyleRequest sr;

                int order;

                // count tracks compilations still pending for this view, and order numbers them.
                // Example: two quick calls leave count 2 and order 2, and the calls captured 1 and
                // 2. The first to finish drops count to 1 and sees 2 != 1, so it is skipped. The
                // second drops count to 0, removes the entry and applies.
                lock (_styleRequests)
                {
                    _styleRequests.TryGetValue(View, out sr);

                    if (sr == null)
                    {
                        _styleRequests[View] = sr = new StyleRequest();
                    }

                    sr.count++;
                    sr.order++;

                    order = sr.order;
                }

                // Until the compiled style arrives, the view gets the prepared static part so it
                // is not left unstyled.
                if (!WasInit)
                {
                    WasInit = true;
                    ConfigureViewStyle(sc.StaticStyle, mh, di, setLayout);
                    View.FadeInSafeInit();
                }

                //Has to be fire and forget
                async void ConfigureStyleAsync()
                {
                    try
                    {
                        // ConfigureAwait(false) lets the continuation run off the UI thread, which
                        // is why applying is posted to the foreground aggregator.
                        var css = await sc.CompileDynamicAsync(di, dip).ConfigureAwait(false);

                        SimpleActionAggregator.Foreground.Execute(() =>
                        {
                            bool shouldContinue;
                            // The lock is needed because increments happen on the caller's thread
                            // and decrements on the foreground one. Removing the entry at zero
                            // keeps the shared dictionary from holding the view.
                            lock (_styleRequests)
                            {
                                sr.count--;

                                if (sr.count == 0)
                                {
                                    _styleRequests.Remove(View);
                                }

                                shouldContinue = sr.order == order;
                            }

                            // A superseded result is discarded, and OnReady is not raised for it.
                            if (!shouldContinue)
                            {
                                return;
                            }

                            try
                            {
                                ConfigureViewStyle(css, mh, di, setLayout);

                                // When the compiled style sets no opacity, full opacity is
                                // restored, so any lower value set earlier does not stay.
                                if (css.Opacity == null)
                                {
                                    View.Opacity = 1;
                                }
                            }
                            catch (Exception exception)
                            {
                                (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(exception);
                            }

                            OnReady?.Invoke();
                        });
                    }
                    catch (Exception exception)
                    {
                        // On a failed compilation, the count is released but order is not checked,
                        // so OnReady is raised even when a newer request is pending.
                        OnReady?.Invoke();

                        {
                            lock (_styleRequests)
                            {
                                sr.count--;

                                if (sr.count == 0)
                                {
                                    _styleRequests.Remove(View);
                                }
                            }
                        }

                        (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(exception);
                    }
                }

                // The compilation runs from the background aggregator, so this method returns
                // before the dynamic style is applied.
                SimpleActionAggregator.Background.Execute(ConfigureStyleAsync);
            }
            catch (Exception exception)
            {
                // Failures in Prepare or in the synchronous apply still raise OnReady before the
                // exception is shown.
                OnReady?.Invoke();
                (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(exception);
            }
        }

        /// <summary>
        /// Static and keyed by view, so every binding on the same view shares one counter, and all
        /// access goes under a lock on this dictionary.
        /// </summary>
        private static Dictionary<View, StyleRequest> _styleRequests = new Dictionary<View, StyleRequest>();

        /// <summary>
        /// count is the number of outstanding compilations, and order is the sequence number of the
        /// latest one.
        /// </summary>
        private class StyleRequest
        {
            public int count;
            public int order;
        }

        /// <summary>
        /// Views that match no case get only the common steps after the switch: opacity,
        /// visibility, background, border and layout.
        /// </summary>
        private void ConfigureViewStyle(MobileStyle ms, MobileHost? mh, DataItem? di, bool setLayout)
        {
            // A slider's foreground colours both the filled track and the thumb.
            void SetSliderForeground(Slider slider)
                => ms.UseForeground(l =>
                {
                    slider.MinimumTrackColor = l;
                    slider.ThumbColor = l;
                }, di, mh);

            var text = ms.Text;

            switch (View)
            {
                case Xamarin.Forms.Label label:
                    ConfigureViewStyleForLabel(label, mh, di, ms, text);
                    break;
                case Entry vEntry:
                    if (text != null)
                    {
                        // A font size of zero or less leaves the current size unchanged.
                        if (text.FontSize > 0)
                        {
                            vEntry.FontSize = ViewBuilder.GetScaledValue(text.FontSize, text.IsFontSizeFixed);
                        }
                        if (text.FontWeightName != MobileStyleText.FontWeightEnum.Default)
                        {
                            // When the weight maps to no font family, the family is left
                            // unchanged.
                            var fontFamily = text.FontWeightName.ToFontFamily();
                            if (fontFamily != null)
                            {
                                vEntry.FontFamily = fontFamily;
                            }
                        }
                        // Alignment values without a case leave the current alignment unchanged.
                        // Editor, below, gets no alignment at all.
                        switch (text.TextAlignment)
                        {
                            case MobileStyleText.TextAlignmentEnum.Left:
                                vEntry.HorizontalTextAlignment = TextAlignment.Start;
                                break;
                            case MobileStyleText.TextAlignmentEnum.Center:
                                vEntry.HorizontalTextAlignment = TextAlignment.Center;
                                break;
                            case MobileStyleText.TextAlignmentEnum.Right:
                                vEntry.HorizontalTextAlignment = TextAlignment.End;
                                break;
                        }
                        switch (text.VerticalTextAlignment)
                        {
                            case MobileStyleText.VerticalTextAlignmentEnum.Top:
                                vEntry.VerticalTextAlignment = TextAlignment.Start;
                                break;
                            case MobileStyleText.VerticalTextAlignmentEnum.Center:
                                vEntry.VerticalTextAlignment = TextAlignment.Center;
                                break;
                            case MobileStyleText.VerticalTextAlignmentEnum.Bottom:
                                vEntry.VerticalTextAlignment = TextAlignment.End;
                                break;
                        }
                    }
                    ms.UseForeground(b => vEntry.TextColor = b, di, mh);
                    break;
                case Editor vEditor:
                    if (text != null)
                    {
                        if (text.FontSize > 0)
                        {
                            vEditor.FontSize = ViewBuilder.GetScaledValue(text.FontSize, text.IsFontSizeFixed);
                        }
                        if (text.FontWeightName != MobileStyleText.FontWeightEnum.Default)
                        {
                            var fontFamily = text.FontWeightName.ToFontFamily();
                            if (fontFamily != null)
                            {
                                vEditor.FontFamily = fontFamily;
                            }
                        }
                    }
                    ms.UseForeground(b => vEditor.TextColor = b, di, mh);
                    break;
                case Xamarin.Forms.Picker vPicker:
                    if (text != null)
                    {
                        // Font settings apply only to the app's own Picker subclass, while the
                        // text colour applies to any Xamarin.Forms Picker.
                        if (this.View is Evdanex.AppStudio.Client.Views.Picker picker)
                        {
                            if (text.FontSize > 0)
                            {
                                picker.FontSize = ViewBuilder.GetScaledValue(text.FontSize, text.IsFontSizeFixed);
                            }
                            if (text.FontWeightName != MobileStyleText.FontWeightEnum.Default)
                            {
                                picker.FontWeight = text.FontWeightName;
                                var fontFamily = text.FontWeightName.ToFontFamily();
                                if (fontFamily != null)
                                {
                                    picker.FontFamily = fontFamily;
                                }
                            }
                        }
                    }
                    ms.UseForeground(b => vPicker.TextColor = b, di, mh);
                    break;
                case LasProgressBar lasProgressBar:
                    ms.UseForeground(b => lasProgressBar.Color = b, di, mh);
                    break;
                case Slider slider:
                    SetSliderForeground(slider);
                    break;
                case VerticalContentView mVerticalContentView:
                    // Only a wrapped Slider is styled, and any other content is ignored.
                    if (mVerticalContentView.VerticalContent is Slider mSlider)
                    {
                        SetSliderForeground(mSlider);
                    }
                    break;
                case MobileButton mButton:
                    // Buttons and recurrence-rule views are styled through their inner label, with
                    // the same wrapping rules as a plain label.
                    ConfigureViewStyleForLabel(mButton.TextLabel, mh, di, ms, text);
                    break;
                case ScheduleRecurrenceRuleView ebr:
                    ConfigureViewStyleForLabel(ebr.TextLabel, mh, di, ms, text);
                    break;
            }

            // Opacity changes only when the style sets it, unlike visibility below.
            if (ms.Opacity != null)
            {
                View.Opacity = ms.Opacity.Value;
            }

            // A style with no IsVisible value makes the view visible, so each application sets
            // visibility.
            SetIsVisible(ms.IsVisible ?? true);

            SetBackground(ms.GetBackground(di), mh);

            SetBorder(ms, mh);

            // ApplyStyle's condition-change callback does not pass setLayout, so layout is set
            // only on the first application.
            if (setLayout)
            {
                View.ApplyLayout(ms, mh, di);
            }
        }

        /// <summary>
        /// BackgroundView is preferred when it is an IBorderView, and View is used otherwise. When
        /// neither qualifies, no border is set.
        /// </summary>
        private void SetBorder(MobileStyle ms, MobileHost? mh)
        {
            if ((BackgroundView as IBorderView ?? View as IBorderView) is IBorderView ibv)
            {
                ms.ApplyBorderOn(ibv, mh);
            }
        }

        /// <summary>
        /// Static so it can style labels inside composite views. LineBreakMode is always set, even
        /// with no text style: with null text, wrapping defaults to NoWrap.
        /// </summary>
        private static void ConfigureViewStyleForLabel(Xamarin.Forms.Label vLabel, MobileHost? mh, DataItem? di, MobileStyle ms, MobileStyleText? text)
        {
            var textWrap = text?.TextWrapping ?? MobileStyleText.TextWrappingEnum.Default;
            if (textWrap == MobileStyleText.TextWrappingEnum.Default)
            {
                textWrap = MobileStyleText.TextWrappingEnum.NoWrap;
            }

            var textTrimming = text?.TextTrimming ?? MobileStyleText.TextTrimmingEnum.Default;
            if (textTrimming == MobileStyleText.TextTrimmingEnum.Default)
            {
                textTrimming = MobileStyleText.TextTrimmingEnum.Clip;
            }

            if (text != null)
            {
                if (text.FontSize > 0)
                {
                    vLabel.FontSize = ViewBuilder.GetScaledValue(text.FontSize, text.IsFontSizeFixed);
                }
                if (text.FontWeightName != MobileStyleText.FontWeightEnum.Default)
                {
                    // Only the app's own Label subclass also records the weight itself.
                    if (vLabel is Evdanex.AppStudio.Client.Views.Label mLabel)
                    {
                        mLabel.FontWeight = text.FontWeightName;
                    }
                    var fontFamily = text.FontWeightName.ToFontFamily();
                    if (fontFamily != null)
                    {
                        vLabel.FontFamily = fontFamily;
                    }
                }
                switch (text.TextAlignment)
                {
                    case MobileStyleText.TextAlignmentEnum.Left:
                        vLabel.HorizontalTextAlignment = TextAlignment.Start;
                        break;
                    case MobileStyleText.TextAlignmentEnum.Center:
                        vLabel.HorizontalTextAlignment = TextAlignment.Center;
                        break;
                    case MobileStyleText.TextAlignmentEnum.Right:
                        vLabel.HorizontalTextAlignment = TextAlignment.End;
                        break;
                }
                switch (text.VerticalTextAlignment)
                {
                    case MobileStyleText.VerticalTextAlignmentEnum.Top:
                        vLabel.VerticalTextAlignment = TextAlignment.Start;
                        break;
                    case MobileStyleText.VerticalTextAlignmentEnum.Center:
                        vLabel.VerticalTextAlignment = TextAlignment.Center;
                        break;
                    case MobileStyleText.VerticalTextAlignmentEnum.Bottom:
                        vLabel.VerticalTextAlignment = TextAlignment.End;
                        break;
                }
            }
            // Trimming matters only with Wrap: Clip gives WordWrap, and the three ellipsis kinds
            // give TailTruncation. The Elipsis wrapping mode gives HeadTruncation, and NoWrap
            // ignores trimming.
            switch (textWrap)
            {
                case MobileStyleText.TextWrappingEnum.Wrap:
                    switch (textTrimming)
                    {
                        case MobileStyleText.TextTrimmingEnum.Clip:
                            vLabel.LineBreakMode = LineBreakMode.WordWrap;
                            break;
                        case MobileStyleText.TextTrimmingEnum.WordEllipsis:
                            vLabel.LineBreakMode = LineBreakMode.TailTruncation;
                            break;
                        case MobileStyleText.TextTrimmingEnum.CharacterEllipsis:
                            vLabel.LineBreakMode = LineBreakMode.TailTruncation;
                            break;
                        case MobileStyleText.TextTrimmingEnum.Elipsis:
                            vLabel.LineBreakMode = LineBreakMode.TailTruncation;
                            break;
                    }
                    break;
                case MobileStyleText.TextWrappingEnum.Elipsis:
                    vLabel.LineBreakMode = LineBreakMode.HeadTruncation;
                    break;
                case MobileStyleText.TextWrappingEnum.NoWrap:
                    vLabel.LineBreakMode = LineBreakMode.NoWrap;
                    break;
            }
            ms.UseForeground(b => vLabel.TextColor = b, di, mh);
        }

        /// <summary>
        /// Convenience overload with no property. The host comes from di.MobileHost.
        /// </summary>
        public void ApplyStyle(MobileStyle? style, DataItem di, bool setLayout = false)
        {
            ApplyStyle(style, null, di, null, setLayout);
        }

        /// <summary>
        /// The subscription goes through di when present, otherwise through mh. With neither, or
        /// with no conditional summary, the style is applied once and never re-applied.
        /// </summary>
        public void ApplyStyle(MobileStyle? style, DataItemProperty? dip, DataItem? di, MobileHost? mh = null, bool setLayout = false)
        {
            if (style == null)
            {
                return;
            }

            if (di == null)
            {
                di = dip?.DataItem;
            }

            if (mh == null)
            {
                mh = di?.MobileHost;
            }

            try
            {
                if (di != null)
                {
                    // Each condition change re-runs the full prepare-and-apply path, which can
                    // start a new dynamic compilation and supersede a pending one.
                    style.Prepare(mh, IsInput).GetConditionalEventSummary(dip)?.SubscribeToConditionChanged(di, () =>
                    {
                        ApplyStaticStyle(style, dip, di, mh);
                    }, View);
                }
                else if (mh != null)
                {
                    style.Prepare(mh, IsInput).GetConditionalEventSummary(dip)?.SubscribeToConditionChanged(mh, () =>
                    {
                        ApplyStaticStyle(style, dip, di, mh);
                    }, View);
                }

                // Runs after subscribing, and Prepare runs again inside ApplyStaticStyle.
                ApplyStaticStyle(style, dip, di, mh, setLayout);
            }
            catch (Exception exception)
            {
                (mh ?? ApplicationService.Browser.MobileHost).Task.ShowException(exception);
            }
        }
    }
}
