/*
 * Designer editor for the Navigate activity: it builds the header from Source and Path, appends
 * the property editors, and validates Source and Path. Source is read first because its variable
 * info shapes the Path editor, the allowed query parameter names and the view name choices. Path
 * is parsed with ActivityPathProperty. The type of the path's first part decides whether the
 * target is treated as a form (ViewName drawn from Views) or a list (ViewName drawn from
 * ListViews), and whether an ItemViewName editor is shown.
 */
using System;
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;
using Evdanex.AppStudio.Client.Converters;
using Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
	class NavigateActivityEditor : ActivityEditor<Evdanex.AppStudio.Model.Activities.Navigate>
	{
		public NavigateActivityEditor ()
		{
            // Query parameters in Navigate paths are written with a "$" prefix, as in the Selector
            // editor.
            QueryParameterPrefix = "$";
		}

        /// <summary>
        /// Returns the query parameter names the current Path allows for the Source variable, or an
        /// empty array (never null) when there is no Source variable or no Path header text.
        /// </summary>
        protected override string[] OnGetAllowedQueryParameterNames()
        {
            string[] res = null;
            var sourceVariable = GetActivityPropertyVariableInfo("Source");
            if (sourceVariable != null)
            {
                var activityPath = GetPropertyHeaderText("Path");
                if (activityPath != null)
                {
                    var navigatePath = new ActivityPathProperty(activityPath, sourceVariable == null);
                    res = navigatePath.GetAllowedQueryParameterNames(ViewDesigner.DesignedApplication, sourceVariable);
                }
            }
            return res ?? Array.Empty<string>();
        }

        protected override string OnCreateHeaderText()
        {
            var source = GetPropertyHeaderText("Source", "…");
            var path = GetPropertyHeaderText("Path", "…");
            var isForcePreviewExpanded = GetPropertyHeaderText("IsForcePreviewExpanded", "…");
            var navigationLocation = GetPropertyHeaderText("NavigationLocation", "…");
            var viewName = GetPropertyHeaderText("ViewName", "…");
            var itemViewName = GetPropertyHeaderText("ItemViewName", "…");
           

            
            // The form that names both path and source is used only when Source header text is
            // non-null; otherwise the path is translated without a source.
            if (source != null)
                return MobileHost.Translator["Activity.Type.Navigate{path,source}", TranslatePath(path, source), TranslateVariable(source, true)];

            return MobileHost.Translator["Activity.Type.Navigate{path}", TranslatePath(path, null)];
        }

        /// <summary>
        /// Editors are appended in a fixed order: Source first, then Path using Source's variable
        /// info, then the advanced editors, whose choice lists depend on both.
        /// </summary>
        protected override void OnAppendEditor (Layout<View> p, Layout<View> pAdvanced)
		{
			base.OnAppendEditor (p, pAdvanced);

            AppendSimplePropertyEditorVariableDataItem(p, "Source",true);
            var activityVariableInfo = GetActivityPropertyVariableInfo("Source");
            // InvalidateEditorOnChange is set so that a Path change invalidates the editor,
            // letting the ViewName and ItemViewName choices below follow the new path.
            AppendSimplePropertyEditor(p, new ActivityEditorSettings("Path", ActivityEditor.AdvancedEditorType.NavigatePath, MobileObjectType.Text, null, activityVariableInfo) { InvalidateEditorOnChange = true} );

			AppendSimplePropertyBooleanEditor(pAdvanced, "IsForcePreviewExpanded");
            // NavigationLocation is limited to three literal values: Top, Hidden and LeftRight.
            AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings("NavigationLocation", null, MobileObjectType.Text, null) { ValidValues = new string[] { "Top", "Hidden","LeftRight" } });

            // The raw serialized Path is used here, not its header text, and may be null when no
            // path is set.
            var path1 = this.Activity.GetSimpleProperty("Path")?.SerializedValue;
            string[] validAppViewNames = null;
            // The lookup receives a null name when Source has no variable info.
            var sourceObject = this.ViewDesigner.DesignedApplication.GetObject(activityVariableInfo?.ObjectName);
            var isNavigatingToForm = GetIsPathToForm(sourceObject, path1);


            if (sourceObject != null)
            {
                // For a form target, ViewName choices are the named Edit, View and Detail views,
                // deduplicated and sorted; e.g. Edit "A", Detail "A" and View "B" give ["A","B"].
                if (isNavigatingToForm)
                {
                    validAppViewNames = sourceObject.Views
                    .Where(v => (v.ViewType == MobileObjectViewType.Edit || v.ViewType == MobileObjectViewType.View || v.ViewType == MobileObjectViewType.Detail) && v.Name != null)
                    .Select(v => v.Name)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToArray();
                }
                else
                {
                    // For a list target, ViewName choices are the named list views, kept in their
                    // original order and not deduplicated.
                    validAppViewNames = sourceObject.ListViews.Select(v => v.Name).Where(v => v != null).ToArray();
                }
            }
           
            // ValidValues stays null when the source object is not found.
            AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings("ViewName", null, MobileObjectType.Text, null) { ValidValues = validAppViewNames });

            

            string[] validItemViewNames = null;
            // ItemViewName choices come from the object the path leads to, which differs from the
            // source object when the path follows a navigation path.
            var finalObject = GetFinalObject(sourceObject,path1);
            if (finalObject != null)
            {
                // Only named Edit views qualify as item views.
                validItemViewNames = finalObject.Views
                    .Where(v => v.ViewType == MobileObjectViewType.Edit && v.Name != null)
                    .Select(v => v.Name)
                    .Distinct()
                    .ToArray();
            }
            // ItemViewName is appended only for list targets.
            if (!isNavigatingToForm)
            {
                AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings("ItemViewName", null, MobileObjectType.Text, null) { ValidValues = validItemViewNames });
            }
        }

        /// <summary>
        /// True only when the first part of the parsed path is GetDetailsViewItem or Home; a path
        /// with no parts gives false.
        /// </summary>
        private bool GetIsPathToForm(MobileObject sourceObject, string path)
        {
            var finalPart =new ActivityPathProperty(path, sourceObject == null).Parts.FirstOrDefault();
            if (finalPart == null)
                return false;

            switch (finalPart.Type)
            {
                case ActivityPathProperty.PartType.GetDetailsViewItem:
                case ActivityPathProperty.PartType.Home:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Resolves the object targeted by the path's first part: navigation paths in either
        /// direction follow the source object's navigation path to its final object's name,
        /// GetObject and GetDataCollection look up the part's own name, and any other part type
        /// gives null.
        /// </summary>
        private MobileObject GetFinalObject(MobileObject sourceObject, string path)
        {
            var finalPart = new ActivityPathProperty(path, sourceObject == null).Parts.FirstOrDefault();
            if (finalPart == null)
                return null;

            switch (finalPart.Type)
            {
                case ActivityPathProperty.PartType.GetNavigationPath:
                case ActivityPathProperty.PartType.GetNavigationReversePath:
                    // The null-conditional chain yields a null name when there is no source object
                    // or no navigation path of that name, and that name is then passed to
                    // GetObject.
                    var f = sourceObject?.GetNavigationPath(finalPart.Name)?.GetFinalObjectInfo().Name;
                    return this.ViewDesigner.DesignedApplication.GetObject(f);
                case ActivityPathProperty.PartType.GetObject:
                case ActivityPathProperty.PartType.GetDataCollection:
                    return this.ViewDesigner.DesignedApplication.GetObject(finalPart.Name);
                default:
                    return null;
            }

        }

        /// <summary>
        /// Only IsForcePreviewExpanded and NavigationLocation get Navigate-specific labels; other
        /// names use the base label.
        /// </summary>
        protected override string OnCreatePropertyHeaderText(string name)
        {
            switch(name)
            {
                case "IsForcePreviewExpanded":
                case "NavigationLocation":
                    return MobileHost.Translator["Activity.Type.Navigate.Property." + name];
                default:
                    return base.OnCreatePropertyHeaderText(name);
            }
        }

        /// <summary>
        /// Source must be a variable data item, and Path is checked against Source with true as the
        /// third argument, where the Selector editor passes false.
        /// </summary>
        protected override bool OnValidate (ActivityBinding ab)
		{
			switch (ab.Name) {
			case "Source":
				return ValidateActivityPropertyVariableDataItem (ab.Name);
			case "Path":
				return ValidateActivityPropertyPath ("Source", "Path", true);
			default:
				return base.OnValidate (ab);
			}
		}
	}
}
