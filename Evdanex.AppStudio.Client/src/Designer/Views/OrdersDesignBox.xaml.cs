/*
 * Edits a list of sort orders over a mobile object's filterable properties: a picker chooses the
 * property, a toggle button chooses the direction, and an add button appends the order. Setting
 * ItemsSource copies the caller's list into an observable collection that
 * LayoutViewSynchronization renders as rows, each with a direction toggle, a label and a delete
 * button. Every add, remove or direction change is written back into the same caller list, then
 * Changed is raised. Until ItemsSource is set, nothing can be added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Data;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class OrdersDesignBox : ContentView
	{
		/// <summary>
		/// Raised after the caller's ItemsSource list has been refilled from the edited rows.
		/// </summary>
		public event EventHandler Changed;
		/// <summary>
		/// Working copy that the rows display; null until ItemsSource receives a non-null list.
		/// </summary>
		private ObservableCollection<ViewOrder> data;

		class PickerItem
		{
			public string Name { get; set; }

			public string DisplayName { get; set; }
		}

		private LayoutViewSynchronization _lvs = null;

		private static readonly MobileImage MiSortAsc = ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.MeasureStepFront);
		private static readonly MobileImage MiSortDesc = ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.MeasureStepBack);
		private static readonly MobileImage MiDelete = ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.Delete);

		/// <summary>
		/// The direction is stored only in the toggle button's image and read back by comparing it
		/// with the ascending image.
		/// </summary>
		private bool IsSortAsc
		{
			get => ButtonSortAdd.Image == MiSortAsc;
			set => ButtonSortAdd.Image = value ? MiSortAsc : MiSortDesc;
		}

		private MobileHost _mh;
		private MobileObject _obj;
		private readonly object _sticker = new object();

        public OrdersDesignBox(MobileHost mh, MobileObject obj, DesignerService ds = null)
		{
			InitializeComponent();

            _mh = mh;
            _obj = obj;

            // With no object the picker stays empty and nothing can be selected for adding.
            List<PickerItem> properties = obj != null ? (from pn in _obj.GetFilterablePropertyNames() select new PickerItem() { Name = pn, DisplayName = PropertyNameToDisplayName(pn) }).OrderBy(i => i.DisplayName).ToList() : new List<PickerItem>();

			cbProperties.ItemDisplayBinding = new Binding("DisplayName");
			cbProperties.ItemsSource = properties;
			if (cbProperties.Items.Count > 0)
				cbProperties.SelectedIndex = 0;

			ButtonSortAdd.Image = MiSortAsc;

            ButtonSortAdd.Command = DelegateCommand.CreateWeak(_ =>
            {
                IsSortAsc = !IsSortAsc;
            });

            ButtonAdd.Command = DelegateCommand.CreateWeak(_ =>
            {
                if(data != null)
                {
                    if (cbProperties.SelectedItem != null)
                    {
                        var pi = cbProperties.SelectedItem as PickerItem;
                        if (pi != null)
                        {
                            // The second argument is the opposite of the toggle state, so the
                            // ascending image yields a non-descending order.
                            var vo = new ViewOrder(pi.Name, !IsSortAsc);
                            // Adding raises the collection-changed subscription from ShowData,
                            // which calls OnChanged.
                            data.Add(vo);
        				}
                    }
                }
        	});
			ButtonAdd.SystemImage = SystemImage.Accept;

			// Read-only mode hides only the add controls; the rows' toggle and delete buttons are
			// still built.
			if (ds != null && ds.IsReadOnly)
			{
				cbProperties.IsVisible = false;
				ButtonSortAdd.IsVisible = false;
				ButtonAdd.IsVisible = false;
			}
		}

		/// <summary>
		/// Assigning the same list again does not rebuild the rows, because OnChanged mutates that
		/// list in place.
		/// </summary>
		public List<ViewOrder> ItemsSource
		{
			get { return _itemsSource; }
			set
			{
				if (_itemsSource != value)
				{
					_itemsSource = value;
					ShowData();
				}
			}
		}

		/// <summary>
		/// Uses the translated header; when that equals the raw name, it falls back to a
		/// differently translated header of a matching item in the View or List view. Example:
		/// "Qty" with no translation, but a view item whose header translates to "Quantity", gives
		/// "Quantity".
		/// </summary>
		private string PropertyNameToDisplayName(string pn)
		{
			string ValidName(string s)
			{
				// A single space replaces an empty name so the picker and label still render an
				// entry.
				if (string.IsNullOrEmpty(s))
					s = " ";
				return s;
			}

			string result = _mh.Translator[ViewItemData.GetPropertyTidHeader("!*", _obj.GetProperty(pn))];
			if(result == pn)
			{
				foreach (var vt in new MobileObjectViewType[] { MobileObjectViewType.View, MobileObjectViewType.List })
				{
					var view = _obj.GetView(vt, null);
					if (view != null)
					{
						foreach (var viewItem in view.GetAllViewItems().OfType<ViewItemData>().Where(vid => vid.PropertyName == pn))
						{
							var n1 = _mh.Translator[viewItem.GetPropertyTidHeader(_obj)];
							if(!string.IsNullOrWhiteSpace(n1) && n1 != result)
								return ValidName(n1);
						}
					}
				}
			}

			return ValidName(result);
		}

        List<ViewOrder> _itemsSource;

        void ShowData()
		{
			// Dropped first so a null list leaves no stale synchronization.
			_lvs = null;

			var itemsSource = ItemsSource;
			if (itemsSource == null)
				return;

			data = new ObservableCollection<ViewOrder>();
            foreach (var filter in itemsSource)
                data.Add(filter);
            
            // The factory builds one three-column row per order: toggle, name filling the
            // remaining width, delete.
            _lvs = new LayoutViewSynchronization(lvOrders, data, o =>
			{
				var vo = (ViewOrder)o;
				var g = new SmartGrid();

				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				var ascDes = new MobileButton { VerticalOptions = LayoutOptions.Center, IsSquare = true };

				ascDes.Command = DelegateCommand.CreateWeak(_ =>
				{
					// Changing a property of an item raises no collection change, so OnChanged is
					// called directly here.
					vo.Descending = !vo.Descending;
					OnChanged();
					DoAscDecImage();
				});
				void DoAscDecImage() => ascDes.Image = vo.Descending ? MiSortDesc : MiSortAsc;
				DoAscDecImage();

				g.Children.Add(ascDes);

				var name = new Label
				{
					Text = PropertyNameToDisplayName(vo.PropertyName),
					VerticalOptions = LayoutOptions.Center,
				};
				Grid.SetColumn(name, 1);
				g.Children.Add(name);

				// Removal goes through the collection, so the subscription writes the change back.
				var delete = new MobileButton { VerticalOptions = LayoutOptions.Center, IsSquare = true, Image = MiDelete, Command = DelegateCommand.CreateWeak(a => data.Remove(vo)) };
				Grid.SetColumn(delete, 2);
				g.Children.Add(delete);

				return Task.FromResult(new VirtualListItem(g));
			});

			// Resetting the shared sticker before subscribing ties the subscription to the newly
			// built collection on each rebuild.
			Sticker.Reset(_sticker);
			data.SubscribeToCollectionChanged(() => OnChanged()).Stick(_sticker);
		}

		private void OnChanged()
		{
			var itemsSource = ItemsSource;
			if (itemsSource != null && data != null)
			{
				// Refilled in place so the caller keeps the same list reference and sees the
				// current order.
				itemsSource.Clear();
                foreach (var vo in data)
					itemsSource.Add(vo);

				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
