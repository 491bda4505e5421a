/*
 * Designer editor for the Scheduler activity, whose Action property selects between CreateSlots
 * and RemoveOverlapped. The header, the result info and the set of editors shown all switch on
 * that Action. Changes to Action, Source or Mask invalidate the editor, so the displayed fields
 * follow the current values. For either action the result is a CalendarItem collection; only its
 * object name differs.
 */
using Evdanex.AppStudio.Client.Designer.Converters;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class SchedulerActivityEditor : ActivityEditor<Scheduler>
	{
        /// <summary>
        /// The header names source and object name for CreateSlots, source and mask for
        /// RemoveOverlapped, and a generic Scheduler title for any other or unset action; the base
        /// header is used only when the translated text is empty.
        /// </summary>
        protected override string OnCreateHeaderText()
        {
            var action = GetPropertyHeaderText("Action", "…");
            var source = GetPropertyHeaderText("Source", "…");
            var slotDuration = GetPropertyHeaderText("SlotDuration", "…");
            var objectName = GetPropertyHeaderText("ObjectName", "…");
            var bindingName = GetPropertyHeaderText("BindingName", "…");
            var mask = GetPropertyHeaderText("Mask", "…");
            var actionText = new StringBuilder();
            switch (action)
            {
                case "CreateSlots":
                    actionText.Append(MobileHost.Translator["Activity.Type.Scheduler.CreateSlots{source,objectName}", TranslateVariable(source, true), objectName]);
                    break;
                case "RemoveOverlapped":
                    actionText.Append(MobileHost.Translator["Activity.Type.Scheduler.RemoveOverlapped{source,mask}", TranslateVariable(source, true), TranslateVariable(mask, true)]);
                    break;
                default:
                    actionText.Append(MobileHost.Translator["Activity.Type.Scheduler"]);
                    break;
            }
            if (actionText.Length > 0)
                return actionText.ToString();
            else
                return base.OnCreateHeaderText();
        }

        /// <summary>
        /// The result is always a CalendarItem collection; its ObjectName comes from the ObjectName
        /// property for CreateSlots, from the Source variable's object for RemoveOverlapped, and is
        /// null for any other action.
        /// </summary>
        public override ActivityVariableInfo GetResultInfo()
        {
            string objectName = null;
            switch (Activity.Action)
            {
                case "CreateSlots":
                    objectName = this.Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
                    break;
                case "RemoveOverlapped":
                    objectName = GetActivityPropertyVariableInfo("Source")?.ObjectName;
                    break;

            }

            return new ActivityVariableInfo()
            {
                IsCollection = true,
                SystemType = "CalendarItem",
                ObjectName = objectName
            };
        }
        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor(p, pAdvanced);

            // Action choices come from Scheduler.ActionNames, and the editor is invalidated on
            // change so the switch below shows the fields of the new action.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text, null) { ValidValues = Scheduler.ActionNames, InvalidateEditorOnChange = true
            });
            // With no recognised action, only the Action editor is shown.
            switch (Activity.Action)
            {
                case "CreateSlots":
                    // Only variables that are CalendarItem collections can be picked as Source.
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Source", ActivityEditor.AdvancedEditorType.Variable, MobileObjectType.Text, null) {InvalidateEditorOnChange = true,
                        OnGetIsVariableAllowed= vi=>vi.IsCollection && vi.SystemType == "CalendarItem" });
                    AppendSimplePropertyTextEditor(p, "ObjectName", ActivityEditor.AdvancedEditorType.ObjectName);

                    // BindingName choices depend on the ObjectName value at the time the editor is
                    // built.
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("BindingName", null, MobileObjectType.Text, null) { ValidValues = GetBindingNames() });
                    AppendSimplePropertyNumberEditor(p, "SlotDuration");
                    break;
                case "RemoveOverlapped":
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Source", ActivityEditor.AdvancedEditorType.Variable, MobileObjectType.Text, null)
                    {
                        InvalidateEditorOnChange = true,
                        OnGetIsVariableAllowed = vi => vi.IsCollection && vi.SystemType == "CalendarItem"
                    });
                    // Mask accepts the same kind of variable as Source, a CalendarItem collection.
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Mask", ActivityEditor.AdvancedEditorType.Variable, MobileObjectType.Text, null)
                    {
                        InvalidateEditorOnChange = true,
                        OnGetIsVariableAllowed = vi => vi.IsCollection && vi.SystemType == "CalendarItem"
                    });
                    break;
            }
        }
        /// <summary>
        /// Returns the sorted ids of the schedule bindings of the object named by ObjectName, or
        /// null when the name is unset or no such object exists, which leaves BindingName without a
        /// choice list.
        /// </summary>
        private string[] GetBindingNames()
        {
            var collectionName = this.Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
            if (collectionName == null)
                return null;
            var obj = ViewDesigner.DesignedApplication.GetObject(collectionName);
            if (obj == null)
                return null;
            return obj.ScheduleBindings.Select(sb => sb.Id).OrderBy(sb => sb).ToArray();
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch (name)
            {
                case "SlotDuration":
                    return MobileHost.Translator["Activity.Type.Scheduler.Property.SlotDuration"];
                case "Mask":
                    return MobileHost.Translator["Activity.Type.Scheduler.Property.Mask"];
                case "BindingName":
                    return MobileHost.Translator["BindingName"];
                default:
                    return base.OnCreatePropertyHeaderText(name);
            }
        }
        /// <summary>
        /// Only ObjectName gets its own check, as an object name; every other binding falls through
        /// to the base validation.
        /// </summary>
        protected override bool OnValidate(ActivityBinding ab)
		{
			if (ab.Name == "ObjectName")
				return ValidateActivityPropertyObjectName("ObjectName");
			return base.OnValidate(ab);
		}
    }
}
