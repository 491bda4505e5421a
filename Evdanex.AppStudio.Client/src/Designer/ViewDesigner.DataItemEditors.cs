using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Views.Common;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using HeaderLocation = Evdanex.AppStudio.Model.HeaderLocation;
using Picker = Evdanex.AppStudio.Client.Views.Picker;
using Entry = Evdanex.AppStudio.Client.Views.Entry;
using CheckBox = Evdanex.AppStudio.Client.Views.CheckBox;
using SmartGrid = Evdanex.AppStudio.Client.Layouts.SmartGrid;

namespace Evdanex.AppStudio.Client.Designer
{
	public partial class ViewDesigner : CommonDesigner
	{
		void AppendDesignerSettings_ContextMenu(Layouts.StackLayout p, ViewItem vi, MobileObject obj)
		{
			var pLimit = new Layouts.StackLayout() { Orientation = StackOrientation.Vertical };
			// The limit applies only while a context menu is chosen.
			void valueFit() => pLimit.IsVisible = !string.IsNullOrEmpty(vi.ContextMenuName);
			// The menu callback reruns valueFit whenever the menu name changes, and it is also
			// called once right after to set the starting state.
			AppendDesignerSettings_Menu(p, vi, nameof(ViewItem.ContextMenuName), obj, "Property.ViewItem.ContextMenuName", false, _ => valueFit());
			valueFit();

			p.Children.Add(CreateViewIndent(pLimit));
			AppendNumericIntegerEditor(pLimit, vi, nameof(ViewItem.ContextMenuLimit), "Property.ViewItem.ContextMenuLimit", defaultValue: 0);
		}

		
		List<string> GetAvailableDataPropertyNames(ViewItemData vi, Func<MobileObjectProperty, bool> isValidDataItemProperty = null)
		{
			MobileObject dataObject = GetDataObject(vi);
			// Settings items list every property of the settings object in name order; other items
			// go through the view's own filter of available properties.
			if (!vi.IsSettings)
				return MobileObjectView.GetAvailablePropertyNames(dataObject, DesignedApplication, isValidDataItemProperty);
			else
				return dataObject.Properties
					.Where(prop => isValidDataItemProperty == null || isValidDataItemProperty(prop))
					.Select(pSettings => pSettings.Name)
					.OrderBy(n => n)
					.ToList();
		}

		MobileObject GetDataObject(ViewItemData vi)
		{
			if (!vi.IsSettings)
				return MobileObject;
			return GetDesignedSettingsObject();
		}

		bool GetIsFilter(ViewItemData vi)
		{
			// Settings items are never treated as filters, whatever the view type is.
			return !vi.IsSettings && MobileObjectView.ViewType.IsFilterType();
		}
		void AppendLeaveOnEditView(Layouts.StackLayout p, ViewItem vi)
		{
			if (MobileObjectView?.ViewType == MobileObjectViewType.Edit)
				AppendEnumEditor<ViewItemVisibilityScope>(p, vi, nameof(ViewItem.VisibilityScope), "Property.ViewItem.VisibilityScope", "ViewItemVisibilityScope.");
			AppendBooleanEditor(p, vi, nameof(ViewItem.IsSectionVisibilitySource), "Property.ViewItem.IsSectionVisibilitySource");
		}

