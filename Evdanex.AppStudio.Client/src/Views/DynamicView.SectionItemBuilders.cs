using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Designer;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.View;
using Evdanex.AppStudio.Runtime.Weak;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Builders;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView
        : ContentView, IBackgroundView, IView
    {
        public partial class Section : SmartContentView, IViewSection
        {
            /// <summary>
            /// Grid positions and spans are set only when they differ from the defaults, 0 and 1.
            /// With placeForRuler set, both indexes move by one to leave the first row and column
            /// free; for example, column 0 becomes 1.
            /// </summary>
            private static void SetupGridItem(View item, GridLayoutHint glh, bool placeForRuler = false)
            {
                var c = glh.Column;
                if (placeForRuler) c++;
                if (c > 0)
                    item.SetColumn(c);

                if (glh.ColumnSpan > 1)
                    item.SetColumnSpan(glh.ColumnSpan);

                var r = glh.Row;
                if (placeForRuler) r++;
                if (r > 0)
                    item.SetRow(r);

                if (glh.RowSpan > 1)
                    item.SetRowSpan(glh.RowSpan);
            }

#if REPEATED_MEMBER // BuildViewItemAsync is built from DynamicView.SectionView.cs
            /// <summary>
            /// Internal items are built directly. Other items are first resolved through
            /// AsReference, and a referenced view becomes a nested DynamicView that gets a cloned
            /// copy of the layout settings.
            /// </summary>
            internal async Task<View> BuildViewItemAsync(ViewItem vi, LayoutSettings ls,
                Designer.ViewModels.ViewItemDesignViewModel.ViewItemLocation loc = null, bool allowNull = false)
            {
                var mh = _di.MobileHost;

                using (SuppressNotifyVisibility())
                {
                    View item;

                    if (vi.IsInternal)
                    {
                        item = await BuildViewItemInternalAsync(vi, ls?.ViewSettings ?? _viewSettings, allowNull).ConfigureAwait(false);
                        // Null is passed on only when allowNull is set. Otherwise a null item from
                        // the internal builder is returned as it is.
                        if (item is null && allowNull) return null;
                    }
                    else
                    {
                        var rvi = vi.AsReference(mh);

                        if (rvi is ViewItemView viv)
                        {
                            item = await DynamicView.BuildViewAsync(_viewType, viv,
                                ls?.Clone(false) ?? _viewSettings.LayoutSettings, this, loc).ConfigureAwait(false);
                        }
                        else
                        {
                            item = await BuildViewItemInternalAsync(rvi, ls?.ViewSettings ?? _viewSettings, allowNull).ConfigureAwait(false);
                            if (item is null && allowNull) return null;
                        }
                    }

                    return item;
                }
            }
#endif

            private DesignerItem CreateDesignerItem(ViewItem vi)
            {
                var mh = _di.MobileHost.ApplicationService.MobileHost;

                return new DesignerItem
                {
                    Header = mh.Translator[vi.GetTidHeader()],
                    ViewItem = vi
                };
            }

            private ItemHeaderAlignManager ItemHeaderAlign => LazyInitializer.EnsureInitialized(ref _itemHeaderAlign);

            internal async Task<View> BuildViewItemInternalAsync(ViewItem vi, ViewSettings vs, bool allowNull)
            {
                var mh = _di.MobileHost;

#if OTHER_VERSION // Dispatcher.SuppressOfflineChecking: the offline checking of another version; this version checks nothing while building
                using (Dispatcher.SuppressOfflineChecking())
#endif
                using (SuppressNotifyVisibility())
                {
                    try
                    {
                        View view;
                        bool isHeaderVisible = _viewType != MobileObjectViewType.Header &&
                                               vi.IsHeaderVisible && vi.IsHeaderSupported;

                        switch (vi.Type)
                        {
                            case MobileObjectViewItemType.Data:
                            case MobileObjectViewItemType.NavigationPath:
                                // Data items and navigation paths are built by the section's item
                                // builder (a DataBox with its own header; the path's tile, button or list).
                                return await BuildSectionItemAsync(vi, vs, allowNull);
                            case MobileObjectViewItemType.Button:
                                {
                                    view = BuildButton((ViewItemButton)vi, _di, vs);
                                }
                                break;
                            case MobileObjectViewItemType.Navigation:
                                {
                                    view = await BuildNavigationAsync((ViewItemNavigation)vi, vs).ConfigureAwait(false);
                                    if (view is null) return null;
                                    // Navigation items never get the generic header, even when the
                                    // view item asks for one.
                                    isHeaderVisible = false;
                                }
                                break;
                            case MobileObjectViewItemType.Text:
                                {
                                    view = BuildText((ViewItemText)vi, vs);
                                }
                                break;
                            case MobileObjectViewItemType.Image:
                                {
                                    view = BuildImage((ViewItemImage)vi, vs);
                                }
                                break;
                            case MobileObjectViewItemType.PartialView:
                                {
                                    // A designer's partial view is the designer's panel of the record (DynamicView.SectionItem.cs).
                                    view = ((ViewItemPartialView)vi).IsDesigner ? await BuildSectionItemAsync(vi, vs, allowNull) : BuildPartialView((ViewItemPartialView)vi, _di, vs);
                                }
                                break;
                            case MobileObjectViewItemType.File:
                                {
                                    view = BuildFile((ViewItemFile)vi, _di, vs);
                                    // File items always get a header, whatever the view item's
                                    // header flags and whatever the view type, including Header
                                    // views.
                                    isHeaderVisible = true;
                                }
                                break;
                            default:
                                // With allowNull set, an unknown item type gives null instead of
                                // an exception.
                                if (allowNull) return null;
                                throw mh.CreateException(LED.Base.View_WrongViewItemType);
                        }

                        if (isHeaderVisible)
                        {
                            var topViewItem = _di.GetPropertyViewItem(vi.Name);
                            if (topViewItem is { })
                            {
                                // A matching property view item that is disabled suppresses the
                                // whole item, so the caller receives null even when allowNull is
                                // false.
                                if (!topViewItem.IsEnabled) return null;
                            }

                            if (ItemHeaderAlign.Must(vi))
                            {
                                view = new ItemHeaderAlignPort(mh, _di, vs.Layout, ItemHeaderAlign, view);
                            }
                            view = HeaderedView.Create(view, mh.Translator[vi.tidHeader], vi.GetViewBuilderCache(vs).HeaderViewHint_Location,
                                vs.Layout,
                                vi.Name,
                                new StyleContext { DataItem = _di, Style = vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header") });

#if OTHER_VERSION // view.Set(MobileObjectViewItemChoice...): another version's view attachments; this version builds the designer item in BuildViewItemAsync (DynamicView.SectionView.cs)
                            if (mh.IsDesigned)
                            {
                                view.Set(MobileObjectViewItemChoice.CustomDesignerItem, CreateDesignerItem(vi));
                            }
#endif

                            if (topViewItem is { })
                            {
                                if (topViewItem.IsReadOnly)
                                {
                                    // The handler is attached to the data item and then called
                                    // once right away, so the read-only state applies at build
                                    // time and not only on the first change.
                                    _di.PropertyChanged += (s, e) => IsReadOnlyPropertyChanged(s, e.PropertyName);
                                    IsReadOnlyPropertyChanged(_di, topViewItem.Name);
                                }
                            }

                            // A local handler keeps topViewItem and view in its closure. It reacts
                            // only to the property named by topViewItem, and on Android it waits
                            // 100 ms before changing IsEnabled.
                            async void IsReadOnlyPropertyChanged(object sender, string pn)
                            {
                                if (pn != topViewItem.Name) return;
                                if (mh.Platform == MobilePlatform.Android)
                                {
                                    await Task.Delay(100);
                                }

                                view.IsEnabled = !topViewItem.IsReadOnly;
                            }
                        }

                        return view;
                    }
                    catch (ObjectDisposedException)
                    {
                        Debug.WriteLine("Context was disposed!");
                        if (allowNull) return null;
                    }
                    catch (Exception exc)
                    {
                        Debug.WriteLine(exc.Message);
                        if (allowNull) return null;
                        // Any other failure is shown in place of the item as a label holding the
                        // exception message, unless allowNull asks for null.
                        return new Label { Text = exc.Message };
                    }

                    return null;
                }
            }

            internal static View BuildButton(ViewItemButton vib, DataItem di, ViewSettings vs, IViewItem vi = null)
            {
                var v = BuildViewFromViewItem(vib, vs, di, vi: vi);

                if (string.IsNullOrEmpty(vib.MenuName) && vib.ImageName is null)
                {
                    v.IsImageVisible = false;
                }

                v.ApplyStyle(vib.Style.WithDesigner(vs.ViewDesigner), di);

                return v;
            }

            private async Task<View> BuildNavigationAsync(ViewItemNavigation vin, ViewSettings vs)
            {
                var mh = _di.MobileHost;
                var service = mh.ApplicationService;

                Func<Task<Dictionary<string, string>>> getParsedParametersAsync;

                // In the designer, parameters always resolve to null and no read permission is
                // checked. At run time, a missing read permission for the target object hides the
                // navigation item by returning null.
                if (_viewSettings.IsDesigner)
                {
                    getParsedParametersAsync = () => Task.FromResult(default(Dictionary<string, string>));
                }
                else
                {
                    var dit = service.Application.GetObject(vin.ObjectName);

                    if (!await service.AllowReadDataItemAsync(dit)) return null;

                    getParsedParametersAsync = () => MobileParametersSettings.ParseParametersAsync(mh, vin, null);
                }

                View view = null;

                // Tile styles are tried first. When no tile is produced, the item falls back to a
                // plain button that navigates to the object's list.
                if (MobileObjectView.IsTileStyle(vin.StyleName))
                {
                    var vi = vin;

                    var qs = QueryString.Create()
                        .SetValue("Name", vin.ObjectName);

                    var parameters = await getParsedParametersAsync();

                    view = await BuildTileAsync(vi,
                        "NavigateTo", qs.SetDictionary("Parameters", parameters).ToString(), async nItem =>
                        {
                            await vin.FillTileAsync(nItem);
                        }, vs);
                }

                if (view is null)
                {
                    var title = mh.Translator[vin.GetActualTidDisplayName(mh)];
                    view = new MobileButton
                    {
                        Image = service.Application.GetImage(vin.GetActualImageName(mh)),
                        Text = title,
                        Command = DelegateCommand.CreateWeak(async _ =>
                        {
                            var parameters = await getParsedParametersAsync();
                            _ = mh.Task.NavigateToList(vin.ObjectName, parameters: parameters);
                        })
                    };
                }

                view.ApplyStyle(vin.Style.WithDesigner(vs.ViewDesigner), _di);

                return view;
            }

            private async Task<View> BuildTileAsync(ViewItem vi,
                string commandName, string commandParameter, Func<DataItem, Task> fillTileItem, ViewSettings vs)
            {
                var mh = _di.MobileHost;

                View result = null;

                if (MobileObjectView.IsTileStyle(vi.StyleName))
                {
                    var tileName = MobileObjectView.GetViewNameFromTileStyle(vi.StyleName);

                    // The tile's data item comes from the navigator object and is created and
                    // filled on a background thread. Calculations are suspended before
                    // fillTileItem runs.
                    var diTile = await SmartDispatcher.RunBackgroundAsync(async () =>
                    {
                        var diTmp = await mh.Application.GetObject(
                                MobileSystemObjectName.Navigator).CreateDataItemAsync(false, mh)
                            .ConfigureAwait(false);

                        diTmp.SuspendCalculations();

                        await fillTileItem(diTmp).ConfigureAwait(false);

                        return diTmp;
                    });

                    // The view settings are cloned before IsPreview is changed, so the caller's
                    // settings are not modified.
                    vs = vs.Clone(false);

                    if (vs.IsDesigner)
                    {
                        vs.IsPreview = true;
                    }

                    var inTileDynamicView = new DynamicView
                    {
                        ViewType = MobileObjectViewType.Tile,
                        ViewName = tileName,
                        ViewSettings = vs,
                        DataItem = diTile
                    };

                    result = new ActionBox
                    {
                        Content = inTileDynamicView,
                        Command = new WeakCommandWrapper(_di.Command[commandName]),
                        CommandParameter = commandParameter
                    };
                }

                return result;
            }

            private View BuildText(ViewItemText vit, ViewSettings vs)
            {
                var mh = _di.MobileHost;

                var lb = new Label
                {
                    Text = mh.Translator[vit.tidHeader] ?? "",
                    IsTextSelectionEnabled = vit.IsHeaderTextSelectionEnabled
                };
                // nameOfStyle stays null unless the style has no BasedOn. In that case a default
                // base for this view type is used.
                string nameOfStyle = default;
                if (string.IsNullOrEmpty(vit.Style.BasedOn))
                {
                    nameOfStyle = MobileStyle.GetDefaultBasedOn(_viewType, vit);
                }

                var mobileStyle = vit.Style.WithDesigner(vs.ViewDesigner, mh, nameOfStyle);

                var toolTip = vit.GetToolTip(_di);
                View result;

                if (vit.TapAction is { })
                {
                    result = new ActionBox(vs.Layout)
                    {
                        Content = lb,
                        ToolTip = toolTip,
                        IsBordered = true,
                        Margin = 1,
                        Command = DelegateCommand.CreateWeak(_ => _di.ExecuteWorkflowAsync(vit.TapAction), mh: mh)
                    };
                }
                else
                {
                    result = new SmartContentView
                    {
                        Content = lb,
                        ToolTip = toolTip
                    };
                }

                lb.ApplyStyle(mobileStyle, _di, result);

                return result;
            }

            private View BuildImage(ViewItemImage vii, ViewSettings vs)
            {
                var image = new Image();
                if (!double.IsNaN(vii.Width)) image.WidthRequest = vii.Width;
                if (!double.IsNaN(vii.Height)) image.HeightRequest = vii.Height;

                // The image lookup runs on a detached task, and Source is assigned back on the UI
                // thread. The image can therefore appear after the view is returned. Without an
                // ImageName, Source is set to null.
                SmartDispatcher.RunDetachedTask(() =>
                {
                    MobileImage mi = null;
                    if (vii.ImageName is { })
                    {
                        mi = _di.MobileHost.Application.GetImage(vii.ImageName);
                    }

                    SmartDispatcher.BeginInvoke(() =>
                    {
                        image.Source = mi;
                    });
                });

                var toolTip = vii.GetToolTip(_di);
                View result;

                // In the designer, an image with a tap action is wrapped like a plain image and
                // runs no workflow.
                if (vii.TapAction is { } && !vs.IsDesigner)
                {
                    result = new ActionBox
                    {
                        Content = image,
                        ToolTip = toolTip,
                        Command = DelegateCommand.CreateWeak(_ =>
                            _di.ExecuteWorkflowAsync(vii.TapAction, viewItem: new VirtualViewItem
                            {
                                Section = this
                            }), mh: _di.MobileHost)
                    };
                }
                else
                {
                    result = new SmartContentView
                    {
                        Content = image,
                        ToolTip = toolTip
                    };
                }

                result.ApplyStyle(vii.Style.WithDesigner(vs.ViewDesigner), _di);

                return result;
            }

            public static View BuildPartialView(ViewItemPartialView vi, DataItem di, ViewSettings vs,
                bool isHeaderVisible = false, MobileObjectViewType? viewType = null,
                IViewSection viewSection = null)
            {
                var mh = di.MobileHost;

                var parentViewSettings = vs.Clone(false);
                // The settings are cloned before AssertPartialView and the preview flag are
                // applied, so the caller's settings stay unchanged.
                parentViewSettings.AssertPartialView(vi, di);

                if (parentViewSettings.IsDesigner)
                {
                    parentViewSettings.IsPreview = true;
                }

                var virtualViewItem = new VirtualViewItem
                {
                    Section = viewSection
                };

                var view = new DynamicView
                {
                    ViewType = viewType ?? vi.ViewType,
                    ViewName = vi.ViewName,
                    ViewSettings = parentViewSettings,
                    DataItem = di,
                    IsMainView = vi.IsMainView,
                    ParentViewItem = virtualViewItem
                };

                View result = view;

                if (vi.TapAction is { })
                {
                    result = new ActionBox
                    {
                        Content = view,
                        IsBordered = true,
                        Margin = 1,
                        Command = DelegateCommand.CreateWeak(_ => di.ExecuteWorkflowAsync(vi.TapAction,
                            viewItem: virtualViewItem), mh: mh)
                    };
                }

                if (isHeaderVisible)
                {
                    result = HeaderedView.Create(result, mh.Translator[vi.tidHeader], vi.GetViewBuilderCache(vs).HeaderViewHint_Location,
                        styleName: "Header",
                        styleContext: new StyleContext
                        {
                            DataItem = di,
                            Style = vi.HeaderStyle.WithDesigner(vs?.ViewDesigner, mh, "Header")
                        });
                }

                // A bare partial view with neither tap action nor header is put in a SmartGrid, so
                // the style is always applied to a wrapper and never to the DynamicView itself.
                if (result == view)
                {
                    result = SmartGrid.Create(content: result);
                }

                result.ApplyStyle(vi.Style.WithDesigner(vs.ViewDesigner), di);

                return result;
            }

            internal static View BuildFile(ViewItemFile vi, DataItem di, ViewSettings vs)
            {
                var fileBinding = di.GetFileBinding(vi.BindingName);

                // A missing file binding does not throw. A red error label is shown in place of
                // the file field.
                if (fileBinding is null)
                {
                    return new Label { Text = $"File binding '{vi.BindingName}' not defined.", TextColor = Color.Red };
                }

                var mh = di.MobileHost;
                var isActionAllowed = true;

                if (vi.TapAction is { })
                {
                    vs = vs.Clone(false);
                }

                #region View with progressbar 
                var main = new SmartGrid();
                // Row 0 holds the name or partial view and stretches. Row 1 holds the progress bar
                // and status text across both columns. Column 1 holds the state icons when they
                // are visible.
                vs.AddRowDefinitionStar(main);
                main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Layouts.StackLayout gIcons = null;
                if (vi.IsStateVisible)
                {
                    gIcons = new Layouts.StackLayout { Margin = new Thickness(0, 4, 0, 0), Orientation = StackOrientation.Vertical, Spacing = 0 };
                    gIcons.SetColumn(1);
                    main.Children.Add(gIcons);
                }

                Label tbName = null;
                if (vi.PartialView is { } pvi)
                {
                    var vs2 = vs.Clone(false);

                    View pv = BuildPartialView(pvi, di, vs2);
                    main.Children.Add(pv);

                    // The partial view and the transparent grid share cell 0,0, with the grid on
                    // top.
                    SmartGrid stickySpace = new SmartGrid { BackgroundColor = Color.Transparent };
                    main.Children.Add(stickySpace);
                }
                else
                {
                    Label lb = new Label();
                    if (vi.tidDisplayName is { })
                    {
                        lb.Text = mh.Translator[vi.tidDisplayName];
                    }
                    else if (vs.IsDesigner)
                    {
                        lb.Text = @"\\...\...";
                    }
                    else
                    {
                        // tbName is kept only when there is no display name and the view is not
                        // the designer.
                        tbName = lb;
                    }
                    main.Children.Add(lb);
                }

                var pb = new ProgressBar
                {
                    BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
                    HeightRequest = 20,
                    ProgressColor = ViewBuilder.EvdanexColor,
                    IsVisible = false
                };

                pb.SetColumnSpan(2);
                pb.SetRow(1);
                main.Children.Add(pb);

                var pbStatus = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    IsVisible = false
                };

                pbStatus.SetColumnSpan(2);
                pbStatus.SetRow(1);
                main.Children.Add(pbStatus);
                #endregion

                Action<DataItemFile> setStatus = dataItemFile =>
                {
                    if (dataItemFile.IsInProgress)
                    {
                        var v = dataItemFile.InternalProgress;
                        // A progress of exactly 100 while still in progress counts as the
                        // analyzing phase. The bar is hidden and a translated status text is shown
                        // instead. Below 100, the bar appears only for uploads and maps 0..100
                        // onto 0.0..1.0; for example, 45 becomes 0.45.
                        if (v == 100)
                        {
                            pbStatus.IsVisible = true;
                            pb.IsVisible = false;
                            pbStatus.Text = mh.Translator[LED.Base.View_Analyzing];
                        }
                        else
                        {
                            pbStatus.IsVisible = false;
                            pb.IsVisible = dataItemFile.IsUpload;
                            pb.Progress = v / 100.0;
                        }
                    }
                    else
                    {
                        pbStatus.IsVisible = false;
                        pb.IsVisible = false;
                    }
                };

                View view = main;

                if (isActionAllowed)
                {
                    var actionBox = new ActionBox
                    {
                        Content = main,
                        IsBordered = true,
                        Margin = 1
                    };

                    vi.Style.Prepare(mh).StaticStyle.ApplyBorderOn(actionBox, mh);

                    // In the designer the action box gets no command. At run time, a tap action
                    // runs its workflow; without one, the tap opens the file binding's context
                    // menu.
                    if (!vs.IsDesigner)
                    {
                        actionBox.Command = vi.TapAction is { } ?
                            DelegateCommand.CreateWeak(_ => mh.ExecuteWorkflowAsync(vi.TapAction), mh: mh) :
                            DelegateCommand.CreateWeak(_ =>
                            {
                                // On Android the context menu is opened through the async variant,
                                // posted to the main thread. On other platforms the synchronous
                                // call is made directly.
                                if (mh.Platform == MobilePlatform.Android)
                                {
                                    global::Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await mh.Task.ShowContextMenuAsync(fileBinding.GetPopupActions(di));
                                    });
                                    return;
                                }
                                mh.Task.ShowContextMenu(fileBinding.GetPopupActions(di));
                            }, mh: mh);
                    }

                    view = actionBox;
                }

                View viewAdd = default;
                var wasAddBuilt = false;

                var result = new SmartGrid();

                // In designer mode, no file state tracking is set up and the view is used as it
                // is.
#if OTHER_VERSION // the tracking below uses another version's per-record file binding (FileBinding.State/ReadReference/NotifyInDataItem/IsStateVisible) and media bar (ViewDesign, ViewMetadataInfo, MobileObjectView.Create); this version shows the view as it is
                if (mh.IsDesigned)
                {
#endif
                    result.Content = view;
#if OTHER_VERSION
                }
                else
                {
                    var weakMainView = new WeakReference<SmartGrid>(result);

                    // The initial file operation state is shown before the subscription starts.
                    SetStatusFileOperation(fileBinding.Id);

                    // Without NotifyInDataItem set, changes to the file binding do not reach
                    // di.WhenFileBindingChanged, and the subscription below would never fire.
                    fileBinding.NotifyInDataItem = true; // see: DataItem.PropertyChanged
                    di.WhenFileBindingChanged
                        .Subscribe(fileBindingId =>
                        {
                            // The subscription holds the grid only through a weak reference, so
                            // the data item's event stream does not keep a discarded screen alive.
                            // When the grid has been collected, the notification is ignored.
                            if (!weakMainView.TryGetTarget(out var smartGrid))
                            {
                                return;
                            }

                            // WhenFileBindingChanged fires for every file binding of the data
                            // item. Only notifications with this binding's Id are acted on.
                            if (fileBindingId != fileBinding.Id)
                            {
                                return;
                            }

                            SmartDispatcher.EnsureInvokeInMainThread(() =>
                            {
                                // Every notification updates the progress bar and status text.
                                setStatus(fileBinding.ReadReference());
                                // The wasAddBuilt flag makes the media bar get built only on the
                                // first notification for this binding. Later notifications only
                                // update the status, so the extra view is never added twice.
                                if (!wasAddBuilt)
                                {
                                    wasAddBuilt = true;
                                    // Once the media bar is attached, isActionAllowed is cleared.
                                    // The action box was already created before this, so only code
                                    // that reads the flag later sees the change.
                                    isActionAllowed = false;

                                    if (fileBinding.IsStateVisible)
                                    {
                                        // fake-lock to aviod flickering
                                        fileBinding.IsStateVisible = false; // buldings may don't cause changed guid

                                        var viewSettings = vs.Clone(true);
                                        viewSettings.IsInline = true;
                                        viewSettings.ViewDesigner = new ViewDesign { DesignMode = true };

                                        var isRoActionAllowed = di.IsReadOnly;
                                        // Read/write actions count only when the data item is
                                        // writable and at least one enabled action fits the file's
                                        // current state: add for New, replace or remove for
                                        // Existed, delete for ToDelete. The open action counts in
                                        // every state.
                                        var isRwActionAllowed = !isRoActionAllowed &&
                                            (fileBinding.IsAddXUploadEnabled && fileBinding.State == FileState.New ||
                                             fileBinding.IsReplaceXUploadEnabled && fileBinding.State == FileState.Existed ||
                                             fileBinding.IsRemoveXDeleteEnabled && fileBinding.State == FileState.Existed ||
                                             fileBinding.IsDeleteXDeleteEnabled && fileBinding.State == FileState.ToDelete ||
                                             fileBinding.IsOpenActionEnabled);

                                        var viewSettingsA = viewSettings.Clone(false);
                                        {
                                            // The desired height is stored as iconWidth and the
                                            // desired width as iconHeight. Each is then padded by
                                            // 8 for the media bar cell; for example, a desired
                                            // height of 32 gives a column width of 40.
                                            var iconWidth = main.GetDesiredHeightRequest(viewSettings.Layout);
                                            var iconHeight = main.GetDesiredWidthRequest(viewSettings.Layout);
                                            viewSettingsA.Layout = new LayoutSettings
                                            {
                                                ColumnDefinition = new ColumnDefinition
                                                {
                                                    Width = new GridLength(iconWidth + 8)
                                                },
                                                RowDefinition = new RowDefinition
                                                {
                                                    Height = iconHeight + 8
                                                },
                                                ColumnSpace = viewSettings.Layout.ColumnSpace,
                                                RowSpace = viewSettings.Layout.RowSpace,
                                                ColumnCount = 2
                                            };
                                            viewSettingsA.Computation = MobileObjectViewTypeLayoutComputation.RowByRow;
                                        }

                                        var newView = MobileObjectView.Create(MobileObjectViewType.MediaBar,
                                            new ViewMetadataInfo
                                            {
                                                Item = fileBinding
                                            }, viewSettingsA);
                                        SmartGrid.SetIsStrongLayout(newView, false);
                                        newView.ApplyStyle(new MobileStyle(fileBinding.Style)
                                        {
                                            Background = Brush.White.ToString(),
                                            BackgroundActive = Brush.White.ToString()
                                        }.PrepareHard(mh), di);

                                        viewAdd = new DynamicView
                                        {
                                            Content = newView
                                        };

                                        // The grid's single Content is moved into Children, so it
                                        // can sit next to the spacer and the media bar in the same
                                        // grid. Setting Content to null first releases the view
                                        // before it is added again.
                                        var mwf = smartGrid.Content;
                                        smartGrid.Content = null;
                                        smartGrid.Children.Add(mwf);
                                        smartGrid.Children.Add(new BoxView { BackgroundColor = Color.Transparent });
                                        smartGrid.Children.Add(viewAdd);

                                        if (!isRoActionAllowed)
                                        {
                                            var box = new SmartContentView
                                            {
                                                Content = newView
                                            };
                                            var vactionBox = new ActionBox
                                            {
                                                Content = box
                                            };
                                            box.ApplyStyle(newView.Style, di);
                                            if (isRwActionAllowed)
                                            {
                                                // When read/write actions are available, the wrapper
                                                // box takes no touches, so taps reach the media
                                                // bar's own controls.
                                                box.InputTransparent = true;
                                            }
                                            else
                                            {
                                                // When no action fits, an empty command is set on
                                                // the outer box, so taps on the media bar do
                                                // nothing.
                                                vactionBox.Command = DelegateCommand.CreateWeak(_ => { });
                                            }
                                        }

                                        fileBinding.IsStateVisible = true; // unlock
                                    }
                                }
                            });
                        })
                        .Stick(result, false);
                }
#endif

                return result;
            }
        }
    }
}
