/*
 * Builds the application settings screen of the designer and appends two parts to the given
 * layout: a tab control (user, user role, role, picture, actions and log-on tabs) and a two-column
 * grid of general settings. Each editor comes from NewPropertyEditor with a MobileObjectProperty
 * lookup that names a property of app, so edits go straight to app. Local functions capture the
 * tab items, the indented login block and three log-on panels. Two checkbox events re-run these
 * functions so that visibility follows app.UserTemplate and the LogOnConfiguration flags.
 * BuildColumns is a separate helper that lists property names of an object, filtered by type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using ZXing.Net.Mobile.Forms;
using Evdanex.AppStudio.Client.Converters;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
#region ViewDesigner
public partial class ViewDesigner : CommonDesigner
{
    /// <summary>
    /// The named lookups ("language", "theme", "icon56" and the rest) are plain strings, so a
    /// misspelled name is not caught by the compiler. The local functions capture variables rather
    /// than values, so later assignments to those locals are seen when the functions run.
    /// </summary>
    public void BuildViewConfiguration(MobileApplication app, StackLayout layout)
    {
        // Holds the picture configuration tab. The column widths are 2:1 star, so 300 units of
        // free width split into 200 and 100. No rows are predefined; AppendRow adds them one at a
        // time.
        SmartGrid gMain = new SmartGrid()
        {
            RowSpacing = 10,
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) },
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        // The user, user-role and role tabs are kept in locals because SetupLogin later toggles
        // their IsVisible. Each one wraps its built view in a vertical ScrollView.
        TabItem tiUser = new TabItem()
        {
            Header = MobileHost.Translator["FormCaption.UserConfiguration"],
            Content = new ScrollView()
            {
                Orientation = ScrollOrientation.Vertical,
                Content = BuildUserConfigurationView(app),
            },
        };
        TabItem tiUserRole = new TabItem()
        {
            Header = MobileHost.Translator["FormCaption.UserRoleConfiguration"],
            Content = new ScrollView()
            {
                Orientation = ScrollOrientation.Vertical,
                Content = BuildUserRoleConfigurationView(app),
            },
        };
        TabItem tiRole = new TabItem()
        {
            Header = MobileHost.Translator["FormCaption.RoleConfiguration"],
            Content = new ScrollView()
            {
                Orientation = ScrollOrientation.Vertical,
                Content = BuildRoleConfigurationView(app)
            },
        };
        // Holds the dynamic-users and act-as-logon checkboxes, and is shown or hidden together
        // with the three user tabs.
        IndentedLayout indentDynamicUsers = new IndentedLayout(0);
        Evdanex.AppStudio.Client.Views.CheckBox cbDynamicUsers = new Client.Views.CheckBox();
        MobileObject objNav = null;
        // The index is read before the row is added, so the view lands in the new last row. With 3
        // rows present, it goes to row 3, which is the fourth row, and spans both columns.
        void AppendRow(View view)
        {
            int i = gMain.RowDefinitions.Count;
            gMain.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetColumnSpan(view, 2);
            Grid.SetRow(view, i);
            gMain.Children.Add(view);
        }
        // Visibility of the three user/role tabs and of indentDynamicUsers depends only on whether
        // app.UserTemplate is set. It must be called again after any change to UserTemplate.
        void SetupLogin()
        {
            if (app.UserTemplate != null)
            {
                tiUser.IsVisible = true;
                tiUserRole.IsVisible = true;
                tiRole.IsVisible = true;
                indentDynamicUsers.IsVisible = true;
            }
            else
            {
                tiUser.IsVisible = false;
                tiUserRole.IsVisible = false;
                tiRole.IsVisible = false;
                indentDynamicUsers.IsVisible = false;
            }
        }
        // Handler for the dynamic-users checkbox. Checking creates an empty MobileUser template
        // only if none exists, so an existing template is kept. Unchecking, or a null state, asks
        // for confirmation before the template is cleared.
        async void DynamicUsersChanged(bool? stateDynamicUsers)
        {
            if (stateDynamicUsers == true)
            {
                if (app.UserTemplate == null)
                {
                    app.UserTemplate = new MobileUser();
                    SetupLogin();
                }
            }
            else
            {
                // Because the handler is async void, the box already reads unchecked while the
                // dialog is open, and the outcome is applied only after the await.
                bool result = await MobileHost.Task.ConfirmAsync(MobileHost.Translator["Confirm.DisableDynamicUsers"], null, null);
                if (result)
                {
                    app.UserTemplate = null;
                    SetupLogin();
                }
                else
                {
                    // Declining puts the check back. If setting IsChecked raises CheckedChanged
                    // again, this handler takes the true branch, finds the template still set and
                    // changes nothing.
                    cbDynamicUsers.IsChecked = true;
                }
            }
        }
        // The initial state is set before any handler is subscribed, so building the view neither
        // runs DynamicUsersChanged nor shows the confirmation dialog.
        cbDynamicUsers.IsChecked = app.UserTemplate != null;
        // Three handlers are subscribed to this event in turn: this class's CheckedChanged, a
        // SetupLogon refresh and DynamicUsersChanged.
        cbDynamicUsers.CheckedChanged += CheckedChanged;
        // These panels stay null until they are built further down. SetupLogon reads the captured
        // variables when it runs, and its first call comes after all three are assigned.
        StackLayout panelRegistrationConfig = null;
        StackLayout panelPasswordRecoveryConfig = null;
        StackLayout panelWelcomeConfig = null;
        // Shows each log-on sub-panel only when its flag is set: registration, password recovery
        // and welcome. As async void it returns at the await and updates visibility after a 100 ms
        // delay, so callers cannot wait for it and do not receive its exceptions.
        async void SetupLogon()
        {
            await Task.Delay(100);
            panelRegistrationConfig.IsVisible = app.LogOnConfiguration.IsRegistrationAllowed;
            panelPasswordRecoveryConfig.IsVisible = app.LogOnConfiguration.IsPasswordRecoveryAllowed;
            panelWelcomeConfig.IsVisible = app.LogOnConfiguration.IsWelcomeVisible;
        }
        cbDynamicUsers.CheckedChanged += (b) =>
        {
            SetupLogon();
        };
        cbDynamicUsers.CheckedChanged += DynamicUsersChanged;
        cbDynamicUsers.Label.SetBinding(Label.TextProperty, MobileHost.Translator.GetBinding("Label.MultipleUsers"));
        indentDynamicUsers.AppendRow(cbDynamicUsers);
        // Applies the initial visibility now that the tabs and indentDynamicUsers exist.
        SetupLogin();
        Evdanex.AppStudio.Client.Views.CheckBox cbActAsLogOnView = new Evdanex.AppStudio.Client.Views.CheckBox();
        // As with the first checkbox, the state is set before the handler is attached, so this
        // assignment does not write back to app.
        cbActAsLogOnView.IsChecked = app.LogOnConfiguration.IsActAsLogOnView;
        // A null state is stored as false, because b == true holds only for true.
        cbActAsLogOnView.CheckedChanged += (b) => app.LogOnConfiguration.IsActAsLogOnView = b == true;
        cbActAsLogOnView.Label.SetBinding(Label.TextProperty, MobileHost.Translator.GetBinding("Label.ActAsLogOnView"));
        indentDynamicUsers.AppendRow(cbActAsLogOnView);
        // Shows the app's logOnWelcomeReg string read-only, next to an Edit button in a horizontal
        // row.
        DataEditor eRegWelcome = new DataEditor()
        {
            Form = this,
            ReadOnly = true,
            PropertyEditor = new LabelPropertyEditor(MobileObjectProperty.GetString(app, "logOnWelcomeReg")),
        };
        Evdanex.AppStudio.Client.Views.Button buEditRegWelcome = new Evdanex.AppStudio.Client.Views.Button()
        {
            Text = MobileHost.Translator["Button.Edit"],
        };
        // Registration panel: the text row, then the position enum and four margins (left, right,
        // top, bottom) of that welcome block. SetupLogon shows it only when IsRegistrationAllowed
        // is set.
        panelRegistrationConfig = new StackLayout
        {
            Children =
            {
                new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 20,
                    Children =
                    {
                        eRegWelcome,
                        buEditRegWelcome,
                    },
                },
                NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "logOnWelcomeRegPosition")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRegMarginLeft")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRegMarginRight")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRegMarginTop")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRegMarginBottom")),
            },
        };
        // Same read-only display, here for the logOnWelcomeRecovery string.
        DataEditor eRecWelcome = new DataEditor()
        {
            Form = this,
            ReadOnly = true,
            PropertyEditor = new LabelPropertyEditor(MobileObjectProperty.GetString(app, "logOnWelcomeRecovery")),
        };
        Evdanex.AppStudio.Client.Views.Button buEditRecWelcome = new Evdanex.AppStudio.Client.Views.Button()
        {
            Text = MobileHost.Translator["Button.Edit"],
        };
        // Password recovery panel, built like the registration panel from the logOnWelcomeRecovery
        // properties. Its visibility follows IsPasswordRecoveryAllowed.
        panelPasswordRecoveryConfig = new StackLayout
        {
            Children =
            {
                new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 20,
                    Children =
                    {
                        eRecWelcome,
                        buEditRecWelcome,
                    },
                },
                NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "logOnWelcomeRecoveryPosition")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRecoveryMarginLeft")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRecoveryMarginRight")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRecoveryMarginTop")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeRecoveryMarginBottom")),
            },
        };
        // Same read-only display, here for the logOnWelcomeAct string.
        DataEditor eActWelcome = new DataEditor()
        {
            Form = this,
            ReadOnly = true,
            PropertyEditor = new LabelPropertyEditor(MobileObjectProperty.GetString(app, "logOnWelcomeAct")),
        };
        Evdanex.AppStudio.Client.Views.Button buEditActWelcome = new Evdanex.AppStudio.Client.Views.Button()
        {
            Text = MobileHost.Translator["Button.Edit"],
        };
        // Welcome panel, built from the logOnWelcomeAct properties. Its visibility follows
        // IsWelcomeVisible.
        panelWelcomeConfig = new StackLayout
        {
            Children =
            {
                new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 20,
                    Children =
                    {
                        eActWelcome,
                        buEditActWelcome,
                    },
                },
                NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "logOnWelcomeActPosition")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeActMarginLeft")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeActMarginRight")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeActMarginTop")),
                NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "logOnWelcomeActMarginBottom")),
            },
        };
        // Log-on configuration tab content: three colored frames, each wrapping one of the panels
        // above. Only the panels themselves change visibility, not the frames.
        Grid gMain2 = new SmartGrid()
        {
            RowSpacing = 10,
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
            },
            RowDefinitions =
            {
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
            },
            Children =
            {
                //* Registrácia
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.Registration"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Green2,
                        Content = panelRegistrationConfig,
                    }, 2, 1
                },

                //* Obnova hesla
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.PasswordRecovery"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Orange2,
                        Content = panelPasswordRecoveryConfig,
                    }, 2, 1, 1
                },

                //* Uvítanie
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.Welcome"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Cyan,
                        Content = panelWelcomeConfig,
                    }, 2, 1, 2
                },
            },
        };
        // The act-as-logon checkbox gets the same CheckedChanged and SetupLogon refresh as the
        // dynamic-users box, but no confirmation handler. Its earlier handler has already written
        // IsActAsLogOnView by the time these run.
        cbActAsLogOnView.CheckedChanged += CheckedChanged;
        cbActAsLogOnView.CheckedChanged += (b) =>
        {
            SetupLogon();
        };
        // First visibility pass for the three panels. All of them are assigned by now.
        SetupLogon();
        // Added before the settings grid, so the tab control comes first in the layout.
        layout.Children.Add(new StackLayout()
        {
            Padding = PagePadding,
            Children =
            {
                new TabControl()
                {
                    // Tab order is user, user role, role, picture configuration, actions, log-on
                    // configuration. SetupLogin may hide the first three; nothing in this method
                    // changes the visibility of the other three.
                    Children =
                    {
                        tiUser,
                        tiUserRole,
                        tiRole,
                        new TabItem()
                        {
                            Header = MobileHost.Translator["FormCaption.PictureConfiguration"],
                            Content = new ScrollView()
                            {
                                Orientation = ScrollOrientation.Vertical,
                                Content = gMain,
                            },
                        },
                        new TabItem()
                        {
                            Header = MobileHost.Translator["Panel.Actions"],
                            HeightRequest = 200,
                            Content = new PermissionsDesigner(MobileHost).BuildPermissions(objNav, false),
                        },
                        new TabItem()
                        {
                            Header = MobileHost.Translator["FormCaption.LogOnConfiguration"],
                            Content = new ScrollView()
                            {
                                Orientation = ScrollOrientation.Vertical,
                                Content = gMain2,
                            },
                        },
                    },
                },
            },
        });
        // Both are filled below and become the two scrolling columns of the grid added last.
        Grid gLeft;
        Grid gRight;
        // Left column. Row 0 is the language and translator-type pair. Row 1 is the login options
        // frame, whose content SetupLogin hides together with the user tabs.
        gLeft = new Grid()
        {
            RowSpacing = 10,
            ColumnSpacing = 10,
            RowDefinitions =
            {
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
            },
            Margin = new Thickness(10),
            Children =
            {
                {
                    new Grid()
                    {
                        // Two equal star columns. The language editor takes the default cell
                        // (0,0), and the translator type goes to column 1 of row 0.
                        ColumnSpacing = 10,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                        },
                        Children =
                        {
                            NewPropertyEditor(null, MobileObjectProperty.GetString(app, "language")),
                            { NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "translatorType")), 1, 0 },
                        },
                    }, 0, 0
                },
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.LoginOptions"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Orange,
                        Content = indentDynamicUsers,
                    }, 0, 1
                },
            },
        };
        // Right column with eight Auto rows. Each section is added with left 1 and top 0 through 7
        // in the listed order: default icon, alternative icon, splash, theme, navigation, barcode,
        // design elements, advanced.
        gRight = new Grid()
        {
            RowSpacing = 10,
            ColumnSpacing = 10,
            RowDefinitions =
            {
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
                new RowDefinition() { Height = GridLength.Auto },
            },
            Margin = new Thickness(10),
            Children =
            {
                //* Ikona aplikácie (defaultná)
                {
                    new VisualCategory()
                    {
                        // Both icon editors edit binary data stored on app, each placed under the
                        // images category.
                        Categories = { VisualCategory.Categories_Images },
                        Content = NewPropertyEditor(null, MobileObjectProperty.GetBinaryData(app, "icon56")),
                    }, 1, 0
                },

                //* Ikona aplikácie (alternatívna)
                {
                    new VisualCategory()
                    {
                        Categories = { VisualCategory.Categories_Images },
                        Content = NewPropertyEditor(null, MobileObjectProperty.GetBinaryData(app, "icon56_alt")),
                    }, 1, 1
                },

                //* Splash
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["FormCaption.Splash"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Orange,
                        Content = NewPropertyEditor(null, MobileObjectProperty.GetBinaryData(app, "splash")),
                    }, 1, 2
                },

                //* Výber témy
                {
                    new TextFrame()
                    {
                        // The theme editor offers the auto enum values of "theme" through a
                        // filter.
                        Text = MobileHost.Translator["Header.Theme"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Red,
                        Content = new IndentedLayout(0,
                        NewPropertyEditor(null, OnFilterValueForProperties(MobileObjectProperty.GetEnumAuto(app, "theme"), o =>
                        {
                            // Only MobileTheme instances pass the filter.
                            return o is MobileTheme;
                        } )))
                    }, 1, 3
                },

                //* Navigácia
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.Navigation"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Orange,
                        Content = new IndentedLayout(0,
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "navigationSearch")),
                            NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "navigationFilterPosition")))
                    }, 1, 4
                },

                //* Szenové barcode
                {
                    new VisualCategory()
                    {
                        Categories = { VisualCategory.Categories_Scene_Barcode },
                        Content = NewPropertyEditor(null, MobileObjectProperty.GetEnum(app, "mainBarcodeWithSearch")),
                    }, 1, 5
                },

                //* Design elementy
                {
                    new TextFrame()
                    {
                        Text = MobileHost.Translator["Header.DesignElements"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Green,
                        Content = new IndentedLayout(0,
                            NewPropertyEditor(null, OnFilterValueForProperties(MobileObjectProperty.GetEnum(app, "toolbarStyle"), e =>
                            {
                                // Accepts any MobileToolbarStyle except Menu and rejects values of
                                // any other type.
                                return e is MobileToolbarStyle s && s != MobileToolbarStyle.Menu;
                            } )),
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "showIcons")))
                    }, 1, 6
                },

                //* Pokročilé
                {
                    new TextFrame()
                    {
                        // Five boolean options plus actionTimeout, which is edited as a plain
                        // value with no range enforced here.
                        Text = MobileHost.Translator["Header.Advanced"],
                        Margin = new Thickness(20, 0),
                        Color = FontAwesome.Red,
                        Content = new IndentedLayout(0,
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "showLocalSearchInCollection")),
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "closeSingleInstances")),
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "openCollectionSingleInstances")),
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "closeDependentSingleInstances")),
                            NewPropertyEditor(null, MobileObjectProperty.GetBool(app, "ensureConnectedWorkspace")),
                            NewPropertyEditor(null, MobileObjectProperty.GetValue(app, "actionTimeout")))
                    }, 1, 7
                },
            }
        };
        // Two equal star columns: gLeft is added at column 0 and gRight at column 1, both with top
        // 1.
        layout.Children.Add(new Grid()
        {
            RowSpacing = 20,
            ColumnSpacing = 20,
            ColumnDefinitions =
            {
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
            },

            Children =
            {
                {
                    new ScrollView()
                    {
                        Orientation = ScrollOrientation.Vertical,
                        Content = gLeft,
                    }, 0, 1
                },
                {
                    new ScrollView()
                    {
                        Orientation = ScrollOrientation.Vertical,
                        Content = gRight,
                    }, 1, 1
                }
            }
        });
    }
    /// <summary>
    /// Returns the names of obj's properties whose Type is in types, sorted with the default string
    /// comparer; an empty array means no filter. For example, with properties c and a of a listed
    /// type and b of another type, the result is [a, c]; with an empty array it is [a, b, c].
    /// </summary>
    private static List<string> BuildColumns(MobileObjectType[] types, MobileObject obj)
    {
        // A null obj yields null, and duplicate names are kept. A null types array throws only
        // when there is a property to test, because the query runs at ToList.
        return obj?.Properties.Where(p => types.Length == 0 || types.Contains(p.Type)).Select(p => p.Name).OrderBy(p => p).ToList();
    }
}
#endregion
}
