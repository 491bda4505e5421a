/*
 * Designer editor for the Selector activity, which selects along a Path from a Source variable,
 * optionally narrowed by OfType or a ScheduleBinding. Source's variable info feeds the path
 * editor, the allowed query parameters, the schedule binding choices and the result info. Choosing
 * a schedule binding turns the result into a CalendarItem collection and adds ScheduleStartTime
 * and ScheduleEndTime bindings to the activity. Validation covers Source, Path and OfType, and
 * checks that a chosen schedule binding exists on the object the path ends at.
 */
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class SelectorActivityEditor : ActivityEditor<Selector>
	{
        public SelectorActivityEditor()
        {
            // Query parameters in Selector paths are written with a "$" prefix.
            QueryParameterPrefix = "$";
        }

        /// <summary>
        /// Unlike the Navigate editor, names are computed even without a Source variable, in which
        /// case the path is parsed with its flag set for having no source; with no Path header text
        /// the result is an empty array.
        /// </summary>
        protected override string[] OnGetAllowedQueryParameterNames()
        {
            string[] res = null;
            var sourceVariable = GetActivityPropertyVariableInfo("Source");
            var activityPath = GetPropertyHeaderText("Path");
            if (activityPath != null)
            {
                var navigatePath = new ActivityPathProperty(activityPath,sourceVariable==null);
                res = navigatePath.GetAllowedQueryParameterNames(ViewDesigner.DesignedApplication, sourceVariable);
            }
            return res ?? Array.Empty<string>();
        }

        protected override string OnCreateHeaderText()
        {

            var source = GetPropertyHeaderText("Source", "…");
            var path = GetPropertyHeaderText("Path", "…");
            return MobileHost.Translator["Activity.Type.Selector{path}", TranslatePath(path, source)];
        }

        /// <summary>
        /// Adds a search line for OfType and a calendar line for ScheduleBinding under the header,
        /// each only when its value is not blank.
        /// </summary>
        protected override void OnAppendSubHeader(Layout<View> p)
        {
            var typeName = GetPropertyHeaderText("OfType");
            if (! string.IsNullOrWhiteSpace(typeName))
            {
                p.Children.Add(new Evdanex.AppStudio.Client.Views.Label() { Text = "🔍 " + typeName, TextStyle = "Data" });
            }
            var bindingName = GetPropertyHeaderText("ScheduleBinding");
            if (!string.IsNullOrWhiteSpace(bindingName))
            {
                p.Children.Add(new Evdanex.AppStudio.Client.Views.Label() { Text = "📅 " + bindingName, TextStyle = "Data" });
            }
            
        }

        protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
        {
            base.OnAppendEditor(p, pAdvanced);

           
            AppendSimplePropertyEditorVariableDataItem(p, "Source",true);
            var activityVariableInfo = GetActivityPropertyVariableInfo("Source");
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("Path", ActivityEditor.AdvancedEditorType.SelectPath, MobileObjectType.Text, null, activityVariableInfo) { InvalidateEditorOnChange = true});
            AppendSimplePropertyTextEditor(p, "OfType", ActivityEditor.AdvancedEditorType.ObjectName,false);
            // The editor is invalidated on a schedule binding change, so the check below runs
            // against the new value.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("ScheduleBinding", null, MobileObjectType.Text, null) { ValidValues = GetScheduleBindings(),InvalidateEditorOnChange=true});

            // When a schedule binding is set but either time binding is missing, both are
            // requested with true and the view's activity bindings are refreshed; once both exist,
            // later rebuilds skip this block.
            if (this.Activity.GetSimpleProperty("ScheduleBinding")?.SerializedValue != null)
            {
                if (this.Activity.GetActivityBinding("ScheduleStartTime", false) == null || this.Activity.GetActivityBinding("ScheduleEndTime", false) == null)
                {
                    this.Activity.GetActivityBinding("ScheduleStartTime", true);
                    this.Activity.GetActivityBinding("ScheduleEndTime", true);
                    RefreshViewActivityBindings();
                }
            }
        }

        /// <summary>
        /// Resolves the Path's final variable info against Source and returns the sorted schedule
        /// binding ids of that data item's object, or null when Path is unset, the path does not
        /// end at a data item, or the object is unknown.
        /// </summary>
        private string [] GetScheduleBindings()
        {
            var source = GetActivityPropertyVariableInfo("Source");
            var path = this.Activity.GetSimpleProperty("Path")?.SerializedValue;
            if (path != null)
            {
                var valueInfo = new ActivityPathProperty(path, source == null).GetFinalVariableInfo(ViewDesigner.DesignedApplication, source, true);
                if (valueInfo?.IsDataItem == true)
                {
                    var obj = this.ViewDesigner.DesignedApplication.GetObject(valueInfo.ObjectName);
                    if (obj != null)
                    {
                        return obj.ScheduleBindings.Select(sb => sb.Id).OrderBy(sb => sb).ToArray();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Result info follows a precedence: a schedule binding gives a CalendarItem collection,
        /// otherwise OfType gives info with that object name, otherwise the type the Path resolves
        /// to, otherwise the base result. For example, with OfType "Order" and a schedule binding
        /// both set, the result is still the CalendarItem collection.
        /// </summary>
        public override ActivityVariableInfo GetResultInfo()
        {
            var sourceVariableInfo = GetActivityPropertyVariableInfo("Source");
            
            if (this.Activity.GetSimpleProperty("ScheduleBinding")?.SerializedValue != null)
            {
                return new ActivityVariableInfo() { SystemType = "CalendarItem",  IsCollection=true };
            }
            var objectName = this.Activity.GetSimpleProperty("OfType")?.SerializedValue;
            if (objectName != null)
            {
                return new ActivityVariableInfo() { ObjectName = objectName };
            }
            var path = this.Activity.GetSimpleProperty("Path")?.SerializedValue;
            if (path != null)
            {
                return new ActivityPathProperty(path, sourceVariableInfo == null).GetFinalVariableInfo(ViewDesigner.DesignedApplication, sourceVariableInfo, true);
            }
            return base.GetResultInfo();
        }

        protected override string OnCreatePropertyHeaderText(string name)
        {
            if (name == "Path")
            {
                return MobileHost.Translator["Activity.Type.Selector.Property.Path"];
            }
            return base.OnCreatePropertyHeaderText(name);
        }

		protected override bool OnValidate (ActivityBinding ab)
		{
			switch (ab.Name) {
			case "Source":
				return ValidateActivityPropertyVariableDataItem (ab.Name);
			case "Path":
				// Path validation passes false here, where the Navigate editor passes true.
				return ValidateActivityPropertyPath ("Source", "Path", false);
            case "OfType":
                return ValidateActivityPropertyObjectName("OfType");
            // An unset ScheduleBinding is valid, and so is any value when no choices can be
            // computed; otherwise the name must be one of the ids that GetScheduleBindings
            // returns.
            case "ScheduleBinding":
                {
                    var scheduleBindingName = Activity.GetSimpleProperty("ScheduleBinding")?.SerializedValue;
                    if (scheduleBindingName == null)
                        return true;
                    var scheduleBindings = GetScheduleBindings();
                    return scheduleBindings == null || scheduleBindings.Contains(scheduleBindingName);
                }
            default:
				return base.OnValidate (ab);
			}
		}
		
	}
}
