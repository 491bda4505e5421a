/*
 * Edits the menu items of a designed mobile object in a Xamarin.Forms view. Setting MobileHost or
 * DataSource runs ShowData, which wraps each of the object's MenuItems in a MenuItemDataModel and
 * binds the list to lvOptions. Nothing is built until both the designed host and the data source
 * exist. OnChanged is subscribed to the collection and passed to the per-item name editor; it
 * copies the collection back into the object's MenuItems, adds missing special permissions and
 * raises Changed. Items are added from the two text boxes and deleted from each item's settings
 * panel after a confirmation.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Label = Evdanex.AppStudio.Client.Views.Label;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class MenuDesignBox : ContentView
    {
        DesignerService _ds;
        ObservableCollection<MenuItemDataModel> _data;

        MobileHost _mobileHost;
        public MobileHost MobileHost
        {
            get { return _mobileHost; }
            set
            {
                _mobileHost = value;
                // The setter reads ApplicationService at once, so a null host throws here, and a
                // service that is not a DesignerService fails the cast.
                _ds = (DesignerService)_mobileHost.ApplicationService;
                ShowData();
            }
        }

        MobileObject _dataSource;
        public MobileObject DataSource
        {
            get { return _dataSource; }
            set
            {
                _dataSource = value;
                ShowData();
            }
        }


        void ShowData()
        {
            // The add panel is hidden for read-only designers; nothing here makes it visible
            // again.
            if (_ds != null && _ds.IsReadOnly)
                AddPanel.IsVisible = false;

            var mh = CommonDesigner.GetDesignedHost(MobileHost);
            var obj = DataSource;
            // Returning early leaves _data unset, so ButtonAdd_Click and OnChanged do nothing
            // until both the designed host and the data source are available.
            if (mh == null || obj == null)
                return;

            // A new collection is built on every call, so item models from an earlier call are
            // replaced rather than reused.
            _data = new ObservableCollection<MenuItemDataModel>();
            foreach (var menuItem in obj.MenuItems)
                _data.Add(new MenuItemDataModel(mh, menuItem));

            lvOptions.ItemsSource = _data;

            hName.Text = MobileHost.Translator["Property.ViewItem.Name"];
            hDisplayName.Text = MobileHost.Translator["Property.ViewItem.tidDisplayName"];


            // Attach a sticker to handle unsubscribe from collection changed.
            _data.SubscribeToCollectionChanged(OnChanged).Stick(this);
        }

        public event EventHandler Changed;

        /// <summary>
        /// The constructor wires the add button and builds the row template; data arrives later
        /// through the property setters.
        /// </summary>
        public MenuDesignBox()
        {
            InitializeComponent();

            this.buttonAdd.SystemImage = SystemImage.AndroidContentAddCircle;
            buttonAdd.Command = DelegateCommand.CreateWeak(_ => ButtonAdd_Click());

            // Main list view items template
            this.lvOptions.ItemTemplate = new DataTemplate(() =>
            {
                // Two equal star columns put the item name on the left and its translated display
                // name on the right.
                var smartGrid = new SmartGrid();
                smartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                smartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                smartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var l1 = new Label
                {
                    TextStyle = "Data",
                    VerticalOptions = LayoutOptions.Center,
                    MinimumWidthRequest = 40,
                    Margin = new Thickness(4)
                };
                l1.SetBinding(Xamarin.Forms.Label.TextProperty, "MobileMenuItem.Name");
                smartGrid.Children.Add(l1);

                var l2 = new Label
                {
                    TextStyle = "Data",
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(4)
                };
                l2.SetBinding(Xamarin.Forms.Label.TextProperty, "DisplayName");
                Grid.SetColumn(l2, 1);
                smartGrid.Children.Add(l2);
                // Each row gets its own ViewDesigner, built from the MobileHost current when the
                // template is instantiated.
                var vd = new ViewDesigner(MobileHost);

                var actionBox = new ActionBox(null) { Content = smartGrid };
                actionBox.Command = DelegateCommand.CreateWeak(async _ =>
                {
                    // The row's BindingContext is the MenuItemDataModel it displays; any other
                    // context opens no settings.
                    var o = actionBox.BindingContext;
                    if (!(o is MenuItemDataModel menuData))
                        return;

                    var stack = new StackLayout { Orientation = StackOrientation.Vertical };
                    var menuItem = menuData.MobileMenuItem;
                    // Only the name editor passes OnChanged, so a rename rewrites MenuItems and
                    // adds a permission under the new name; the other editors rely on onChanged to
                    // refresh the row.
                    vd.AppendTextEditor(stack, menuItem, nameof(MobileMenuItem.Name), "Property.ViewItem.Name", false, OnChanged);
                    vd.AppendTidEditor(stack, menuItem, nameof(MobileMenuItem.tidDisplayName), "Property.ViewItem.tidDisplayName");
                    vd.AppendTidEditor(stack, menuItem, nameof(MobileMenuItem.tidToolTip), "Property.ViewItem.tidToolTip");
                    vd.AppendBooleanEditor(stack, menuItem, nameof(MobileMenuItem.IsVisible), "Style.IsVisible");
                    vd.AppendEnumEditor<MobileMenuItem.MultipleModeEnum>(stack, menuItem, nameof(MobileMenuItem.MultipleMode), "MenuItem.MultipleMode", "MenuItem.MultipleMode.");
                    vd.AppendBooleanEditor(stack, menuItem, nameof(MobileMenuItem.IsJavaScriptNotifyEnabled), "Property.IsJavaScriptNotifyEnabled");
                    // The action editor is keyed by the item's name and the data source's name, so
                    // it reflects the name the item has when the panel opens.
                    await vd.AppendActionEditorAsync(stack, menuItem.Name, DataSource.Name, null, false, false, true);

                    Action onChanged = () => menuData.Invalidate();
                    ViewDesigner.ShowSettings(MobileHost.Translator["MenuItem"], stack, onChanged, actionBox, () =>
                    {
                        var actionItems = new System.Collections.Generic.List<ActionItem>();
                        // The delete action is offered only when the designer is not read-only;
                        // otherwise the panel gets an empty action list.
                        if (!_ds.IsReadOnly)
                        {
                            var actDelete = MobileMenuItem.GetDefaultActionItemPart(MobileHost, "@System.Delete");
                            actDelete.Command = DelegateCommand.CreateWeak(async _ =>
                            {
                                // Removing the model from _data fires the collection subscription,
                                // which runs OnChanged and drops the item from MenuItems.
                                if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"],
                                    MobileHost.Translator["!Menu.Delete"], null))
                                    _data.Remove(menuData);
                            });
                            actionItems.Add(actDelete);
                        }

                        return actionItems;
                    });
                });

                return actionBox;
            });
        }

        void ButtonAdd_Click()
        {
            if (_data != null)
            {
                var mh = GetMobileHostDesigned();
                // The display name is stored as "=" followed by the typed text; typing Open gives
                // "=Open". Neither the name nor duplicates are checked.
                var menuItem = new MobileMenuItem
                {
                    Name = tbName.Text,
                    tidDisplayName = $"={tbDisplayName.Text}"
                };

                // Adding to _data triggers the collection subscription, so the object is updated
                // before the text boxes are cleared.
                _data.Add(new MenuItemDataModel(mh, menuItem));
                tbName.Text = "";
                tbDisplayName.Text = "";
            }
        }

        MobileHost GetMobileHostDesigned()
        {
            return CommonDesigner.GetDesignedHost(MobileHost);
        }

        void OnChanged()
        {
            var obj = DataSource;
            if (obj != null && _data != null)
            {
                // Clearing and re-adding keeps MenuItems in exactly the list's order, including
                // any items that share a name.
                obj.MenuItems.Clear();
                obj.MenuItems.AddRange(_data.Select(d => d.MobileMenuItem));
                SaveChanges();
            }
        }

        void SaveChanges()
        {
            // Add a menu item permission for each menu item that has none yet
            var obj = DataSource;
            if (obj != null)
            {
                foreach (var mi in obj.MenuItems)
                {
                    // A special permission matches an item by name; permissions are only added
                    // here, never removed, so renamed or deleted items keep theirs.
                    var perm = obj.AvailablePermissions.FirstOrDefault(p =>
                        p.Name == MobilePermissionName.Special && p.SpecialName == mi.Name);

                    if (perm == null)
                        obj.AvailablePermissions.Add(new MobilePermission
                        {
                            ObjectName = obj.Name,
                            Name = MobilePermissionName.Special,
                            SpecialName = mi.Name
                        });
                }
            }

            // Changed is raised after the permission pass so listeners see MenuItems and
            // permissions already in sync.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Row view model pairing a menu item with the designed host whose Translator resolves its
        /// text ids.
        /// </summary>
        public class MenuItemDataModel : ViewModelBase
        {
            readonly MobileHost _mh;

            public MenuItemDataModel(MobileHost mh, MobileMenuItem mi)
            {
                _mh = mh;
                MobileMenuItem = mi;
            }

            /// <summary>
            /// The translation is read on every access rather than stored, so bound labels change
            /// only when Invalidate raises a notification.
            /// </summary>
            public string DisplayName => _mh.Translator[MobileMenuItem.tidDisplayName];

            public string ToolTip => _mh.Translator[MobileMenuItem.tidToolTip];

            public MobileMenuItem MobileMenuItem { get; set; }

            /// <summary>
            /// Raises all three properties so a row re-reads its name and translated texts after
            /// its settings are edited.
            /// </summary>
            internal void Invalidate()
            {
                OnPropertyChanged(nameof(MobileMenuItem));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ToolTip));
            }
        }
    }
}
