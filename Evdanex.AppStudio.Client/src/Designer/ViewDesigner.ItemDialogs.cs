using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client.Layouts;
using System.IO;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
#if OTHER_VERSION // file item of another model: an image, embedded file content (AppendFileContentEditor), IsShared and a MIMEType enum, none of them on this version's ViewItemFile; the one built follows
		/// <summary>
		/// Async void handlers have no caller to observe a failure, so every failure, including one
		/// from the events section, is reported here and not rethrown.
		/// </summary>
		private async void ShowDesignerSettings(ViewItemFile vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					AppendImageNameEditor(p, vi, "ImageName", "Property.ViewItem.Image");
					AppendFileContentEditor(p, vi, "File", "Property.ViewItemFile.File");
				}, delegate (StackLayout p)
				{
					AppendLeaveOnEditView(p, vi);
					AppendBooleanEditor(p, vi, "IsShared", "Property.ViewItemFile.IsShared");
				});
				AppendHeader(dsvf, vi);
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
					AppendEnumEditor<MIMEType>(p, vi, "MIMEType", "Property.ViewItemFile.MIMEType");
				}, null, true);

				// The events section is awaited before the panel is shown, so it is always the
				// last section.
				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}
		}
#endif

		/// <summary>
		/// Builds the file item dialog: appearance (style, caption, whether the file's state
		/// shows), header, layout, the file binding of the object it shows and whether files can
		/// be added, and events. Failures are shown here, as async void has no caller to see them.
		/// </summary>
		private async void ShowDesignerSettings(ViewItemFile vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					AppendDesignerSettings_Style(p, vi, "StyleName");
					AppendTidEditor(p, vi, "tidDisplayName", "Property.ViewItem.tidDisplayName");
					AppendBooleanEditor(p, vi, "IsStateVisible", "File.IsStateVisible");
				}, delegate (StackLayout p)
				{
					AppendDesignerSettings_StylePanel(p, vi.Style);
					AppendLeaveOnEditView(p, vi);
				});
				AppendHeader(dsvf, vi);
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
					AppendPickerEditor(p, vi, "BindingName", MobileObject.FileBindings.Select(fb => fb.Id), "BindingName");
					AppendBooleanEditor(p, vi, "IsAddingAllowed", "File.IsAddingAllowed");
				}, null, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}
		}

		private async void ShowDesignerSettings(ViewItemImage vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					AppendDesignerSettings_Style(p, vi, "StyleName");
					AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
				}, delegate (StackLayout p)
				{
					AppendDesignerSettings_StylePanel(p, vi.Style, true, false);
					AppendLeaveOnEditView(p, vi);
				});
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
					AppendImageNameEditor(p, vi, "ImageName", "Property.ViewItem.Image");
					AppendNumericDoubleEditor(p, vi, "Width", "Property.ViewItem.Width", true);
					AppendNumericDoubleEditor(p, vi, "Height", "Property.ViewItem.Height", true);
				}, null, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}
		}

		private async void ShowDesignerSettings(ViewItemNavigation vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				// May be null when ObjectName names no object in the application. The context menu
				// and parameters sections are then left out.
				var mainObj = DesignedApplication.GetObject(vi.ObjectName);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					View feImageName = null;
					View feDescription = null;
					View feShortName = null;

					List<string> externalStyles = new List<string>();

					bool allowConvert = false;
					// Stays false while the panel is first built, so the initial call below only
					// recalculates editor visibility; picking an external style during that first
					// pass never converts the item.
					Action reloadContentFunc = () =>
					{
						// Choosing one of the external styles turns this navigation item into a
						// navigation path item. Every other style only toggles which editors are
						// visible.
						if (allowConvert && externalStyles.Contains(vi.StyleName))
						{
							try
							{
								var vinp = vi.GetViewItemNavigationPath();
								var maino = DataItem.MobileObject;
								var np = maino.GetNavigationPath(vinp.PathName);
								// The path is created on the data item's object only when no path
								// with that name exists yet, so converting twice reuses the same
								// path instead of adding a duplicate.
								if (np == null)
								{
									np = new NavigationPath(new Relation()
									{
										Name = vinp.PathName,
										tidDisplayName = "=" + vinp.PathName,
										Join = new MobileJoin()
										{
											LeftObjectName = maino.Name,
											RightObjectName = vi.ObjectName
										}
									});
									maino.NavigationPaths.Add(np);
								}
								// The item is swapped in the view before the link is recorded, and
								// the design view is then refreshed so the new item shows.
								MobileObjectView.ReplaceViewItem(vi, vinp);

								vi.ConvertedViewItemNavigationPath = vinp;
								OnDesignViewChanged(true);
							}
							catch (Exception ex)
							{
								MobileHost.Task.ShowException(ex);
							}
						}
						else
						{
							// The editor references captured above are still null if this runs
							// before they are assigned. That is why the first call comes after all
							// three editors exist.
							OnStyleChangedCalcVisibility(vi, feImageName, feDescription, feShortName);
						}
					};
					AppendDesignerSettings_Style(p, vi, "StyleName", null, reloadContentFunc, null, externalStyles, true);

					feImageName = AppendImageNameEditor(p, vi, "ImageName", "Property.ViewItem.Image");
					AppendTidEditor(p, vi, "tidDisplayName", "Property.ViewItem.tidDisplayName");

					feShortName = AppendTidEditor(p, vi, "tidShortDisplayName", "Property.ViewItem.tidShortDisplayName");
					feDescription = AppendTidEditor(p, vi, "tidDescription", "Property.ViewItem.tidDescription");
					// Runs once with conversion off so the image, short name and description
					// editors start with the visibility that matches the current style.
					reloadContentFunc();
					// From here on, a style change made by the user may trigger the conversion.
					allowConvert = true;
				}, delegate (StackLayout p)
				{
					AppendDesignerSettings_StylePanel(p, vi.Style, true, true);
					AppendLeaveOnEditView(p, vi);
					if (mainObj != null)
					{
						AppendDesignerSettings_ContextMenu(p, vi, mainObj);
					}
				});
				dsvf.AddLayoutPropertySection(vi, dei.Preview);

				if (mainObj != null)
				{
					AddParametersPropertySection(dsvf, vi, mainObj.GetParameters(), true, null, mainObj.Name);
				}

				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
					Picker pmo = Picker.Create(DesignedApplication.Objects.Select(obj => obj.Name), vi, "ObjectName");
					RegisterEditor(pmo);
					View vpmo = HeaderedView.Create(pmo, MobileHost.Translator["Property.ViewItemNavigation.Object"], Model.HeaderLocation.Left);
					p.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToObject(vpmo, vi.ObjectName));
				}, null, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}
		}

		private async void ShowDesignerSettings(ViewItemNavigationPath vi, DesignerItem dei)
		{
			try
			{
				var cb = ShowDesignerSettings_GetNavigationPathComboBox(this.MobileObject, vi, "PathName");

				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				var np = this.MobileObject.GetNavigationPath(vi.PathName);
				// Null when the path is unknown or has no final object. Both conditional calls
				// guard against this.
				var fObj = DesignedApplication.GetObject(np?.GetFinalObjectInfo()?.Name);

				var pViewName = new StackLayout() { Orientation = StackOrientation.Vertical };

				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					// Cleared first so that running the builder again does not stack a second view
					// picker into the same panel.
					pViewName.Children.Clear();
					// View names are offered as the object name prefixed with "I", one per object
					// in the application.
					Picker cv = Picker.Create(DesignedApplication.Objects.Select(o => "I" + o.Name), vi, "ViewName");
					RegisterEditor(cv);
					View vcv = HeaderedView.Create(cv, MobileHost.Translator["Property.ViewItemNavigationPath.ViewName"], Model.HeaderLocation.Left);
					pViewName.Children.Add(vcv);
					vcv.Margin = new Thickness(0, 2);
					p.Children.Add(pViewName);
				}, delegate (StackLayout p)
				{
					AppendLeaveOnEditView(p, vi);
				});
				AppendHeader(dsvf, vi);
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				// With no resolvable navigation path, the parameters section is left out entirely.
				if (np != null)
				{
					var parameters = np.GetParameters();
					if (fObj != null)
					{
						parameters.AddRange(fObj.GetScheduleParameters());
						parameters.Add(new MobileParameter() { Name = "Schedule.ShowAllData" });
						parameters.Add(new MobileParameter() { Name = "QuickFind.CriteriaMinimumLength" });

						// Schedule parameters and the two fixed names can repeat names already on
						// the path. Only the first entry for each name is kept, and the path's own
						// parameters come first.
						parameters = parameters.DistinctBy(item => item.Name).ToList();
					}

					AddParametersPropertySection(dsvf, vi, parameters, true, this.MobileObject.Name, fObj?.Name);
				}


				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