		#region Calculation
#if OTHER_VERSION // reads the path picker's SelectedObject as a MobileObjectProperty with a NavigationType (another picker and property API); its only caller, ViewDesigner.PropertyDesignerOtherVersion, is left out
		void ShowDesignerSettings_FillCalcAggregate(Layout<View> p, ViewItemData vi, MobileObjectProperty.PropertyCalculationDefinition pcd, Action refill = null)
		{
			var dataObject = GetDataObject(vi);
			bool hasDefaultValue = false;
			var see = new List<PickerItem<string>>();

			foreach (var s in MobileObjectProperty.PropertyCalculationDefinition.AggregateFunctions)
			{
				see.Add(new PickerItem<string>()
				{
					Value = s,
					DisplayText = MobileHost.Translator["Calculation.Aggregate." + s]
				});
			}

			// A stored aggregate name that is not among the known functions is still added as an
			// item, so the picker can show it instead of losing the value; the parameter editors
			// are then skipped.
			if (pcd.AggregateName != null && see.FirstOrDefault(i => i.Value == pcd.AggregateName) == null)
			{
				see.Add(new PickerItem<string>() { Value = pcd.AggregateName, DisplayText = pcd.AggregateName });
				hasDefaultValue = true;
			}

			var cb = Picker.Create<string>(see, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.AggregateName));
			if (refill != null)
			{
				cb.SelectedIndexChanged += (s, _) => refill();
			}
			this.RegisterEditor(cb);
			p.Children.Add(cb);

			var cb2 = ShowDesignerSettings_GetNavigationPathComboBox(dataObject, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.AggregatePath));

			var container = Client.Views.HeaderedView.Create(cb2, MobileHost.Translator["Object.NavigationPath"]);
			p.Children.Add(ShowDesignerSettings_CreateViewWithGoButtonToNavigationPath(container, dataObject.Name, pcd.AggregatePath));

			// Parameter pickers are only built for recognised aggregate functions.
			if (hasDefaultValue == false)
			{
				/// parametri funkcije
				var dataAggregateProperties = new ObservableCollection<string>();

				// Offers the numeric properties of the type reached by the selected navigation
				// path as aggregate parameters, and reruns on every path change.
				void manageNavPathChange(object s, EventArgs __)
				{
					dataAggregateProperties.Clear();
					var o = cb2.SelectedObject as MobileObjectProperty;
					var t = o?.NavigationType?.GetTypeInfo();
					if (t != null)
						t.Properties.Where(prop => prop.IsNumber).OrderBy(prop => prop.Name).Select(prop => prop.Name).ForEach(dataAggregateProperties.Add);
				}
				cb2.SelectedIndexChanged += manageNavPathChange;
				// Called once directly so the list is filled for the path already stored before
				// any selection event fires.
				manageNavPathChange(cb2, null);

				var count = MobileObjectProperty.PropertyCalculationDefinition.GetAggregateParametersCount(pcd.AggregateName);
				// A negative count is treated as unknown, and no parameter editors are shown.
				if (count >= 0)
				{
					var pars = pcd.GetAggregateInitParameters();
					// Extra stored parameters beyond what the function takes are trimmed and
					// written back, e.g. 3 stored with count 2 keeps the first 2.
					if (pars.Length > count)
					{
						pars = pars.Take(count).ToArray();
						pcd.SetAggregateInitParameters(pars);
					}

					// Stored parameters that are not numeric properties of the current path are
					// added to the list so the pickers can still select them.
					foreach (var par in pars)
						if (!dataAggregateProperties.Contains(par))
							dataAggregateProperties.Add(par);

					var cbs = new List<Picker>();
					var for2 = new Layouts.StackLayout() { Orientation = StackOrientation.Vertical };
					for (int ix = 0; ix < count; ix++)
					{
						var k = new Picker() { ItemsSource = dataAggregateProperties };
						cbs.Add(k);
						RegisterEditor(k);
					}

					{
						int ix = 0;
						foreach (var k in cbs)
						{
							for2.Children.Add(k);
							if (pars.Length >= (ix + 1))
								k.SelectedItem = pars[ix];
							// Any change rewrites the whole parameter array from all pickers in
							// order, so an unselected picker contributes a null at its position.
							k.SelectedIndexChanged += (_, __) =>
							{
								var l = cbs.Select(c => c.SelectedItem as string).ToArray();
								pcd.SetAggregateInitParameters(l);
							};
							ix++;
						}
						p.Children.Add(Client.Views.HeaderedView.Create(for2, MobileHost.Translator["Calculation.AggregatePath.Property"]));
					}
				}
			}

