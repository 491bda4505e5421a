/*
 * Builds designer panels that let a mobile object's log binding and map binding be switched on or
 * off and have their fields mapped to the object's own properties. Both classes plug into
 * GenericConfigurationDesigner<MobileObject>: IsConfigured reports whether the binding exists, and
 * BuildBinding_Content fills a StackLayout with one picker editor per binding field. Each picker
 * is passed only property names whose type fits the field, so text fields list Text properties,
 * date fields list Date and DateTime properties, and numeric fields list number properties.
 */
using System;
using Xamarin.Forms;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Runtime.Model;
using System.Linq;
using static Evdanex.AppStudio.Client.Designer.Menus.DesignerMenus;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
	class LogBindingDesigner: GenericConfigurationDesigner<MobileObject>
	{
		public LogBindingDesigner(MobileHost mh) : base(mh, mh.Translator["Log.Binding.Create"], mh.Translator["Log.Binding.Delete"])
		{ }

		protected override bool IsConfigured
		{
			get => ConfigurationObject.LogBinding != null;
			// Setting true installs a fresh, empty binding and replaces any existing one; setting
			// false drops the binding, so the getter then reports it as not configured.
			set => ConfigurationObject.LogBinding = value ? new LogBinding() : null;
		}

		protected override void BuildBinding_Content(MobileObject obj, StackLayout sp)
		{
			var tb = obj.LogBinding;
			var propStrings = obj.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
			// Date fields accept both DateTime and Date properties.
			var propDates = obj.Properties.Where(prop => prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.Date).Select(prop => prop.Name).ToList();
			var propNumbers = obj.Properties.Where(prop => prop.IsIntegerNumber).Select(prop => prop.Name).ToList();

			// LAYOUT
			AppendPickerEditor(sp, tb, nameof(tb.Date), propDates, "Log.Date");
			// The log Type field is limited to integer properties, while the map's numeric fields
			// accept any number property.
			AppendPickerEditor(sp, tb, nameof(tb.Type), propNumbers, "Log.Type");
			AppendPickerEditor(sp, tb, nameof(tb.Name), propStrings, "Log.Name");
			AppendPickerEditor(sp, tb, nameof(tb.Message), propStrings, "Log.Message");
			AppendPickerEditor(sp, tb, nameof(tb.Details), propStrings, "Log.Details");
			AppendPickerEditor(sp, tb, nameof(tb.Parent), propStrings, "Log.Parent");
			AppendPickerEditor(sp, tb, nameof(tb.Item), propStrings, "Log.Item");
		}
	}

	class MapBindingDesigner : GenericConfigurationDesigner<MobileObject>
	{
		public MapBindingDesigner(MobileHost mh) : base(mh, mh.Translator["Map.Binding.Create"], mh.Translator["Map.Binding.Delete"])
		{ }

		protected override bool IsConfigured
		{
			get => ConfigurationObject.MapBinding != null;
			set => ConfigurationObject.MapBinding = value ? new MapBinding() : null;
		}

		protected override void BuildBinding_Content(MobileObject obj, StackLayout sp)
		{
			var tb = obj.MapBinding;
			var propStrings = obj.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
			// Map candidates use IsNumber, so non-integer number properties also qualify here.
			var propNumbers = obj.Properties.Where(prop => prop.IsNumber).Select(prop => prop.Name).ToList();

			// LAYOUT
			AppendPickerEditor(sp, tb, nameof(tb.Name), propStrings, "Map.Name");
			AppendPickerEditor(sp, tb, nameof(tb.Street), propStrings, "Map.Street");
			// Union merges text and number names and drops duplicates, so a house number can come
			// from either a text or a numeric property.
			AppendPickerEditor(sp, tb, nameof(tb.HouseNo), propStrings.Union(propNumbers), "Map.HouseNo");
			AppendPickerEditor(sp, tb, nameof(tb.PostalCode), propStrings.Union(propNumbers), "Map.PostalCode");
			AppendPickerEditor(sp, tb, nameof(tb.City), propStrings, "Map.City");
			AppendPickerEditor(sp, tb, nameof(tb.StateOrProvince), propStrings, "Map.StateOrProvince");
			AppendPickerEditor(sp, tb, nameof(tb.Country), propStrings, "Map.Country");
			AppendPickerEditor(sp, tb, nameof(tb.Latitude), propNumbers, "Map.Latitude");
			AppendPickerEditor(sp, tb, nameof(tb.Longitude), propNumbers, "Map.Longitude");
			AppendPickerEditor(sp, tb, nameof(tb.Label), propStrings.Union(propNumbers), "Map.Label");
			AppendPickerEditor(sp, tb, nameof(tb.IconUrl), propStrings, "Map.IconUrl");
			AppendPickerEditor(sp, tb, nameof(tb.Info), propStrings, "Map.Info");

			// Only menu items with JavaScript notification enabled are offered as the map's action
			// menu.
			var presetMenuItems = obj.MenuItems.Where(mi => mi.IsJavaScriptNotifyEnabled).Select(mi => mi.Name).ToList();
			AppendPickerEditor(sp, tb, nameof(tb.ActionMenuName), presetMenuItems, "Map.ActionMenuName");
		}
	}
}
