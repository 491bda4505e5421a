using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Evdanex.AppStudio;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Client.ViewModels;
using Evdanex.AppStudio.Client.Views.Internal;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Style = Evdanex.AppStudio.Client.Resources.Style;
using Evdanex.AppStudio.Threading;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Runtime.View;

namespace Evdanex.AppStudio.Client.Views
{
    public partial class DynamicView
    {
        public partial class Section : SmartContentView, IViewSection
        {
#if OTHER_VERSION // the style class names only BuildSectionAsync (another version) uses
            // The style class names: inside the view, the inherited Style property would hide the
            // file's alias of the same name.
            private new abstract class Style : Evdanex.AppStudio.Client.Resources.Style { }
#endif
            #region Members

            readonly DataItem _di;
            public ViewSection ViewSection { get; }
            private readonly BehaviorSubject<LayoutSettings> _whenLayoutCalculated = new BehaviorSubject<LayoutSettings>(LayoutSettings.Default);

            readonly ViewSettings _viewSettings;
            readonly MobileObjectViewType _viewType;
            readonly Tab _dvt;
            SmartGrid _gSectionToolbar;
            ItemHeaderAlignManager _itemHeaderAlign;
            #endregion

            #region Properties

            IViewTab IViewSection.Tab => _dvt;

            internal DynamicView DynamicView => _dvt.DynamicView;

            public IObservable<LayoutSettings> WhenLayoutCalculated => _whenLayoutCalculated;

            #endregion

            #region Constructor, Destructor

            /// <summary>
            /// This private constructor builds no view, which is what BuildItemViewAsync needs when
            /// it only wants one item view and no section layout.
            /// </summary>
            Section(DataItem di, MobileObjectViewType viewType, ViewSettings vs)
            {
                VisibilityManager.Register(this);

                _di = di;
                _viewType = viewType;
                _viewSettings = vs;
            }

            public Section(DataItem di, ViewSection viewSection, MobileObjectView mov, ViewSettings vs, Tab dvt) : this(di, mov.ViewType, vs)
            {
                ViewSection = viewSection ?? throw new ArgumentNullException(nameof(viewSection));
                _dvt = dvt;

               
                // Sections that hide when empty fade in over 750 ms so that they do not flash when
                // shown.
                if (ViewSection.IsHiddenWhenEmpty)
                {
                   this.FadeInSafe(750);
                }

                BuildView();
            }

            #endregion

            public static async Task<View> BuildItemViewAsync(DataItem di, ViewItem vi, MobileObjectViewType viewType = default, ViewSettings vs = null)
            {
                // The settings are cloned so that building a single item cannot change the
                // caller's ViewSettings.
                vs = vs?.Clone(false) ?? new ViewSettings();

                var s = new Section(di, viewType, vs);
                return await s.BuildViewItemInternalAsync(vi, vs, false);
            }

