/*
 * Provides the designer box for adding filter items (value conditions, property-to-property self
 * conditions and nested filters) to a filter. It also builds the tree nodes that show and edit
 * each item. The instance side runs the add form: the type picker chooses which controls are
 * visible, the alias picker reloads the property list, and the add button writes a new model
 * object into Location and inserts its view under ViewLocation. The static BuildView overloads
 * turn a Filter, FilterCondition or FilterSelfCondition into a TreeViewItem. Each node's header
 * opens a settings editor and refreshes its summary label when the editor saves. Property lists
 * for both sides come from the same alias lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Reactive.Linq;
using System.ComponentModel;
using Evdanex.AppStudio.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Designer.Views;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Entry = Evdanex.AppStudio.Client.Views.Entry;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public sealed partial class FilterItemDesignBox : ContentView
	{
		/// <summary>
		/// Host used for translation, the designed application and menus; only set by the full
		/// constructor.
		/// </summary>
		readonly MobileHost _mh;
		readonly Action _saveChanges;
		/// <summary>
		/// Supplies the context menu for a tree node; may be null, in which case
		/// ConfigureContextCommand attaches no context command.
		/// </summary>
		readonly Func<TreeViewItem, List<ActionItem>> _getDesignerMenu;
		/// <summary>
		/// When true, property lists for the main object keep only data-source-backed properties
		/// (see GetPropertyNames).
		/// </summary>
		readonly bool _limitToDataSource;
		readonly Func<List<MobileParameter>> _getParameters;

		readonly string _objectName;
		readonly string _filterObjectName;
		/// <summary>
		/// Extra object aliases usable in conditions; entries marked IsDefault are left out of the
		/// alias picker.
		/// </summary>
		readonly ObjectAlias[] _aliases;

		readonly Picker _cbOperator;
		readonly Picker _cbSelfOperator;
		/// <summary>
		/// Not readonly because FillAlias replaces it (or sets it to null) every time the item type
		/// changes.
		/// </summary>
		Picker _pickerAlias;
		readonly bool _showRelation;

		/// <summary>
		/// Only sets up the XAML controls and the add button; the model-related fields stay unset
		/// unless the other constructor chains through here.
		/// </summary>
		public FilterItemDesignBox()
		{
			InitializeComponent();

			ViewBuilder.ConfigureEditorSize(tbValue);

			buttonAdd.SystemImage = SystemImage.Add;
			buttonAdd.Command = DelegateCommand.CreateWeak(_ => Button_Click());
		}

		public FilterItemDesignBox(MobileHost mh, string objectName, string filterObjectName, bool showRelation, ObjectAlias[] aliases,
			Action saveChanges, Func<TreeViewItem, List<ActionItem>> getDesignerMenu, bool limitToDataSource,
			Func<List<MobileParameter>> getParameters = null)
			: this()
		{
			_objectName = objectName;
			_filterObjectName = filterObjectName;
			_showRelation = showRelation;
			_aliases = aliases;

			_mh = mh;
			_saveChanges = saveChanges;
			_getDesignerMenu = getDesignerMenu;
			_limitToDataSource = limitToDataSource;
			_getParameters = getParameters;

			// Null and NotNull are left out of the choices; both operator pickers go into grid
			// column 4, and CbType_OnSelectedIndexChanged decides which one is visible.
			_cbOperator = Picker.Create(Enum.GetValues(typeof(FilterConditionOperator)).Cast<FilterConditionOperator>().Where(o => o != FilterConditionOperator.Null && o != FilterConditionOperator.NotNull), null, null, true,
				o => o.GetDisplayText(mh), true);
			_cbOperator.VerticalOptions = LayoutOptions.Center;
			Grid.SetColumn(_cbOperator, 4);
			Root.Children.Add(_cbOperator);

			_cbSelfOperator = Picker.Create(Enum.GetValues(typeof(FilterSelfConditionOperator)).Cast<FilterSelfConditionOperator>(), null, null, true,
				o => mh.Translator[$"!FilterCondition.Operator.{o}"], true);
			_cbSelfOperator.VerticalOptions = LayoutOptions.Center;
			Grid.SetColumn(_cbSelfOperator, 4);
			Root.Children.Add(_cbSelfOperator);

			// Index order matters: 0 is a value condition, 1 a self condition and 2 a nested
			// filter, matching IsConditionSelected, IsSelfConditionSelected and the else branches.
			cbType.ItemsSource = new[] { mh.Translator["!FilterCondition"], mh.Translator["!FilterSelfCondition"], mh.Translator["!Filter"] };
			cbType.SelectedIndex = 0;

			// Index 0 maps to FilterType.And and any other index to FilterType.Or in Button_Click.
			cbFilterType.ItemsSource = new string[] { mh.Translator["!FilterType.And"], mh.Translator["!FilterType.Or"] };
			cbFilterType.SelectedIndex = 0;

			// FillAlias already calls FillProperty at its end, so the FillProperty call that
			// follows runs the same lookup a second time.
			FillAlias();
			FillProperty();

			// The right-hand property of a self condition always comes from the main object (alias
			// null), whichever alias the left side uses; an empty list leaves nothing selected
			// (-1).
			string[] orderedProperties = GetPropertyNamesForAlias(_mh, null, _objectName, _aliases, null, limitToDataSource, _getParameters);
			cbProperty2.ItemsSource = orderedProperties;
			cbProperty2.SelectedIndex = orderedProperties.Length > 0 ? 0 : -1;

			_cbOperator.SelectedValue = FilterConditionOperator.Equal;
			_cbOperator.SelectedIndexChanged += (s, e) => CalculateValueVisibility();

			_cbSelfOperator.SelectedValue = FilterSelfConditionOperator.Equal;
			_cbSelfOperator.SelectedIndexChanged += (s, e) => CalculateValueVisibility();

			tbValue.Text = "";
		}

		static string[] GetSettingsPropertyNames(MobileHost mh)
		{
			return ((DesignerService)mh.ApplicationService).DesignedApplication.GetObject(MobileSystemObjectName.Settings)
				.Properties.Select(p => p.Name).OrderBy(s => s).ToArray();
		}

		/// <summary>
		/// Returns property names of the designed object sorted by name, or an empty array when the
		/// object isn't found. filterProperties switches to the object's FilterProperties list.
		/// With limitToDataSource set, a property is kept only if it is not virtual and is
		/// persistent, or the object syncs from server with SyncDataSource or SyncDataSourceAndBLL.
		/// </summary>
		static string[] GetPropertyNames(MobileHost mh, string objectName, bool filterProperties = false, bool limitToDataSource = false)
		{
			MobileApplication app = ((DesignerService)mh.ApplicationService).DesignedApplication;

			MobileObject obj = app.GetObject(objectName, false);

			if (obj != null)
				return (filterProperties ? obj.FilterProperties : obj.Properties)
					.Where(p => !limitToDataSource || (!p.IsVirtual &&
						(p.IsPersistent || obj.SynchronizationFromServerMode == SynchronizationFromServerMode.SyncDataSourceAndBLL ||
						obj.SynchronizationFromServerMode == SynchronizationFromServerMode.SyncDataSource)))
					.Select(p => p.Name).OrderBy(s => s).ToArray();
			else
				return new string[] { };
		}

		/// <summary>
		/// Gives the section header for an alias: null means no header, so callers skip
		/// AppendHeader. The reserved "s", "param" and "f" map to translated texts. A declared
		/// alias shows as "ObjectName (alias)", for example "Customer (c)", and an undeclared one
		/// is returned as it is.
		/// </summary>
		static string GetAliasHeader(MobileHost mh, string alias, ObjectAlias[] aliases)
		{
			switch (alias)
			{
				case null: return null;
				case "s": return mh.Translator["MobileParameterType.Settings"];
				case "param": return mh.Translator["Activity.QueryParameter"];
				case "f": return mh.Translator["!Filter"];
				default:
					ObjectAlias i = aliases?.FirstOrDefault(a => a.Alias == alias);
					if (i != null)
						return i.ObjectName + " (" + i.Alias + ")";
					else
						return alias;
			}
		}

		/// <summary>
		/// Rebuilds the alias picker from scratch for the current item type. The old picker is
		/// removed first so grid column 2 never holds two of them. A nested filter gets no picker
		/// at all, which makes FillProperty fall back to the main object's properties.
		/// </summary>
		void FillAlias()
		{
			if (_pickerAlias != null)
				Root.Children.Remove(_pickerAlias);

			_pickerAlias = null;

			if (IsConditionSelected || IsSelfConditionSelected)
			{
				// Order of choices: settings first, then query parameters (value conditions only),
				// then the filter object (when one is known), then each non-default alias.
				var aliasesList = new List<string>() { "s" };

				if (IsConditionSelected)
					aliasesList.Add("param");

				if (_filterObjectName != null)
					aliasesList.Add("f");

				if (_aliases != null)
					foreach (var a in _aliases)
						if (!a.IsDefault)
							aliasesList.Add(a.Alias);

				var aliases = Picker.CreateList<string>(aliasesList, false, s => GetAliasHeader(_mh, s, _aliases));
				_pickerAlias = Picker.Create(aliases, null);
				_pickerAlias.VerticalOptions = LayoutOptions.Center;
				Grid.SetColumn(_pickerAlias, 2);
				Root.Children.Add(_pickerAlias);

				// The handler is attached to the new picker only; the discarded picker is already
				// removed from the grid.
				_pickerAlias.SelectedIndexChanged += (s, e) => FillProperty();
			}

			FillProperty();
		}

		/// <summary>
		/// Resolves an alias to its sorted property names. null means the main object, "s" the
		/// Settings system object, "param" the names from getParameters, and "f" the
		/// FilterProperties of filterObjectName. Any other value is looked up among the aliases. An
		/// unknown alias, or "param" without a parameter source, gives an empty array.
		/// </summary>
		static string[] GetPropertyNamesForAlias(MobileHost mh, string alias, string objectName, ObjectAlias[] aliases, string filterObjectName = null,
			bool limitToDataSource = false, Func<List<MobileParameter>> getParameters = null)
		{
			switch (alias)
			{
				case null: return GetPropertyNames(mh, objectName, limitToDataSource: limitToDataSource);
				case "s": return GetSettingsPropertyNames(mh);
				case "param":
					if (getParameters == null)
						return new string[] { };
					else
						return getParameters()
							.Select(p => p.Name)
							.OrderBy(p => p).ToArray();
				case "f": return GetPropertyNames(mh, filterObjectName, true);
				default:
					ObjectAlias i = aliases?.FirstOrDefault(a => a.Alias == alias);
					if (i != null)
						return GetPropertyNames(mh, i.ObjectName);
					else
						return new string[] { };
			}
		}

		/// <summary>
		/// Reloads cbProperty for the selected alias and keeps the current property when the new
		/// list still contains it. For example, with "Name" selected and a new list [Code, Name],
		/// index 1 stays selected. If "Name" is missing, index 0 is chosen. An empty list keeps the
		/// negative index, which clears the selection.
		/// </summary>
		void FillProperty()
		{
			string alias = _pickerAlias?.GetSelectedValue<string>();

			string[] orderedProperties = GetPropertyNamesForAlias(_mh, alias, _objectName, _aliases, _filterObjectName, _limitToDataSource, _getParameters);

			string curValue = cbProperty.SelectedItem as string;

			int selectedIndex = orderedProperties.IndexOf(curValue);

			if (selectedIndex < 0 && orderedProperties.Length > 0)
				selectedIndex = 0;

			cbProperty.ItemsSource = orderedProperties;
			cbProperty.SelectedIndex = selectedIndex;
		}

		/// <summary>
		/// Creates the item chosen by cbType, appends it to Location, inserts its tree node under
		/// ViewLocation and then persists through _saveChanges. Location and ViewLocation must
		/// therefore be set before the button is used, as BuildView does for the flyout.
		/// </summary>
		void Button_Click()
		{
			if (IsConditionSelected)
			{
				string alias = _pickerAlias.GetSelectedValue<string>();

				var c = new FilterCondition()
				{
					Alias = alias,
					PropertyName = cbProperty.SelectedItem as string,
					Operator = GetSelectedOperator()
				};

				// Empty text is stored as a null value rather than an empty string.
				string value = tbValue.Text;

				if (value == "")
					value = null;

				// Value handling depends on the operator's value count. For 0, Values is not set.
				// For 1, or when the text is empty, the whole text becomes one value, so "a, b"
				// stays "a, b". For more than one, the text is split on commas and trimmed, so "a,
				// b" becomes ["a", "b"].
				int availableValueCount = c.Operator.GetAvailableValuesCount();

				if (availableValueCount > 0)
					c.Values = availableValueCount == 1 || string.IsNullOrEmpty(value) ? new string[] { value } : value.Split(',').Select(s => s.Trim()).ToArray();

				Location.Conditions.Add(c);
				FilterDesigner.InsertInOrder(ViewLocation, BuildView(_mh, c, _objectName, _getDesignerMenu, _aliases, _limitToDataSource, _getParameters));
			}
			else if (IsSelfConditionSelected)
			{
				string alias = _pickerAlias.GetSelectedValue<string>();

				var c = new FilterSelfCondition()
				{
					Alias = alias,
					LeftPropertyName = cbProperty.SelectedItem as string,
					Operator = GetSelectedSelfOperator(),
					RightPropertyName = cbProperty2.SelectedItem as string
				};

				Location.SelfConditions.Add(c);
				FilterDesigner.InsertInOrder(ViewLocation, BuildView(_mh, c, _objectName, _getDesignerMenu, _aliases, _limitToDataSource, _getParameters));
			}
			else
			{
				// A nested filter only takes its And/Or type from the form; alias, property and
				// operator controls are ignored.
				var f = new Filter()
				{
					Type = cbFilterType.SelectedIndex == 0 ? FilterType.And : FilterType.Or,
				};

				Location.Filters.Add(f);
				FilterDesigner.InsertInOrder(ViewLocation, BuildView(_mh, f, _objectName, _filterObjectName, _saveChanges, _getDesignerMenu, _showRelation, _aliases, _limitToDataSource, _getParameters));
			}

			_saveChanges();
		}

		/// <summary>
		/// With nothing selected this falls back to Equal. Otherwise the selected value is turned
		/// back into the enum by round-tripping its name through Enum.Parse.
		/// </summary>
		FilterConditionOperator GetSelectedOperator()
		{
			if (_cbOperator.SelectedValue == null)
				return FilterConditionOperator.Equal;
			else
				return (FilterConditionOperator)Enum.Parse(typeof(FilterConditionOperator), _cbOperator.SelectedValue.ToString());
		}

		FilterSelfConditionOperator GetSelectedSelfOperator()
		{
			if (_cbSelfOperator.SelectedValue == null)
				return FilterSelfConditionOperator.Equal;
			else
				return (FilterSelfConditionOperator)Enum.Parse(typeof(FilterSelfConditionOperator), _cbSelfOperator.SelectedValue.ToString());
		}

		/// <summary>
		/// Builds the tree node for a nested filter. Clicking its header opens an editor for Type
		/// and IsQuickFind and relabels the node afterwards. When the designer is editable, a
		/// second button in the header opens a flyout with a new FilterItemDesignBox aimed at this
		/// filter and node, so added items become its children. With showRelation set, the joins
		/// subtree is added as a child node.
		/// </summary>
		public static TreeViewItem BuildView(MobileHost mh, Filter f, string objectName, string filterObjectName,
			Action saveChanges, Func<TreeViewItem, List<ActionItem>> getDesignerMenu, bool showRelation = true, ObjectAlias[] aliases = null,
			bool limitToDataSource = false, Func<List<MobileParameter>> getParameters = null)
		{
			var vd = new ViewDesigner(mh);

			Label l = BuildDesignView(mh, f);

			var tviFilter = new TreeViewItem()
			{
				IsLeafImageVisible = true,
				IsMeshVisible = true,
				IsExpanded = true,
				DataContext = f
			};

			var ab = new ActionBox(null)
			{
				Content = l
			};

			ab.Command = DelegateCommand.CreateWeak(_ =>
			{
				var sl = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
				};

				vd.AppendEnumEditor<FilterType>(sl, f, nameof(f.Type), "!FilterType", "!FilterType.", null, null);
				vd.AppendBooleanEditor(sl, f, nameof(f.IsQuickFind), "!QuickFind", false);

				ViewDesigner.ShowSettings(mh.Translator["!Filter"], sl, () => ab.Content = BuildDesignView(mh, f), tviFilter, () => getDesignerMenu(tviFilter));
			});

			ConfigureContextCommand(mh, getDesignerMenu, ab, tviFilter);

			// In read-only mode the header is just the summary box, so no flyout for adding items
			// can be opened.
			if (vd.IsReadOnly)
				tviFilter.Header = ab;
			else
			{
				var grid = new SmartGrid();
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				tviFilter.Header = grid;

				grid.Children.Add(ab);

				MobileButton bDelete = new MobileButton
				{
					IsSquare = true,
					SystemImage = SystemImage.Add,
					ItemSize = 32,
					ImageSize = 24,
					Command = DelegateCommand.CreateWeak(_ =>
					{
						RootFrame rootFrame = RootFrame.Current;

						var grid2 = new SmartGrid();
						grid2.BackgroundColor = MobileView.SystemBackgroundColor.GetColor(mh);
						grid2.Padding = 10;
						// Location and ViewLocation tie the flyout's add button to this filter
						// model and this tree node.
						grid2.Content = new FilterItemDesignBox(mh, objectName, filterObjectName, showRelation, aliases, saveChanges, getDesignerMenu, limitToDataSource, getParameters)
						{
							Location = f,
							ViewLocation = tviFilter
						};
						rootFrame.ShowFlyout(grid2, true);
					})
				};

				Grid.SetColumn(bDelete, 1);
				grid.Children.Add(bDelete);
			}

			if (showRelation)
			{
				var tviJoin = new RelationDesigner(mh).BuildDesignJoinsView_Root(objectName, f.Joins, aliases, filterObjectName);
				tviFilter.Add(tviJoin);
			}

			return tviFilter;
		}

		/// <summary>
		/// Summary text is the translated "Filter" label plus the translated And/Or type in
		/// brackets, with a QuickFind marker added when IsQuickFind is set.
		/// </summary>
		static Label BuildDesignView(MobileHost mh, Filter f)
		{
			string text = mh.Translator["!Filter"] + " [" + mh.Translator[$"!FilterType.{f.Type}"] + "]";

			if (f.IsQuickFind)
				text += " [" + mh.Translator["!QuickFind"] + "]";

			return new Label
			{
				Text = text,
				TextStyle = "Data"
			};
		}

		/// <summary>
		/// Builds the tree node for a value condition. Its header opens an editor for property,
		/// operator and a list of values with parameter names and weak flags. The saveValues
		/// callback writes the edited list back into the condition and refreshes the summary label.
		/// </summary>
		public static TreeViewItem BuildView(MobileHost mh, FilterCondition fc, string objectName, Func<TreeViewItem, List<ActionItem>> getDesignerMenu,
			ObjectAlias[] aliases, bool limitToDataSource, Func<List<MobileParameter>> getParameters = null)
		{
			var vd = new ViewDesigner(mh);

			Label l = BuildDesignView(mh, fc);

			var tvi = new TreeViewItem()
			{
				DataContext = fc,
				IsExpanded = true
			};

			var ab = new ActionBox(null)
			{
				Content = l
			};

			ab.Command = DelegateCommand.CreateWeak(_ =>
			{
				var sl = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
				};

				string header = GetAliasHeader(mh, fc.Alias, aliases);

				if (header != null)
					CommonDesigner.AppendHeader(sl, header);

				string[] orderedProperties = GetPropertyNamesForAlias(mh, fc.Alias, objectName, aliases, limitToDataSource: limitToDataSource,
					getParameters: getParameters);

				vd.AppendPickerEditor(sl, fc, nameof(fc.PropertyName), orderedProperties.ToList(), "!PropertyName", false);

				vd.AppendEnumEditor<FilterConditionOperator>(sl, fc, nameof(fc.Operator), "!FilterCondition.Operator", "!FilterCondition.Operator.", o => o != FilterConditionOperator.Null && o != FilterConditionOperator.NotNull,
					null, false, o => o.GetDisplaySuffix());

				// Stays null when the operator takes no values; saveValues then clears all three
				// arrays.
				ObservableCollection<ValueCapsule> values2 = null;

				int availableValueCount = fc.Operator.GetAvailableValuesCount();

				if (availableValueCount > 0)
				{
					values2 = new ObservableCollection<ValueCapsule>();

					if (fc.Values != null)
					{
						// Values, ParameterNames and IsParameterWeak are parallel arrays paired by
						// index. Entries past the operator's value count are dropped, and the two
						// side arrays may be shorter or missing.
						for (int i = 0; i < fc.Values.Length && i < availableValueCount; i++)
						{
							var v = new ValueCapsule { Value = fc.Values[i] };

							if (fc.ParameterNames != null && i < fc.ParameterNames.Length)
								v.Parameter = fc.ParameterNames[i];

							if (fc.IsParameterWeak != null && i < fc.IsParameterWeak.Length)
								v.IsWeak = fc.IsParameterWeak[i];

							values2.Add(v);
						}
					}

					// Here int.MaxValue is taken to mean an open-ended list, which is never
					// padded. A fixed count is padded with empty capsules, so a count of 2 with
					// Values ["x"] gives capsules "x" and a null value whose text box starts
					// hidden.
					if (availableValueCount != int.MaxValue)
						while (values2.Count < availableValueCount)
							values2.Add(new ValueCapsule());

					var sp2 = new SmartGrid();
					sp2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					sp2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					sp2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					sp2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

					var lValues = new Label { Text = mh.Translator["!FilterCondition.Values"], TextStyle = "Header" };
					var lParameters = new Label { Text = mh.Translator[$"!DesignerSettings.Properties.Parameters"], TextStyle = "Header" };
					var lWeak = new Label { Text = mh.Translator["Reference.PropertyJoin.IsWeak"], TextStyle = "Header" };

					Grid.SetColumn(lParameters, 1);

					sp2.Children.Add(lValues);
					sp2.Children.Add(lParameters);

					Grid.SetColumn(lWeak, 2);

					sp2.Children.Add(lWeak);

					sl.Children.Add(sp2);

					bool isReadOnly = vd.IsReadOnly;

					// Rows can be deleted only for an open-ended list in an editable designer; the
					// extra 48-wide column holds the delete button.
					bool allowDeleteValueItem = availableValueCount == int.MaxValue && !isReadOnly;

					if (allowDeleteValueItem)
						sp2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });

					var sl2 = new SimpleListView();
					sl2.BackgroundColor = Color.GhostWhite;
					sl2.ItemsSource = values2;

					sl2.ItemTemplate = new DataTemplate(() =>
					{
						ValueCapsule vc = null;
						// Stays false while BindingContextChanged copies a capsule into the
						// controls. The change handlers those assignments trigger then return
						// early instead of writing partial state back into the capsule.
						bool isStable = true;
						var sp = new SmartGrid { MinimumHeightRequest = 48 };
						sp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
						sp.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
						sp.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
						sp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

						// Value
						var spValue = new SmartGrid { WidthRequest = 95, Margin = new Thickness(0, 0, 10, 0) };
						spValue.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
						spValue.ColumnDefinitions.Add(new ColumnDefinition { Width = 32 });
						spValue.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
						sp.Children.Add(spValue);

						var cbIsNotNull = new CheckBox();

						Entry tbValue = new Entry();

						if (!isReadOnly)
							cbIsNotNull.WhenStateChanged.Subscribe(b =>
							{
								if (!isStable)
									return;

								vc.IsNotNull = b.GetValueOrDefault();
								tbValue.IsVisible = b.GetValueOrDefault();
								tbValue.Text = vc.ValueText;
							}).Stick(sp);

						spValue.Children.Add(cbIsNotNull);

						vd.RegisterEditor(cbIsNotNull);

						tbValue.ApplyStyle(mh.ApplicationService, "Data");
						if (!isReadOnly)
							tbValue.TextChanged += (s, e) =>
							{
								if (!isStable)
									return;

								vc.ValueText = tbValue.Text;
							};

						Grid.SetColumn(tbValue, 1);
						spValue.Children.Add(tbValue);

						vd.RegisterEditor(tbValue, true);

						// Parameter
						Entry tbParameter = new Entry { WidthRequest = 95 };
						tbParameter.ApplyStyle(mh.ApplicationService, "Data");
						if (!isReadOnly)
							tbParameter.TextChanged += (s, e) =>
							{
								if (!isStable)
									return;

								vc.ParameterText = tbParameter.Text;
							};
						Grid.SetColumn(tbParameter, 1);
						sp.Children.Add(tbParameter);

						vd.RegisterEditor(tbParameter, true);

						// Weak
						var cbIsWeak = new CheckBox();

						if (!isReadOnly)
							cbIsWeak.WhenStateChanged.Subscribe(b =>
							{
								if (!isStable)
									return;

								vc.IsWeak = b.GetValueOrDefault();
							})
								.Stick(sp);
						Grid.SetColumn(cbIsWeak, 2);
						sp.Children.Add(cbIsWeak);

						vd.RegisterEditor(cbIsWeak);

						MobileButton bDelete = null;

						if (allowDeleteValueItem)
						{
							bDelete = new MobileButton
							{
								SystemImage = SystemImage.Delete,
								Text = mh.Translator["!Menu.Delete"],
								IsSquare = true,
								Command = DelegateCommand.CreateWeak(p =>
								{
									// Removing the capsule from the bound collection removes its
									// row; SaveChanges then lets saveValues rebuild the
									// condition's arrays.
									values2.Remove(vc);
									vd.SaveChanges();
								}),
								Margin = new Thickness(10, 0, 0, 0),
								IsVisible = false
							};
							sp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
							Grid.SetColumn(bDelete, 3);
							sp.Children.Add(bDelete);
						}

						// Rows are reused across items, so each binding change reloads every
						// control from the new capsule. The delete button is hidden while no
						// capsule is bound.
						sp.BindingContextChanged += (s, e) =>
						{
							vc = sp.BindingContext as ValueCapsule;

							if (bDelete != null)
								bDelete.IsVisible = vc != null;

							if (vc == null)
								return;

							isStable = false;

							cbIsNotNull.IsChecked = vc.IsNotNull;

							tbValue.Text = vc.ValueText;
							tbValue.IsVisible = vc.IsNotNull;

							tbParameter.Text = vc.ParameterText;

							cbIsWeak.IsChecked = vc.IsWeak;

							isStable = true;
						};

						return sp;
					});

					sl.Children.Add(sl2);

					if (availableValueCount == int.MaxValue)
					{
						var bAdd = new MobileButton
						{
							SystemImage = SystemImage.Add,
							IsSquare = true,
							Command = DelegateCommand.CreateWeak(p =>
							{
								values2.Add(new ValueCapsule());
								vd.SaveChanges();
							})
						};

						sl.Children.Add(bAdd);
					}
				}

				// Copies the editor state back into the condition. ParameterNames is stored only
				// if some capsule has a parameter, and IsParameterWeak only if some flag is true;
				// otherwise each is null.
				Action saveValues = () =>
				{
					if (values2 != null)
					{
						fc.Values = values2.Select(v => v.Value).ToArray();
						fc.ParameterNames = values2.Any(v => v.Parameter != null) ? values2.Select(v => v.Parameter).ToArray() : null;
						fc.IsParameterWeak = values2.Any(v => v.IsWeak) ? values2.Select(v => v.IsWeak).ToArray() : null;
					}
					else
					{
						fc.Values = null;
						fc.ParameterNames = null;
						fc.IsParameterWeak = null;
					}

					// The count is read again because the operator may have changed since the
					// editor opened. For a fixed count, Values ["a", "b"] under a one-value
					// operator becomes ["a"]. A count of 0 clears everything, and a count of 2
					// with no values gives ["", ""].
					int valueCount = fc.Operator.GetAvailableValuesCount();

					if (valueCount != int.MaxValue)
					{
						if (valueCount == 0)
						{
							fc.Values = null;
							fc.ParameterNames = null;
							fc.IsParameterWeak = null;
						}
						else if (fc.Values != null)
						{
							fc.Values = fc.Values.Take(valueCount).ToArray();

							if (fc.ParameterNames != null)
								fc.ParameterNames = fc.ParameterNames.Take(valueCount).ToArray();

							if (fc.IsParameterWeak != null)
								fc.IsParameterWeak = fc.IsParameterWeak.Take(valueCount).ToArray();
						}
						else
						{
							fc.Values = new string[valueCount];

							for (int i = 0; i < fc.Values.Length; i++)
								fc.Values[i] = "";

							fc.ParameterNames = null;
							fc.IsParameterWeak = null;
						}
					}

					ab.Content = BuildDesignView(mh, fc);
				};

				ViewDesigner.ShowSettings(mh.Translator["!FilterCondition"], new ScrollView() { Content = sl, Orientation = ScrollOrientation.Vertical }, saveValues, tvi, () => getDesignerMenu(tvi));
			});

			tvi.Header = ab;

			ConfigureContextCommand(mh, getDesignerMenu, ab, tvi);

			return tvi;
		}

		/// <summary>
		/// Adds a context command only when a menu source exists. When the menu comes back null or
		/// empty, nothing is shown.
		/// </summary>
		private static void ConfigureContextCommand(MobileHost mh, Func<TreeViewItem, List<ActionItem>> getDesignerMenu, ActionBox ab, TreeViewItem tvi)
		{
			if (getDesignerMenu != null)
				ab.ContextCommand = DelegateCommand.CreateWeak(_ =>
				{
					var menu = getDesignerMenu(tvi);

					if (menu != null && menu.Count > 0)
						mh.Task.ShowMenu(menu);
				});
		}

		/// <summary>
		/// Builds the tree node for a property-to-property condition. The left property list
		/// follows the condition's alias, while the right list always comes from the main object.
		/// The header opens an editor for both properties and the operator, and the label is
		/// refreshed on save.
		/// </summary>
		public static TreeViewItem BuildView(MobileHost mh, FilterSelfCondition fsc, string objectName, Func<TreeViewItem, List<ActionItem>> getDesignerMenu,
			ObjectAlias[] aliases, bool limitToDataSource, Func<List<MobileParameter>> getParameters = null)
		{
			var vd = new ViewDesigner(mh);

			Label l = BuildDesignView(mh, fsc);

			var tvi = new TreeViewItem()
			{
				DataContext = fsc,
				IsExpanded = true
			};

			var ab = new ActionBox(null)
			{
				Content = l
			};

			ab.Command = DelegateCommand.CreateWeak(_ =>
			{
				var sl = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
				};

				string header = GetAliasHeader(mh, fsc.Alias, aliases);

				if (header != null)
					CommonDesigner.AppendHeader(sl, header);

				string[] orderedProperties = GetPropertyNamesForAlias(mh, fsc.Alias, objectName, aliases, limitToDataSource: limitToDataSource,
					getParameters: getParameters);
				string[] orderedProperties2 = GetPropertyNamesForAlias(mh, null, objectName, aliases, limitToDataSource: limitToDataSource,
					getParameters: getParameters);

				vd.AppendPickerEditor(sl, fsc, nameof(fsc.LeftPropertyName), orderedProperties.ToList(), "!PropertyName", false);

				vd.AppendEnumEditor<FilterSelfConditionOperator>(sl, fsc, nameof(fsc.Operator), "!FilterCondition.Operator", "!FilterCondition.Operator.");

				vd.AppendPickerEditor(sl, fsc, nameof(fsc.RightPropertyName), orderedProperties2.ToList(), "!PropertyName", false);

				ViewDesigner.ShowSettings(mh.Translator["!FilterCondition"], sl, () => ab.Content = BuildDesignView(mh, fsc), tvi, () => getDesignerMenu(tvi));
			});

			tvi.Header = ab;

			ConfigureContextCommand(mh, getDesignerMenu, ab, tvi);

			return tvi;
		}

		/// <summary>
		/// Summary looks like "[c] Name &lt;operator&gt; a, null [=p]?". The alias prefix appears
		/// only when set, and a null value prints as "null". A parameter name follows its value in
		/// brackets, and "?" is appended when any weak flag in the condition is true.
		/// </summary>
		static Label BuildDesignView(MobileHost mh, FilterCondition fc)
		{
			var s = new StringBuilder();

			if (fc.Alias != null)
				s.Append("[").Append(fc.Alias).Append("] ");

			s.Append(fc.PropertyName).Append(" ");
			s.Append(mh.Translator[$"!FilterCondition.Operator.{fc.Operator}"]);

			if (fc.Values != null)
			{
				s.Append(" ");

				for (int i = 0; i < fc.Values.Length; i++)
				{
					string v = fc.Values[i];

					if (i > 0)
						s.Append(", ");

					s.Append(v ?? "null");

					if (fc.ParameterNames != null && i < fc.ParameterNames.Length && fc.ParameterNames[i] != null)
					{
						s.Append(" [=").Append(fc.ParameterNames[i]).Append("]");

						if (fc.IsParameterWeak != null)
							if (fc.IsParameterWeak.Any(b => b))
								s.Append("?");
					}
				}
			}

			return new Label { Text = s.ToString() };
		}

		/// <summary>
		/// Summary looks like "[alias] Left &lt;operator&gt; Right", with the alias prefix omitted
		/// when it is null.
		/// </summary>
		static Label BuildDesignView(MobileHost mh, FilterSelfCondition fsc)
		{
			var s = new StringBuilder();

			if (fsc.Alias != null)
				s.Append("[").Append(fsc.Alias).Append("] ");

			s.Append(fsc.LeftPropertyName).Append(" ");
			s.Append(mh.Translator[$"!FilterCondition.Operator.{fsc.Operator}"]);
			s.Append(" ").Append(fsc.RightPropertyName);

			return new Label { Text = s.ToString() };
		}

		/// <summary>
		/// The value box is shown only for a value condition whose operator takes at least one
		/// value.
		/// </summary>
		void CalculateValueVisibility()
		{
			if (IsConditionSelected && GetSelectedOperator().GetAvailableValuesCount() > 0)
				tbValue.IsVisible = true;
			else
				tbValue.IsVisible = false;
		}

		bool IsConditionSelected
		{
			get
			{
				return cbType.SelectedIndex == 0;
			}
		}

		bool IsSelfConditionSelected
		{
			get
			{
				return cbType.SelectedIndex == 1;
			}
		}

		/// <summary>
		/// Rebuilds the alias picker and then shows the controls for the chosen kind: property and
		/// value operator for a condition, both properties and the self operator for a self
		/// condition, and only the And/Or picker for a nested filter.
		/// </summary>
		void CbType_OnSelectedIndexChanged(object sender, EventArgs e)
		{
			FillAlias();

			if (IsConditionSelected)
			{
				cbFilterType.IsVisible = false;

				cbProperty.IsVisible = true;
				_cbOperator.IsVisible = true;
				_cbSelfOperator.IsVisible = false;
				cbProperty2.IsVisible = false;

				CalculateValueVisibility();
			}
			else if (IsSelfConditionSelected)
			{
				cbFilterType.IsVisible = false;

				cbProperty.IsVisible = true;
				_cbOperator.IsVisible = false;
				_cbSelfOperator.IsVisible = true;
				cbProperty2.IsVisible = true;

				tbValue.IsVisible = false;
			}
			else
			{
				cbFilterType.IsVisible = true;

				cbProperty.IsVisible = false;
				_cbOperator.IsVisible = false;
				_cbSelfOperator.IsVisible = false;
				tbValue.IsVisible = false;
				cbProperty2.IsVisible = false;
			}
		}

		/// <summary>
		/// Filter model that receives added items; must be set before the add button is used.
		/// </summary>
		public Filter Location { get; set; }

		/// <summary>
		/// Tree node that receives the views of added items through FilterDesigner.InsertInOrder.
		/// </summary>
		public TreeViewItem ViewLocation { get; set; }

		/// <summary>
		/// Editable row model for one condition value; a null Value means the value is switched
		/// off.
		/// </summary>
		public class ValueCapsule : ViewModelBase
		{
			string _value;

			public string Value
			{
				get { return _value; }
				set
				{
					if (_value == value)
						return;

					_value = value;
					// IsNotNull and ValueText are derived from Value, so both are reported as
					// changed whenever Value changes.
					OnPropertyChanged(nameof(IsNotNull));
					OnPropertyChanged(nameof(ValueText));
				}
			}

			public bool IsNotNull
			{
				get
				{
					return Value != null;
				}
				// Switching off sets Value to null, and switching on turns a null value into an
				// empty string; a value that is already set stays as it is.
				set
				{
					if (IsNotNull == value)
						return;

					if (!value)
						Value = null;
					else if (Value == null)
						Value = "";
				}
			}

			public string ValueText
			{
				get
				{
					return Value ?? "";
				}
				// Writes are ignored while the value is null, so typing can't bring a switched-off
				// value back without the checkbox.
				set
				{
					if (!IsNotNull)
						return;

					Value = value;
				}
			}

			public string Parameter { get; set; }

			public string ParameterText
			{
				get
				{
					return Parameter ?? "";
				}
				// An empty string is stored as null, so a cleared parameter box counts as no
				// parameter in saveValues.
				set
				{
					if (value == "")
						value = null;

					Parameter = value;
				}
			}

			public bool IsWeak { get; set; }
		}
	}
}
