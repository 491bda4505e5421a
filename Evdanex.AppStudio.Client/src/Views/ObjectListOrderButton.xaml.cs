/*
 * Builds a 32-unit button that, when tapped, opens a flyout for editing the sort orders of the
 * selected view's query. Both order images share one command, which clones the query's orders into
 * a list and binds it to an order design box. Done stores the list as the selected object's custom
 * orders, and Clean resets it.
 */
namespace Evdanex.AppStudio.Client.Views
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Input;
	using Designer.Views;
	using Layouts;
	using Evdanex.AppStudio.Client.Extensions;
	using Evdanex.AppStudio.Extensions;
	using Evdanex.AppStudio.Model;
	using Evdanex.AppStudio.Runtime;
	using Pages;
	using Pages.Common;
	using ViewModels;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ObjectListOrderButton
	{
		public ObjectListOrderButton()
		{
			this.InitializeComponent();
			this.Root.WidthRequest = 32.0;
			this.Root.HeightRequest = 32.0;
			this.orderEmpty.ItemSize = 32.0;
			this.orderFilled.ItemSize = 32.0;
			var ux = ApplicationService.Browser.UserExperience;

			ICommand orderCommand = DelegateCommand.CreateWeak(parameter =>
			{
				// Nothing opens unless the binding context is an ObjectListViewModel whose
				// selected object has a selected view.
				var m = this.BindingContext as ObjectListViewModel;

				if (m != null)
				{
					ObjectListViewModel.ObjectItem so = m.SelectedObject;
					ObjectListViewModel.ObjectViewItem sv = so?.SelectedView;

					if (sv != null)
					{
						MobileQuery q = sv.GetQuery();

						// When a group query exists, its orders are edited instead of the view
						// query's own.
						if (q.GroupQuery != null)
							q = q.GroupQuery;

						List<ViewOrder> orders = q.Orders.Select(o => o.Clone()).ToList();
						MobileHost mh = m.MobileHost;
						var odb = new OrdersDesignBox(mh, m.MobileHost.Application.GetObject(q.ObjectName), null) { ItemsSource = orders };

						var grid = new SmartGrid
						{
							BackgroundColor = MobileView.SystemBackgroundColor.GetColor(),
							MinimumWidthRequest = 160,
							ColumnDefinitions =
							{
								new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}, //0
								new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}, //1
							},
							RowDefinitions =
							{
								new RowDefinition {Height = GridLength.Auto}, //0
								new RowDefinition {Height = GridLength.Auto}, //1
							}
						};

						Grid.SetColumnSpan(odb, 2);
						grid.Children.Add(odb);
						RootFrame.Flyout f = PageState.Current.RootFrame.CreateFlyout();

						var orderAccept = new MobileButton
						{
							SystemImage = SystemImage.Done,
							Text = mh.Translator["!Menu.Done"],
							Command = DelegateCommand.CreateWeak(p =>
							{
								// A non-empty list that equals, element by element, the orders
								// from GetQuery(true) is cleared before it is stored. The orders
								// variable is read through the closure, so a list that Clean
								// replaced is the one checked.
								if (orders.Count > 0 && sv.GetQuery(true).Orders.ToArray().ArraysEqual(orders.ToArray()))
									orders.Clear();

								so.CustomOrders = orders;
								f.Close();
							})
						};

						Grid.SetRow(orderAccept, 1);
						grid.Children.Add(orderAccept);

						var orderEmpty = new MobileButton
						{
							SystemImage = SystemImage.Clean,
							Text = mh.Translator["!Menu.Clean"],
							Command = DelegateCommand.CreateWeak(p =>
							{
								// This reassigns the captured orders variable, so Done stores the
								// new list, and it rebinds the design box to show it.
								orders = sv.GetQuery(true).Orders.Select(o => o.Clone()).ToList();
								odb.ItemsSource = orders;
							})
						};

						Grid.SetColumn(orderEmpty, 1);
						Grid.SetRow(orderEmpty, 1);
						grid.Children.Add(orderEmpty);
						f.Show(grid);
					}
				}
			});

			this.orderEmpty.Image = ux.GetSystemImage(SystemImage.OrderEmpty);
			this.orderEmpty.Command = orderCommand;
			this.orderFilled.Image = ux.GetSystemImage(SystemImage.OrderFilled);
			this.orderFilled.Command = orderCommand;
		} //constructor
	}
} //namespace
