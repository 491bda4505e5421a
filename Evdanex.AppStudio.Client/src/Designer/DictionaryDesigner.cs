/*
 * Builds the designer panel for an object property that draws its values from a dictionary. The
 * property is in one of three states: it has picklist info, it has reference info, or it has
 * neither. For each state the code fills a SmartGrid wrapper with a picklist editor, a tabbed
 * reference editor or two create buttons. Every editor writes straight into the property's
 * metadata and calls SaveChanges. Creating or removing a dictionary calls the content builder
 * again on the same wrapper, which replaces its content in place. Two checkboxes keep
 * SerializeObjectNames in step with the number of referenced-object tabs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Evdanex.AppStudio.Client.Builders;
using Evdanex.AppStudio.Client.Designer.Views;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;

using Xamarin.Forms;
using TextAlignment = Xamarin.Forms.TextAlignment;
using Boolean = System.Boolean;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Image = Evdanex.AppStudio.Client.Views.Image;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;

namespace Evdanex.AppStudio.Client.Designer
{
	class DictionaryDesigner : CommonDesigner
	{
		public DictionaryDesigner(MobileHost mh) : base(mh)
		{
		}

		/// <summary>
		/// Wraps the content in a SmartGrid so that later rebuilds can swap result.Content while
		/// callers keep holding the same view.
		/// </summary>
		internal View BuildDesignDictionaryView(string objName, MobileObjectProperty mopDesigned, bool isFilter)
		{
			var result = new SmartGrid();
			BuildDesignDictionaryView_SetContent(result, objName, mopDesigned, isFilter);
			return result;
		}

		/// <summary>
		/// Re-entrant: the create and remove commands call this again with the same result grid
		/// after they change the metadata, so the layout always matches the current state.
		/// </summary>
		void BuildDesignDictionaryView_SetContent(SmartGrid result, string objName, MobileObjectProperty mopDesigned, bool isFilter)
		{
			// If both PicklistInfo and ReferenceInfo are set, the picklist branch below wins and
			// the reference settings are not shown.
			if ((mopDesigned.PicklistInfo != null) || (mopDesigned.ReferenceInfo != null))
			{
				var g = new SmartGrid();
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star }); // Designer
				g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Remove view

				// In read-only mode there is no remove button, and row 1 of the grid stays empty.
				if (!IsReadOnly)
				{
					var btnHideView = new MobileButton { Text = MobileHost.Translator["Dictionary.Remove"], SystemImage = SystemImage.Delete, Command = DelegateCommand.CreateWeak(async a =>
					{
						var confirm = await MobileHost.Task.ConfirmAsync(
							MobileHost.Translator["!Confirm.Delete"], // text
							MobileHost.Translator["!Menu.Delete"], // title
							null); // icon
						// Both infos are cleared before the rebuild, so the rebuild falls into the
						// create-buttons branch; the save runs after the new content is in place.
						if (confirm)
						{
							mopDesigned.PicklistInfo = null;
							mopDesigned.ReferenceInfo = null;
							BuildDesignDictionaryView_SetContent(result, objName, mopDesigned, isFilter);
							SaveChanges();
						}
					}, false) };
					Grid.SetRow(btnHideView, 1);
					g.Children.Add(btnHideView);
				}

				result.Content = g;

				if (mopDesigned.PicklistInfo != null)
				{
					var pdb = new PicklistDesignBox(this, objName, mopDesigned, isFilter);
					g.Children.Add(pdb);
					pdb.Changed += (s2, e2) => SaveChanges();
				}
				else
				{
					// Reference settings
					var leftObj = DesignedApplication.GetObject(objName);
					var ri = mopDesigned.ReferenceInfo;
					
					// Only an ObjectCollection property counts as multi-valued; this flag decides
					// how many key pickers appear and whether AllowEmptyKey, UnionKey and
					// IsMultiSelect are offered.
					var allowMulti = mopDesigned.Type == MobileObjectType.ObjectCollection;

					var sgMain = new SmartGrid();
					g.Children.Add(sgMain);

					sgMain.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Tabs to Reference objects
					sgMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Advanced Reference Settings

					// This is the live ReferencedObjects list, so adding or removing a tab changes
					// the model directly.
					var tabItems = ri.ReferencedObjects;
					// Both checkboxes stay null until the advanced section further down creates
					// them, and only for ObjectCollection properties; the lambdas capture these
					// variables, so they see those later assignments.
					CheckBox cbSerializeObjectNames = null;
					CheckBox cbSerializeObjectNamesAdvanced = null;
					// With two or more referenced objects the checkbox in the main section is
					// shown; otherwise only the copy under the advanced settings is visible. Both
					// checkboxes edit the same SerializeObjectNames property.
					Action ShowOrHideSeralizeObjectNames = () =>
					{
						if (cbSerializeObjectNames == null)
						{
							return;
						}
						if (tabItems.Count >= 2)
						{
							cbSerializeObjectNames.IsVisible = true;
							cbSerializeObjectNamesAdvanced.IsVisible = false;
						}
						else
						{
							cbSerializeObjectNames.IsVisible = false;
							cbSerializeObjectNamesAdvanced.IsVisible = true;
						}
					};

					// Builds the "add tab" page, which offers either a plain object or a join;
					// each choice appends a new ReferencedObject, hands it to actionAdd and saves.
					Func<Action<Model.MobileObjectProperty.ReferenceMetadata.ReferencedObject>, View> AddReferencedObject = actionAdd =>
					{
						var p = new StackLayout { Orientation = StackOrientation.Vertical };
						var lblSelect = new Label { Text = MobileHost.Translator["Reference.ReferencedObject"], TextStyle = "SectionHeader", Margin = new Thickness(0, 10, 0, 10) };
						p.Children.Add(lblSelect);
						AppendDesignerSettings_ObjectName(p, DesignedApplication, oName =>
						{
							var ro = new MobileObjectProperty.ReferenceMetadata.ReferencedObject { ObjectName = oName };
							tabItems.Add(ro);
							actionAdd(ro);
							// Fires only on the change from one to two referenced objects.
							// Example: the first add gives Count 1 and nothing changes; the second
							// gives Count 2 and SerializeObjectNames is switched on; a third gives
							// Count 3 and the flag is left as it is.
							if ((cbSerializeObjectNames != null) && (tabItems.Count == 2))
							{
								ri.SerializeObjectNames = true;
								cbSerializeObjectNames.IsChecked = true;
								cbSerializeObjectNamesAdvanced.IsChecked = true;
								ShowOrHideSeralizeObjectNames();
							}
							SaveChanges();
						});
						var lblJoin = new Label { Text = MobileHost.Translator["!MobileJoin"], TextStyle = "SectionHeader", Margin = new Thickness(0, 40, 0, 10) };
						p.Children.Add(lblJoin);
						// Only navigation paths that carry a relation can serve as joins, and they
						// are listed in name order.
						var navigationPaths = leftObj.NavigationPaths.Where(np => np.Relation != null).Select(np => np.Name).ToList();
						navigationPaths.Sort();
						AppendPickerEditor(p, navigationPaths, v =>
						{
							// jedno ReferencedObject per 1 join
							var oName = v as string;
							var np = leftObj.GetNavigationPath(oName);
							// A join-based entry stores the path name, and its object is the
							// path's final object; ObjectName is null when GetFinalObjectInfo
							// returns null.
							var ro = new MobileObjectProperty.ReferenceMetadata.ReferencedObject { NavigationPath = np.Name, ObjectName = np.GetFinalObjectInfo()?.Name };
							tabItems.Add(ro);
							actionAdd(ro);
							if ((cbSerializeObjectNames != null) && (tabItems.Count == 2))
							{
								ri.SerializeObjectNames = true;
								cbSerializeObjectNames.IsChecked = true;
								cbSerializeObjectNamesAdvanced.IsChecked = true;
								ShowOrHideSeralizeObjectNames();
							}
							SaveChanges();
						}, isBinding: true);
						return p;
					};

					// The tab title is the join name when there is one, otherwise the object name.
					var tabs = ViewBuilder.CreateTabControlForCollection(MobileHost, tabItems, allowMulti,
						ro => ro.NavigationPath ?? ro.ObjectName,
						ro =>
						{
							// The tuple's second item also supplies the choices for the
							// key-property pickers below; new properties are merged into both join
							// lists before their editors are built.
							var lrProps = new RelationDesigner(MobileHost).GetPropertyJoinsAvailableProperties(objName, isFilter, ro.ObjectName, ro.PropertyNames);
							RelationDesigner.AddNewUsedProperties(ro.PropertyJoins, lrProps.Item1, lrProps.Item2);
							RelationDesigner.AddNewUsedProperties(ro.ResultPropertyJoins, lrProps.Item1, lrProps.Item2);

							// Row layout: 0 holds the object labels, 1 the key properties, 2 the
							// result joins, 3 the joins header, 4 the property joins and 5 the
							// lookup section.
							var grid = new SmartGrid();
							// Left, middle, right columns
							grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
							grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
							grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

							// Main object label, filter, joins, remove tab
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

							var pLeft = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 100, MinimumHeightRequest = 20 };
							var lblLeftTitle = new Label { Text = MobileHost.Translator["Reference.MainObject"], Margin = new Thickness(0, 10, 0, 5) };
							lblLeftTitle.ApplyStyle(MobileHost.ApplicationService, "SectionHeader");
							pLeft.Children.Add(lblLeftTitle);
							var lblLeftMainObjectName = new Label { Text = objName, Opacity = 1, Margin = new Thickness(0, 0, 0, 10) };
							lblLeftMainObjectName.ApplyStyle(MobileHost.ApplicationService, "SectionHeader");
							pLeft.Children.Add(lblLeftMainObjectName);
							grid.Children.Add(pLeft);

							var pMiddle = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 100, MinimumHeightRequest = 20 };
							var lbl1 = MobileHost.Translator["Reference.ReferencedObject"];
							var lbl2 = ro.ObjectName;
							// For a join-based entry the middle column shows the join name, and
							// its go button leads to the navigation path instead of the object.
							if (ro.NavigationPath != null)
							{
								lbl1 = MobileHost.Translator["!MobileJoin"];
								lbl2 = ro.NavigationPath;
							}
							pMiddle.Children.Add(new Label { Text = lbl1, TextStyle = "SectionHeader", Margin = new Thickness(0, 10, 0, 5)});
							var jlblMiddleReferencedObjectOrJoinName = new Label { Text = lbl2, TextStyle = "SectionHeader", Opacity = 1, Margin = new Thickness(0, 0, 0, 10) };
							var v = ro.NavigationPath != null ? ShowDesignerSettings_CreateViewWithGoButtonToNavigationPath(jlblMiddleReferencedObjectOrJoinName, objName, ro.NavigationPath) : ShowDesignerSettings_CreateViewWithGoButtonToObject(jlblMiddleReferencedObjectOrJoinName, ro.ObjectName);
							pMiddle.Children.Add(v);
							Grid.SetColumn(pMiddle, 2);
							grid.Children.Add(pMiddle);

							// Layout row #2, middle, right
							var lblRightListedPickList = new Label { Text = MobileHost.Translator["Reference.PropertyJoins"], Margin = new Thickness(0, 20, 0, 10), MinimumHeightRequest = 20 };
							lblRightListedPickList.ApplyStyle(MobileHost.ApplicationService, "Header");
							Grid.SetRow(lblRightListedPickList, 3);
							Grid.SetColumnSpan(lblRightListedPickList, 3);
							grid.Children.Add(lblRightListedPickList);

							var pLeftDown = new StackLayout { Orientation = StackOrientation.Vertical };
							Grid.SetRow(pLeftDown, 1);
							grid.Children.Add(pLeftDown);

							pLeftDown.Children.Add(new Label { Text = mopDesigned.Name, TextStyle = "Data" });
							// Properties
							var gridProperties = new SmartGrid();
							gridProperties.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
							gridProperties.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
							gridProperties.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

							gridProperties.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							gridProperties.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							gridProperties.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
							Grid.SetRow(gridProperties, 1);
							Grid.SetColumn(gridProperties, 2);
							grid.Children.Add(gridProperties);
							gridProperties.Children.Add(new Label { Text = MobileHost.Translator["Reference.ReferencedProperties"], TextStyle = "Header" });

							var pRightUp = new StackLayout { Orientation = StackOrientation.Horizontal };
							Grid.SetRow(pRightUp, 1);
							gridProperties.Children.Add(pRightUp);
							var pMiddleUp = new StackLayout { Orientation = StackOrientation.Vertical };
							Grid.SetColumn(pMiddleUp, 2);
							Grid.SetRow(pMiddleUp, 1);
							gridProperties.Children.Add(pMiddleUp);

							// ReferenceObject infos
							ViewItemData vid = null;
							var referencedObject = DesignedApplication.GetObject(ro.ObjectName);
							// Displayed-property settings are only available when the runtime
							// variable holds a string naming a template item that resolves to
							// ViewItemData.
							if ((referencedObject != null) && MobileHost.ApplicationService.RuntimeVariables.TryGetValue("AppStudio:Dictionary.ViewItemData", out object value) && (value is string))
							{
								vid = DesignedApplication.GetTemplateItem(value as string, int.MaxValue) as ViewItemData;
							}
							// Supplies default keys. A collection takes all key properties of the
							// referenced object, a single value takes only the first. If there are
							// no key properties, PropertyNames stays null and no pickers are
							// shown.
							if ((ro.PropertyNames == null) && (referencedObject != null))
							{
								// Try to find key property
								var refNames = referencedObject.KeyProperties.Select(p => p.Name).ToList();
								if (refNames.Count > 0)
								{
									ro.PropertyNames = allowMulti ? refNames.ToArray() : new[] { refNames[0] };
								}
							}
							if (ro.PropertyNames != null)
							{
								Action calcProperties = null;
								// A single-valued property gets at most one picker, so later calls
								// add nothing once the first picker exists.
								Action<string> appendProperty = (string pn) =>
								{
									if (allowMulti || (pRightUp.Children.Count == 0))
									{
										var p = Picker.Create<string>(lrProps.Item2, null);
										p.SelectedValue = pn;
										p.SelectedIndexChanged += (s, e) => calcProperties();
										RegisterEditor(p);
										pRightUp.Children.Add(p);
									}
								};
								// Rebuilds PropertyNames from the pickers in order and skips empty
								// ones. When the last picker has a value, an empty picker is
								// appended. Example: pickers A, B and an empty one; choosing C in
								// the empty one gives [A, B, C] plus a new empty picker. imax is
								// read before the loop, so the new picker is not visited in the
								// same pass.
								calcProperties = () =>
								{
									var items = new List<string>();
									var imax = pRightUp.Children.Count;
									for (var i = 0; i < imax; i++)
									{
										var picker = pRightUp.Children[i] as Picker;
										var pn = picker.SelectedValue as string;
										if (!string.IsNullOrEmpty(pn))
										{
											items.Add(pn);
											if (i == imax - 1)
											{
												appendProperty(null);
											}
										}
									}
									ro.PropertyNames = items.ToArray();
								};

								// Creates one picker per stored name plus a trailing empty one for
								// adding more. For a single value the trailing call does nothing
								// once a picker exists.
								foreach (var pn in ro.PropertyNames)
								{
									appendProperty(pn);
								}
								appendProperty(null);
							}

							var pRightDown = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(0, 0, 0, 10) };
							Grid.SetRow(pRightDown, 2);
							gridProperties.Children.Add(pRightDown);
							AppendBooleanEditor(pRightDown, ro, nameof(MobileObjectProperty.ReferenceMetadata.ReferencedObject.IsDistinct), "Reference.IsDistinct");
							// The "displayed properties" header and editor appear only when a
							// ViewItemData template was found above.
							if (vid != null)
							{
								// Displayed properties
								var lbl2MiddleDisplayedProperties = new Label { Text = MobileHost.Translator["Reference.DisplayedProperties"], TextStyle = "Header" };
								Grid.SetColumn(lbl2MiddleDisplayedProperties, 2);
								gridProperties.Children.Add(lbl2MiddleDisplayedProperties);
								new ViewDesigner(MobileHost).AppendReferencedObjectStyle(pMiddleUp, vid, referencedObject);
							}

							// Image
							var dimg = 40; 
							var imgDirectionArrow = new Image { Source = MobileHost.GetSystemImage(SystemImage.ChevronRight), Margin = new Thickness(10), HeightRequest = dimg, WidthRequest = dimg };
							Grid.SetRow(imgDirectionArrow, 1);
							Grid.SetColumn(imgDirectionArrow, 1);
							grid.Children.Add(imgDirectionArrow);

							// Properties result join
							new RelationDesigner(MobileHost).AppendPropertyJoins(grid, row: 2, ro.ResultPropertyJoins, lrProps.Item1, lrProps.Item2, MobileHost.GetSystemImage(SystemImage.PointArrowRight), showIsNullWeak: false);
							// Properties join
							new RelationDesigner(MobileHost).AppendPropertyJoins(grid, row: 4, ro.PropertyJoins, lrProps.Item1, lrProps.Item2, MobileHost.GetSystemImage(SystemImage.PointArrowLeft), showIsNullWeak: true);

							// Lookup
							var lookup = new StackLayout { Orientation = StackOrientation.Vertical };
							Grid.SetRow(lookup, 5);
							Grid.SetColumn(lookup, 2);
							grid.Children.Add(lookup);

							// A list-view designer is offered only for entries that reference an
							// object directly, not for entries made through a join.
							if (ro.NavigationPath == null)
							{
								// List view
								lookup.Children.Add(BuildDesignerForObject_ViewList_ListView(ro, null));
							}
							// Filter
							AppendHeader(lookup, MobileHost.Translator["Reference.LookupCriteria"], "Header");
							// Parameters are fetched through a callback each time the filter
							// designer asks, rather than computed once here.
							lookup.Children.Add(new FilterDesigner(MobileHost, true, null, () =>
							{
								return ro.GetParameters(leftObj, referencedObject);
							}).BuildDesignCriteriaView(ro.ObjectName, null, () => ro.LookupCriteria, f => ro.LookupCriteria = f));
							// AllowEmptyKey is also shown for a single value when it is already
							// on, so it can be switched off.
							if (allowMulti || ro.AllowEmptyKey)
							{
								AppendBooleanEditor(lookup, ro, nameof(MobileObjectProperty.ReferenceMetadata.ReferencedObject.AllowEmptyKey), "Reference.AllowEmptyKey");
							}
							// If collection, show union key
							if (allowMulti)
							{
								// UnionKey choices are the referenced object's property names in
								// sorted order; the list is null when the referenced object is not
								// found.
								AppendPickerEditor(lookup, ro, nameof(MobileObjectProperty.ReferenceMetadata.ReferencedObject.UnionKey), referencedObject?.Properties.Select(p => p.Name).OrderBy(p => p).ToArray(), "Reference.UnionKey", isBinding: true);
							}

							// p2 holds the parameters currently in use, picked out of the
							// available set, and both are passed to the parameters editor.
							var parameters = ro.GetParameters(leftObj, referencedObject);
							AppendHeader(lookup, MobileHost.Translator["!DesignerSettings.Properties.Parameters"], "SectionHeader");
							var p2 = GetCurrentParametersFromAvailable(ro, parameters);
							// Parameters
							new ViewDesigner(MobileHost).AppendParametersEditor(lookup, p2, parameters, ro, false, objName);

							return new ScrollView { Content = grid, Orientation = ScrollOrientation.Both };
						},
						() =>
						{
							// Runs after a tab is removed. When one or no referenced object is
							// left, it mirrors the add logic and switches SerializeObjectNames off
							// before saving.
							if ((cbSerializeObjectNames != null) && (tabItems.Count <= 1))
							{
								ri.SerializeObjectNames = false;
								cbSerializeObjectNames.IsChecked = false;
								cbSerializeObjectNamesAdvanced.IsChecked = false;
								ShowOrHideSeralizeObjectNames();
							}
							
							SaveChanges();
						},
						AddReferencedObject
					, true);
					sgMain.Children.Add(tabs);

					var pAdvanced = new StackLayout { Orientation = StackOrientation.Vertical, MinimumWidthRequest = 250, Margin = new Thickness(0, 20, 0, 20) };
					Grid.SetRow(pAdvanced, 1);
					sgMain.Children.Add(pAdvanced);
					pAdvanced.Children.Add(ViewBuilder.CreateHorizontalSeparator(null));

					AppendTidEditor(pAdvanced, ri, nameof(MobileObjectProperty.ReferenceMetadata.tidHeader), "Reference.tidHeader", null);
					// IsMultiSelect is also shown for a single value when it is already set, so it
					// can be cleared.
					if (allowMulti || mopDesigned.ReferenceInfo.IsMultiSelect)
					{
						AppendBooleanEditor(pAdvanced, ri, nameof(MobileObjectProperty.ReferenceMetadata.IsMultiSelect), "Reference.IsMultiSelect");
					}
					if (mopDesigned.Type == MobileObjectType.ObjectCollection)
					{
						// Assigning this field hands the checkbox to the visibility and add/remove
						// lambdas; for non-collection properties both fields stay null and those
						// lambdas skip their checkbox work.
						cbSerializeObjectNames = AppendBooleanEditor(pAdvanced, ri, nameof(MobileObjectProperty.ReferenceMetadata.SerializeObjectNames), "Reference.SerializeObjectNames");
					}

					var pAdvancedSettings = new StackLayout { Orientation = StackOrientation.Vertical };
					// AppendAdvancedSettings places pAdvancedSettings under pAdvanced; the editors
					// below go into that inner layout.
					ViewDesigner.AppendAdvancedSettings(MobileHost, pAdvanced, pAdvancedSettings);

					AppendEnumEditor<MobileObjectProperty.ReferenceType>(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.Type), "Reference.Type", "Reference.Type.");
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.SelectFirstAsDefault), "Reference.SelectFirstAsDefault");
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.IsAggregation), "Reference.IsAggregation");
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.SelectFromCache), "Reference.SelectFromCache");
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.ShowSelected), "Reference.ShowSelected");
					if (mopDesigned.Type == MobileObjectType.ObjectCollection)
					{
						AppendTextEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.ListSeparator), "Reference.ListSeparator");
						cbSerializeObjectNamesAdvanced = AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.SerializeObjectNames), "Reference.SerializeObjectNames");
					}
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.AllowLink), "Reference.AllowLink");
					AppendBooleanEditor(pAdvancedSettings, ri, nameof(MobileObjectProperty.ReferenceMetadata.IsUnresolvedReferenceVisible), "Reference.IsUnresolvedReferenceVisible");

					// Sets the first visibility of the two SerializeObjectNames checkboxes now
					// that both exist.
					ShowOrHideSeralizeObjectNames();
				}
				
			}
			else
			{
				// No empty designer yet. Show buttons Picklist and Reference

				// window with two buttons: Picklist and Reference
				var p = new SmartGrid { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
				p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				p.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
				p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				var btnCreatePicklist = new MobileButton { Text = MobileHost.Translator["Dictionary.CreatePickList"], WidthRequest = 400,
					Command = DelegateCommand.CreateWeak(a =>
					{
						// Starts from empty picklist metadata, rebuilds the panel into the
						// picklist branch and then saves.
						mopDesigned.PicklistInfo = new MobileObjectProperty.PicklistMetadata();
						BuildDesignDictionaryView_SetContent(result, objName, mopDesigned, isFilter);
						SaveChanges();
					}, allowsMultipleExecutions: true) };
				p.Children.Add(btnCreatePicklist);

				var btnCreateReference = new MobileButton { Text = MobileHost.Translator["Dictionary.CreateReference"], WidthRequest = 400,
					Command = DelegateCommand.CreateWeak(a =>
					{
						// Starts from empty reference metadata with no referenced objects, so the
						// rebuilt panel opens with an empty tab list.
						mopDesigned.ReferenceInfo = new MobileObjectProperty.ReferenceMetadata();
						BuildDesignDictionaryView_SetContent(result, objName, mopDesigned, isFilter);
						SaveChanges();
					}, allowsMultipleExecutions: true) };
				Grid.SetRow(btnCreateReference, 2);
				p.Children.Add(btnCreateReference);

				result.Content = p;
			}
		}
	}
}