            /// <summary>
            /// An async void method would crash the app on an unhandled error, so failures are
            /// logged and the layout observable still gets default settings so that waiting code
            /// keeps going.
            /// </summary>
            async void BuildView()
            {
                try
                {
                    Content = await BuildSectionViewAsync();
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "Failed to build section");

                    _whenLayoutCalculated.OnNext(LayoutSettings.Default);
                }
            }

#if OTHER_VERSION // another version's section frame: ViewSection.EditCommand/HasHead/Actions*, SmartScroll, MobileLabel, GridView; this version builds with BuildSectionViewAsync
            async Task<View> BuildSectionAsync()
            {
                //
                // The head of the section
                //

                var viewSectionTitle = ViewSection.GetTitle();
                View head = null;

                string title = null;

                // A title that starts with the actions reference names the action block, not a
                // heading, so it is not shown as a title.
                if (viewSectionTitle != null && !viewSectionTitle.StartsWith(ViewSection.ActionsReference))
                {
                    title = viewSectionTitle;
                }

                _itemHeaderAlign = new ItemHeaderAlignManager(_di)
                {
                    SetDefaultPrependCount = 1,
                    DisableModel = ViewSection.DisableHead
                };

                if (ViewSection.HasHead)
                {
                   
                    // A header row is built only if there is a title, an edit command or a head
                    // icon to show; otherwise head stays null and the no-head styles apply.
                    if (!string.IsNullOrEmpty(title) || ViewSection.EditCommand != null || _dvt.ShowHeadIcon)
                    {
                        var tc = new TableCell
                        {
                            RequiresPrimaryButton = Device.RuntimePlatform == Device.iOS && ViewSection.EditCommand != null,
                            AdditionalViewButton = _di.MobileHost.ApplicationService.UserExperience.GetSystemImage(SystemImage.EditObject)
                        };

                        _itemHeaderAlign.AnchorVisible = false;
                        var grid = new SmartGrid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        grid.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        });

                        if (_dvt.ShowHeadIcon)
                        {
                            var iImage = new MobileImage { VerticalOptions = LayoutOptions.Fill };
                            iImage.SetStyle(Style.SectionHeaderImage);
                            grid.Children.Add(iImage);
                            grid.AddRow(new RowDefinition { Height = GridLength.Auto });
                            Grid.SetRow(iImage, grid.RowDefinitions.Count - 1);
                            Grid.SetColumn(iImage, 0);

                            _di.SetNekiBindingWeak(DataItem.MobileObjectProperty, o =>
                            {
                                var mob = ((DataItem)o).MobileObject;
                                // An empty or whitespace image reference clears the icon instead
                                // of loading a blank image.
                                var reference = mob != null ? mob.NekiImageReference : string.Empty;
                                iImage.NekiImage = !string.IsNullOrWhiteSpace(reference) ? new NekiImage(reference, null) : null;
                            }, _sticker);
                        }

                        var lab = new MobileLabel
                        {
                            StyleSuffix = "h",
                            VerticalOptions = LayoutOptions.Center,
                            HideIfEmpty = true,
                          
                            ContentAlignment = InternalLayoutExtensions.HLYMapper[_itemHeaderAlign.AlignHorizontal][_itemHeaderAlign.AlignVertical],
                            LineBreakMode = LineBreakMode.TailTruncation,
                            InputTransparent = true
                        };

                        lab.SetStyle(Style.SectionHeaderLabel);
                        grid.Children.Add(lab);

                        // With no edit button the label spans both columns in a new row; with one,
                        // the label is in column 1 of row 0 and the button sits in column 1 of a
                        // new row.
                        if (ViewSection.EditCommand == null)
                        {
                            _itemHeaderAlign.AnchorVisible = true;
                            grid.AddRow(new RowDefinition { Height = GridLength.Auto });
                            Grid.SetRow(lab, grid.RowDefinitions.Count - 1);
                            Grid.SetColumn(lab, 0);

                            Grid.SetColumnSpan(lab, 2);
                        }
                        else
                        {
                         
                            Grid.SetRow(lab, 0);
                            Grid.SetColumn(lab, 1);

                            var bEdit = new ImageButton
                            {
                                IsPopupMiniMenu = ViewSection.EditCommand.CommandReference == "_EditMenuCommand",
                                VerticalOptions = LayoutOptions.Center,
                                IsVisible = _di.IsPersistent || _di.IsEditSuspended || ViewSection.EditCommand.CommandReference == "_EditMenuCommand"
                            };
                            // A static lambda receives the button through the state argument, so
                            // the weak binding holds no captured reference to it.
                            _di.SetNekiBindingWeak(DataItem.IsPersistentProperty, static (o, t) =>
                            {
                                var bEdit = (t as ImageButton)!;
                                var dataItem = (DataItem)o;
                                bEdit.IsVisible = dataItem.IsPersistent || dataItem.IsEditSuspended || bEdit.IsPopupMiniMenu;
                            }, bEdit, _sticker);
                            bEdit.SetStyle(Style.EditSectionButton);

                            if (ViewSection.EditCommand.CommandReference == "_EditMenuCommand")
                            {
                                {
                                    var vs = new ViewSettings
                                    {
                                        ObjectListViewModel = DynamicView.RibbonSettings.ObjectListViewModel
                                    };

                                    vs.ObjectListViewModel = DynamicView.RibbonSettings.ObjectListViewModel;

                                    // Single throws unless the default view has exactly one
                                    // custom-actions section, and any child other than a button or
                                    // separator throws, so the model must keep to both rules.
                                    foreach (var viewItem in _di.MobileObject._mobileDataModel.MetaModel.DefaultView.Sections.Single(s => s.Reference == ViewSectionReferences.CustomActions).Children)
                                    {
                                        if (viewItem is ViewItemButton viewItemButton)
                                        {
                                            bEdit.MenuActions.Add(BuildViewFromViewItem(viewItemButton, vs, _di, DynamicView.RibbonSettings.ViewNameForEditing, true));
                                        }
                                        else if (viewItem is ViewItemSeparator viewItemSeparator)
                                        {
                                            bEdit.MenuActions.Add(BuildViewFromViewItem(viewItemSeparator, vs, _di, DynamicView.RibbonSettings.ViewNameForEditing, true));
                                        }
                                        else
                                        {
                                            throw new Exception();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                bEdit.Command = ViewSection.EditCommand.CommandReference;
                            }

                            grid.Children.Add(bEdit);
                            grid.AddRow(new RowDefinition { Height = GridLength.Auto });
                            Grid.SetRow(bEdit, grid.RowDefinitions.Count - 1);
                            Grid.SetColumn(bEdit, 1);
                        }
                        head = grid;
                    }
                }

                View content = null;

                // Only Edit views get a field grid; Grid, Tile and any other type fall back to an
                // empty SmartGrid so that content is never null.
                switch (_viewType)
                {
                    case MobileObjectViewType.Edit:
                    {
                        var grid = new GridView(_di, GridSource.ViewSection(ViewSection),
                            new ViewSettings {Mode = ViewMode.Detail})
                        {
                            Name = ViewSection.Reference
                        };
                        grid.StyleClass.Add(Style.GridContent);
                        grid.CreateMobileControls();

                        content = grid;
                        break;
                    }
                    case MobileObjectViewType.Grid:
                        break;
                    case MobileObjectViewType.Tile:
                        break;
                }

                if (content == null)
                {
                    content = new SmartGrid();
                }

                // The content style depends on both the head and the title: a head with no title
                // uses the titles-content style.
                content.StyleClass = head != null
                    ? new List<string> { title == null ? Style.SectionTitlesContent : Style.SectionContent }
                    : new List<string> { Style.SectionNoHeadContent };

                //
                // The actions of the section
                //

                var actions = ViewSection.GetAllViewItems().ToList();

                if (actions.Count > 0)
                {
                    View viewActions;

                    var actionStyle = Style.SectionAction;

                    var model = _di;
                    // With actions disabled, buttons are built with no model and use the disabled
                    // style, so they cannot run against the data item.
                    if (ViewSection.DisableActions)
                    {
                        model = null;
                        actionStyle = Style.SectionActionDisabled;
                    }

                    switch (ViewSection.ActionsOrientation)
                    {
                        case StackOrientation.Vertical:
                            {
                                var grid = new SmartGrid();

                                foreach (var viewItem in actions.OfType<ViewItemCommandBase>())
                                {
                                    var variableCommand = false;
                                    // The callback decides once whether the command's state can
                                    // change. If it can, it marks variableCommand and after that
                                    // re-polls enabled state on every call.
                                    var b = BuildViewFromViewItem(viewItem, _viewSettings, model, current=>
                                    {
                                        if (variableCommand)
                                        {
                                            var a = viewItem.PollOnceCommandState;

                                            // CommandState values are bit positions. Enabled needs
                                            // the UI bit set when an UpdateIsEnabled check exists,
                                            // and the command bit set when a command exists.
                                            current.IsEnabled =
                                                (viewItem.UpdateIsEnabled == null || (a >> CommandState.UserInterface & 1) != 0) &&
                                                (viewItem.Command == null || (a >> CommandState.Command & 1) != 0);
                                        }

                                        var i = viewItem.UpdateIsVisible;

                                        if (viewItem.Command != null)
                                        {
                                            if (!variableCommand)
                                            {
                                                var a = viewItem.PollOnceCommandState;

                                                // These early returns leave IsEnabled and IsVisible
                                                // unchanged. The state is then treated as fixed, and
                                                // variableCommand stays false, so the same check
                                                // runs again on the next call.
                                                if ((a >> CommandState.Command) != 0)
                                                {
                                                    if (a >> CommandState.UserInterface != 0L)
                                                    {
                                                        return;
                                                    }

                                                    if (i == null)
                                                    {
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    if (i != null)
                                                    {
                                                        return;
                                                    }

                                                    if ((a & (1L << CommandState.UserInterface)) != 0L)
                                                    {
                                                        return;
                                                    }
                                                }

                                                variableCommand = true;
                                            }

                                            var a2 = viewItem.PollOnceCommandState;
                                            current.IsEnabled =
                                                (viewItem.UpdateIsEnabled == null || (a2 >> CommandState.UserInterface & 1) != 0) &&
                                                (viewItem.Command == null || (a2 >> CommandState.Command & 1) != 0);

                                            if (i != null)
                                            {
                                                // Visibility is recomputed from the ribbon's list
                                                // view model every time the callback runs.
                                                current.IsVisible = i(this.DynamicView.RibbonSettings.ObjectListViewModel);
                                            }
                                        }
                                        else
                                        {
                                            if (i != null)
                                            {
                                                current.IsVisible = i(this.DynamicView.RibbonSettings.ObjectListViewModel);
                                            }
                                        }
                                    });

                                    b.StyleClass = new[] { actionStyle };

                                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                    // Each action gets a new auto-height row, so vertical actions
                                    // stack in model order.
                                    grid.Children.Add(b, 0, 1, grid.RowDefinitions.Count - 1, grid.RowDefinitions.Count);
                                }

                                viewActions = grid;
                                break;
                            }

                        case StackOrientation.Horizontal:
                            {
                                var grid = new SmartGrid();

                                foreach (var viewItem in actions.OfType<ViewItemCommandBase>())
                                {
                                    var variableCommand = false;
                                    // This callback repeats the vertical one; a change to the
                                    // enable or visibility rules must be made in both.
                                    var b = BuildViewFromViewItem(viewItem, _viewSettings, model, current =>
                                    {
                                        if (variableCommand)
                                        {
                                            var a = viewItem.PollOnceCommandState;

                                            current.IsEnabled =
                                                (viewItem.UpdateIsEnabled == null || (a >> CommandState.UserInterface & 1) != 0) &&
                                                (viewItem.Command == null || (a >> CommandState.Command & 1) != 0);
                                        }

                                        var i = viewItem.UpdateIsVisible;

                                        if (viewItem.Command != null)
                                        {
                                            if (!variableCommand)
                                            {
                                                var a = viewItem.PollOnceCommandState;

                                                if ((a >> CommandState.Command) != 0)
                                                {
                                                    if (a >> CommandState.UserInterface != 0L)
                                                    {
                                                        return;
                                                    }

                                                    if (i == null)
                                                    {
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    if (i != null)
                                                    {
                                                        return;
                                                    }

                                                    if ((a & (1L << CommandState.UserInterface)) != 0L)
                                                    {
                                                        return;
                                                    }
                                                }

                                                variableCommand = true;
                                            }

                                            var a2 = viewItem.PollOnceCommandState;
                                            current.IsEnabled =
                                                (viewItem.UpdateIsEnabled == null || (a2 >> CommandState.UserInterface & 1) != 0) &&
                                                (viewItem.Command == null || (a2 >> CommandState.Command & 1) != 0);

                                            if (i != null)
                                            {
                                                current.IsVisible = i(this.DynamicView.RibbonSettings.ObjectListViewModel);
                                            }
                                        }
                                        else
                                        {
                                            if (i != null)
                                            {
                                                current.IsVisible = i(this.DynamicView.RibbonSettings.ObjectListViewModel);
                                            }
                                        }
                                    });

                                    b.StyleClass = new List<string> { actionStyle };

                                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                                    // Each horizontal action gets a new auto-width column. The row
                                    // is wrapped in a scroll view with hidden bars, so long action
                                    // lists scroll instead of clipping.
                                    grid.Children.Add(b, grid.ColumnDefinitions.Count - 1, grid.ColumnDefinitions.Count, 0, 1);
                                }

                                viewActions = new SmartScroll
                                {
                                    Content = grid,
                                    Orientation = ScrollOrientation.Horizontal,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Never
                                };

                                break;
                            }

                        default:
                            throw new NotSupportedException();
                    }

                    // For end alignment the actions sit in column 1, after an auto column that is
                    // always empty.
                    if (ViewSection.ActionsAlign == LayoutAlignment.End)
                    {
                        viewActions = new SmartGrid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = GridLength.Auto },
                                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                            },
                            Children =
                            {
                                {
                                    viewActions,
                                    1,
                                    1
                                }
                            }
                        };
                    }

                    if (head != null)
                    {
                        // Once there are actions, the head takes the no-head content style, so the
                        // head and toolbar look like one block.
                        head.StyleClass = new[] { Style.SectionNoHeadContent };
                    }

                    _itemHeaderAlign.AnchorVisible = false;
                    var gRight = new SmartGrid();
                    var gToolbar = new SmartGrid
                    {
                        HorizontalOptions = new LayoutOptions(ViewSection.ActionsAlign, false),
                        ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto } },
                        Children = { { viewActions, 0, 1 } }
                    };

