/*
 * Holds how one activity property is edited: its name, its main and extra allowed types, an
 * optional advanced editor, fixed choices, a display translation and a filter on selectable
 * variables. Editors build one with an object initializer and pass it to
 * AppendSimplePropertyEditor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Evdanex.AppStudio.Client.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
    public class ActivityEditorSettings
    {
        public ActivityEditorSettings(string propertyName, ActivityEditor.AdvancedEditorType? advancedEditorType = null,
            MobileObjectType type = MobileObjectType.Text, MobileObjectType[] additionalTypes=null, ActivityVariableInfo sourceInfo=null)
        {
            PropertyName = propertyName;
            AdvancedEditorType = advancedEditorType;
            Type = type;
            AdditionalTypes = additionalTypes;
            SourceInfo = sourceInfo;
        }

        /// <summary>
        /// Set in these editors on Action selectors, because the Action value decides which further
        /// editors OnAppendEditor adds.
        /// </summary>
        public bool InvalidateEditorOnChange { get; set; }

        /// <summary>
        /// When true, the value is required even where the activity's binding does not say so: it
        /// gets a default at once and cannot be cleared.
        /// </summary>
        public bool IsRequired { get; set; }

        public string[] ValidValues { get; set; }

        public string PropertyName { get; }
        public ActivityEditor.AdvancedEditorType? AdvancedEditorType { get; }
        public MobileObjectType Type { get; }
        public MobileObjectType[] AdditionalTypes { get; }
        public ActivityVariableInfo SourceInfo { get; }

        /// <summary>
        /// Maps a stored value to display text; CollectionActivityEditor sets it to
        /// TranslateCollectionType for the Create property.
        /// </summary>
        public Func<string,string> TranslateValue { get; set; }

        /// <summary>
        /// Returns Type first, then any AdditionalTypes; for example Type Text with no additional
        /// types gives an array holding just Text.
        /// </summary>
        public MobileObjectType[] GetValidTypes()
        {
            var types = new List<MobileObjectType>() { Type};

            if (AdditionalTypes!=null)
                types.AddRange(AdditionalTypes);

            return types.ToArray();
        }

        public Func<ActivityVariableInfo,bool> OnGetIsVariableAllowed { get; set; }

        /// <summary>
        /// With no filter set, every variable is allowed.
        /// </summary>
        public bool GetIsVariableAllowed(ActivityVariableInfo vi)
        {
            return OnGetIsVariableAllowed == null || OnGetIsVariableAllowed(vi);
        }
    }
}