#if OTHER_VERSION // ExpandedNodeAction and its enum ViewPanelActions are not in this version's ViewItemNavigationPath
					AppendEnumEditor<ViewPanelActions>(p, vi, "ExpandedNodeAction", "Property.ViewItemNavigationPath.ExpandedNodeAction");
#endif
					View v = HeaderedView.Create(cb, MobileHost.Translator["Property.ViewItemNavigationPath.PathName"], Model.HeaderLocation.Left, null, "Header", null, null, null, null, true, false);
					p.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToObject(v, fObj?.Name));

				}, null, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}



		}

		private Picker ShowDesignerSettings_GetNavigationPathComboBox(MobileObject dataObject, object bindingContext, string bindingPath)
		{
			Picker pvn = Picker.Create(dataObject.NavigationPaths.Select(v => v.Name), bindingContext, bindingPath);
			RegisterEditor(pvn);
			return pvn;
		}

		/// <summary>
		/// Rebuilds the embedded list options from scratch. The panel stays empty when the item has
		/// no list view hint, or when its style is neither "List" nor one of the styles that allow
		/// hiding.
		/// </summary>
		private void ShowDesignerSettings_EmbeddedList(ViewItemNavigationPath vi, StackLayout pEmbedded)
		{
			pEmbedded.Children.Clear();
			if (vi.GetViewHint<DataItemListViewHint>(false) != null)
			{
				// Each flag is then shown only for the styles it applies to. A "List" style that
				// also passes the hidden check gets both editors.
				if (vi.ActualStyleName == "List" || ShowDesignerSettings_EmbeddedList_IsHiddenEnabled(vi))
				{
					ShowDesignerSettings_ViewHintSettings<DataItemListViewHint>(pEmbedded, vi.ViewHints, "ViewHint.DataItemListViewHint", delegate (StackLayout p, DataItemListViewHint dhs)
					{
						if (vi.ActualStyleName == "List")
						{
							AppendBooleanEditor(p, dhs, "IsNestedListEnabled", "ListStyle.IsNestedListEnabled");
						}
						if (ShowDesignerSettings_EmbeddedList_IsHiddenEnabled(vi))
						{
							AppendBooleanEditor(p, dhs, "IsHiddenWhenEmpty", "Property.ViewItem.IsHiddenWhenEmpty");
						}
					}, true, false);
				}
			}
		}

		private void AppendChartAxisEditor(StackLayout p, ChartAxisConfiguration axis, string tidHeader, MobileObject obj)
		{
			// Property names are sorted alphabetically so the picker order does not depend on
			// declaration order.
			List<string> properties = obj.Properties.Select(prop => prop.Name).ToList();
			properties.Sort();

			AppendHeader(p, MobileHost.Translator[tidHeader], "Header");
			StackLayout sl = new StackLayout();
			p.Children.Add(CreateViewIndent(sl));

			AppendPickerEditor(sl, axis, "Property", properties, "Chart.ValueProperty");

			AppendViewNameEditor(sl, axis, "ViewName", obj, MobileObjectViewType.Chart, "Chart.ValueViewName");
			AppendViewNameEditor(sl, axis, "HeaderViewName", obj, MobileObjectViewType.Chart, "Chart.HeaderViewName");

			MobileObjectType[] parameterTypes = new[] { MobileObjectType.Boolean, MobileObjectType.Integer, MobileObjectType.LongInteger, MobileObjectType.Double, MobileObjectType.Decimal, MobileObjectType.DateTime, MobileObjectType.Text, MobileObjectType.Image };

			// Minimum, maximum and interval are parameter bindings resolved against the designer's
			// current object, while obj names the chart's data object.
			AppendParameterEditor(sl, axis.MinimumValue, MobileObject.Name, "Chart.Axis.MinimumValue", parameterTypes: parameterTypes, currentObjectName: obj.Name);
			AppendParameterEditor(sl, axis.MaximumValue, MobileObject.Name, "Chart.Axis.MaximumValue", parameterTypes: parameterTypes, currentObjectName: obj.Name);
			AppendParameterEditor(sl, axis.IntervalValue, MobileObject.Name, "Chart.Axis.IntervalValue", parameterTypes: parameterTypes, currentObjectName: obj.Name);

			AppendChartLineEditor(sl, axis.ValueLineStyle, "Chart.Axis.ValueLine");
		}
		/// <summary>
		/// The colour editor is passed in as the trailing builder of the size editor, which places
		/// it alongside the size field.
		/// </summary>
		private void AppendChartLineEditor(StackLayout p, ChartStyleConfiguration lineStyle, string tidHeader)
		{
			AppendHeader(p, MobileHost.Translator[tidHeader], "Header");
			StackLayout sl = new StackLayout();
			p.Children.Add(CreateViewIndent(sl));
			AppendNumericDoubleEditor(sl, lineStyle, "Size", "Style.Size", true, 0, delegate (Layout<View> p2)
			{
				AppendBrushEditor(p2, lineStyle, lineStyle.Color, "Color", "Style.Foreground");
			});
		}

		private void AppendChartSeriesEditor(StackLayout p, ChartSeriesConfiguration series, int index, MobileObject obj)
		{
			List<string> properties = obj.Properties.Select(prop => prop.Name).ToList();
			properties.Sort();

			// The series index is passed into the translated header, so each series gets a
			// numbered heading.
			AppendHeader(p, MobileHost.Translator["Chart.Series{index}", index], "Header");
			StackLayout sl = new StackLayout();
			p.Children.Add(CreateViewIndent(sl));

			AppendPickerEditor(sl, series, "Property", properties, "Chart.ValueProperty");

			AppendViewNameEditor(sl, series, "ViewName", obj, MobileObjectViewType.Chart, "Chart.ValueViewName");

			AppendChartLineEditor(sl, series.MarkerStyle, "Chart.Series.Marker");
			AppendChartLineEditor(sl, series.LineStyle, "Chart.Series.Line");
		}

		/// <summary>
		/// Hiding when empty is offered for the simple list and view styles, schedule, chart and
		/// any grid style.
		/// </summary>
		private static bool ShowDesignerSettings_EmbeddedList_IsHiddenEnabled(ViewItemNavigationPath vi)
		{
			return vi.ActualStyleName == "SimpleList" || vi.ActualStyleName == "SimpleNavigableList" || vi.ActualStyleName == "SimpleView" || vi.ActualStyleName == "Schedule" || vi.ActualStyleName == "Chart" || MobileObjectView.IsGridStyle(vi.ActualStyleName);
		}

		private async void ShowDesignerSettings(ViewItemPartialView vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					AppendDesignerSettings_Style(p, vi, "StyleName");
					AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
				}, delegate (StackLayout p)
				{
					AppendDesignerSettings_StylePanel(p, vi.Style);
					AppendLeaveOnEditView(p, vi);
				});
				AppendHeader(dsvf, vi);
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
				}, null, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}
		}
		private async void ShowDesignerSettings(ViewItemText vi, DesignerItem dei)
		{
			try
			{
				DesignerSettingsViewFragment dsvf = new DesignerSettingsViewFragment(this);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
				{
					AppendDesignerSettings_Style(p, vi, "StyleName");
					AppendTidEditor(p, vi, "tidToolTip", "Property.ViewItem.tidToolTip");
				}, delegate (StackLayout p)
				{
					AppendDesignerSettings_StylePanel(p, vi.Style);
					AppendLeaveOnEditView(p, vi);
					AppendDesignerSettings_ContextMenu(p, vi, MobileObject);
				});
				dsvf.AddLayoutPropertySection(vi, dei.Preview);
				dsvf.AddPropertySection("!DesignerSettings.Properties.Miscellaneous", delegate (StackLayout p)
				{
					AppendHeader(p, vi);
				}, delegate (StackLayout p)
				{
					AppendBooleanEditor(p, vi, "IsHeaderTextSelectionEnabled", "Property.IsTextSelectionEnabled");
				}, true);

				await AppendDesignerSettings_EventsAsync(dsvf, vi);

				ShowDesignerSettings(dsvf, dei);
			}
			catch (Exception ex)
			{
				MobileHost.Task.ShowException(ex);
			}

		}

		/// <summary>
		/// Login, master-detail and master views are left out of the section grid and list layout
		/// editors.
		/// </summary>
		public bool IsDesignForceGridLayout => this.MobileObjectView.ViewType != MobileObjectViewType.Login 
			&& this.MobileObjectView.ViewType != MobileObjectViewType.MasterDetail 
			&& this.MobileObjectView.ViewType != MobileObjectViewType.Master;

		private void ShowDesignerSettings(ViewSection vs, DesignerItem dei, ViewDesignerActions vda = null)
		{
			var dsvf = new DesignerSettingsViewFragment(this);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
			{
				AppendTidEditor(p, vs, "tidDisplayName", "Property.ViewItem.tidDisplayName");
			}, delegate (StackLayout p)
			{
				AppendDesignerSettings_StylePanel(p, vs.Style);
				AppendTextEditor(p, vs, "Name", "Property.ViewItem.Name");
				AppendBooleanEditor(p, vs, "AreItemHeadersAligned", "ViewSection.AreItemHeadersAligned");
				AppendBooleanEditor(p, vs, "IsHiddenWhenEmpty", "Property.ViewItem.IsHiddenWhenEmpty");
			}, true);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Layout", delegate (StackLayout p)
			{
				AppendStyleLayoutEditor(p, vs.Style);
				if (IsDesignForceGridLayout)
				{
					p.Children.Add(new Label() { Text = MobileHost.Translator["ViewSection.Items"], TextStyle = "SectionHeader" });
					// A section with no layouts gets a grid layout added here, so opening the
					// panel changes the model even when nothing is edited.
					if (vs.Layouts.Count == 0)
					{
						vs.Layouts.Add(new GridLayout());
					}
					ShowDesignerSettings_LayoutSettings<GridLayout>(p, vs.Layouts, "Layout.GridLayout", delegate (StackLayout sp, GridLayout gl)
					{
						// Items without a grid hint are placed in a row equal to their position in
						// the section. For example, the third item gets Row 2. The counter still
						// advances past items that already have a hint, so rows follow item order.
						int i = 0;
						foreach (var vi in vs.ViewItems)
						{
							if (vi.ViewHints.FirstOrDefault(vh => vh is GridLayoutHint) == null)
							{
								vi.ViewHints.Add(new GridLayoutHint() { Row = i });
							}
							i++;
						}
						sp.Children.Add(new Label() { TextStyle = "Header", Text = MobileHost.Translator["Grid.DefaultColumnDefinition"] });
						sp.Children.Add(CreateViewIndent(ShowDesignerSettings_GridLength(gl.DefaultColumnDefinition)));
						sp.Children.Add(new Label() { TextStyle = "Header", Text = MobileHost.Translator["Grid.DefaultRowDefinition"] });
						sp.Children.Add(CreateViewIndent(ShowDesignerSettings_GridLength(gl.DefaultRowDefinition)));
					});
					ShowDesignerSettings_LayoutSettings<ListLayout>(p, vs.Layouts, "Layout.ListLayout", delegate (StackLayout p2, ListLayout pl)
					{
						AppendEnumEditor<MobileObjectViewOrientation>(p2, pl, "Orientation", "Property.PanelLayout.Orientation");
						AppendBooleanEditor(p2, pl, "IsWrapping", "Property.PanelLayout.IsWrapping");
						// NaN is passed as this editor's extra value, unlike the line size editor,
						// which passes 0.
						AppendNumericDoubleEditor(p2, pl, "Spacing", "Property.ListLayout.Spacing", false, double.NaN);
						AppendNumericIntegerEditor(p2, pl, "DrillDownExpandedLevel", "Property.ListLayout.DrillDownExpandedLevel");
					});
				}
			});
			AppendPropertySection_Position(vda, dsvf);
			ShowDesignerSettings(dsvf, dei);
		}

		private void ShowDesignerSettings(ViewTab vt, DesignerItem dei, ViewDesignerActions vda = null)
		{
			var dsvf = new DesignerSettingsViewFragment(this);
			dsvf.AddPropertySection("!DesignerSettings.Properties.Appearance", delegate (StackLayout p)
			{
				AppendImageContainerEditor(p, vt);
				AppendTidEditor(p, vt, "tidDisplayName", "Property.ViewItem.tidDisplayName");
			}, delegate (StackLayout p)
			{
				AppendDesignerSettings_StylePanel(p, vt.Style);
				AppendTextEditor(p, vt, "Name", "Property.ViewItem.Name");
			}, true);
			AppendPropertySection_Position(vda, dsvf);
			// The tab is marked selected before its panel is shown. Sections do not do this.
			dei.SetIsSelected(true);
			ShowDesignerSettings(dsvf, dei);
		}
	}
}