                    var lab = new MobileLabel
                    {
                        StyleSuffix = "h",
                        VerticalOptions = LayoutOptions.Center,
                        HideIfEmpty = true,
                      
                        LineBreakMode = LineBreakMode.TailTruncation,
                        InputTransparent = true
                    };
                    lab.SetStyle(Style.SectionHeaderLabel);
                    gRight.Children.Add(lab);

                    gToolbar.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
                    Grid.SetColumn(gRight, 1);

                    // Aligned right, the toolbar label fills a star column next to the actions;
                    // otherwise it moves to its own row under them, spanning both columns.
                    if (ViewSection.ActionsAlignRight)
                    {
                        _itemHeaderAlign.AnchorVisible = true;
                        lab.HorizontalTextAlignment = lab.VerticalTextAlignment = TextAlignment.Start;
                        gRight.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        });
                        Grid.SetColumn(lab, 1);
                    }
                    else
                    {
                        lab.HorizontalTextAlignment = lab.VerticalTextAlignment = TextAlignment.End;
                        gRight.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // Both paths add a final auto row to gToolbar, so the right-hand grid
                        // lands in the last row. The left path adds one row before it, which puts
                        // gRight in row 1.
                        gToolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        Grid.SetRow(lab, 1);
                        Grid.SetColumn(lab, 0);

                        Grid.SetColumnSpan(lab, 2);
                    }

                    gToolbar.Children.Add(gRight);
                    gToolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(gRight, gToolbar.RowDefinitions.Count - 1);

                    _gSectionToolbar = gToolbar;
                }

                //
                // Vertical and horizontal scroll
                //
                switch (ViewSection.ScrollOrientation)
                {
                    case ScrollOrientation.Horizontal:
                        content = new SmartScroll
                        {
                            Orientation = ScrollOrientation.Horizontal,
                            Content = content,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Never
                        };

                        break;

                    case ScrollOrientation.Vertical:
                        content = new SmartScroll
                        {
                            Orientation = ScrollOrientation.Vertical,
                            Content = content,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Never
                        };
                        break;
                }

                //
                // The main structure of the section
                //
                var gRoot = new SmartGrid();
                // The rows are added in the order head, toolbar, content, each as a new auto row,
                // so that vertical order is fixed here.
                gRoot.SubscribeToSizeChanged(OnRootSizeChanged);

                if (head != null)
                {
                    gRoot.Children.Add(head);
                    gRoot.AddRow(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(head, gRoot.RowDefinitions.Count - 1);
                }

                if (_gSectionToolbar != null)
                {
                    // The header aligner holds the toolbar only through a weak reference, so it
                    // does not keep the view alive.
                    _itemHeaderAlign.AnchorItem = new WeakReference<View>(_gSectionToolbar);

                    gRoot.Children.Add(_gSectionToolbar);
                    gRoot.AddRow(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(_gSectionToolbar, gRoot.RowDefinitions.Count - 1);
                }

                gRoot.Children.Add(content);
                gRoot.AddRow(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(content, gRoot.RowDefinitions.Count - 1);

                gRoot.StyleClass = head != null
                    ? new List<string> { title == null ? Style.SectionNoTitlesView : Style.SectionView }
                    : new List<string> { Style.SectionNoHeadView };

                return gRoot;
            }
#endif
        }
    }
}
