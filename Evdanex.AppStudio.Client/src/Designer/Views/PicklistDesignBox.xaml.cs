/*
 * Edits the option list of a picklist property in the designer. The constructor assigns the host
 * and then the property's picklist metadata, and each assignment reruns ShowData. ShowData wraps
 * every option in a data model bound to lvOptions and wires the sorted, multi-select and separator
 * controls back to the metadata. Any change to that wrapper collection or those controls runs
 * OnChanged, which copies the wrapper order into the metadata's Options and raises Changed.
 * Tapping a row opens a settings panel with editors for the option and a confirmed delete action.
 * ShowData reads _ds, so MobileHost must be assigned before DataSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer.Views
{
    public sealed partial class PicklistDesignBox: ContentView
    {
        /// <summary>
        /// Wraps one PicklistOption for list binding, resolving its text and image through the host
        /// it was built with; ShowData and ButtonAdd_Click pass the designed host.
        /// </summary>
        public class PicklistOptionDataModel: ViewModelBase
        {
            private readonly MobileHost _mh;

            public View Image
            {
                get
                {
                    // The lookup runs on every read, so the result follows the option's current
                    // ImageName: a 16x16 image view when the application has that image, otherwise
                    // null.
                    MobileImage image = this._mh.Application.GetImage(this.PicklistOption.ImageName, false);
                    bool flag = image != null;
                    View result;
                    if (flag)
                    {
                        result = new Evdanex.AppStudio.Client.Views.Image
                        {
                            Source = image,
                            WidthRequest = 16.0,
                            HeightRequest = 16.0
                        };
                    }
                    else
                    {
                        result = null;
                    }
                    return result;
                }
            }

            public string DisplayName
            {
                get
                {
                    // The tid is looked up on every read, so editing tidDisplayName shows up once
                    // the property change is raised.
                    return this._mh.Translator[this.PicklistOption.tidDisplayName];
                }
            }

            public PicklistOption PicklistOption
            {
                get;
                set;
            }

            public PicklistOptionDataModel(MobileHost mh, PicklistOption po)
            {
                this._mh = mh;
                this.PicklistOption = po;
            }

            /// <summary>
            /// Raises change notifications for all three properties so bindings re-read them;
            /// ShowOptionSettings hands this to ViewDesigner.ShowSettings.
            /// </summary>
            internal void Invalidate()
            {
                base.OnPropertyChanged("PicklistOption", false);
                base.OnPropertyChanged("DisplayName", false);
                base.OnPropertyChanged("Image", false);
            }
        }

        private readonly CommonDesigner _designer;

        private readonly string _objectName;

        private readonly MobileObjectProperty _property;

        private readonly bool _isFilter;

        /// <summary>
        /// The property's picklist metadata that OnChanged writes the edited option list back into.
        /// </summary>
        private MobileObjectProperty.PicklistMetadata _dataSource;

        private DesignerService _ds;

        /// <summary>
        /// Wrapper collection that is both lvOptions' ItemsSource and the source of option order;
        /// it stays null until ShowData runs with a host and metadata, and ButtonAdd_Click and
        /// OnChanged do nothing while it is null.
        /// </summary>
        private ObservableCollection<PicklistDesignBox.PicklistOptionDataModel> _data;

        private MobileHost _mh;

        public MobileHost MobileHost
        {
            get
            {
                return this._mh;
            }
            // The explicit cast throws if the host's ApplicationService is not a DesignerService;
            // _ds must be set before ShowData, which reads IsReadOnly from it.
            private set
            {
                this._mh = value;
                this._ds = (DesignerService)this._mh.ApplicationService;
                this.ShowData();
            }
        }

        public MobileObjectProperty.PicklistMetadata DataSource
        {
            get
            {
                return this._dataSource;
            }
            // Assigning the metadata rebuilds the whole view through ShowData.
            private set
            {
                this._dataSource = value;
                this.ShowData();
            }
        }

        /// <summary>
        /// Raised by SaveChanges after every write-back of options or picklist settings.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Chains to the parameterless constructor so the XAML controls and row template exist
        /// before ShowData touches them; MobileHost is set first because ShowData needs _ds, and at
        /// that point DataSource is still null so the rebuild is skipped.
        /// </summary>
        public PicklistDesignBox(CommonDesigner designer, string objectName, MobileObjectProperty property, bool isFilter) : this()
        {
            this._designer = designer;
            this._objectName = objectName;
            this._property = property;
            this._isFilter = isFilter;
            this.MobileHost = this._designer.MobileHost;
            this.DataSource = this._property.PicklistInfo;
        }

        private void ShowData()
        {
            // In read-only mode adding is hidden and the settings controls are disabled; nothing
            // in this class turns them back on.
            bool isReadOnly = this._ds.IsReadOnly;
            if (isReadOnly)
            {
                this.AddPanel.IsVisible = false;
                this.cbIsMultiSelect.IsEnabled = false;
                this.cbIsSorted.IsEnabled = false;
                this.tbListSeparator.IsReadOnly = true;
            }
            // Options are wrapped with the designed host, while the captions below are translated
            // with the designer's own host.
            MobileHost designedHost = CommonDesigner.GetDesignedHost(this.MobileHost);
            MobileObjectProperty.PicklistMetadata dataSource = this.DataSource;
            bool flag = designedHost != null && dataSource != null;
            if (flag)
            {
                // Each call builds a fresh collection and replaces the list's items with it.
                this._data = new ObservableCollection<PicklistDesignBox.PicklistOptionDataModel>();
                foreach (PicklistOption current in dataSource.Options)
                {
                    this._data.Add(new PicklistDesignBox.PicklistOptionDataModel(designedHost, current));
                }
                this.lvOptions.ItemsSource = this._data;
                this.hSerializedValue.Text = this.MobileHost.Translator["SerializedValue"];
                this.hDisplayName.Text = this.MobileHost.Translator["Property.ViewItem.tidDisplayName"];
                this.cbIsSorted.Text = this.MobileHost.Translator["IsSorted"];
                this.cbIsMultiSelect.Text = this.MobileHost.Translator["Reference.IsMultiSelect"];
                this.tbListSeparatorLabel.Text = this.MobileHost.Translator["Reference.ListSeparator"];
                // Adds and removes on _data, from ButtonAdd_Click or the delete action, reach the
                // metadata through this subscription to OnChanged.
                this._data.SubscribeToCollectionChanged(new Action(this.OnChanged)).Stick(this, false);
                this.cbIsSorted.IsChecked = new bool?(dataSource.IsSorted);
                this.cbIsSorted.WhenStateChanged.Subscribe(delegate(bool? state)
                {
                    // "state == true" maps an indeterminate (null) state to false.
                    dataSource.IsSorted = (state == true);
                    this.OnChanged();
                }).Stick(this.cbIsSorted, false);
                this.cbIsMultiSelect.IsChecked = new bool?(dataSource.IsMultiSelect);
                this.cbIsMultiSelect.WhenStateChanged.Subscribe(delegate(bool? state)
                {
                    dataSource.IsMultiSelect = (state == true);
                    this.OnChanged();
                    // The separator panel is shown or hidden to follow the new multi-select state.
                    this.SetMultiselectVisibility();
                }).Stick(this.cbIsMultiSelect, false);
                this.SetMultiselectVisibility();
                this.tbListSeparator.Text = dataSource.ListSeparator;
                // Every text change writes the separator and calls OnChanged, which rebuilds
                // Options and raises Changed.
                this.tbListSeparator.TextChanged += delegate(object s, TextChangedEventArgs e)
                {
                    dataSource.ListSeparator = this.tbListSeparator.Text;
                    this.OnChanged();
                };
            }
        }

        private void SetMultiselectVisibility()
        {
            bool isVisible;
            bool? isChecked = this.cbIsMultiSelect.IsChecked;
            bool flag = true;
            // Visible only when IsChecked is exactly true: null gives HasValue false and false
            // fails the comparison, so both hide the panel.
            isVisible = (isChecked.GetValueOrDefault() == flag & isChecked.HasValue);
            this.ListSeparatorPanel.IsVisible = isVisible;
        }

        public PicklistDesignBox()
        {
            this.InitializeComponent();
            this.buttonAdd.SystemImage = SystemImage.Add;
            this.buttonAdd.IsSquare = true;
            this.buttonAdd.Command = DelegateCommand.CreateWeak(delegate(object _)
            {
                this.ButtonAdd_Click();
            }, false, null, null, null);
            // Each row is a horizontal layout holding an ActionBox whose content shows the
            // serialized value, an image slot and the display name; sp is captured so the tap
            // command can read the row's binding context.
            this.lvOptions.ItemTemplate = new DataTemplate(delegate
            {
                StackLayout sp = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10.0
                };
                StackLayout stackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10.0
                };
                Label label = new Evdanex.AppStudio.Client.Views.Label
                {
                    TextStyle = "Data",
                    VerticalOptions = LayoutOptions.Center,
                    MinimumWidthRequest = 40.0
                };
                label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("PicklistOption.SerializedValue", BindingMode.Default, null, null, null, null));
                stackLayout.Children.Add(label);
                SmartGrid content = new SmartGrid();
                stackLayout.Children.Add(content);
                // The image is assigned from code each time the row receives a new data model;
                // when the context is not a data model the slot keeps its previous content.
                content.BindingContextChanged += delegate(object s, EventArgs e)
                {
                    PicklistDesignBox.PicklistOptionDataModel picklistOptionDataModel = content.BindingContext as PicklistDesignBox.PicklistOptionDataModel;
                    if (picklistOptionDataModel != null)
                    {
                        content.Content = picklistOptionDataModel.Image;
                    }
                };
                Label label2 = new Evdanex.AppStudio.Client.Views.Label
                {
                    TextStyle = "Data",
                    VerticalOptions = LayoutOptions.Center,
                    MinimumWidthRequest = 20.0
                };
                label2.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("DisplayName", BindingMode.Default, null, null, null, null));
                stackLayout.Children.Add(label2);
                ActionBox item = new ActionBox(null)
                {
                    Content = stackLayout,
                    Command = DelegateCommand.CreateWeak(delegate(object _)
                    {
                        this.ShowOptionSettings(sp);
                    }, false, null, null, null)
                };
                sp.Children.Add(item);
                return sp;
            });
        }

        private void ShowOptionSettings(StackLayout sp)
        {
            // A row without a data model as its binding context opens nothing.
            PicklistDesignBox.PicklistOptionDataModel d = sp.BindingContext as PicklistDesignBox.PicklistOptionDataModel;
            if (d != null)
            {
                ViewDesigner viewDesigner = new ViewDesigner(this.MobileHost);
                StackLayout p = new StackLayout
                {
                    Orientation = StackOrientation.Vertical
                };
                PicklistOption picklistOption = d.PicklistOption;
                // The editors are tied to the option object by property name, so edits go straight
                // into the PicklistOption.
                viewDesigner.AppendTextEditor(p, picklistOption, "SerializedValue", "SerializedValue", false, null, false, false, true);
                viewDesigner.AppendTidEditor(p, picklistOption, "tidDisplayName", "Property.ViewItem.tidDisplayName", null);
                viewDesigner.AppendImageNameEditor(p, picklistOption, "ImageName", "Property.ViewItem.Image", null);
                // Visibility and selectable filter buttons are always added; the filter-criteria
                // button only when this box was created for a filter.
                this.AddFilterButton(p, picklistOption, "PicklistVisibilityCriteria:", () => picklistOption.VisibilityCriteria, delegate(Filter f)
                {
                    picklistOption.VisibilityCriteria = f;
                }, "PicklistOption.VisibilityCriteria");
                this.AddFilterButton(p, picklistOption, "PicklistSelectableCriteria:", () => picklistOption.SelectableCriteria, delegate(Filter f)
                {
                    picklistOption.SelectableCriteria = f;
                }, "PicklistOption.SelectableCriteria");
                bool isFilter = this._isFilter;
                if (isFilter)
                {
                    this.AddFilterButton(p, picklistOption, "PicklistFilterCriteria:", () => picklistOption.FilterCriteria, delegate(Filter f)
                    {
                        picklistOption.FilterCriteria = f;
                    }, "PicklistOption.FilterCriteria");
                }
                // The panel is titled with the translated "PicklistOption", anchored to the row,
                // calls Invalidate as its callback and builds its actions through
                // GetOptionActions.
                ViewDesigner.ShowSettings(this.MobileHost.Translator["PicklistOption"], p, new Action(d.Invalidate), sp, new Func<List<ActionItem>>(() => this.GetOptionActions(d)));
            }
        }

        /// <summary>
        /// Returns an empty list in read-only mode, otherwise a single delete action.
        /// </summary>
        private List<ActionItem> GetOptionActions(PicklistDesignBox.PicklistOptionDataModel d)
        {
            List<ActionItem> list = new List<ActionItem>();
            bool isReadOnly = this._ds.IsReadOnly;
            if (!isReadOnly)
            {
                ActionItem defaultActionItemPart = MobileMenuItem.GetDefaultActionItemPart(this.MobileHost, "@System.Delete");
                defaultActionItemPart.Command = DelegateCommand.CreateWeak(new Func<object, Task>(async delegate(object _)
                {
                    bool result = await this.MobileHost.Task.ConfirmAsync(this.MobileHost.Translator["!Confirm.Delete"], this.MobileHost.Translator["!Menu.Delete"], null);
                    if (result)
                    {
                        // Removing from _data fires the collection subscription, so OnChanged
                        // drops the option from the metadata and raises Changed.
                        this._data.Remove(d);
                    }
                }), false, null, null);
                list.Add(defaultActionItemPart);
            }
            return list;
        }

        /// <summary>
        /// Adds a button labelled by the translated tid that opens a dynamic designer view for one
        /// of the option's filters; ConfigureAddEditButton gets whether the filter existed when the
        /// panel was built.
        /// </summary>
        private void AddFilterButton(StackLayout p, PicklistOption picklistOption, string viewPrefix, Func<Filter> getFilter, Action<Filter> setFilter, string tid)
        {
            MobileButton mobileButton = new MobileButton
            {
                Text = this.MobileHost.Translator[tid],
                VerticalOptions = LayoutOptions.Center,
                Command = DelegateCommand.CreateWeak(new Func<object, Task>(async delegate(object _)
                {
                    if (getFilter() == null)
                    {
                        // A missing filter is replaced by an empty Filter before navigating, so
                        // the getter returns non-null afterwards.
                        setFilter(new Filter());
                    }
                    // The view name is the prefix plus the option's position in the property's
                    // options; for the third option's visibility filter that gives
                    // "PicklistVisibilityCriteria:2".
                    int index = this._property.PicklistInfo.Options.IndexOf(picklistOption);
                    QueryString query = QueryString.Create(null).SetValue("Name", viewPrefix + index.ToString());
                    await this._designer.NavigateToMADSAsync(this._objectName, this._property, this._isFilter, "System.Dynamic:" + query?.ToString());
                }), false, null, null)
            };
            this._designer.ConfigureAddEditButton(mobileButton, getFilter() != null);
            p.Children.Add(mobileButton);
        }

        private void ButtonAdd_Click()
        {
            // Nothing is added until ShowData has built the collection.
            bool flag = this._data == null;
            if (!flag)
            {
                MobileHost designedHost = CommonDesigner.GetDesignedHost(this.MobileHost);
                PicklistOption po = new PicklistOption
                {
                    SerializedValue = this.tbSerializedValue.Text,
                    tidDisplayName = "=" + this.tbDisplayName.Text
                };
                // Adding to _data triggers OnChanged through the collection subscription before
                // the input boxes are cleared.
                this._data.Add(new PicklistDesignBox.PicklistOptionDataModel(designedHost, po));
                this.tbSerializedValue.Text = "";
                this.tbDisplayName.Text = "";
            }
        }

        /// <summary>
        /// Replaces the metadata's options wholesale with the wrapper order; for example, with rows
        /// [A, B], deleting A leaves Options as [B]. Nothing happens while either side is null.
        /// </summary>
        private void OnChanged()
        {
            MobileObjectProperty.PicklistMetadata dataSource = this.DataSource;
            bool flag = dataSource != null && this._data != null;
            if (flag)
            {
                dataSource.Options.Clear();
                dataSource.Options.AddRange(this._data.Select((PicklistDesignBox.PicklistOptionDataModel d) => d.PicklistOption));
                this.SaveChanges();
            }
        }

        private void SaveChanges()
        {
            // The handler is copied to a local so a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            EventHandler changed = this.Changed;
            bool flag = changed != null;
            if (flag)
            {
                changed(this, EventArgs.Empty);
            }
        }
    }
}
