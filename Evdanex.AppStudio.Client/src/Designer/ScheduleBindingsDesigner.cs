/*
 * Builds the designer panel for one schedule binding of a mobile object, as one tab of the generic
 * tabbed bindings designer. The constructor hands the base the object's ScheduleBindings
 * collection, and the overrides supply a binding's id, a factory for new bindings and the panel
 * itself. BuildPanel sorts the object's properties into name lists by type and feeds each list to
 * a picker, so each schedule field can only be bound to a property of a fitting type. The
 * day-split section rebuilds its header previews whenever the DaySplit picker changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    internal class ScheduleBindingsDesigner : TabBindingsDesigner<ScheduleBinding>
    {
        public ScheduleBindingsDesigner(MobileHost mh, MobileObject obj) : base(mh, obj)
        {
            // The collection the base designer edits is the object's own ScheduleBindings, with
            // "Default" set as DefaultId.
            Bindings = obj.ScheduleBindings;
            DefaultId = "Default";
        }

        protected override string GetId(ScheduleBinding binding) => binding.Id;

        protected override ScheduleBinding CreateBinding(string id) => new ScheduleBinding {Id = id};

        protected override View BuildPanel(ScheduleBinding binding)
        {
            var panel = new StackLayout {Orientation = StackOrientation.Vertical};

            // Filters the object's properties, keeps their names and sorts them alphabetically, so
            // picker order does not follow declaration order; e.g. Title (Text), Start (DateTime)
            // and Due (Date) give propsDateTime = ["Due", "Start"].
            List<string> GetPropertyNames(Func<MobileObjectProperty, bool> predicate) =>
                MobileObject.Properties.Where(predicate).Select(prop => prop.Name).OrderBy(prop => prop).ToList();

            var propsDateTime = GetPropertyNames(prop =>
                prop.Type == MobileObjectType.Date || prop.Type == MobileObjectType.DateTime);

            var propsString = GetPropertyNames(prop => prop.Type == MobileObjectType.Text);

            var propsBool = GetPropertyNames(prop => prop.Type == MobileObjectType.Boolean);
            
            // Covers text, number, integer and date kinds but leaves out Boolean, Time and
            // references; it is used only for the UniqueId picker.
            var propsAll = GetPropertyNames(prop =>
                prop.Type == MobileObjectType.Text || prop.Type == MobileObjectType.Number ||
                prop.Type == MobileObjectType.Integer ||
                prop.Type == MobileObjectType.Date
                || prop.Type == MobileObjectType.DateTime);

            // Reference properties are offered only for DaySplit, since the header previews below
            // need a referenced object.
            var propsReferences = GetPropertyNames(prop => prop.IsReference);

            AppendTidEditor(panel, binding, nameof(ScheduleBinding.tidDisplayName), "Property.ViewItem.tidDisplayName");

            // StartTime and EndTime share one list, so both accept Date as well as DateTime
            // properties.
            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.StartTime),
                propsDateTime,
                "ScheduleBinding.StartTime", true);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.EndTime),
                propsDateTime,
                "ScheduleBinding.EndTime", false);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.IsAllDay),
                propsBool,
                "ScheduleBinding.IsAllDay", false);

            // Durations may come from TimeSpan properties or from numbers whose unit is
            // a time (ms, s, …). Other numeric units are left out so an unrelated number can't be read
            // as a length of time.
            var propsNum = MobileObject.Properties
                .Where(prop =>
                    prop.Type == MobileObjectType.Time ||
                    prop.TypeInfoAsINumberTypeMetadata?.UnitType == UnitType.Time)
                .Select(prop => prop.Name).OrderBy(prop => prop).ToList();

            // Duration and WorkingTime both draw on the time-typed and time-unit numeric list
            // built above.
            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.Duration),
                propsNum,
                "ScheduleBinding.Duration", false);
            
            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.WorkingTime),
                propsNum,
                "ScheduleBinding.WorkingTime", false);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.Subject),
                propsString,
                "ScheduleBinding.Subject", true);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.Location),
                propsString,
                "ScheduleBinding.Location", false);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.Notes),
                propsString,
                "ScheduleBinding.Notes", false);

            // Parameter editors receive the binding's parameter object itself rather than a
            // property name, with Boolean as the only type listed.
            AppendParameterEditor(panel, binding.IsBackground, MobileObject.Name, "ScheduleBinding.IsBackground",
                null, null, new[] {MobileObjectType.Boolean});

            // The opacity editor sits in its own layout so it can be shown indented under
            // IsBackground.
            var op = new StackLayout {Orientation = StackOrientation.Vertical};
            AppendNumericDoubleEditor(op, binding, nameof(ScheduleBinding.BackgroundOpacity), "Style.Opacity");
            panel.Children.Add(CommonDesigner.CreateViewIndent(op));

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.RecurrenceRule),
                propsString,
                "ScheduleBinding.RecurrenceRule", true);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.RecurrenceDateTimes),
                propsString,
                "ScheduleBinding.RecurrenceDateTimes", true);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.RecurrenceExceptionDateTimes),
                propsString,
                "ScheduleBinding.RecurrenceExceptionDateTimes", true);

            // RecurrenceId takes a date property, while the other recurrence fields take text
            // properties.
            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.RecurrenceId),
                propsDateTime,
                "ScheduleBinding.RecurrenceId", true);

            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.UniqueId),
                propsAll,
                "ScheduleBinding.UniqueId", true);

            AppendParameterEditor(panel, binding.WorkStartTime, MobileObject.Name, "!WorkStartTime",
                null, null, new[] {MobileObjectType.Time});

            AppendParameterEditor(panel, binding.WorkEndTime, MobileObject.Name, "!WorkEndTime",
                null, null, new[] {MobileObjectType.Time});

            // TimeScaleInterval passes the binding's fixed list of available values in place of a
            // type list.
            AppendParameterEditor(panel, binding.TimeScaleInterval, MobileObject.Name, "!TimeScaleInterval",
                ScheduleBinding.TimeScaleIntervalAvailableValues);

            AppendParameterEditor(panel, binding.HourHeight, MobileObject.Name, "ScheduleBinding.HourHeight",
                null,
                null, new[] {MobileObjectType.Number});
            var spDaySplitHeader = new StackLayout
                {Orientation = StackOrientation.Vertical};

            // Clears the container first so repeated DaySplit changes do not stack old previews,
            // then stops if DaySplit resolves to no property or to a non-reference one (the !=
            // true test covers both). For each referenced object it appends a header and awaits a
            // list-item designer for it. The inner catch lets one failing object leave the rest
            // intact; the outer catch keeps any exception inside this async void method.
            async void UpdateSplitHeader()
            {
                try
                {
                    spDaySplitHeader.Children.Clear();

                    var prop = MobileObject.GetFilterProperty(binding.DaySplit);
                    if (prop?.IsReference != true)
                        return;

                    var md = new ViewDesigner(MobileHost);
                    foreach (var objName in prop.ReferenceInfo.ReferencedObjects.Select(r => r.ObjectName))
                    {
                        CommonDesigner.AppendHeader(spDaySplitHeader, objName, "Header");
                        var obj = DesignedApplication.GetObject(objName, false);
                        try
                        {
                            var h = await md.BuildDesignerForObject_ViewList_ListItemAsync(obj,
                                "System.ScheduleAppointment.DayHeader");
                            spDaySplitHeader.Children.Add(h);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // The onChange callback reruns the header rebuild each time a different DaySplit
            // property is picked.
            AppendPickerEditor(panel, binding, nameof(ScheduleBinding.DaySplit),
                propsReferences,
                "ScheduleBinding.DaySplit", true, onChange: a => UpdateSplitHeader());

            // The container is placed in the panel before it is filled, so previews added later
            // show up in place.
            panel.Children.Add(CommonDesigner.CreateViewIndent(spDaySplitHeader));
            // Initial fill for the current DaySplit; it is not awaited, so previews may arrive
            // after the panel is returned.
            UpdateSplitHeader();

            AppendParameterEditor(panel, binding.SlotWidth, MobileObject.Name, "ScheduleBinding.SlotWidth",
                null,
                null, new[] {MobileObjectType.Number});

            AppendParameterEditor(panel, binding.IsTimeVisibleInMonthView, MobileObject.Name,
                "ScheduleBinding.IsTimeVisibleInMonthView",
                null,
                null, new[] {MobileObjectType.Boolean});

            // The returned panel contains every editor in the order it was appended.
            return panel;
        }
    }
}
