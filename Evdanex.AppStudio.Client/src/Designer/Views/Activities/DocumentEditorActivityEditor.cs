/*
 * Designer editor for a DocumentEditor activity, which has an Action, a Source data item and a
 * document service configuration Name, plus SignatureType and CertificateSource for the Sign
 * action. OnAppendEditor reads the current Source and Action while it builds, so the Name choices
 * and the Sign-only fields follow those values. The Action and Name editors set
 * InvalidateEditorOnChange. The two predicates IsDataItem and IsDataItemCertificate are passed
 * both to the variable editors and to OnValidate.
 */
using Evdanex.AppStudio.Client;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Runtime;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer.Views.Activities
{
        class DocumentEditorActivityEditor : ActivityEditor<DocumentEditor>
        {
            protected override string OnCreateHeaderText()
            {
                String lcAction = GetPropertyHeaderText("Action", null, null, "…", false);
                return MobileHost.Translator["Activity.Type.DocumentEditor{action}", lcAction];
            }

            protected override void OnAppendSubHeader(Layout<View> p)
            {
                // There is one sub-header line per property; Source and CertificateSource are
                // shown through TranslateVariable.
                AppendSubHeader(p, GetPropertyHeaderText("Source", "Activity.Property.Source", value => TranslateVariable(value, true), "…", true));
                AppendSubHeader(p, GetPropertyHeaderText("Name", "Name", null, "…", true));
                AppendSubHeader(p, GetPropertyHeaderText("SignatureType", "Activity.Type.DocumentEditor.Property.SignatureType", null, "…", true));
                AppendSubHeader(p, GetPropertyHeaderText("CertificateSource", "Activity.Type.DocumentEditor.Property.CertificateSource", value => TranslateVariable(value, true), "…", true));
            }

            protected override string OnCreatePropertyHeaderText(string name)
            {
                switch (name)
                {
                    case "SignatureType":
                    case "CertificateSource":
                        // Both names share one key pattern, for example
                        // "Activity.Type.DocumentEditor.Property.SignatureType".
                        return MobileHost.Translator[$"Activity.Type.DocumentEditor.Property.{name}"];
                    case "Certificate":
                        return MobileHost.Translator["Certificate"];
                    case "CertificatePassword":
                        return MobileHost.Translator["CertificatePassword"];
                    default:
                        return base.OnCreatePropertyHeaderText(name);
                }
            }

            public override ActivityVariableInfo GetResultInfo()
            {
                var action = this.Activity.Action;
                switch (action)
                {
                    // Only Transform has its own result, which is Text; every other action uses
                    // the base result.
                    case DocumentEditorActions.Transform:
                        return new ActivityVariableInfo { Type = MobileObjectType.Text };
                    default:
                        return base.GetResultInfo();
                }
            }

            protected override void OnAppendEditor(Layout<View> p, Layout<View> pAdvanced)
            {
                base.OnAppendEditor(p, pAdvanced);
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Action", null, MobileObjectType.Text)
                {
                    ValidValues = DocumentEditor.Actions,
                    InvalidateEditorOnChange = true
                });
                AppendSimplePropertyEditorVariable(p, "Source", required: true, funcIsValid: IsDataItem);
                string[] lcValidDocumentServicesConfigurations = null;
                var viSource = GetActivityPropertyVariableInfo("Source");
                // When Source is a single data item, the choices are narrowed to configurations
                // whose document query targets the same object; for example, a Source item of
                // object X keeps only configurations with Query.ObjectName X.
                if (viSource != null && viSource.IsDataItem && !viSource.IsCollection)
                {
                    lcValidDocumentServicesConfigurations = this.ViewDesigner.DesignedApplication.DocumentServiceConfigurations.Where(i => (i.Gateway == DocumentGateway.DataItem || i.Gateway == DocumentGateway.DataItemPdf) && i.Document.Query.ObjectName == viSource.ObjectName).Select(i => i.Id).ToArray();
                }
                // The fallback runs only when no narrowing took place. A narrowed list that comes
                // out empty stays empty, so Name then has no valid values.
                if (lcValidDocumentServicesConfigurations == null)
                {
                    // Without a usable Source, every configuration with a DataItem or DataItemPdf
                    // gateway is offered.
                    lcValidDocumentServicesConfigurations = this.ViewDesigner.DesignedApplication.DocumentServiceConfigurations.Where(i => i.Gateway == DocumentGateway.DataItem || i.Gateway == DocumentGateway.DataItemPdf).Select(i => i.Id).ToArray();
                }
                AppendSimplePropertyEditor(p, new ActivityEditorSettings("Name", null, MobileObjectType.Text)
                {
                    ValidValues = lcValidDocumentServicesConfigurations,
                    InvalidateEditorOnChange = true
                });
                var lcActivityAction = this.Activity.Action;
                // Only Sign adds extra fields; the other actions stop after Name.
                switch (lcActivityAction)
                {
                    case DocumentEditorActions.Sign:
                        AppendSimplePropertyEditor(p, new ActivityEditorSettings("SignatureType", null, MobileObjectType.Text)
                        {
                            ValidValues = DocumentEditor.SignatureTypes,
                            InvalidateEditorOnChange = true
                        });
                        AppendSimplePropertyEditorVariable(p, "CertificateSource", required: true, funcIsValid: IsDataItemCertificate);
                        break;
                }
            }

            /// <summary>
            /// An unknown variable info is accepted. A known one must be a single data item whose
            /// application object has a CertificateBinding; an object that cannot be found gives
            /// false through ?.
            /// </summary>
            private bool IsDataItemCertificate(ActivityVariableInfo vi)
            {
                if (!vi.IsUnknown)
                {
                    if (!(vi.IsDataItem && !vi.IsCollection))
                    {
                        return false;
                    }
                    var lcObjectName = vi.ObjectName;
                    var loObject = this.ViewDesigner.DesignedApplication.GetObject(lcObjectName);
                    return loObject?.CertificateBinding != null;
                }
                return true;
            }

            /// <summary>
            /// An unknown variable info is accepted, since its kind cannot be checked; a known one
            /// must be a single data item, not a collection.
            /// </summary>
            private static bool IsDataItem(ActivityVariableInfo vi)
            {
                if (!vi.IsUnknown)
                {
                    return vi.IsDataItem && !vi.IsCollection;
                }
                return true;
            }

            protected override bool OnValidate(ActivityBinding ab)
            {
                switch (ab.Name)
                {
                    case "Source":
                        return ValidateActivityPropertyVariable(ab.Name, IsDataItem);
                    case "CertificateSource":
                        return ValidateActivityPropertyVariable(ab.Name, IsDataItemCertificate);
                    default:
                        return base.OnValidate(ab);
                }
            }
        }
}
