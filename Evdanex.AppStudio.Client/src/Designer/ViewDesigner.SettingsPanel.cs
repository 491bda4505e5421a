/*
 * Builds the content of the designer's settings panel. It covers check boxes that add or remove
 * optional settings objects in a list or switch an optional section on and off, and an
 * arrow-button grid that moves a designed item. It also builds labels for grid row and column
 * definitions, and editors for a view item's style and for a style's colours, text, frame and
 * opacity. ShowDesignerSettings chooses the move actions and the 'more' menu for the selected
 * designer item. It hands the finished view to the root frame's developer panel through
 * ShowSettings, with a change callback that refreshes the item's preview and rebuilds the designed
 * view. The editors write into the model objects they are given and call SaveChanges after
 * changes. Switched-off sections are hidden rather than removed, so their editors stay bound to
 * the same objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using Label = Evdanex.AppStudio.Client.Views.Label;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Shows one optional entry of a list of settings objects keyed by type T: a header check
        /// box that adds or removes the list's first T, and below it a grid, visible only while the
        /// box is checked, where createSettings builds the editors for that object. With force set,
        /// the object is put in the list at once and the box is checked and disabled, so the entry
        /// cannot be dropped.
        /// </summary>
        void ShowDesignerSettings_SettingsList<T, TBase>(
            Layout<View> p,
            List<TBase> vhs,
            string tidHeader,
            Action<StackLayout, T> createSettings,
            Action onSelected = null,
            bool allowReorder = false,
            bool force = false,
            bool headerCheckBoxVisible = true)
            where T : class, TBase, new()
            where TBase : class
        {
            // Only the first T counts; any further T in the list is neither shown nor removed
            // here.
            var dilvh = vhs.FirstOrDefault(h => h is T) as T;
            var c = new CheckBox
            {
                Text = MobileHost.Translator[tidHeader],
                IsChecked = dilvh != null
            };

            if (dilvh == null)
            {
                // Placeholder when the list has no T: without force it stays outside vhs, and the
                // same instance is added on checking and removed on unchecking, so settings that
                // were edited, unchecked and checked again come back.
                dilvh = new T();
                if (force)
                    vhs.Add(dilvh);
            }

            if (force)
            {
                c.IsChecked = true;
                c.IsEnabled = false;
            }

            // Checking adds the object unless the list already holds it, then runs onSelected;
            // unchecking removes that instance. A remove and re-add puts it at the end. Example:
            // [T1, A], uncheck then check gives [A, T1].
            c.WhenStateChanged
                .Subscribe(
                    state =>
                    {
                        if (state == true)
                        {
                            if (!vhs.Contains(dilvh))
                                vhs.Add(dilvh);
                            if (onSelected != null)
                                onSelected();
                        }
                        else
                        {
                            vhs.Remove(dilvh);
                        }
                    })
                .Stick(c);

            // With the header hidden, the grid still binds to the box's state, so the editors show
            // only for a checked or forced entry.
            if (headerCheckBoxVisible)
            {
                p.Children.Add(c);
            }

            var dGrid = new SmartGrid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start
            };

            // Column 0 sizes to the grey bar added below, which has no column set and so lands in
            // column 0; column 1 takes the remaining width for the editors.
            dGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            dGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            // The binding keeps the editors' visibility in step with the check box without a
            // handler of its own.
            dGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding {Path = @"IsChecked", Source = c});

            var dVertical = new StackLayout {Orientation = StackOrientation.Vertical};
            Grid.SetColumn(dVertical, 1);
            dGrid.Children.Add(dVertical);

            dGrid.Children.Add(
                new Border
                {
                    BackgroundColor = Color.LightGray,
                    VerticalOptions = LayoutOptions.Fill,
                    WidthRequest = 5,
                    Margin = new Thickness(5, 0, 5, 0)
                });

            // The first item of vhs is treated as the default; the button is offered only when
            // this object is not already first, and an object not yet in the list also counts as
            // not first.
            if (allowReorder && vhs.FirstOrDefault() != dilvh)
            {
                // Declared before it is assigned so the command's lambda can refer to the button
                // and hide it once used.
                MobileButton b = null;
                b = new MobileButton
                {
                    Text = "Set default",
                    Command = DelegateCommand.CreateWeak(
                        _ =>
                        {
                            // Remove followed by insert at 0 moves the object to the front without
                            // duplicating it. Example: [A, B, T1] becomes [T1, A, B].
                            vhs.Remove(dilvh);
                            vhs.Insert(0, dilvh);
                            b.IsVisible = false;
                        })
                };

                dVertical.Children.Add(b);
            }

            // Editors are added after the optional button, so the button stays above them.
            createSettings(dVertical, dilvh);

            p.Children.Add(dGrid);
        }

        /// <summary>
        /// Shows a check box and an indented view built for an object of type T, where a null mgl
        /// means the option is off. The view is built once and the box only shows or hides it, so
        /// both actions receive the same instance on every toggle.
        /// </summary>
        internal void ShowDesignerSettings_AppendOptionalItem<T>(
            Layout<View> p,
            T mgl,
            string header,
            Func<T> constructor,
            Action<T> actionChecked,
            Action<T> actionUnchecked,
            Func<T, View> buildView)
        {
            var checkedState = mgl != null;

            var cb = new CheckBox
            {
                Text = header,
                IsChecked = checkedState
            };

            // A fresh object is made when the option is off, so buildView always gets an instance
            // and the editors already exist when the box is first checked.
            if (mgl == null)
                mgl = constructor();

            p.Children.Add(cb);

            var fe = CreateViewIndent(buildView(mgl));
            if (!checkedState)
                fe.IsVisible = false;

            p.Children.Add(fe);

            // In read-only mode the box is disabled and no handler is attached, so the model is
            // never changed from here.
            if (IsReadOnly)
            {
                cb.IsEnabled = false;
            }
            else
            {
                // Each toggle shows or hides the view, runs the matching action and then calls
                // SaveChanges, so an action does not need to save by itself.
                cb.WhenStateChanged
                    .Subscribe(
                        state =>
                        {
                            fe.IsVisible = state == true;
                            if (state == true)
                                actionChecked(mgl);
                            else
                                actionUnchecked(mgl);

                            SaveChanges();
                        })
                    .Stick(cb);
            }
        }

        /// <summary>
        /// Adds a Position section with arrow buttons only for the moves vda provides; nothing is
        /// added when the designer is read-only or there are no actions.
        /// </summary>
        void AppendPropertySection_Position(ViewDesignerActions vda, DesignerSettingsViewFragment dsvf)
        {
            if (IsReadOnly)
                return;

            if (vda == null)
                return;

            dsvf.AddPropertySection(
                "!DesignerSettings.Properties.Position",
                p =>
                {
                    // Grid - Move with arrows
                    var dGrid = new SmartGrid {WidthRequest = 210};
                    // Row 0
                    dGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
                    // Row 1
                    dGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

                    // Column 0
                    dGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
                    // Column 1
                    dGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
                    // Column 2
                    dGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});

                    // In the 3x2 grid, left and right span both rows in columns 0 and 2, while up
                    // and down stack in the middle column. A missing command leaves its cell empty
                    // rather than shifting the others.
                    if (vda.MoveLeft != null)
                    {
                        // ToWeakCommand wraps the action's command for the button; every arrow is
                        // 60 units in size.
                        var b = AppendPropertySection_Position_CreateButton(
                            60,
                            vda.MoveLeft.ToWeakCommand(),
                            SystemImage.ArrowLeft);
                        Grid.SetRowSpan(b, 2);
                        dGrid.Children.Add(b);
                    }

                    if (vda.MoveUp != null)
                    {
                        var b = AppendPropertySection_Position_CreateButton(
                            60,
                            vda.MoveUp.ToWeakCommand(),
                            SystemImage.ArrowTop);
                        Grid.SetColumn(b, 1);
                        dGrid.Children.Add(b);
                    }

                    if (vda.MoveDown != null)
                    {
                        var b = AppendPropertySection_Position_CreateButton(
                            60,
                            vda.MoveDown.ToWeakCommand(),
                            SystemImage.ArrowDown);
                        Grid.SetColumn(b, 1);
                        Grid.SetRow(b, 1);
                        dGrid.Children.Add(b);
                    }

                    if (vda.MoveRight != null)
                    {
                        var b = AppendPropertySection_Position_CreateButton(
                            60,
                            vda.MoveRight.ToWeakCommand(),
                            SystemImage.ArrowRight);
                        Grid.SetColumn(b, 2);
                        Grid.SetRowSpan(b, 2);
                        dGrid.Children.Add(b);
                    }

                    p.Children.Add(dGrid);
                });
        }

        /// <summary>
        /// Square icon button of size bSize, centred in its cell with the default view margin.
        /// </summary>
        internal static MobileButton AppendPropertySection_Position_CreateButton(
            int bSize,
            ICommand command,
            SystemImage si) =>
            new MobileButton
            {
                SystemImage = si, IsSquare = true, Command = command, ItemSize = bSize,
                Margin = ViewBuilder.Default_Margin, VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

        /// <summary>
        /// Builds a designer row for one row or column definition of gl: the caption is the
        /// translated 'Grid.Row' or 'Grid.Column', the value is the index, and the content is a
        /// label with the definition's text.
        /// </summary>
        internal View BuildDesignerSettings(GridLayout gl, int index, bool isRow)
        {
            var mgl = isRow ? gl.GetRowDefinition(index) : gl.GetColumnDefinition(index);

            // The label is plain only when the definition is the very object the layout holds as
            // its default; this is a reference comparison, so an equal but separate definition
            // still shows bold.
            return BuildDesignerElement(
                new Label
                {
                    TextStyle = ReferenceEquals(
                        mgl,
                        isRow ? gl.DefaultRowDefinition : gl.DefaultColumnDefinition)
                        ? "Data"
                        : "BoldData", Text = mgl.ToString()
                },
                MobileHost.Translator[isRow ? "Grid.Row" : "Grid.Column"],
                index.ToString());
        }

        /// <summary>
        /// Opens the settings panel for a selected designer item. When several of item, section and
        /// tab are set, the later checks overwrite getMenuMore, so a tab wins over a section and a
        /// section over an item.
        /// </summary>
        private void ShowDesignerSettings(DesignerSettingsViewFragment dsvf, DesignerItem dei)
        {
            Func<List<ActionItem>> getMenuMore = null;

            if (dei.ViewItem != null)
            {
                if (dei.ViewItemLocation != null)
                {
                    var viewSection = dei.ViewItemLocation.ViewSection;

                    // A section with no layouts also passes, since FirstOrDefault gives null and
                    // the cast leaves it null.
                    if (viewSection.Layouts.FirstOrDefault() as GridLayout == null)
                    {
                        // Only horizontal moves are given; MoveUp and MoveDown stay null, so the
                        // position grid shows just the left and right arrows. Each move saves and
                        // then raises the meta change.
                        var vda = new ViewDesignerActions
                        {
                            MoveRight = DelegateCommand.Create(
                                _ =>
                                {
                                    // The item's place is looked up when the command runs, so it
                                    // follows the item after earlier moves.
                                    viewSection.MoveViewItemRight(dei.ViewItem);
                                    SaveChanges();
                                    FireMetaChanged();
                                },
                                canExecuteDel: _ => viewSection.CanMoveViewItemRight(dei.ViewItem)),
                            MoveLeft = DelegateCommand.Create(
                                _ =>
                                {
                                    viewSection.MoveViewItemLeft(dei.ViewItem);
                                    SaveChanges();
                                    FireMetaChanged();
                                },
                                canExecuteDel: _ => viewSection.CanMoveViewItemLeft(dei.ViewItem))
                        };

                        AppendPropertySection_Position(vda, dsvf);
                    }
                }

                // Deferred: the menu is created each time this function is called, not now.
                getMenuMore = () => CreateDesignerMenu(dei.ViewItem);
            }

            if (dei.ViewSection != null)
            {
                getMenuMore = () => CreateDesignerMenu(dei.ViewSection);
            }

            if (dei.ViewTab != null)
            {
                getMenuMore = () => CreateDesignerMenu(dei.ViewTab);
            }

            // The change callback refreshes this item's preview and rebuilds the designed view;
            // the preview also serves as the panel's sticker.
            ShowSettings(dei.Header, dsvf.Element, () => OnDesignItemChanged(dei), dei.Preview, getMenuMore);
        }

        /// <summary>
        /// A change made in the settings panel of a designed element: the element's own preview is
        /// redrawn (its refresh action), then the designed view is rebuilt; the editor has saved it
        /// already (a save reports a change to the panel again).
        /// </summary>
        void OnDesignItemChanged(DesignerItem dei)
        {
            dei.RefreshAction?.Invoke();
            OnDesignViewChanged(false);
        }

        /// <summary>
        /// Shows a settings view whose change callback invalidates the header collection dhc, with
        /// no sticker and no extra menu.
        /// </summary>
        void BuildDesignerForObject_ShowSettings(
            DesignerHeaderCollection dhc,
            View p,
            string header = null,
            bool noPadding = false) =>
            BuildDesigner_ShowSettings(dhc.Invalidate, p, null, header, noPadding);

        /// <summary>
        /// Same panel with any invalidate callback and an optional sticker; the panel's change
        /// callback simply runs invalidate.
        /// </summary>
        void BuildDesigner_ShowSettings(
            Action invalidate,
            View p,
            View sticker,
            string header = null,
            bool noPadding = false) =>
            ShowSettings(
                header,
                p,
                () =>
                {
                    invalidate();
                },
                sticker);

        /// <summary>
        /// The show paths in this file all end here, on the root frame of the current page state.
        /// </summary>
        public static void ShowSettings(
            string header,
            View view,
            Action onChange,
            View sticker,
            Func<List<ActionItem>> getMenuMore = null) =>
            PageState.Current.RootFrame.ShowDeveloperPanel(
                header,
                view,
                onChange,
                sticker,
                getMenuMore);

        public static void HideSettings() => PageState.Current.RootFrame.HideDeveloperPanel();

        /// <summary>
        /// Provides a view for configuring mobile object view item style settings.
        /// This method allows appending a designer settings view for mobile object view items.
        /// </summary>
        /// <param name="p">The parent layout to append the designer settings view to.</param>
        /// <param name="vi">The mobile object view item instance.</param>
        /// <param name="pn">The property name, if different from 'StyleName'. For example, GridView with 'Navigation' uses 'BasedOn'</param>
        /// <param name="mobileStyle">Mobile style, if different from ViewItem.CachedMobileStyle</param>
        internal void AppendDesignerSettings_Style(
            Layout<View> p,
            ViewItem vi,
            string pn = "StyleName",
            string tidPrefiks = null,
            Action actionDependent = null,
            MobileStyle mobileStyle = null,
            List<string> externalStyles = null,
            bool isRequired = false)
        {
            // Passed to the combo box; true for both navigation item kinds.
            var isForNavigation = vi is ViewItemNavigation || vi is ViewItemNavigationPath;

            // Decides whether the chosen style can be opened for editing: a tile style on either
            // navigation kind, or a grid style on a navigation path. A null name or any other item
            // gives false. Example: a grid style gives false on a ViewItemNavigation and true on a
            // ViewItemNavigationPath.
            Func<string, bool> getAllowStateChangedStyle = sn =>
            {
                var result = false;

                if (sn != null)
                {
                    if (vi is ViewItemNavigation || vi is ViewItemNavigationPath)
                    {
                        if (MobileObjectView.IsTileStyle(sn))
                            result = true;
                    }

                    if (vi is ViewItemNavigationPath && MobileObjectView.IsGridStyle(sn))
                        result = true;
                }

                return result;
            };

            // Opens the chosen style by running 'EditStyle' with the style name on a data item.
            // For a grid style this is a data item of the object at the end of the navigation
            // path; for a tile style, one of the system Navigator object. Any other combination
            // leaves diAction null and nothing runs.
            Action<string> actionStateChanged = async sn =>
            {
                DataItem diAction = null;

                if (MobileObjectView.IsGridStyle(sn))
                {
                    if (vi is ViewItemNavigationPath)
                    {
                        var o = MobileObject.GetNavigationPath((vi as ViewItemNavigationPath).PathName)
                            ?.GetFinalObjectInfo()?.Name;
                        diAction = await DesignedApplication.GetObject(o, false).CreateDataItemAsync(
                            false,
                            DesignedHost);
                    }
                }
                else if (MobileObjectView.IsTileStyle(sn))
                {
                    if (vi is ViewItemNavigation || vi is ViewItemNavigationPath)
                    {
                        diAction =
                            await DesignedApplication
                                .GetObject(MobileSystemObjectName.Navigator, false)
                                .CreateDataItemAsync(false, DesignedHost);
                    }
                }

                diAction?.Command["EditStyle"].Execute(sn);
            };

            // Action method that can be invoked from combobox
            Action actionNewStyle = async () =>
            {
                try
                {
                    string
                        tidDialog = null,
                        tidExists = null,
                        actionName = null,
                        prefiks = null;

                    var typ = MobileObjectViewType.Tile;
                    DataItem diAction = null;

                    var addTile = false;

                    if (vi is ViewItemNavigationPath)
                    {
                        var v = vi as ViewItemNavigationPath;
                        if (v.GetViewHint<DataItemListViewHint>(false) != null)
                        {
                            typ = MobileObjectViewType.GridRow;
                            prefiks = "Grid:";
                            tidDialog = "Dialog.NewGridStyle";
                            tidExists = "GridStyleAlreadyExists{1}";
                            actionName = "CreateGridStyle";

                            var np = MobileObject.GetNavigationPath(v.PathName);
                            // The user error for a missing relation is caught below and shown to
                            // the user.
                            if (np?.Relation == null)
                                throw MobileException.CreateUserError(
                                    "Missing relation: " + v.PathName);
                            var n = np.GetFinalObjectInfo()?.Name;
                            diAction = await DesignedApplication.GetObject(n, false)
                                .CreateDataItemAsync(false, DesignedHost);
                        }
                        else
                        {
                            addTile = true;
                        }
                    }
                    else if (vi is ViewItemNavigation)
                    {
                        addTile = true;
                    }

                    if (addTile)
                    {
                        typ = MobileObjectViewType.Tile;
                        prefiks = "Tile:";
                        tidDialog = "Dialog.NewTileStyle";
                        tidExists = "TileStyleAlreadyExists{1}";
                        actionName = "CreateTileStyle";
                        diAction = await DesignedApplication.GetObject(
                                MobileSystemObjectName.Navigator,
                                false)
                            .CreateDataItemAsync(false, DesignedHost);
                    }

                    if (actionName != null)
                    {
                        var name = await MobileHost.Task.InputDialogAsync(
                            MobileHost.Translator[tidDialog],
                            MobileHost.Translator["!Menu.Add"],
                            null,
                            false);

                        // An empty or null answer creates nothing.
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Tile names get the 'User.' prefix before both the existence check
                            // and the create command.
                            if (addTile)
                                name = "User." + name;

                            // A style is created only when no view of this type and name exists;
                            // StyleName is set first, with the type prefix. Example: entering Blue
                            // for a tile gives StyleName 'Tile:User.Blue', and CreateTileStyle
                            // runs with 'User.Blue'; for a grid it gives 'Grid:Blue'.
                            var item = await diAction.GetViewAsync(typ, name, null);
                            if (item == null)
                            {
                                vi.StyleName = prefiks + name;
                                diAction.Command[actionName].Execute(name);
                            }
                            else
                            {
                                await MobileHost.Task
                                    .ShowMessageAsync(
                                        MobileHost.Translator[tidExists, name])
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Stored as an Action, this async lambda cannot be awaited by its caller, so
                    // every failure in the flow, the missing relation included, is shown here.
                    MobileHost.Task.ShowException(ex);
                }
            };

            List<string> availableStyles;
            object instance;
            string name;

            // With a property name, the combo edits that property on vi and offers the item's own
            // styles merged with those of its related navigation item or path.
            if (pn != null)
            {
                instance = vi;
                name = pn;
                availableStyles = vi.GetAvailableStyles(DesignedApplication, MobileObject, false);

                List<string> exStyles = null;

                // A navigation item whose object is found and is not a singleton adds its
                // navigation path's styles, minus those it already lists. A null object fails the
                // == false test, so nothing is added.
                if (vi is ViewItemNavigation viN && DesignedApplication?.GetObject(viN.ObjectName, false)
                        ?.IsSingleton == false)
                {
                    exStyles = viN.GetViewItemNavigationPath().GetAvailableStyles(DesignedApplication, MobileObject, false);
                    exStyles?.RemoveAll(s => availableStyles.Contains(s));
                }
                else if (vi is ViewItemNavigationPath viNp)
                {
                    // For a navigation path the shared styles are taken out of its own list
                    // instead, so they count as external. Example: own [S1, S2], navigation [S2,
                    // S3] gives own [S1] and external [S2, S3]; the navigation item in the same
                    // pair gets own [S2, S3] and external [S1].
                    exStyles = viNp.GetViewItemNavigation()
                        ?.GetAvailableStyles(DesignedApplication, MobileObject, false);
                    if (exStyles != null)
                    {
                        availableStyles?.RemoveAll(s => exStyles.Contains(s));
                    }
                }

                // The merged list holds the styles of both lists, with names found in both kept
                // once.
                if (exStyles != null && exStyles.Count > 0)
                {
                    availableStyles.AddRange(exStyles);
                }

                // A current style that is no longer offered is still added, so the combo can show
                // the value the item holds.
                if (vi.StyleName != null && !availableStyles.Contains(vi.StyleName))
                    availableStyles.Add(vi.StyleName);

                // Sorted after the merge, so the external styles are mixed in rather than left at
                // the end.
                availableStyles.Sort();

                // externalStyles is an output: the caller's list is emptied and refilled with the
                // styles from the related item; when pn is null it is left untouched.
                if (externalStyles != null)
                {
                    externalStyles.Clear();
                    if (exStyles != null)
                        externalStyles.AddRange(exStyles);
                }
            }
            else
            {
                // Without a property name, the combo edits BasedOn of mobileStyle, offering styles
                // taken from a fresh ViewItemData.
                instance = mobileStyle;
                name = "BasedOn";
                availableStyles = new ViewItemData().GetAvailableStyles(DesignedApplication, MobileObject, true);
            }

            AppendDesignerSettings_ComboBoxEditAdd(
                p,
                instance,
                name,
                "Property.ViewItem.Style",
                availableStyles,
                sn => GetStyleTranslation(sn, tidPrefiks),
                isForNavigation,
                getAllowStateChangedStyle,
                actionStateChanged,
                actionNewStyle,
                actionDependent,
                isRequired);
        }

        /// <summary>
        /// Builds the editors of a MobileStyle in a fixed order: read-only, visibility, background
        /// and foreground, text, frame, opacity and conditional styles. showConditional adds a
        /// binding picker after read-only, background and foreground, plus the conditional style
        /// button; showText adds the text block.
        /// </summary>
        internal void AppendDesignerSettings_StylePanel(
            Layout<View> p,
            MobileStyle ms,
            bool showConditional = true,
            bool showText = true)
        {
            // Text properties feed the colour binding pickers and boolean properties the read-only
            // picker; with no MobileObjectView both lists stay null.
            var availablePropertyNamesString = MobileObjectView?.GetAvailablePropertyNames(MobileObject,
                DesignedApplication,
                prop => prop.Type == MobileObjectType.Text);
            var availablePropertyNamesBool = MobileObjectView?.GetAvailablePropertyNames(MobileObject,
                DesignedApplication,
                prop => prop.Type == MobileObjectType.Boolean);

            AppendBooleanEditor(p, ms, "IsReadOnly", "Property.ViewItem.IsReadOnly");
            if (showConditional)
            {
                AppendPickerEditor(p, ms, "BindingIsReadOnly", availablePropertyNamesBool);
            }

            AppendBooleanEditor(p, ms, "IsVisible", "Style.IsVisible");

            AppendBrushEditor(p, ms, ms.Background, "Background", "Style.Background");
            if (showConditional)
            {
                AppendPickerEditor(p, ms, "BindingBackground", availablePropertyNamesString);
            }

            AppendBrushEditor(p, ms, ms.Foreground, "Foreground", "Style.Foreground");
            if (showConditional)
            {
                AppendPickerEditor(p, ms, "BindingForeground", availablePropertyNamesString);
            }

            if (showText)
            {
                AppendHeader(p, MobileHost.Translator["ViewItem.Text"], "Header");

                var sl = new StackLayout();
                p.Children.Add(CreateViewIndent(sl));

                // Showing the text block attaches an empty text style to ms when it has none, so
                // the editors below always have a target.
                if (ms.Text == null)
                    ms.Text = new MobileStyleText();
                var mst = ms.Text;
                // The fixed-size check box is embedded in the font size editor's row.
                AppendNumericDoubleEditor(
                    sl,
                    mst,
                    "FontSize",
                    "Style.FontSize",
                    true,
                    0,
                    appendMore: pEmbed =>
                    {
                        AppendBooleanEditor(pEmbed, mst, "IsFontSizeFixed", "Style.IsFontSizeFixed", false);
                    });
                AppendEnumEditor<MobileStyleText.TextAlignmentEnum>(
                    sl,
                    mst,
                    "TextAlignment",
                    "Style.TextAlignment",
                    "TextAlignment.");
                AppendEnumEditor<MobileStyleText.VerticalTextAlignmentEnum>(
                    sl,
                    mst,
                    "VerticalTextAlignment",
                    "Style.VerticalTextAlignment",
                    "VerticalTextAlignment.");
                AppendEnumEditor<MobileStyleText.TextTrimmingEnum>(
                    sl,
                    mst,
                    "TextTrimming",
                    "Style.TextTrimming",
                    "TextTrimming.");
                AppendEnumEditor<MobileStyleText.TextWrappingEnum>(
                    sl,
                    mst,
                    "TextWrapping",
                    "Style.TextWrapping",
                    "TextWrapping.");
                AppendEnumEditor<MobileStyleText.FontWeightEnum>(
                    sl,
                    mst,
                    "FontWeightName",
                    "Style.FontWeight",
                    "FontWeight.",
                    null,
                    null,
                    false,
                    null,
                    false);
            }

            AppendDesignerSettings_BorderAndCorner(p, ms);

            ShowDesignerSettings_NullableNumeric<double>(p, ms, "Opacity", "Style.Opacity");

            if (showConditional)
            {
                // Conditional styles are edited through the data item's 'EditConditionalStyle'
                // command, which gets the template path of ms.
                var cmdCrl = DelegateCommand.CreateWeak(
                    _ =>
                    {
                        DataItem.Command["EditConditionalStyle"]
                            .Execute(DesignedApplication.GetTemplatePath(ms));
                    });

                var b = new MobileButton {Text = MobileHost.Translator["MobileStyle.Conditional"], Command = cmdCrl};
                // ConfigureAddEditButton is told whether ms already has conditional styles; a null
                // list counts as none.
                ConfigureAddEditButton(b, ms.ConditionalStyles?.Count > 0);

                p.Children.Add(b);
            }
        }

        /// <summary>
        /// The frame switch uses the optional-item helper with a dummy object that is non-null when
        /// the frame is enabled, so the box starts in the state of IsFrameEnabled. The object is
        /// never read: the actions set the flag on ms. The border and corner editors edit ms
        /// directly and are only hidden while the frame is off.
        /// </summary>
        private void AppendDesignerSettings_BorderAndCorner(Layout<View> p, MobileStyle ms)
        {
            var hasMobileStyleItem = ms.IsFrameEnabled;

            ShowDesignerSettings_AppendOptionalItem(
                p,
                hasMobileStyleItem ? new object() : null,
                MobileHost.Translator["Style.IsFrameEnabled"],
                () => new object(),
                o =>
                {
                    ms.IsFrameEnabled = true;
                    SaveChanges();
                },
                o =>
                {
                    ms.IsFrameEnabled = false;
                    SaveChanges();
                },
                o =>
                {
                    var dVertical = new StackLayout();

                    AppendDesignerSettings_StylePanel_Border(dVertical, ms);
                    AppendStyleLayoutEditor_CornerRadius(dVertical, ms);

                    return dVertical;
                });
        }

        /// <summary>
        /// The colour editor (BrushDesignBox) of a brush property. A new brush is written to the
        /// property; a colour changed in place in the brush the property holds is saved as well.
        /// </summary>
        internal View AppendBrushEditor(Layout<View> p, object target, MobileBrush current, string propertyName, string tid)
        {
            var bdb = new Views.BrushDesignBox(MobileHost) { MobileBrush = current };
            bdb.WhenMobileBrushChanged.Subscribe(b =>
            {
                if (!SetPropertyValue(target, propertyName, b))
                    SaveChanges();
            }).Stick(bdb);
            RegisterEditor(bdb);
            var v = NewPropertyEditor(tid, bdb);
            p.Children.Add(v);
            // The editor row is returned so callers can keep or place it.
            return v;
        }

        /// <summary>
        /// Border colour and width editors, both writing to ms.
        /// </summary>
        internal void AppendDesignerSettings_StylePanel_Border(Layout<View> p, MobileStyle ms)
        {
            AppendBrushEditor(p, ms, ms.BorderColor, "BorderColor", "Style.BorderColor");
            AppendNumericDoubleEditor(p, ms, "BorderWidth", "Style.BorderWidth", true, double.NaN);
        }
    }
}
