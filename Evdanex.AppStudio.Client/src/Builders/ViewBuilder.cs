/*
 * Static helpers that build and style Xamarin.Forms views: platform-specific sizing and dark
 * theming, scaled values, lookup boxes, separators, one-way bindings, a tab control that edits a
 * list, and a registry of views refreshed on demand. The binding helpers subscribe to change
 * notifications, tie the subscription to a target with Stick, then apply the value once so the
 * target starts current. The tab builder keeps the backing list and the tabs in step on move and
 * delete, calling the save action after each list change. RegisterUpdateSource and
 * UpdateSourceAsync share a lock-guarded list of weak references, and only HtmlBox entries are
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Reactive.Linq;
using Xamarin.Essentials;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Client.Converters;
using static Evdanex.AppStudio.Runtime.Model.SystemSettings;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Threading;
using static Evdanex.AppStudio.Runtime.MobileHost;
using Editor = Xamarin.Forms.Editor;
using Entry = Xamarin.Forms.Entry;

namespace Evdanex.AppStudio.Client.Builders
{
    public partial class ViewBuilder
    {
        // Elements and Styling
        internal static double Scale = 1;
        internal const int InteractiveIconSize = 24;
        internal const int InteractiveControlSize = 32;
        internal const int InteractiveButtonSize = 48;
        internal const int RadialMenuIconSize = 28;
        internal const int IconSize = 16;

        internal static Thickness Default_BorderThickness = new Thickness(2, 2, 2, 2);
        internal static Thickness Default_Margin = new Thickness(4, 4, 4, 4);
        internal static MobileSolidColorBrush EvdanexColorBrush { get; } = new MobileSolidColorBrush("#FF51ACCA");
        internal static Color EvdanexColor { get; } = Color.FromHex("#FF51ACCA");
        /// <summary>The colour of the pages' separator lines.</summary>
        internal static Color DefaultSeparatorColor { get; } = Color.FromHex("#CCCCCC");

        /// <summary>
        /// Acts only on UWP: the minimum height is the larger of 32 and 9 + 24·Scale, so Scale 1
        /// gives 33 and Scale 0.5 gives 32, and then the font size is applied as well.
        /// </summary>
        public static void ConfigureEditorSize(View v)
        {
            if (Device.RuntimePlatform == "UWP")
            {
                double r = Math.Max(InteractiveControlSize, 9d + 24d * Scale);
                v.MinimumHeightRequest = r;
                ConfigureFontSize(v);
            }
        }
        /// <summary>
        /// Acts only on UWP, setting 15·Scale (e.g. 18 at Scale 1.2) on the four matched control
        /// types; any other view type is left unchanged.
        /// </summary>
        public static void ConfigureFontSize(View v)
        {
            if (Device.RuntimePlatform == "UWP")
            {
                double r = 15 * Scale;

                switch (v)
                {
                    case Evdanex.AppStudio.Client.Views.Picker picker: picker.FontSize = r; break;
                    case DatePicker datePicker: datePicker.FontSize = r; break;
                    case TimePicker timePicker: timePicker.FontSize = r; break;
                    case Evdanex.AppStudio.Client.Views.Label lbl: lbl.FontSize = r; break;
                }
            }
        }
        /// <summary>
        /// Any enum value not listed falls through to the neutral multiplier 1.
        /// </summary>
        public static double ToScale(FontSizeEnum fs)
        {
            switch (fs)
            {
                case FontSizeEnum.ExtraSmall: return 0.7d;
                case FontSizeEnum.Small: return 0.85d;
                case FontSizeEnum.Medium: return 1d;
                case FontSizeEnum.Large: return 1.3d;
                case FontSizeEnum.ExtraLarge: return 1.75d;
            }
            return 1d;
        }
        /// <summary>
        /// Fixed values and values that fail IsFiniteNumber come back unscaled; otherwise the value
        /// is multiplied by Scale, so 10 at Scale 1.5 gives 15.
        /// </summary>
        public static double GetScaledValue(double v, bool isFixed) => isFixed || !v.IsFiniteNumber() ? v : v.ToFiniteNumber() * Scale;
        /// <summary>
        /// A null flag counts as not fixed, so the value is scaled.
        /// </summary>
        public static double GetScaledValue(double v, bool? isFixed = null) => GetScaledValue(v, isFixed == true);

        /// <summary>
        /// Stacks a platform-specific backdrop, the given view and an icon in one grid: a disabled
        /// Editor on Android, a Picker on iOS, and on other platforms a border-coloured box with an
        /// inset input-coloured box. The grid becomes the content of an ActionBox that uses vs's
        /// layout when given.
        /// </summary>
        internal static Views.ActionBox BuildLookupActionBox(View view, SystemImage icon, MobileHost mh = null, Views.Common.ViewSettings vs = null)
        {
            SmartGrid sg = new SmartGrid();
            if (MobileHost.Configuration.Platform == MobilePlatform.Android)
            {
                sg.Margin = new Thickness(0, 0, 0, 4);
                Editor ed = new Editor { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false };
                ConfigureTheme(ed);
                sg.Children.Add(ed);
            }
            else if (MobileHost.Configuration.Platform == MobilePlatform.iOS)
            {
                Xamarin.Forms.Picker ed = new Xamarin.Forms.Picker { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
                ConfigureTheme(ed);
                sg.Children.Add(ed);
            }
            else
            {
                // Build Manual Box
                SmartGrid sg2 = new SmartGrid()
                {
                    BackgroundColor = Views.DataBox.DefaultInputBorderColor
                };
                // The outer box shows the border colour; the inner box added next is inset by the
                // border size, so only a rim of this colour stays visible.
                sg.Children.Add(sg2);

                // Actual Text box
                SmartGrid sg3 = new SmartGrid()
                {
                    BackgroundColor = MobileView.InputBackgroundColor.GetColor(),
                    Margin = Views.DataBox.DefaultInputBorderSize
                };
                sg.Children.Add(sg3);
                // The UWP minimum height goes on the border box; elsewhere this call does nothing.
                ConfigureEditorSize(sg2);
            }
            sg.Children.Add(view);

            var im = new Views.Image
            {
                WidthRequest = IconSize,
                HeightRequest = IconSize,
                Margin = Default_Margin,
                Source = (mh?.ApplicationService ?? ApplicationService.Browser).UserExperience.GetSystemImage(icon),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End
            };
            sg.Children.Add(im);

            var b = new Views.ActionBox(vs?.Layout)
            {
                Content = sg
            };
            return b;
        }
        /// <summary>
        /// Converts BindableValue to T through pc, or through the shared converter when none is
        /// given, and reruns on every value change for as long as the subscription stays stuck to
        /// target. A converted value of another non-null type makes the cast throw.
        /// </summary>
        public static void SetBinding<T>(DataItemProperty source, object target, Action<T> setValue, PropertyConverter pc = null) where T : class
        {
            if (pc == null) pc = pcGlobal;
            void f() => setValue((T)pc.Convert(source.BindableValue, typeof(T), source, null));
            source.SubscribeToValueChanged(f).Stick(target);
            f();
        }
        /// <summary>
        /// With no converter, getValue's result is cast straight to T, so it must already be of
        /// that type or null.
        /// </summary>
        public static void SetBinding<T>(INotifyPropertyChanged source, string propertyName, Func<object> getValue, object target, Action<T> setValue, IValueConverter pc = null)
        {
            Action f;
            if (pc != null)
            {
                f = () => { setValue((T)pc.Convert(getValue(), typeof(T), null, null)); };
            }
            else
            {
                f = () => { setValue((T)getValue()); };
            }
            source.SubscribeToPropertyChanged(propertyName, f).Stick(target);
            f();
        }
        /// <summary>
        /// The as T? cast turns a conversion result that is not a T into null instead of throwing.
        /// </summary>
        public static void SetBindingNullable<T>(DataItemProperty source, object target, Action<T?> setValue, PropertyConverter pc = null) where T : struct
        {
            if (pc == null) pc = pcGlobal;
            void f() => setValue(pc.Convert(source.BindableValue, typeof(T?), source, null) as T?);
            source.SubscribeToValueChanged(f).Stick(target);
            f();
        }

        /// <summary>
        /// Both dimensions start at zero; the public builders widen one of them to 1 to draw a thin
        /// line.
        /// </summary>
        private static Xamarin.Forms.BoxView CreateSeparator(Color c)
        {
            Xamarin.Forms.BoxView b = new Xamarin.Forms.BoxView()
            {
                BackgroundColor = c,
                WidthRequest = 0,
                HeightRequest = 0
            };
            return b;
        }
        public static View CreateVerticalSeparator(Color? c = null)
        {
            var b = CreateSeparator(c ?? DefaultSeparatorColor);
            b.WidthRequest = 1;
            return b;
        }
        public static View CreateHorizontalSeparator(Color? c = null)
        {
            var b = CreateSeparator(c ?? DefaultSeparatorColor);
            b.HeightRequest = 1;
            return b;
        }

        /// <summary>
        /// Builds one tab per list item, with content built lazily through a delegate, and adds a
        /// "+" tab unless the designer is read-only. When editing is allowed and allowMulti is set,
        /// each tab's context command opens a flyout with Delete and, when allowMove is set, Move
        /// left and Move right. Every action closes the flyout, changes tabItems, calls actionSave,
        /// then mirrors the change on the tabs.
        /// </summary>
        internal static TabControl CreateTabControlForCollection<T>(MobileHost mh, List<T> tabItems, bool allowMulti, Func<T, string> funcTabHeader, Func<T, View> funcTabContent, Action actionSave, Func<Action<T>, View> funcCreateTabContent, bool allowMove = false)
        {
            TabControl tcObjects = new TabControl(mh, new Views.Common.LayoutSettings.ScrollSettings() { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, false, ItemLocation.Top, MobileStyleText.TextAlignmentEnum.Left);
            DesignerService ds = (DesignerService)mh.ApplicationService;
            Func<TabItem> cb = delegate
            {
                TabItem ti = new TabItem();
                if (!ds.IsReadOnly && allowMulti)
                    ti.ContextCommand = DelegateCommand.CreateWeak(arg =>
                    {
                        // The "+" tab has no T data context until an item is created for it, so
                        // its menu does nothing.
                        if (!(ti.DataContext is T)) return;
                        Layouts.StackLayout s = new Layouts.StackLayout { BackgroundColor = Color.White, Margin = 5, Orientation = StackOrientation.Vertical };
                        var f = Views.RootFrame.Current.CreateFlyout(true);
                        if (allowMove)
                        {
                            int ix = tcObjects.Items.IndexOf(ti);
                            if (ix > 0)
                            {
                                s.Children.Add(new Views.MobileButton { SystemImage = SystemImage.MoveLeft, Text = mh.Translator["!Menu.MoveLeft"], Command = DelegateCommand.CreateWeak(_ => { f.Close(true); tabItems.MoveByOffset((T)ti.DataContext, -1); actionSave(); tcObjects.Items.MoveByOffset(ti, -1); }) });
                            }
                            // Move right is offered only when the next tab also holds an item, so
                            // an item can never move past the "+" tab.
                            if (ix + 1 < tcObjects.Items.Count)
                            {
                                if (tcObjects.Items[ix + 1].DataContext is T)
                                {
                                    s.Children.Add(new Views.MobileButton { SystemImage = SystemImage.MoveRight, Text = mh.Translator["!Menu.MoveRight"], Command = DelegateCommand.CreateWeak(_ => { f.Close(true); tabItems.MoveByOffset((T)ti.DataContext, 1); actionSave(); tcObjects.Items.MoveByOffset(ti, 1); }) });
                                }
                            }
                        }
                        // Removal happens only after the user confirms; cancelling leaves the list
                        // and the tabs untouched.
                        s.Children.Add(new Views.MobileButton { SystemImage = SystemImage.Delete, Text = mh.Translator["!Menu.Delete"], Command = DelegateCommand.CreateWeak(async (_) => { f.Close(true); if (await mh.Task.ConfirmAsync(mh.Translator["!Confirm.Delete"], mh.Translator["!Menu.Delete"], null)) { tabItems.Remove((T)ti.DataContext); actionSave(); tcObjects.Items.Remove(ti); } }) });
                        f.Show(s);

                    });
                return ti;
            };
            // Sets header and data context and defers content creation until the tab needs it.
            void setHeader(TabItem ti, T ro, Func<T, string> fTabHeader)
            {
                ti.Header = fTabHeader(ro);
                ti.DataContext = ro;
                Func<View> cb2 = delegate
                {
                    return funcTabContent(ro);
                };
                ti.Content = cb2;
            }

            // The "+" tab's content is the creation view; its callback turns this same tab into
            // the new item's tab and calls createAddTab again. With allowMulti false, at least one
            // tab then exists, so no further "+" tab appears.
            void createAddTab()
            {
                if (allowMulti || tcObjects.Items.Count == 0)
                {
                    TabItem ti = cb();
                    ti.Header = "+";
                    tcObjects.Items.Add(ti);
                    ti.Content = delegate
                    {
                        return funcCreateTabContent(ro =>
                        {
                            setHeader(ti, ro, funcTabHeader);
                            createAddTab();
                        });
                    };
                }
            }

            // Initial tabs are added inside a batch update; the "+" tab is added after the batch
            // ends.
            tcObjects.BeginBatchItemsUpdate();
            foreach (T ro in tabItems)
            {
                TabItem ti = cb();
                setHeader(ti, ro, funcTabHeader);
                tcObjects.Items.Add(ti);
            }
            tcObjects.EndBatchItemsUpdate();
            // Always allow to add new entry by default
            if (!ds.IsReadOnly)
                createAddTab();
            return tcObjects;
        }

        /// <summary>
        /// Weak references let registered views be collected; dead entries are pruned on
        /// registration.
        /// </summary>
        static List<WeakReference<View>> _updateSources = new List<WeakReference<View>>();
        /// <summary>
        /// Live targets are copied under the lock, so the refresh runs on the dispatcher without
        /// holding it. Only HtmlBox views are refreshed, and the task completes 50 ms after the
        /// refresh.
        /// </summary>
        public static async Task UpdateSourceAsync()
        {
            // Copy list of sources first
            List<View> la = new List<View>();
            lock (_updateSources)
            {
                for (int i = 0; i < _updateSources.Count; i++)
                {
                    if (_updateSources[i].TryGetTarget(out View ss))
                        la.Add(ss);
                }
            }
            await SmartDispatcher.RunAsync(async () =>
            {
                foreach (var s in la)
                {
                    if (s is HtmlBox hb)
                        await hb.UpdateSourceAsync();
                }
            }).ConfigureAwait(false);
            await Task.Delay(50).ConfigureAwait(false);
        }
        /// <summary>
        /// Scans backwards so RemoveAt does not shift entries not yet visited, dropping collected
        /// views on the way. A view that is already registered is not added again.
        /// </summary>
        public static void RegisterUpdateSource(View v)
        {
            lock (_updateSources)
            {
                bool wr = true;
                for (int i = _updateSources.Count - 1; i >= 0; i--)
                {
                    if (!_updateSources[i].TryGetTarget(out View s))
                    {
                        _updateSources.RemoveAt(i);
                    }
                    else if (s == v) wr = false;
                }
                if (wr)
                    _updateSources.Add(new WeakReference<View>(v));
            }
        }

        /// <summary>
        /// Shared converter used by the binding helpers when the caller passes none.
        /// </summary>
        static PropertyConverter pcGlobal = new PropertyConverter();
        /// <summary>
        /// A null layout or the Default value both resolve to Stretch.
        /// </summary>
        public static MobileStyleLayout.HorizontalAlignmentEnum GetViewHorizontalAlignment(Model.MobileStyleLayout layout)
        {
            var h = layout?.HorizontalAlignment ?? MobileStyleLayout.HorizontalAlignmentEnum.Default;
            if (h == MobileStyleLayout.HorizontalAlignmentEnum.Default)
                h = MobileStyleLayout.HorizontalAlignmentEnum.Stretch;
            return h;
        }
        /// <summary>
        /// A null layout or the Default value both resolve to Top.
        /// </summary>
        public static MobileStyleLayout.VerticalAlignmentEnum GetViewVerticalAlignment(Model.MobileStyleLayout layout)
        {
            var v = layout?.VerticalAlignment ?? MobileStyleLayout.VerticalAlignmentEnum.Default;
            if (v == MobileStyleLayout.VerticalAlignmentEnum.Default)
                v = MobileStyleLayout.VerticalAlignmentEnum.Top;
            return v;
        }

        /// <summary>
        /// Visibility is set from the current busy state right away, then updated on the dispatcher
        /// at each change. The caller must dispose the returned subscription to stop the updates.
        /// </summary>
        public static IDisposable SubscribeHiddenWhenBusy(ApplicationService service, VisualElement el)
        {
            var d = service.MobileHost.Progress.WhenIsBusyChanged.Subscribe(isBusy=> SmartDispatcher.BeginInvoke(() =>
            {
                el.IsVisible = !isBusy;
            }));
            el.IsVisible = !service.MobileHost.Progress.IsBusy;
            return d;
        }

        /// <summary>
        /// Only in dark mode on iOS or macOS does an Entry, Editor or Xamarin Picker get a black
        /// background; in any other case the view is not touched, so nothing resets it on return to
        /// light mode.
        /// </summary>
        public static void ConfigureTheme(View view)
        {
            if (CurrentColorMode == ThemeColorMode.Dark)
            {
                if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "macOS")
                {
                    if (view is Entry || view is Editor || view is Xamarin.Forms.Picker)
                        view.BackgroundColor = Color.Black;
                }
            }
        }
    }

    internal class ViewBuilderCache
    {
        public GridLayoutHint GridLayoutHint { get; set; }
        public HeaderLocation HeaderViewHint_Location { get; set; }
        public DataItemListViewHint DataItemListViewHint { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so any reference-typed hint is shared between
        /// original and clone.
        /// </summary>
        internal ViewBuilderCache Clone() => MemberwiseClone() as ViewBuilderCache;
    }
}
