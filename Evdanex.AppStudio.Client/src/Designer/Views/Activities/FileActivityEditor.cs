/*
 * Designer editor for a File activity whose actions, extra fields and result type depend on Action
 * and on whether Name resolves to a variable. The header picks its wording by action. The editor
 * offers data-item actions or global actions depending on Name, and Set adds file-binding and
 * template fields whose choices come from the application objects behind Name and Template.
 * GetResultInfo maps each listed action to its result type.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class FileActivityEditor : ActivityEditor<File>
        {
            protected override string OnCreateHeaderText()
            {
                String lcName = GetPropertyHeaderText("Name", null, null, "…", false);
                String lcAction = GetPropertyHeaderText("Action", null, null, "…", false);
                String lcSource = GetPropertyHeaderText("Source", null, null, "…", false);
                String lcFilename = GetPropertyHeaderText("Filename", null, null, "…", false);
                // The switch tests the Action header text; Get and SaveMultipleFiles have their
                // own wording, and any other action uses the generic template.
                switch (lcAction)
                {
                    case "Get":
                        return MobileHost.Translator["Activity.Type.File.Get{name}", TranslateVariable(lcName, true)];                        
                    case "SaveMultipleFiles":
                        return MobileHost.Translator["Activity.Type.File.SaveMultipleFiles{source,filename}",
                                                     lcSource, lcFilename];
                }
                return MobileHost.Translator["Activity.Type.File{action}", lcAction];
            }

            protected override void OnAppendEditor(Xamarin.Forms.Layout<Xamarin.Forms.View> p, Xamarin.Forms.Layout<Xamarin.Forms.View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);

                AppendSimplePropertyEditorVariableDataItem(p, "Name", true);
                // When Name resolves to variable info, the data-item actions are offered;
                // otherwise (null) the global actions are offered.
                var viName = GetActivityPropertyVariableInfo("Name");
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
                {
                    ValidValues = viName != null ? File.DataItemActions : File.GlobalActions,
                    InvalidateEditorOnChange = true
                });
                
                AppendSimplePropertyTextEditor(p, "Filename");
                AppendSimplePropertyBooleanEditor(p, "Compress");
                // Activity.Action is read while building, so the Source picker, drawn from
                // MobileFile.FileSources, appears only for PickSingleFile.
                if (this.Activity.Action == "PickSingleFile")
                {
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("Source", null, MobileObjectType.Text)
                    {
                        ValidValues = MobileFile.FileSources
                    });
                }
                // Set adds a binding for Name's object, a Template item, a binding for the
                // Template's object and TemplateData, in that order.
                if (this.Activity.Action == "Set")
                {
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("FileBinding", null, MobileObjectType.Text)
                    {
                        ValidValues = GetFileBindings(viName?.ObjectName)
                    });
                    AppendSimplePropertyEditorVariableDataItem(p, "Template", true);
                    var viTemplate = GetActivityPropertyVariableInfo("Template");
                    AppendSimplePropertyEditor(p, new ActivityEditorSettings("TemplateBinding", null, MobileObjectType.Text)
                    {
                        ValidValues = GetFileBindings(viTemplate?.ObjectName)
                    });
                    AppendSimplePropertyEditorVariableDataItem(p, "TemplateData");
                }
            }

            /// <summary>
            /// Returns the object's binding Ids sorted, for example "Photo" and "Doc" become
            /// ["Doc", "Photo"]. It returns null, not an empty array, when the object is not found
            /// or has no bindings.
            /// </summary>
            private string[] GetFileBindings(string objectName)
            {
                var lmObject = this.ViewDesigner.DesignedApplication.GetObject(objectName);
                if (lmObject == null)
                {
                    return null;
                }
                List<string> lcObject = lmObject.FileBindings.Select(fb => fb.Id).OrderBy(n => n).ToList();
                if (lcObject.Count == 0)
                {
                    return null;
                }
                return lcObject.ToArray();
            }
            public override ActivityVariableInfo GetResultInfo()
            {
                // Each listed action has a fixed result: PickMultipleFiles gives a SmartFile
                // collection and Set gives Binary. Unlisted actions fall back to the base result.
                switch (this.Activity.Action)
                {
                    case "Get":
                        return new ActivityVariableInfo { SystemType = SystemTypes.DataItemFile };
                    case "GetLocalPath":
                        return new ActivityVariableInfo { Type = MobileObjectType.Text };
                    case "PickMultipleFiles":
                        return new ActivityVariableInfo { SystemType = "SmartFile", IsCollection = true };
                    case "PickSingleFile":
                        return new ActivityVariableInfo { SystemType = "SmartFile" };
                    case "Set":
                        return new ActivityVariableInfo { Type = MobileObjectType.Binary };                        
                }
                return base.GetResultInfo();
            }
        }
}
