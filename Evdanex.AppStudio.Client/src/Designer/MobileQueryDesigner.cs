/*
 * Builds the tabbed editor for a MobileQuery, with tabs for criteria, sort order, optional
 * parameters and an advanced option. Before the tabs are built, any top-level joins are folded
 * into the criteria filter and the query is given a default alias, so the criteria tab works on
 * one filter that carries the joins. Each tab's content factory wires its editor's change event to
 * SaveChanges and writes edits straight back into the passed query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using static Evdanex.AppStudio.Client.Views.Common.LayoutSettings;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime.Model;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	class MobileQueryDesigner : CommonDesigner
	{
		public MobileQueryDesigner(MobileHost mh) : base(mh)
		{ }

		public TabControl BuildDesignMobileQueryView(MobileQuery mq, IViewItemParameters vip = null, bool limitToDataSource = false)
		{
			if (mq.Joins.Count > 0)   // Normalize to ONLY Filters
			{
				// A quick-find criterion cannot carry joins, so it is wrapped in a new
				// And filter first. A null criterion becomes an And filter with no children.
				if (mq.Criteria == null || mq.Criteria.IsQuickFind)
				{
					var f = new Filter { Type = FilterType.And };

					if (mq.Criteria != null)
						f.Filters.Add(mq.Criteria);

					mq.Criteria = f;
				}

				// Joins move onto the criterion, and the query's own list is then emptied so they
				// are not held twice.
				mq.Criteria.Joins.AddRange(mq.Joins);
				mq.Joins.Clear();
			}

			// A missing alias is derived from the object name; for example, ObjectName Customer
			// gives a/Customer.
			if (mq.Alias == null)
				mq.Alias = "a/" + mq.ObjectName;

			var objAlias = mq.GetObjectAlias(true);
			// The query's own alias is the only one handed to the query builder.
			var aliases = new ObjectAlias[] { objAlias };

			var tabControl = new TabControl(MobileHost, new ScrollSettings { ColumnWidth = GridLength.Star, RowHeight = GridLength.Star }, tabPaneLocation: ItemLocation.Top, tabPanelAlignment: MobileStyleText.TextAlignmentEnum.Left);

			tabControl.Items.Add(new TabItem
			{
				Header = MobileHost.Translator["!Criteria"],
				Content = () =>
				{
					var layout = new QueryBuilder(MobileHost, aliases, limitToDataSource);
					// Every filter change replaces the query's criterion and persists the design.
					layout.FilterChanged += (s, e) =>
					{
						mq.Criteria = layout.Filter;
						SaveChanges();
					};

					layout.Filter = mq.Criteria;

					return layout;
				}
			});

			var obj = DesignedApplication.GetObject(mq.ObjectName, false);

			tabControl.Items.Add(new TabItem
			{
				Header = MobileHost.Translator["!Order"],
				Content = () =>
				{
					// The order editor receives the query's Orders list, and each Changed event
					// saves the design.
					var layout = new OrdersDesignBox(DesignedHost, obj, (DesignerService)MobileHost.ApplicationService) { ItemsSource = mq.Orders };
					layout.Changed += (s2, e2) => SaveChanges();

					return new ScrollView() { Content = layout, Orientation = ScrollOrientation.Vertical };
				}
			});

			// The parameters tab is added only when view item parameters are supplied, and it is
			// marked to rebuild its content.
			if (vip != null)
			{

				var tabParameters = new TabItem
				{
					Header = MobileHost.Translator["!DesignerSettings.Properties.Parameters"],
					Content = () =>
					{
						// Parametri
						var panel = new StackLayout { Orientation = StackOrientation.Vertical };
						var all = mq.GetParameters();
						var settings = CommonDesigner.GetCurrentParametersFromAvailable(vip, all);
						new ViewDesigner(MobileHost).AppendParametersEditor(panel, settings, all, vip, true);
						return panel;
					},
					AlwaysRebuildContent = true,
				};

				tabControl.Items.Add(tabParameters);

			}

			tabControl.Items.Add(new TabItem
			{
				Header = MobileHost.Translator["!Advanced"],
				Content = () =>
				{
					var panel = new StackLayout { Orientation = StackOrientation.Vertical };
					AppendTextEditor(panel, mq, nameof(MobileQuery.Option), "!Query.Option", true);

					return panel;
				}
			});

			return tabControl;
		}
	}
}