			/// IsOnDemand
			AppendBooleanEditor(p, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.IsOnDemand), "IsOnDemand");
			AppendBooleanEditor(p, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.UseDirectSource), "UseDirectSource");

			var listaPól = GetAvailableDataPropertyNames(vi, prop => prop.Type == MobileObjectType.Text);
			AppendPickerEditor(p, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.LockPropertyName), listaPól, "Calculation.LockPropertyName");

			AppendNumericIntegerEditor(p, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.AutoRefreshInterval), "Calculation.AutoRefreshInterval", true);
		}
#endif
		async Task ShowDesignerSettings_FillCalcObjectAsync(Layout<View> p, ViewItemData vid, MobileObjectProperty.PropertyCalculationDefinition pcd)
		{
			var dataObject = GetDataObject(vid);
			bool isFilter = GetIsFilter(vid);
			var listaPól = GetAvailableDataPropertyNames(vid);
			await AppendActionEditorAsync(p, "System.Property.CalculationDefinition.ValueFunction", dataObject.Name, vid.PropertyName, false, isFilter, false, false, true);

			// The source-property options in pProperties belong to reactive formulas;
			// valueIsReactive is rerun on every checkbox change and once now for the stored value.
			var p2 = AppendBooleanEditor(p, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.IsReactive), "Calculation.IsReactive");
			var pProperties = new Layouts.StackLayout();
			p.Children.Add(CreateViewIndent(pProperties));
			void valueIsReactive() => pProperties.IsVisible = pcd.IsReactive;
			// Stick ties the subscription to the panel p.
			p2.WhenStateChanged
				.Subscribe(_ => valueIsReactive())
				.Stick(p);
			valueIsReactive();

			AppendBooleanEditor(pProperties, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.UseDefaultIfSourceHasNullValue), "Calculation.UseDefaultIfSourceHasNullValue");
			AppendBooleanEditor(pProperties, pcd, nameof(MobileObjectProperty.PropertyCalculationDefinition.IgnoreNullValue), "Calculation.IgnoreNullValue");

			AppendHeader(pProperties, MobileHost.Translator["Calculation.SourcePropertyNames"]);
			AppendDesignerSettings_PropertyNames(pProperties, pcd.SourcePropertyNames, xa =>
			{
				pcd.SourcePropertyNames = xa;
			}, listaPól, vid.PropertyName);
		}
		#endregion
		#region Format

		void AppendDesignerSettings_Format(Layout<View> p, MobileObjectProperty metadata, object formatObject, string formatField, string tidHeader)
		{
			List<string> names = null;
			object standardObj = null;
			string refObj = null;
			if (metadata.Type == MobileObjectType.Date || metadata.Type == MobileObjectType.DateTime)
			{
				// https://docs.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings
				DateTime dt = new DateTime(2000, 1, 2, 3, 4, 5, 6);
				if (metadata.Type == MobileObjectType.Date)
				{
					standardObj = dt.Date;
					refObj = dt.ToString("yyyy-MM-dd");
				}
				else
				{
					standardObj = dt;
					// Round-trip "O" output with the 'T' separator swapped for a space, so the
					// header reference reads as "2000-01-02 03:04:05.0060000".
					refObj = dt.ToString("O").Replace("T", " ");
				} names = new[] {
					// Standardni formati datuma i/ili vremena su:
					"d", "g", "G", "t", "T", "D", "f", "F", "m", "y"
					// Vlastiti formati datuma su:
					, "yyyy", "yyyy.MM", "yyyy.MM.dd", "yyyy.MM.dd HH", "yyyy.MM.dd HH:mm", "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm:ss.fff", "HH:mm", "HH:mm:ss", "yy.M.d H:m:s", "hh:mm:ss tt", "h:m:s tt"
				}.ToList<string>();
			}
			else if (metadata.IsRealNumber)
			{
				standardObj = 1234567.8989;
				refObj = standardObj.ToString();
				names = new List<string>() { "0", "0.0", "0.00", "0.000", "#,###,###,###,##0", "#,###,###,###,##0.0", "#,###,###,###,##0.00", "#,###,###,###,##0.000", "#,###,###,###,##0.00####"
				};
			}
			else if (metadata.Type == MobileObjectType.Time)
			{
				// https://docs.microsoft.com/en-us/dotnet/standard/base-types/custom-time-span-format-strings
				TimeSpan ts = new TimeSpan(1, 2, 3, 4, 567);
				refObj = ts.ToString("G");
				standardObj = ts;
				names = new List<string>() { "c", "g", "G", "%d", "d'.'h':'mm':'ss", "d'.'h':'mm':'ss'.'fff", "%h", "h':'mm", "h':'mm':'ss", "h':'mm':'ss'.'fff", "%m", "m':'ss", "m':'ss'.'fff" };
			}
			else if (metadata.IsIntegerNumber)
			{
				standardObj = 1234567890;
				refObj = standardObj.ToString();
				// Entries prefixed "time" are not .NET numeric formats; they are only listed here,
				// and how they are rendered is decided outside this method.
				names = new List<string>() { "0", "#,###,###,###,##0", "time", "time:d'.'h':'mm':'ss'.'fff", "time:h':'mm':'ss'.'fff", "time:d'.'h':'mm", "time:h':'mm"
				};
			}
			else
				formatField = null;

			// formatField is cleared above for types without a format list, so no editor is added
			// for them.
			if (formatField != null)
			{
				var o4 = Picker.CreateList(names, false, v =>
				{
					string s;
					// TimeSpan goes through ToStringSafe instead of string.Format, because some
					// entries like "%d" or quoted custom formats are not valid composite formats.
					if (standardObj is TimeSpan span)
						s = span.ToStringSafe(v);
					else
						s = string.Format("{0:" + v + "}", standardObj);
					// Single-letter entries are standard date formats; longer ones are custom
					// patterns, and only those get the pin marker.
					if (standardObj is DateTime && v.Length > 1)
						s = s + " 📌";
					return s;
				});

				// One TextViewModel backs both the picker and the free-text entry below, so a
				// picked format appears in the entry and a typed custom format is written to the
				// same formatField.
				var formatModel = new TextViewModel();
				formatModel.SetBinding(formatObject, formatField);

				var o = Picker.Create(o4, formatModel, nameof(TextViewModel.Value));
				this.RegisterEditor(o);

				var headerText = MobileHost.Translator[tidHeader];
				if (!string.IsNullOrEmpty(refObj))
					headerText += " (" + refObj + ")";
				AppendHeader(p, headerText);
				p.Children.Add(o);

				var x = new Entry();
				x.SetBinding(Xamarin.Forms.Entry.TextProperty, new Binding() { Path = nameof(TextViewModel.Value), Source = formatModel, Mode = BindingMode.TwoWay });
				p.Children.Add(x);
			}
		}

		#endregion

		#region Reference view

