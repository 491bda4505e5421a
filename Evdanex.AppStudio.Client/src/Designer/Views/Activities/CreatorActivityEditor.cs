/*
 * Designer editor for a Creator activity. It builds the header from ObjectName and Name, and it
 * adds sub-header labels for the file options and for any flags that are set. It lays out property
 * editors across the main panel p and the advanced panel pAdvanced, and it tells the designer
 * which variables the activity introduces and what its result type is. The FileBinding choices and
 * the FileBinding validation both look up the application object named by ObjectName through
 * ViewDesigner.DesignedApplication. The FileBinding choices are offered, and binding ids checked,
 * only when that lookup finds an object.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Label = Evdanex.AppStudio.Client.Views.Label;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        /// <summary>
        /// Overrides only ActivityEditor&lt;Creator&gt; hooks and keeps no state of its own; every
        /// value is read from the Activity's properties each time a hook runs.
        /// </summary>
        class CreatorActivityEditor : ActivityEditor<Creator>
        {
            protected override string OnCreateHeaderText()
            {
                String lcName = GetPropertyHeaderText("Name", null, null, "…", false);
                String lcObjectName = GetPropertyHeaderText("ObjectName", null, null, "…", false);
                // Values are passed in the order listed in the key's braces, object name first,
                // then name.
                return MobileHost.Translator["Activity.Type.Creator{objectName,name}", lcObjectName, lcName];
            }

            protected override void OnAppendSubHeader(Layout<View> p)
            {
                String lcIsFromFiles = GetPropertyHeaderText("IsFromFiles", null, null, null, false);
                String lcFileSource = GetPropertyHeaderText("FileSource", null, null, null, false);
                String lcFileBinding = GetPropertyHeaderText("FileBinding", null, null, null, false);
                // IsFromFiles counts as on only when its header text is exactly "1"; any other
                // value, such as "true" or "0", counts as off.
                bool lbIsFromFiles = !string.IsNullOrWhiteSpace(lcIsFromFiles) && lcIsFromFiles == "1";
                // The whole file line is skipped unless at least one of the three file settings is
                // present.
                if (lbIsFromFiles || !string.IsNullOrWhiteSpace(lcFileSource) || !string.IsNullOrWhiteSpace(lcFileBinding))
                {
                    // The line is built piece by piece; for example, IsFromFiles on, FileSource
                    // "A" and FileBinding "B" give "<IsFromFiles text>, A (B)", while only
                    // FileBinding "B" gives "(B)".
                    string lcFiles = "";
                    if (lbIsFromFiles)
                    {
                        lcFiles += MobileHost.Translator["Activity.Type.Creator.IsFromFiles"];
                    }
                    if (!string.IsNullOrWhiteSpace(lcFileSource))
                    {
                        // A comma goes in only when something is already in front, so the line
                        // never starts with a separator.
                        if (lcFiles.Length > 0)
                            lcFiles += ", ";
                        lcFiles += lcFileSource;
                    }
                    if (!string.IsNullOrWhiteSpace(lcFileBinding))
                    {
                        // The binding is joined with a space, not a comma, so it reads as a
                        // parenthesised qualifier of what comes before it.
                        if (lcFiles.Length > 0)
                            lcFiles += " ";
                        lcFiles += "(" + lcFileBinding + ")";
                    }
                    // This can still be false when only IsFromFiles is on and its translation
                    // comes back empty, so no bare folder label is added.
                    if (lcFiles.Length > 0)
                    {
                        p.Children.Add(new Label { Text = "📂 " + lcFiles, TextStyle = "Data" });
                    }
                }
                // Ponerlo en el header solo si es true
                String lcOmitIfKeyExists = GetPropertyHeaderText("OmitIfKeyExists", null, null, null, false);
                if (!string.IsNullOrWhiteSpace(lcOmitIfKeyExists) && lcOmitIfKeyExists == "1")
                {
                    p.Children.Add(new Label { Text = MobileHost.Translator["Activity.Type.Creator.OmitIfKeyExists"], TextStyle = "Data" });
                }

                // Ponerlo en el header solo si es true
                String lcNavigateToEdit = GetPropertyHeaderText("NavigateToEdit", null, null, null, false);
                if (!string.IsNullOrWhiteSpace(lcNavigateToEdit) && lcNavigateToEdit == "1")
                {
                    p.Children.Add(new Label { Text = MobileHost.Translator["Activity.Type.Creator.NavigateToEdit"], TextStyle = "Data" });
                }

                // Unlike the flags above, EndEdit is flagged when it is explicitly "0"; when it is
                // unset or "1", no marker appears.
                String lcEndEdit = GetPropertyHeaderText("EndEdit", null, null, null, false);
                if (!string.IsNullOrWhiteSpace(lcEndEdit) && lcEndEdit == "0")
                {
                    p.Children.Add(new Label { Text = "✏", TextStyle = "Data" });
                }
            }

            /// <summary>
            /// With both Name and ObjectName set, the activity declares one variable typed by that
            /// object; otherwise it takes the base variables. For example, Name "order", ObjectName
            /// "Order" and IsFromFiles "1" give two variables: order of object Order, and file of
            /// SmartFile.
            /// </summary>
            protected override ActivityVariableInfo[] GetLocalVariables()
            {
                string lcNombreVariable = Activity.GetSimpleProperty("Name")?.SerializedValue;
                string lcObjectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
                // This reads the raw serialized value rather than header text; a missing property
                // yields null through ?. and so counts as false.
                bool mlIsFromFiles = Activity.GetSimpleProperty("IsFromFiles")?.SerializedValue == "1";
                List<ActivityVariableInfo> lcLocalVariables = new List<ActivityVariableInfo>();
                if (String.IsNullOrEmpty(lcNombreVariable) || String.IsNullOrEmpty(lcObjectName))
                {
                    lcLocalVariables.AddRange(base.GetLocalVariables());
                }
                else
                {
                    lcLocalVariables.Add(new ActivityVariableInfo { Name = lcNombreVariable, ObjectName = lcObjectName });
                }

                if (mlIsFromFiles)
                {
                    lcLocalVariables.Add(new ActivityVariableInfo { Name = "file", SystemType = "SmartFile" });
                }

                return lcLocalVariables.ToArray();
            }

            /// <summary>
            /// The result is an item of the configured object even when Name is empty; only an
            /// empty ObjectName falls back to the base result.
            /// </summary>
            public override ActivityVariableInfo GetResultInfo()
            {
                string lcObjectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
                if (String.IsNullOrEmpty(lcObjectName))
                {
                    return base.GetResultInfo();
                }
                return new ActivityVariableInfo { ObjectName = lcObjectName };
            }

            /// <summary>
            /// The order of the Append calls sets the order of the fields: Name, ObjectName and
            /// NavigateToEdit go to the main panel, and the file options, OmitIfKeyExists and
            /// EndEdit go to the advanced panel.
            /// </summary>
            protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyTextEditor(p, "Name");
                AppendSimplePropertyTextEditor(p, "ObjectName", ActivityEditor.AdvancedEditorType.ObjectName, required: true);

                // Files
                AppendSimplePropertyBooleanEditor(pAdvanced, "IsFromFiles");
                // FileSource is limited to the four FileSourceSources values listed.
                AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings("FileSource", null, MobileObjectType.Text)
                {
                    ValidValues = new string[] { FileSourceSources.AskSingle, FileSourceSources.System, FileSourceSources.Storage, FileSourceSources.Scanner }
                });
                // ObjectName is read while the editor is being built, so the FileBinding choices
                // reflect the object that is set at that moment.
                string lcObjectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
                var lObject = this.ViewDesigner.DesignedApplication.GetObject(lcObjectName);
                if (lObject != null)
                {
                    // The choices are the Id of each of the object's FileBindings, in the order
                    // the object holds them.
                    AppendSimplePropertyEditor(pAdvanced, new ActivityEditorSettings("FileBinding", null, MobileObjectType.Text)
                    {
                        ValidValues = lObject.FileBindings.Select(fb => fb.Id).ToArray()
                    });
                }
                AppendSimplePropertyBooleanEditor(p, "NavigateToEdit");
                AppendSimplePropertyBooleanEditor(pAdvanced, "OmitIfKeyExists");
                AppendSimplePropertyBooleanEditor(pAdvanced, "EndEdit");
            }

            /// <summary>
            /// Only these four names get Creator-specific labels; Name, ObjectName, FileBinding and
            /// EndEdit fall through to the base labels.
            /// </summary>
            protected override string OnCreatePropertyHeaderText(string name)
            {
                switch (name)
                {
                    case "IsFromFiles":
                        return MobileHost.Translator["Activity.Type.Creator.IsFromFiles"];
                    case "FileSource":
                        return MobileHost.Translator["Activity.Type.Creator.FileSource"];
                    case "OmitIfKeyExists":
                        return MobileHost.Translator["Activity.Type.Creator.Property.OmitIfKeyExists"];
                    case "NavigateToEdit":
                        return MobileHost.Translator["Activity.Type.Creator.Property.NavigateToEdit"];
                    default:
                        return base.OnCreatePropertyHeaderText(name);
                }
            }

            /// <summary>
            /// ObjectName uses the shared object-name check. FileBinding fails only when both
            /// properties pass GetIsActivityPropertyText, the object is found, and no binding Id
            /// matches; every other FileBinding case breaks out and returns true.
            /// </summary>
            protected override bool OnValidate(ActivityBinding ab)
            {
                switch (ab.Name)
                {
                    case "ObjectName":
                        return ValidateActivityPropertyObjectName(ab.Name);
                    case "FileBinding":
                        if (GetIsActivityPropertyText("ObjectName") && GetIsActivityPropertyText("FileBinding"))
                        {
                            string lcObjectName = Activity.GetSimpleProperty("ObjectName")?.SerializedValue;
                            var lObject = this.ViewDesigner.DesignedApplication.GetObject(lcObjectName);
                            if (lObject != null)
                            {
                                // A missing FileBinding property is compared as "Default", so it
                                // passes only if the object has a binding with that Id.
                                string lcFileBinding = Activity.GetSimpleProperty("FileBinding")?.SerializedValue ?? "Default";
                                return lObject.FileBindings.Any(fb => fb.Id == lcFileBinding);
                            }
                        }
                        break;
                    default:
                        return base.OnValidate(ab);
                }
                return true;
            }
        }
}
