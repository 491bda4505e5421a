/*
 * Builds the designer views for chains of object joins: a horizontal row of object tiles showing
 * the property pairs that link neighbouring objects, and an editable tree of joins with their
 * property pairs, criteria and nested joins. BuildRelationTiles walks the join list and asks
 * BuildObjectTileJoin for each tile's left and right property columns, which are either labels or
 * pickers that keep a trailing blank row for adding a pair. In editable mode all columns of one
 * row of tiles share a refresh list, so adding or removing a pair in one column re-lays out every
 * column. BuildDesignJoinsView_Root and BuildDesignJoinsView_Join call each other to descend
 * through MobileJoin.Joins, editing pairs through AppendPropertyJoins and persisting with
 * SaveChanges. Picker choices come from the designed application's objects, extended with names
 * the pairs already use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Extensions;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer
{
	internal class RelationDesigner : CommonDesigner
	{
		public RelationDesigner(MobileHost mh)
			: base(mh)
		{
		}

		/// <summary>
		/// Requires at least one join, since joins[0] is read unconditionally. It produces
		/// joins.Count + 1 tiles: the first join's left object, then each join's right object.
		/// Example with joins A→B and B→C: tile A has only a right column (A-side names of the
		/// first join), tile B has a left column (B-side names of the first join) and a right
		/// column (B-side names of the second), and tile C has only a left column.
		/// </summary>
		public View BuildRelationTiles(ViewDesigner vb, IList<MobileJoin> joins, bool showAdditionalSettings)
		{
			var join = joins[0];
			// Created only in editable mode and passed to every BuildObjectTileJoin call below, so
			// each column registers its layout action in one shared list.
			List<Action> refreshList = null;
			if (showAdditionalSettings)
			{
				refreshList = new List<Action>();
			}

			var gObjects = new StackLayout { Orientation = StackOrientation.Horizontal };

			// The last join's right object name is handed to every criteria and join designer
			// built here as the filter object.
			var objFilterName = joins.LastOrDefault()?.RightObjectName;

			List<PickerItem<string>> propertyNames = null;
			if (showAdditionalSettings)
			{
				// The first tile's pickers offer all properties of the left object, while later
				// tiles pass true and offer only persistent ones.
				propertyNames = BuildRelationTiles_GetProperties(join.LeftObjectName);
			}
			var tileProps = BuildObjectTileJoin(null, join.PropertyJoins, !showAdditionalSettings, propertyNames, refreshList);
			gObjects.Children.Add(BuildObjectTile(join.LeftObjectName, tileProps.Item1, tileProps.Item2));

			var finalJoinIndex = joins.Count - 1;
			// The first left object always gets the fixed alias "p", which heads every alias list
			// built by GetAliases.
			var parentAlias = new ObjectAlias { Alias = "p", ObjectName = join.LeftObjectName };
			// Returns the parent alias followed by the aliases of the joins from currentJoinIndex
			// to the last, passing true only for the current join. Example with three joins and
			// index 1: [p, joins[1] alias (true), joins[2] alias (false)].
			ObjectAlias[] GetAliases(int currentJoinIndex)
			{
				var aliases = new List<ObjectAlias>
					{
						parentAlias
					};
				for (var a = currentJoinIndex; a <= finalJoinIndex; a++)
				{
					var j = joins[a];
					aliases.Add(j.GetObjectAlias(a == currentJoinIndex));
				}
				return aliases.ToArray();
			}

			// Handles every join except the last; each iteration adds the tile for the join's
			// right object, taking its left column from this join's pairs and its right column
			// from the next join's pairs.
			for (var i = 0; i < finalJoinIndex; i++)
			{
				join = joins[i];
				var nextJoin = joins[i + 1];

				View objectSubData = null;
				// Criteria and nested-join settings are built only when a parent ViewDesigner is
				// supplied; otherwise the tile has no extra section.
				if (showAdditionalSettings && vb != null)
				{
					var aliases = GetAliases(i);
					objectSubData = BuildRelationTiles_AdditionalSettings(vb, join, aliases, objFilterName);
				}
				if (showAdditionalSettings)
				{
					propertyNames = BuildRelationTiles_GetProperties(join.RightObjectName, true);
				}
				tileProps = BuildObjectTileJoin(join.PropertyJoins, nextJoin.PropertyJoins, !showAdditionalSettings, propertyNames, refreshList);
				gObjects.Children.Add(BuildObjectTile(join.RightObjectName, tileProps.Item1, tileProps.Item2, objectSubData));
			}
			View objSubData = null;
			// The last join is handled on its own because its tile has no right column, and in
			// editable mode its settings also get a text editor for RightObjectNameParameterName
			// below any criteria and join views.
			join = joins[finalJoinIndex];
			if (showAdditionalSettings && vb != null)
			{
				var aliases = GetAliases(finalJoinIndex);
				objSubData = BuildRelationTiles_AdditionalSettings(vb, join, aliases, objFilterName);
				var sp = new StackLayout { Orientation = StackOrientation.Vertical };
				if (objSubData != null)
				{
					sp.Children.Add(objSubData);
				}
				AppendTextEditor(sp, join, "RightObjectNameParameterName", "=Object name parameter", false, null, false, false, true);
				objSubData = sp;
			}
			if (showAdditionalSettings)
			{
				propertyNames = BuildRelationTiles_GetProperties(join.RightObjectName, true);
			}
			tileProps = BuildObjectTileJoin(join.PropertyJoins, null, !showAdditionalSettings, propertyNames, refreshList);
			gObjects.Children.Add(BuildObjectTile(join.RightObjectName, tileProps.Item1, tileProps.Item2, objSubData));
			return gObjects;
		}

		/// <summary>
		/// Returns null when the object isn't found, which makes the property selectors add no
		/// pickers for that column.
		/// </summary>
		private List<PickerItem<string>> BuildRelationTiles_GetProperties(string objName, bool onlyIsPersistent = false)
		{
			List<PickerItem<string>> propertyNames = null;
			var leftObj = DesignedApplication.GetObject(objName, false);
			if (leftObj != null)
			{
				propertyNames = Client.Views.Picker.CreateList(from prop in leftObj.Properties
														where !onlyIsPersistent || prop.IsPersistent
														select prop.Name);
			}
			return propertyNames;
		}

		/// <summary>
		/// Returns null when the join's right object isn't found. Otherwise it builds a criteria
		/// editor and a nested join tree for that object, returns whichever one exists, or stacks
		/// both vertically.
		/// </summary>
		private View BuildRelationTiles_AdditionalSettings(ViewDesigner vbParent, MobileJoin mj, ObjectAlias[] aliases, string filterObjectName)
		{
			View settingFilter = null;
			View settingJoin = null;
			var obj = DesignedApplication.GetObject(mj.RightObjectName, false);
			if (obj == null)
			{
				return null;
			}

			var fd = new FilterDesigner(this.MobileHost, true, aliases);
			settingFilter = fd.BuildDesignCriteriaView(obj.Name, filterObjectName, () => mj.Criteria, f => mj.Criteria = f);

			settingJoin = BuildDesignJoinsView_Root(obj.Name, mj.Joins, aliases, filterObjectName);
			if (settingJoin == null)
			{
				return settingFilter;
			}
			if (settingFilter == null)
			{
				return settingJoin;
			}
			return new StackLayout { Orientation = StackOrientation.Vertical, Children = { settingFilter, settingJoin } };
		}

		/// <summary>
		/// Lays out a three-column grid: the title spans row 0, the left column sits in row 1
		/// column 0, the right column in row 1 column 2, and the star-sized middle column pushes
		/// them apart. Sub-data goes into a fourth row after a 20-unit spacer row.
		/// </summary>
		public View BuildObjectTile(string name, View leftProps, View rightProps, View objectSubData = null)
		{
			var g = new SmartGrid { BackgroundColor = new MobileSolidColorBrush(UInt32.MaxValue).GetColor() };
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var fontColor = new MobileSolidColorBrush(4278190080).GetColor();
			var hTitle = new Label { Text = name, TextStyle = "Data", HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = TextAlignment.Center, TextColor = fontColor, Margin = Builders.ViewBuilder.Default_Margin };
			var vTitle = ShowDesignerSettings_CreateViewWithGoButtonToObject(hTitle, name);
			Grid.SetColumnSpan(vTitle, 3);
			g.Children.Add(vTitle);
			if (leftProps != null)
			{
				Grid.SetRow(leftProps, 1);
				g.Children.Add(leftProps);
			}
			if (rightProps != null)
			{
				Grid.SetRow(rightProps, 1);
				Grid.SetColumn(rightProps, 2);
				g.Children.Add(rightProps);
			}
			if (objectSubData != null)
			{
				g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// With the title, property and spacer rows in place, Count - 1 is row 3.
				Grid.SetRow(objectSubData, g.RowDefinitions.Count - 1);
				Grid.SetColumnSpan(objectSubData, 3);
				g.Children.Add(objectSubData);
			}
			// A tile without a left column is the first in the row and gets no left margin. The
			// others get a 10-unit left margin and a minimum width of 240 when both columns exist,
			// or 120 when only the left one does.
			if (leftProps == null)
			{
				g.MinimumWidthRequest = 120;
				g.Margin = new Thickness(0, 5, 0, 5);
			}
			else
			{
				g.MinimumWidthRequest = rightProps == null ? 120 : 240;
				g.Margin = new Thickness(10, 5, 0, 5);
			}
			return g;
		}

		/// <summary>
		/// Returns (left column, right column), each null when its list is null. Read-only mode
		/// shows labels; editable mode shows one picker per pair plus a trailing blank picker. The
		/// left column shows each pair's RightPropertyName and the right column each pair's
		/// LeftPropertyName, so both columns name properties of the tile's own object.
		/// </summary>
		public static Tuple<View, View> BuildObjectTileJoin(List<PropertyJoin> leftProps, List<PropertyJoin> rightProps, bool isReadonly = true, List<PickerItem<string>> propertyNames = null, List<Action> refreshList = null)
		{
			const uint mColor = 4278190080;
			var fontColor = new MobileSolidColorBrush(mColor).GetColor();
			StackLayout lp = null;
			StackLayout rp = null;

			if (leftProps != null)
			{
				lp = new StackLayout();
			}
			if (rightProps != null)
			{
				rp = new StackLayout();
			}

			// Runs once on creation and again from the shared refresh list, so it only appends the
			// controls that are missing, starting at the current child count.
			void LeftLayout()
			{
				// More children than pairs plus the blank row means pairs were removed, so the
				// column is cleared and rebuilt. Example: 3 pairs and 4 children; after one pair
				// is removed, 4 > 3, so it rebuilds 2 pickers plus a blank one. After a pair is
				// added through the blank picker, 4 pairs and 4 children add nothing in the loop,
				// and the check below adds a new blank.
				if (!isReadonly && lp.Children.Count > leftProps.Count + 1)
				{
					lp.Children.Clear();
				}

				for (var a = lp.Children.Count; a < leftProps.Count; a++)
				{
					if (isReadonly)
					{
						var lbl = new Label { Text = leftProps[a].RightPropertyName, TextStyle = "SubData", HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = TextAlignment.Start, TextColor = fontColor, Margin = Builders.ViewBuilder.Default_Margin };
						lp.Children.Add(lbl);
					}
					else
					{
						// After storing the value, pairs whose two names are both null are
						// removed, and if any were removed every registered column is laid out
						// again.
						BuildObjectTileJoin_PropertySelector(leftProps, propertyNames, refreshList, lp, fontColor, a, prop => prop.RightPropertyName, (prop, val) =>
							  {
								  prop.RightPropertyName = val;
								  if (refreshList == null)
								  {
									  return;
								  }
								  if (leftProps.RemoveAll(pj => pj.LeftPropertyName == null && pj.RightPropertyName == null) > 0)
								  {
									  refreshList.ForEach(x => x());
								  }
							  });
					}
				}

				// The trailing picker gets index leftProps.Count, so it is bound to no pair until
				// a value is chosen.
				if (!isReadonly && lp.Children.Count <= leftProps.Count)
				{
					BuildObjectTileJoin_PropertySelector(leftProps, propertyNames, refreshList, lp, fontColor, leftProps.Count, prop => prop.RightPropertyName, (prop, val) =>
						  {
							  prop.RightPropertyName = val;
							  if (refreshList == null)
							  {
								  return;
							  }
							  if (leftProps.RemoveAll(pj => pj.LeftPropertyName == null && pj.RightPropertyName == null) > 0)
							  {
								  refreshList.ForEach(x => x());
							  }
						  });
				}
			}

			// Mirrors LeftLayout for the right column, showing LeftPropertyName aligned to the
			// end.
			void RightLayout()
			{
				if (!isReadonly && rp.Children.Count > rightProps.Count + 1)
				{
					rp.Children.Clear();
				}

				for (var a = rp.Children.Count; a < rightProps.Count; a++)
				{
					if (isReadonly)
					{
						var rbl = new Label { Text = rightProps[a].LeftPropertyName, TextStyle = "SubData", HorizontalOptions = LayoutOptions.Fill, HorizontalTextAlignment = TextAlignment.End, TextColor = fontColor, Margin = Builders.ViewBuilder.Default_Margin };
						rp.Children.Add(rbl);
					}
					else
					{
						BuildObjectTileJoin_PropertySelector(rightProps, propertyNames, refreshList, rp, fontColor, a, prop => prop.LeftPropertyName, (prop, val) =>
							  {
								  prop.LeftPropertyName = val;
								  if (refreshList == null)
								  {
									  return;
								  }
								  if (rightProps.RemoveAll(pj => pj.LeftPropertyName == null && pj.RightPropertyName == null) > 0)
								  {
									  refreshList.ForEach(x => x());
								  }
							  });
					}
				}

				if (!isReadonly && rp.Children.Count <= rightProps.Count)
				{
					BuildObjectTileJoin_PropertySelector(rightProps, propertyNames, refreshList, rp, fontColor, rightProps.Count, prop => prop.LeftPropertyName, (prop, val) =>
						  {
							  prop.LeftPropertyName = val;
							  if (refreshList == null)
							  {
								  return;
							  }
							  if (rightProps.RemoveAll(pj => pj.LeftPropertyName == null && pj.RightPropertyName == null) > 0)
							  {
								  refreshList.ForEach(x => x());
							  }
						  });
				}
			}

			// Each column is laid out immediately and then registered, so a later refresh re-runs
			// the same incremental layout.
			if (lp != null)
			{
				LeftLayout();
				refreshList?.Add(LeftLayout);
			}
			if (rp != null)
			{
				RightLayout();
				refreshList?.Add(RightLayout);
			}

			return Tuple.Create((View)lp, (View)rp);
		}

		/// <summary>
		/// Does nothing when there is no option list, which leaves the column without pickers even
		/// in editable mode.
		/// </summary>
		private static void BuildObjectTileJoin_PropertySelector(List<PropertyJoin> props, List<PickerItem<string>> propNames, List<Action> refreshList, StackLayout p, Color fontColor, int poz, Func<PropertyJoin, string> getName, Action<PropertyJoin, string> setName)
		{
			if (propNames == null)
			{
				return;
			}
			// The names already used by the pairs are added to the option list before the picker
			// is created. The list can be shared by both columns of a tile.
			Client.Views.Picker.AppendToList(propNames, from prop in props
												 select getName(prop), false);
			var cb = Client.Views.Picker.Create(propNames, null, null, null);
			cb.HorizontalOptions = LayoutOptions.Fill;
			cb.Margin = Builders.ViewBuilder.Default_Margin;
			cb.TextColor = fontColor;
			p.Children.Add(cb);
			// A position at or beyond the pair count is the trailing blank picker and gets no
			// preselected value.
			if (poz < props.Count)
			{
				cb.SelectedValue = getName(props[poz]);
			}
			cb.SelectedIndexChanged += (s, e) =>
				{
					// A picker removed from its column by a rebuild no longer has a parent, and
					// its events are ignored.
					if (cb.Parent == null)
					{
						return;
					}
					PropertyJoin prop;
					string val = cb.SelectedValue as string;
					// The blank picker creates a pair only when a value is chosen. It appends the
					// pair and runs every refresh action before setName, so the column gains a new
					// blank picker.
					if (poz < props.Count)
					{
						prop = props[poz];
					}
					else
					{
						if (val == null)
						{
							return;
						}
						prop = new PropertyJoin();
						props.Add(prop);
						if (refreshList != null)
						{
							foreach (var r in refreshList)
							{
								r();
							}
						}
					}
					setName(prop, val);
				};
		}

		/// <summary>
		/// Builds a tree item whose children are one item per join, each of which recurses into its
		/// own nested joins. Editable mode adds a button that opens a flyout for creating a join.
		/// </summary>
		internal TreeViewItem BuildDesignJoinsView_Root(string leftObjectName, List<MobileJoin> joins, ObjectAlias[] aliases, string filterObjectName)
		{
			var lbl = new Client.Views.Label { Text = MobileHost.Translator["!MobileJoins"], TextStyle = "Data" };

			var tviRoot = new TreeViewItem { IsLeafImageVisible = true, IsMeshVisible = true, IsExpanded = true };
			if (IsReadOnly)
			{
				tviRoot.Header = lbl;
			}
			else
			{
				var g = new SmartGrid();
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				tviRoot.Header = g;
				g.Children.Add(lbl);

				var btnAdd = new MobileButton { IsSquare = true, SystemImage = SystemImage.Add, ItemSize = 32, ImageSize = 24, Command = DelegateCommand.CreateWeak(_ =>
				{
					var flyout = RootFrame.Current.CreateFlyout(true);
					var sp = new StackLayout { Orientation = StackOrientation.Horizontal };
					// The picker order matters: index 1 maps to NotExists and any other index maps
					// to Inner.
					var join_types = new[] { MobileHost.Translator["!MobileJoinType.Inner"], MobileHost.Translator["!MobileJoinType.NotExists"] };
					var cbType = new Client.Views.Picker { ItemsSource = join_types, SelectedIndex = 0 };
					sp.Children.Add(cbType);
					// Non-system objects, sorted by name, are offered as the right object of the
					// new join.
					var objects = DesignedApplication.Objects.Where(o => !o.IsSystem).Select(o => o.Name).ToList();
					objects.Sort();
					var cb = new Client.Views.Picker { ItemsSource = objects };
					cb.SelectedIndexChanged += (s, e) =>
						{
							if (cb.SelectedItem is string objName)
							{
								// The picker order matters: index 1 maps to NotExists and any
								// other index maps to Inner.
								var newJoin = new MobileJoin { LeftObjectName = leftObjectName, RightObjectName = objName, Type = cbType.SelectedIndex == 1 ? MobileJoinType.NotExists : MobileJoinType.Inner };
								// GenerateAliases receives the alias names already in scope, and
								// the new join's alias array is then derived from the parent
								// aliases.
								newJoin.GenerateAliases(aliases?.Select(a => a.Alias).ToList());
								var newAliases = newJoin.GetAliases(aliases);
								joins.Add(newJoin);
								// Passing the current item count appends the new join's node after
								// the existing ones.
								BuildDesignJoinsView_Join(joins, tviRoot, newJoin, tviRoot.Items.Count, newAliases, filterObjectName);
								SaveChanges();
								flyout.Close(true);
							}
							// Resetting to -1 lets the same object be picked again. The change
							// event this raises carries no string item and is ignored by the
							// pattern test.
							cb.SelectedIndex = -1;
						};
					sp.Children.Add(cb);
					var frmMenu = new SmartGrid { BackgroundColor = Runtime.MobileView.SystemBackgroundColor.GetColor(), Padding = 10, Content = sp };
					flyout.Show(frmMenu, true, false);
				}) };
				Grid.SetColumn(btnAdd, 1);
				g.Children.Add(btnAdd);
			}

			foreach (var join in joins)
			{
				var newAliases = join.GetAliases(aliases);
				BuildDesignJoinsView_Join(joins, tviRoot, join, tviRoot.Items.Count, newAliases, filterObjectName);
			}

			return tviRoot;
		}

		/// <summary>
		/// Inserts a node for one join at position poz, headed "[type] RightObjectName". Tapping
		/// the header opens settings for the join type and, when editable, a delete button. Below
		/// the header come the property pairs, the criteria editor and the nested join tree.
		/// </summary>
		private void BuildDesignJoinsView_Join(List<MobileJoin> joins, TreeViewItem tviRoot, MobileJoin mj, int poz, ObjectAlias[] aliases, string filterObjectName)
		{
			var tbHeader = new Client.Views.Label { TextStyle = "Data" };

			void RefreshTitle()
			{
				var rel = MobileHost.Translator["!MobileJoinType." + mj.Type.ToString()];
				tbHeader.Text = "[" + rel + "] " + mj.RightObjectName;
			}
			RefreshTitle();

			var abHeader = new Client.Views.ActionBox(null) { Content = tbHeader };
			var tviJoinItem = new TreeViewItem { Header = abHeader, IsExpanded = true };

			tviRoot.Insert(poz, tviJoinItem);
			abHeader.Command = DelegateCommand.CreateWeak(_ =>
				{
					var spSettings = new StackLayout { Orientation = StackOrientation.Vertical };
					AppendEnumEditor<MobileJoinType>(spSettings, mj, "Type", "!MobileJoinType", "!MobileJoinType.", null, null, false, null, true);
					if (!IsReadOnly)
					{
						var btnDelete = new MobileButton { SystemImage = SystemImage.Delete, Command = DelegateCommand.CreateWeak(async __ =>
						{
							if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"], null, null))
							{
								joins.Remove(mj);
								tviRoot.Remove(tviJoinItem);
								SaveChanges();
							}
						}) };
						spSettings.Children.Add(btnDelete);
					}
					// RefreshTitle is passed so the header text follows a changed join type.
					ViewDesigner.ShowSettings(MobileHost.Translator["!MobileJoin"], spSettings, RefreshTitle, abHeader, null);
				}
			);

			// Item1 holds the left object's property names and Item2 the right object's.
			var availableProps = GetPropertyJoinsAvailableProperties(mj.LeftObjectName, false, mj.RightObjectName);
			var propertyNames = availableProps.Item2;
			var leftPropertyNames = availableProps.Item1;

			// Names already used by the pairs are added so existing selections stay visible.
			AddNewUsedProperties(mj.PropertyJoins, leftPropertyNames, propertyNames);

			var g = new SmartGrid();
			tviJoinItem.Add(new TreeViewItem { Header = g });

			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var pParent = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 100 };
			pParent.Children.Add(new Label { Text = MobileHost.Translator["Reference.MainObject"], TextStyle = "SectionHeader", Margin = new Thickness(0, 10, 0, 5) });
			pParent.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToObject(new Label { Text = mj.LeftObjectName, TextStyle = "SectionHeader", Opacity = 1, Margin = new Thickness(0, 0, 0, 10) }, mj.LeftObjectName));
			g.Children.Add(pParent);
			var pChild = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 100 };
			pChild.Children.Add(new Label { Text = MobileHost.Translator["Reference.ReferencedObject"], TextStyle = "SectionHeader", Margin = new Thickness(0, 10, 0, 5) });
			pChild.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToObject(new Label { Text = mj.RightObjectName, TextStyle = "SectionHeader", Opacity = 1, Margin = new Thickness(0, 0, 0, 10) }, mj.RightObjectName));
			Grid.SetColumn(pChild, 2);
			g.Children.Add(pChild);

			// The pairs fill row 1 beneath the two object headings, with a link image in the
			// middle column.
			AppendPropertyJoins(g, 1, mj.PropertyJoins, leftPropertyNames, propertyNames, MobileHost.GetSystemImage(SystemImage.Link));

			var sp = new TreeViewItem { Header = new FilterDesigner(MobileHost, true, aliases).BuildDesignCriteriaView(mj.RightObjectName, filterObjectName, () => mj.Criteria, f => mj.Criteria = f) };
			tviJoinItem.Add(sp);
			// The nested joins receive this join's aliases, so deeper criteria can refer to every
			// alias along the path.
			tviJoinItem.Add(BuildDesignJoinsView_Root(mj.RightObjectName, mj.Joins, aliases, filterObjectName));
		}

		/// <summary>
		/// Builds a standalone three-column grid with a 40-unit middle column for the join image
		/// and fills row 0 with the pairs.
		/// </summary>
		internal void AppendPropertyJoins(Layout<View> p, List<PropertyJoin> propertyJoins, string leftObjectName, string rightObjectName)
		{
			var availableProps = GetPropertyJoinsAvailableProperties(leftObjectName, false, rightObjectName);

			var g = new SmartGrid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			AppendPropertyJoins(g, 0, propertyJoins, availableProps.Item1, availableProps.Item2, MobileHost.GetSystemImage(SystemImage.Join));
			p.Children.Add(g);
		}

		/// <summary>
		/// Adds three vertical stacks to the given row: left pickers, optional arrow images and
		/// right pickers. There is one entry per existing pair plus a trailing blank entry. Each
		/// left entry carries its PropertyJoin as BindingContext, which calcPropertyJoins reads
		/// back.
		/// </summary>
		internal void AppendPropertyJoins(SmartGrid gObj, int row, List<PropertyJoin> propertyJoins, List<PickerItem<string>> leftProperties, List<PickerItem<string>> rightProperties, MobileImage miArrow = null, bool showIsNullWeak = false)
		{
			var pPropertyJoinsLeft = new StackLayout { Orientation = StackOrientation.Vertical };
			Grid.SetRow(pPropertyJoinsLeft, row);
			gObj.Children.Add(pPropertyJoinsLeft);

			var pPropertyJoinsMiddle = new StackLayout { Orientation = StackOrientation.Vertical };
			Grid.SetRow(pPropertyJoinsMiddle, row);
			Grid.SetColumn(pPropertyJoinsMiddle, 1);
			gObj.Children.Add(pPropertyJoinsMiddle);

			var pPropertyJoinsRight = new StackLayout { Orientation = StackOrientation.Vertical };
			Grid.SetRow(pPropertyJoinsRight, row);
			Grid.SetColumn(pPropertyJoinsRight, 2);
			gObj.Children.Add(pPropertyJoinsRight);

			// Declared before assignment so calcPropertyJoins can call it.
			Action<PropertyJoin> appendPropertyJoin = null;
			// Rebuilds propertyJoins from the left entries, keeping only pairs with both names
			// set, and adds a new blank row when the last row becomes complete. Example: 2 pairs
			// plus a blank; filling both sides of the blank keeps 3 pairs and appends a fourth
			// row. Incomplete rows stay on screen but are left out of the list.
			Action calcPropertyJoins = () =>
			{
				var tlist = new List<PropertyJoin>();
				var ccount = pPropertyJoinsLeft.Children.Count;
				for (var a = 0; a < ccount; a++)
				{
					var p = pPropertyJoinsLeft.Children[a].BindingContext as PropertyJoin;
					if (!string.IsNullOrEmpty(p.LeftPropertyName) && !string.IsNullOrEmpty(p.RightPropertyName))
					{
						tlist.Add(p);
						if (a == ccount - 1)
						{
							appendPropertyJoin(null);
						}
					}
				}

				propertyJoins.Clear();
				propertyJoins.AddRange(tlist);
			};

			appendPropertyJoin = pj =>
			{
				if (pj == null)
				{
					pj = new PropertyJoin();
				}
				const int iSize = 40;

				var cbLeft = Client.Views.Picker.Create(leftProperties, pj, "LeftPropertyName");
				RegisterEditor(cbLeft);
				cbLeft.Margin = new Thickness(0, 0, 0, 10);
				cbLeft.HeightRequest = iSize;

				var cbRight = Client.Views.Picker.Create(rightProperties, pj, "RightPropertyName");
				RegisterEditor(cbRight);
				cbRight.Margin = new Thickness(0, 0, 0, 10);
				cbRight.HeightRequest = iSize;

				pPropertyJoinsLeft.Children.Add(AppendPropertyJoins_CreateItem(showIsNullWeak, pj, cbLeft, true));
				if (miArrow != null)
				{
					var image = new Client.Views.Image { Source = miArrow, Margin = new Thickness(0, 0, 0, 10), HeightRequest = iSize, WidthRequest = iSize };
					pPropertyJoinsMiddle.Children.Add(image);
				}
				pPropertyJoinsRight.Children.Add(AppendPropertyJoins_CreateItem(showIsNullWeak, pj, cbRight, false));

				cbLeft.SelectedIndexChanged += (s, e) =>
				{
					calcPropertyJoins();
					// When only the left side is chosen, the right picker takes the same name if
					// the right object has a property with that name.
					if (cbRight.SelectedIndex == -1)
					{
						var sv = cbLeft.SelectedValue as string;
						if (sv != null && rightProperties.FirstOrDefault(i => i.Value == sv) != null)
						{
							cbRight.SelectedValue = sv;
						}
					}
				};
				cbRight.SelectedIndexChanged += (s, e) => calcPropertyJoins();
			};

			foreach (var prop in propertyJoins)
			{
				appendPropertyJoin(prop);
			}
			// The trailing entry starts with a new, unsaved pair that calcPropertyJoins adds only
			// once both names are set.
			appendPropertyJoin(null);
		}

		/// <summary>
		/// With showIsNullWeak, wraps the picker in a grid with a checkbox that writes
		/// IsLeftPropertyWeak or IsRightPropertyWeak depending on the side. Otherwise it returns
		/// the picker itself.
		/// </summary>
		private View AppendPropertyJoins_CreateItem(bool showIsNullWeak, PropertyJoin pj, Client.Views.Picker cbLeft, bool isLeftSide)
		{
			View item;
			if (showIsNullWeak)
			{
				var g = new SmartGrid();
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				g.Children.Add(cbLeft);
				var chbISNULL = new Client.Views.CheckBox { Text = MobileHost.Translator["Reference.PropertyJoin.IsWeak"], TextStyle = "Data", BindingContext = pj.IsLeftPropertyWeak, Margin = new Thickness(4, 0, 0, 0), IsChecked = isLeftSide ? pj.IsLeftPropertyWeak : pj.IsRightPropertyWeak, IsEnabled = !IsReadOnly };
				chbISNULL.WhenStateChanged.Subscribe(ch =>
						{
							if (isLeftSide)
							{
								pj.IsLeftPropertyWeak = ch == true;
							}
							else
							{
								pj.IsRightPropertyWeak = ch == true;
							}
						}).Stick(chbISNULL);
				Grid.SetColumn(chbISNULL, 1);
				g.Children.Add(chbISNULL);
				item = g;
			}
			else
			{
				item = cbLeft;
			}
			// calcPropertyJoins reads the pair from this BindingContext.
			item.BindingContext = pj;
			return item;
		}

		/// <summary>
		/// An unknown object yields an empty list. isFilterLeft takes the left names from
		/// FilterProperties instead of Properties, and rightValidPropertyNames are appended to the
		/// right list.
		/// </summary>
		internal Tuple<List<PickerItem<string>>, List<PickerItem<string>>> GetPropertyJoinsAvailableProperties(string leftObjectName, bool isFilterLeft, string rightObjectName, string[] rightValidPropertyNames = null)
		{
			List<string> leftPropertyNames = null;
			List<string> rightPropertyNames = null;

			var leftObj = DesignedApplication.GetObject(leftObjectName, false);
			var rightObj = DesignedApplication.GetObject(rightObjectName, false);
			if (leftObj != null)
			{
				leftPropertyNames = (isFilterLeft ? leftObj.FilterProperties : leftObj.Properties).Select(i => i.Name).ToList();
			}
			if (rightObj != null)
			{
				rightPropertyNames = rightObj.Properties.Select(i => i.Name).ToList();
			}

			if (leftPropertyNames == null)
			{
				leftPropertyNames = new List<string>();
			}
			if (rightPropertyNames == null)
			{
				rightPropertyNames = new List<string>();
			}
			var leftProperties = Client.Views.Picker.CreateList(leftPropertyNames, false, null);

			var rightProperties = Client.Views.Picker.CreateList(rightPropertyNames, false, null);
			Client.Views.Picker.AppendToList(rightProperties, rightValidPropertyNames, false);
			return Tuple.Create(leftProperties, rightProperties);
		}

		/// <summary>
		/// Adds the names used on each side of the pairs to the matching option list, so stored
		/// values remain selectable.
		/// </summary>
		internal static void AddNewUsedProperties(List<PropertyJoin> propertyJoins, List<PickerItem<string>> leftProperties, List<PickerItem<string>> rightProperties)
		{
			Client.Views.Picker.AppendToList(leftProperties, from i in propertyJoins
													  select i.LeftPropertyName, false);
			Client.Views.Picker.AppendToList(rightProperties, from i in propertyJoins
													   select i.RightPropertyName, false);
		}
	}
}