#if OTHER_VERSION // names the view for developers through MobileHost.PlatformSpecific, opens it through MobileHost.Navigator and deletes it through DeleteView(ViewItemReference, ...), none of them in this version; the one built follows
		internal void AppendReferencedObjectStyle(Layout<View> pRefs, ViewItemData vi, MobileObject rObj)
		{
			var p = new SmartGrid();
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

			p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			List<PickerItem<string>> o8 = rObj.Views.Where(v => v.ViewType == MobileObjectViewType.Reference && v.SubName == null).Select(v => new PickerItem<string>() { Value = v.Name, DisplayText = v.Name }).ToList();
			var cbObjectReferenceName = Picker.Create(o8);
			var check8 = new CheckBox() { Text = MobileHost.Translator["Dictionary.UseThisViewOnList"], IsChecked = vi.GetUseReferenceViewOnList(rObj.Name), IsEnabled = !IsReadOnly };

			// If the stored reference view name is not found, the first view is selected by
			// default.
			if (o8.Count > 0)
			{
				var _z = vi.GetReferenceViewName(rObj.Name);
				int ix = 0;
				for (int x = 0; x < o8.Count; x++)
				{
					if (o8[x].Value == _z)
					{
						ix = x;
						break;
					}
				}
				cbObjectReferenceName.SelectedIndex = ix;
			}

			var bEdit = new MobileButton() { SystemImage = SystemImage.Code, VerticalOptions = LayoutOptions.Center };

			Action bEditSetup = () =>
			{
				// The checkbox label is replaced by the developer-facing name of the selected
				// view; the async lookup is run synchronously on this thread.
				var editRefViewItem = o8.FirstOrDefault(o => o.Value == ((cbObjectReferenceName.SelectedObject as PickerItem<string>)?.Value));
				if (editRefViewItem != null && editRefViewItem.Value != null)
					check8.Text = MobileHost.PlatformSpecific.GetAsyncHelper().RunSync(() => MobileHost.GetObjectNameForDevelopersAsync(rObj, editRefViewItem.Value));
			};
			bEditSetup();

			cbObjectReferenceName.SelectedIndexChanged += (_, __) =>
			{
				bEditSetup();
			};
			check8.WhenStateChanged.Subscribe(selected => { vi.SetUseReferenceViewOnList(rObj.Name, selected == true); SaveChanges(); }).Stick(check8);


			RegisterEditor(cbObjectReferenceName);
			p.Children.Add(cbObjectReferenceName);
			bEdit.Command = DelegateCommand.CreateWeak(async _ =>
			{
				var item = cbObjectReferenceName.SelectedItem as PickerItem<string>;
				string refViewName = item?.Value;
				MobileObjectView mov = rObj.GetView(MobileObjectViewType.Reference, refViewName);
				// When no view is found, the user is asked to confirm before the default reference
				// view is edited instead; if they decline, no navigation happens.
				if (mov == null)
				{
					bool ok;
					ok = await MobileHost.Task.ConfirmAsync(MobileHost.Translator["Confirm.EditDefaultReference"], MobileHost.Translator["!Menu.Edit"]);
					if (ok)
						mov = rObj.GetView(MobileObjectViewType.Reference, null);
					else
						return;
				}

				await MobileHost.Navigator.NavigateToViewSettingsAsync(mov, rObj.Name);
			}, true);

			pRefs.Children.Add(p); 
			Grid.SetColumn(bEdit, 1); Grid.SetRowSpan(bEdit, 2);
			p.Children.Add(bEdit);

			if (!IsReadOnly)
			{
				// Deleting a view may rename the selection; the picker follows only if the
				// affected item is the one currently selected.
				var bDelete = new MobileButton() { SystemImage = SystemImage.Clear, VerticalOptions = LayoutOptions.Center, Command = DelegateCommand.CreateWeak(_ => DeleteView((ViewItemReference)null, rObj, changeViewName: (x, newName) => { if (x == cbObjectReferenceName.SelectedObject) cbObjectReferenceName.SelectedObject = newName; }), true) };
				Grid.SetColumn(bDelete, 2); Grid.SetRowSpan(bDelete, 2);
				p.Children.Add(bDelete);
			}
			Grid.SetRow(check8, 1); p.Children.Add(check8);
		}
#endif

		/// <summary>
		/// The reference view the item shows a record of <paramref name="rObj"/> with: a picker of
		/// rObj's reference views (empty: the object's default one), a check box to use it also on
		/// the item's lists, a button that opens the view in the designer (the default one after a
		/// confirmation) and, when the definition is editable, one that deletes the chosen view.
		/// </summary>
		internal void AppendReferencedObjectStyle(Layout<View> pRefs, ViewItemData vi, MobileObject rObj)
		{
			var p = new SmartGrid();
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
			p.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
			p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var o8 = Picker.CreateList(rObj.Views.Where(v => v.ViewType == MobileObjectViewType.Reference && v.SubName == null && v.Name != null).Select(v => v.Name));
			var cbObjectReferenceName = Picker.Create(o8);
			cbObjectReferenceName.SetSelectedValue<string>(vi.GetReferenceViewName(rObj.Name), true);
			cbObjectReferenceName.SelectedIndexChanged += (_, __) =>
			{
				vi.SetReferenceViewName(cbObjectReferenceName.GetSelectedValue<string>(), rObj.Name);
				SaveChanges();
			};
			RegisterEditor(cbObjectReferenceName);
			p.Children.Add(cbObjectReferenceName);

			var check8 = new CheckBox() { Text = MobileHost.Translator["Dictionary.UseThisViewOnList"], IsChecked = vi.GetUseReferenceViewOnList(rObj.Name), IsEnabled = !IsReadOnly };
			check8.WhenStateChanged.Subscribe(selected => { vi.SetUseReferenceViewOnList(rObj.Name, selected == true); SaveChanges(); }).Stick(check8);
			Grid.SetRow(check8, 1); p.Children.Add(check8);

			var bEdit = new MobileButton() { SystemImage = SystemImage.Code, VerticalOptions = LayoutOptions.Center };
			bEdit.Command = DelegateCommand.CreateWeak(async _ =>
			{
				string refViewName = cbObjectReferenceName.GetSelectedValue<string>();
				if (refViewName == null && !await MobileHost.Task.ConfirmAsync(MobileHost.Translator["Confirm.EditDefaultReference"], MobileHost.Translator["!Menu.Edit"]))
					return;
				var mov = rObj.GetView(MobileObjectViewType.Reference, refViewName);
				if (mov != null)
					NavigateToDesignedView(mov);
			}, true);
			Grid.SetColumn(bEdit, 1); Grid.SetRowSpan(bEdit, 2);
			p.Children.Add(bEdit);

			if (!IsReadOnly)
			{
				var bDelete = new MobileButton() { SystemImage = SystemImage.Clear, VerticalOptions = LayoutOptions.Center };
				bDelete.Command = DelegateCommand.CreateWeak(_ =>
				{
					var mov = rObj.GetView(MobileObjectViewType.Reference, cbObjectReferenceName.GetSelectedValue<string>());
					if (mov?.Name == null)
						return;
					rObj.Views.Remove(mov);
					// The item then shows the object's default reference view.
					o8.RemoveAll(i => i.Value == mov.Name);
					cbObjectReferenceName.ItemsSource = null;
					cbObjectReferenceName.ItemsSource = o8;
					vi.SetReferenceViewName(null, rObj.Name);
					SaveChanges();
				}, true);
				Grid.SetColumn(bDelete, 2); Grid.SetRowSpan(bDelete, 2);
				p.Children.Add(bDelete);
			}
			pRefs.Children.Add(p);
		}

		async void DesignReferenceView(ViewItemData vi, MobileObject rObj, bool isEdit, string sName = null)
		{
			try
			{
				MobileObjectView mov = null;
				if (isEdit)
				{
					// An explicit view name skips the confirmation; with none, the default
					// reference view is edited only after the user agrees.
					var ok = sName != null || await MobileHost.Task.ConfirmAsync(MobileHost.Translator["Confirm.EditDefaultReference"], MobileHost.Translator["!Menu.Edit"]);
					if (ok == true)
						mov = rObj.GetView(MobileObjectViewType.Reference, sName);
				}
				else
				{
					mov = CreateNewEmptyReferenceView(rObj);
					vi.SetReferenceViewName(mov.Name, rObj.Name);
					SaveChanges();
				}
				if (mov != null)
				{
					await NavigateToMADSAsync(mov, rObj.Name);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Picks the first free name "Auto-1", "Auto-2", ...; e.g. with Auto-1 and Auto-2 taken it
		/// creates Auto-3.
		/// </summary>
		internal MobileObjectView CreateNewEmptyReferenceView(MobileObject rObj)
		{
			MobileObjectViewType mot = MobileObjectViewType.Reference;
			var sName = "Auto-";
			var ix = 1;
			while (rObj.GetView(mot, sName + ix) != null)
				ix++;
			sName = sName + ix;
			return rObj.CreateDefaultView(mot, sName);
		}

		#endregion

		#region MobileStyle

		internal void AppendStyleLayoutEditor(Layout<View> p, MobileStyle ms)
		{
			// Creates the layout object on demand so each editor below has an object to bind to.
			if (ms.Layout == null)
				ms.Layout = new MobileStyleLayout();
			var ms2 = ms.Layout;
			// WIDTH
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.MinWidth), "Property.ViewItem.MinWidth", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.Width), "Property.ViewItem.Width", true);
			// The width binding picker lists numeric properties and is shown only when both a view
			// and an object are being designed.
			if (MobileObjectView != null && MobileObject != null)
			{
				var r = MobileObjectView?.GetAvailablePropertyNames(MobileObject, DesignedApplication, prop => prop.IsNumber);
				AppendPickerEditor(p, ms, nameof(MobileStyle.BindingLayoutWidth), r, null);
			}
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.MaxWidth), "Property.ViewItem.MaxWidth", true);

			p.Children.Add(new SmartGrid() { HeightRequest = 20 });

			// HEIGHT
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.MinHeight), "Property.ViewItem.MinHeight", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.Height), "Property.ViewItem.Height", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.MaxHeight), "Property.ViewItem.MaxHeight", true);

			p.Children.Add(new SmartGrid() { HeightRequest = 20 });
			AppendBooleanEditor(p, ms2, nameof(MobileStyleLayout.IsSizeFixed), "Style.IsSizeFixed", true);

			p.Children.Add(new SmartGrid() { HeightRequest = 20 });

			AppendEnumEditor<MobileStyleLayout.HorizontalAlignmentEnum>(p, ms2, nameof(MobileStyleLayout.HorizontalAlignment), "Property.ViewItem.HorizontalAlignment", "HorizontalAlignment.");
			AppendEnumEditor<MobileStyleLayout.VerticalAlignmentEnum>(p, ms2, nameof(MobileStyleLayout.VerticalAlignment), "Property.ViewItem.VerticalAlignment", "VerticalAlignment.");

			p.Children.Add(new SmartGrid() { HeightRequest = 10 });

			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.LeftMargin), "Property.ViewItem.LeftMargin", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.TopMargin), "Property.ViewItem.TopMargin", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.RightMargin), "Property.ViewItem.RightMargin", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.BottomMargin), "Property.ViewItem.BottomMargin", true);

			p.Children.Add(new SmartGrid() { HeightRequest = 20 });

			AppendEnumEditor<MobileStyleLayout.HorizontalAlignmentEnum>(p, ms2, nameof(MobileStyleLayout.HorizontalContentAlignment), "Property.ViewItem.HorizontalContentAlignment", "HorizontalAlignment.");
			AppendEnumEditor<MobileStyleLayout.VerticalAlignmentEnum>(p, ms2, nameof(MobileStyleLayout.VerticalContentAlignment), "Property.ViewItem.VerticalContentAlignment", "VerticalAlignment.");

			p.Children.Add(new SmartGrid() { HeightRequest = 10 });

			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.LeftPadding), "Property.ViewItem.LeftPadding", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.TopPadding), "Property.ViewItem.TopPadding", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.RightPadding), "Property.ViewItem.RightPadding", true);
			AppendNumericDoubleEditor(p, ms2, nameof(MobileStyleLayout.BottomPadding), "Property.ViewItem.BottomPadding", true);
		}

		void AppendStyleLayoutEditor_CornerRadius(Layout<View> p, MobileStyle ms)
		{
			// CORNER RADIUS
			if (ms.Layout == null)
				ms.Layout = new MobileStyleLayout();
			var ms2 = ms.Layout;

			// -1 and 0 are stored as-is for rounded and sharp corners; 1 only means "custom
			// radius" inside the picker.
			var st = new List<PickerItem<double>>()
			{
				new PickerItem<double>() { Value = -1, DisplayText = MobileHost.Translator["Style.Corner.Rounded"] },
				new PickerItem<double>() { Value = 0, DisplayText = MobileHost.Translator["Style.Corner.Sharp"] },
				new PickerItem<double>() { Value = 1, DisplayText = MobileHost.Translator["Style.CornerRadius"] },
			};

			AppendHeader(p, MobileHost.Translator["Style.Corner"]);
			AppendPickerWithDetails(p, st, () =>
			{
				var val = ms2.CornerRadius;
				// NaN means not set and is returned unchanged; any other value besides 0 and -1
				// maps to the custom item.
				if (!double.IsNaN(val))
				{
					if (val != 0 && val != -1)
						return 1d;
				}
				return val;
			}
				, val =>
				{
					// Choosing custom stores a starting radius of 16, so the details editor, shown
					// only for positive finite radii, appears right away.
					if (val == 1)
						val = 16;
					ms2.CornerRadius = val;
				}, double.NaN, details =>
				{
					if (ms2.CornerRadius.IsFiniteNumber() && ms2.CornerRadius > 0)
						AppendNumericDoubleEditor(details, ms2, nameof(MobileStyleLayout.CornerRadius), "", false);
				});
		}




		#endregion

		/// <summary>
		/// A picker of the names of <paramref name="obj"/>'s menus (with the built-in menu names
		/// when <paramref name="includeDefaultNames"/>) bound to a menu-name property of
		/// <paramref name="target"/>; <paramref name="onChange"/> gets each new name.
		/// </summary>
		View AppendDesignerSettings_Menu(Layout<View> p, object target, string propertyName, MobileObject obj, string tid, bool includeDefaultNames = false, Action<object> onChange = null)
		{
			var names = obj?.MenuItems.Where(mi => mi.Name != null).Select(mi => mi.Name) ?? Enumerable.Empty<string>();
			if (includeDefaultNames)
				names = names.Union(MobileMenuItem.DefaultNames);
			return AppendPickerEditor(p, target, propertyName, names.Distinct(), tid, onChange: onChange);
		}

		/// <summary>
		/// A picker over <paramref name="items"/> showing <paramref name="getValue"/>; a choice is
		/// passed to <paramref name="setValue"/> (<paramref name="defaultValue"/> when cleared) and
		/// rebuilds the indented details below it with <paramref name="appendDetails"/>, which
		/// shows the editors the chosen value needs.
		/// </summary>
		View AppendPickerWithDetails<T>(Layout<View> p, List<PickerItem<T>> items, Func<T> getValue, Action<T> setValue, T defaultValue, Action<Layout<View>> appendDetails)
		{
			var cb = Picker.Create(items);
			cb.SetSelectedValue<T>(getValue());
			RegisterEditor(cb);
			var pDetails = new Layouts.StackLayout() { Orientation = StackOrientation.Vertical };
			void fillDetails()
			{
				pDetails.Children.Clear();
				appendDetails?.Invoke(pDetails);
			}
			cb.SelectedIndexChanged += (_, __) =>
			{
				setValue(cb.SelectedIndex >= 0 ? items[cb.SelectedIndex].Value : defaultValue);
				SaveChanges();
				fillDetails();
			};
			fillDetails();
			p.Children.Add(cb);
			p.Children.Add(CreateViewIndent(pDetails));
			return cb;
		}
	}
}
