/*
 * Builds the designer panels for a mobile object's history binding and for its enterprise Document
 * service configuration. The history panel is rebuilt from scratch: it first asks for a history
 * object name, then offers editors for version, retention limits, events, reason tids, excluded
 * properties and change indicators. Changes to the binding's shape go to the setContent callback
 * so the caller can redraw. The document panel adds gateway and general settings, then builds
 * contact sections for each role and an item section, showing only the fields the current gateway
 * uses. Each role section has its own stack, which is cleared and refilled when that role's Object
 * binding changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;
using Label = Evdanex.AppStudio.Client.Views.Label;
using Picker = Evdanex.AppStudio.Client.Views.Picker;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Fills sp with the history settings of obj. mh supplies the translator and the delete
        /// button host, and designedApplication is used to resolve object names. setContent is
        /// called whenever the binding is created or removed, so the caller can rebuild the panel.
        /// </summary>
        private void HistoryDesignerSettings(StackLayout sp, MobileObject obj, MobileHost mh, MobileApplication designedApplication, Action setContent)
        {
            // Local builder for the whole panel. It clears sp first, so each call draws the panel
            // from the start instead of adding to it.
            void History()
            {
                // A new HistoryBinding is not attached to obj here. It is stored only once a name
                // is chosen, so opening the panel does not add a binding by itself.
                var hb = obj.HistoryBinding ?? new HistoryBinding();
                sp.Children.Clear();
                sp.Children.Add(new Border { Content = new Label { Text = mh.Translator["Object.NavigationPath"], TextStyle = "TabHeader" } });
                AppendHeader(sp, mh.Translator["Property.ObjectName"], "Header");
                // Until a history object is named, only the object-name chooser is shown. The
                // other editors need that object's property list.
                if (hb.Name == null)
                {
                    AppendDesignerSettings_ObjectName(sp, designedApplication, (objName) =>
                    {
                        // The name is set before the binding is assigned to obj, so the redraw
                        // triggered by setContent takes the named path and not this chooser again.
                        hb.Name = objName;
                        obj.HistoryBinding = hb;
                        setContent();
                    });
                    return;
                }
                sp.Children.Add(new Border { Content = new Label { Text = hb.Name, TextStyle = "SectionHeader", Margin = new Thickness(0, 0, 0, 10) } });
                // The lookup passes false, and a null result is handled below. If the named object
                // does not exist, only the heading and the delete button appear.
                var historyObject = designedApplication.GetObject(hb.Name, false);
                if (historyObject != null)
                {
                    // The Version picker lists properties of the history object, not of obj.
                    var propsHistory = historyObject.Properties.Select(prop => prop.Name).ToList();
                    AppendPickerEditor(sp, hb, nameof(hb.Version), propsHistory, "History.Version", false, null, null, true);
                    // Both retention limits use an integer editor with 0 passed as the minimum and
                    // null as the maximum.
                    AppendNumericIntegerEditor(sp, hb, nameof(hb.MaxNumberOfVersions), "History.MaxNumberOfVersions", true, 0, null);
                    AppendNumericIntegerEditor(sp, hb, nameof(hb.MaxNumberOfDays), "History.MaxNumberOfDays", true, 0, null);
                    AppendHistoryEventEditor(sp, hb.EventBinding, historyObject, true, false);
                    AppendTidEditor(sp, hb, nameof(hb.tidReasonUpdated), "History.tidReasonUpdated", null);
                    AppendTidEditor(sp, hb, nameof(hb.tidReasonDeleted), "History.tidReasonDeleted", null);
                    // Excluded properties come from obj itself. The callback replaces
                    // hb.ExcludedProperties with a new list built from the editor's selection.
                    var propsObject = obj.Properties.Select(prop => prop.Name).ToList();
                    AppendHeader(sp, mh.Translator["History.ExcludedProperties"], "Header");
                    AppendDesignerSettings_PropertyNames(sp, propsObject, hb.ExcludedProperties.ToArray(), (newEx) => hb.ExcludedProperties = newEx.ToList());
                    AppendHeader(sp, mh.Translator["History.ChangeIndicator"], "Header");
                    // Change indicator names are chosen from the history object's properties.
                    // propsHistory, built the same way, supplies the changed-property choices for
                    // each indicator.
                    var propsIndicator = historyObject.Properties.Select(prop => prop.Name).ToList();
                    // Holds one row per change indicator. Keeping the rows in their own stack lets
                    // a row be added or removed without rebuilding the rest of the panel.
                    var spChangeIndicators = new StackLayout { Orientation = StackOrientation.Vertical };
                    sp.Children.Add(spChangeIndicators);
                    // Builds the row for one indicator: its name, a delete button when the
                    // designer is editable, and a property list. The list writes the selection
                    // back to that indicator's ChangedProperties.
                    void AddChangeIndicator(ChangeIndicatorBinding changeIndicatorBinding)
                    {
                        var spChangeIndicator = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
                        spChangeIndicators.Children.Add(spChangeIndicator);
                        AppendHeader(spChangeIndicator, changeIndicatorBinding.Name, "Data");
                        if (!IsReadOnly)
                        {
                            var buttonRemove = MobileButton.CreateDeleteSquare(MobileHost, () =>
                            {
                                // Removal updates the model and drops only this row, with no call
                                // to setContent.
                                hb.ChangeIndicators.Remove(changeIndicatorBinding);
                                spChangeIndicators.Children.Remove(spChangeIndicator);
                            });
                            spChangeIndicator.Children.Add(buttonRemove);
                        }
                        AppendDesignerSettings_PropertyNames(spChangeIndicator, propsHistory, changeIndicatorBinding.ChangedProperties.ToArray(), (newEx) => changeIndicatorBinding.ChangedProperties = newEx.ToList());
                    }
                    // Draws the indicators already in the binding before the add picker is placed
                    // below them.
                    foreach (var changeIndicator in hb.ChangeIndicators)
                        AddChangeIndicator(changeIndicator);
                    // This picker adds indicators. Choosing a name creates a binding for it and
                    // appends its row.
                    var pickerChangeIndicator = Picker.Create<string>(propsIndicator, null, null, false, null, true);
                    RegisterEditor(pickerChangeIndicator);
                    sp.Children.Add(pickerChangeIndicator);
                    pickerChangeIndicator.SelectedIndexChanged += (s, e) =>
                    {
                        var name = pickerChangeIndicator.GetSelectedValue<string>();
                        // The early return on null keeps an empty selection from adding an
                        // indicator.
                        if (name == null)
                            return;
                        var changeIndicator = new ChangeIndicatorBinding { Name = name };
                        hb.ChangeIndicators.Add(changeIndicator);
                        AddChangeIndicator(changeIndicator);
                        // Resetting the selection to -1 clears the picker, so the next choice
                        // raises SelectedIndexChanged again, even for the same name.
                        pickerChangeIndicator.SelectedIndex = -1;
                    };
                }
                // The delete button appears whether or not the history object was found, so a
                // binding that names a missing object can still be removed.
                if (!IsReadOnly)
                {
                    var buttonDelete = MobileButton.CreateDeleteSquare(mh, () =>
                    {
                        // Clearing HistoryBinding and calling setContent makes the caller redraw
                        // the panel without history settings.
                        obj.HistoryBinding = null;
                        setContent();
                    });
                    buttonDelete.Margin = new Thickness(0, 20, 0, 0);
                    sp.Children.Add(buttonDelete);
                }
            }
            // Draws the panel once when the method is called. Later redraws come through
            // setContent.
            History();
        }

        /// <summary>
        /// Returns null when obj has no Document entry or when the entry is not a
        /// DocumentServiceConfiguration. Otherwise it adds the general settings to sp and returns
        /// the stack of role and item sections built by DesignerSettingsDocument.
        /// </summary>
        public override async Task<View> ServiceEnterpriseDocumentDesignerSettings(StackLayout sp, MobileObject obj)
        {
            if (!obj.ConfigurationsEnterprise.TryGetValue(ServiceEnterpriseKind.Document, out var serviceConfiguration) || !(serviceConfiguration is DocumentServiceConfiguration cfg))
                return null;
            int index = obj.ConfigurationsEnterprise.Keys.IndexOf(x => x == ServiceEnterpriseKind.Document);
            var gatewayObjectName = obj.BoundInformation.ObjectName;
            // This explicit cast throws InvalidCastException unless the configuration object is
            // also a DocumentConfiguration. Every role and item section is read from this view of
            // cfg.
            var documentConfiguration = (DocumentConfiguration)cfg;
            var polaText = DesignedApplication.Objects.Where(x => x.Name == gatewayObjectName).SelectMany(x => x.Properties.Where(y => y.Type == MobileObjectType.Text).Select(y => y.Name)).ToList();
            var polaId = DesignedApplication.Objects.Where(x => x.Name == gatewayObjectName).SelectMany(x => x.Properties.Where(y => y.IsIntegerNumber && y.PrimaryKeyOrder != null).Select(y => y.Name)).ToList();
            Func<MobileObjectProperty, bool> propReferencesTheSameObjectAsGateway = (prop) => prop.ReferenceInfo != null && prop.ReferenceInfo.ReferencedObjects.Any(i => i.ObjectName == gatewayObjectName);
            Func<TimeSpan> getInterval = () => TimeSpan.FromSeconds(cfg.Interval);
            Action<TimeSpan> setInterval = (ts) => cfg.Interval = (int)ts.TotalSeconds;
            // True when the current gateway is one of items. It reads cfg.Gateway on each call, so
            // a section reflects the gateway selected at the moment it is built.
            bool Notify(DocumentGateway[] items)
            {
                return items.Contains(cfg.Gateway);
            };
            // Adds the translated NotUsed notice in red when value is non-null and returns true;
            // otherwise it adds nothing and returns false. In the conditions below it runs only
            // after the gateway checks fail, because of || short-circuiting. So a field the
            // gateway does not use stays visible, with the notice, only while it still holds a
            // mapping.
            bool AppendNotice(Layout<View> s, string value)
            {
                if (value == null)
                    return false;
                s.Children.Add(new Label { Text = MobileHost.Translator["!NotUsed"], TextColor = Xamarin.Forms.Color.Red });
                return true;
            }
            bool AppendNotice2(Layout<View> s, MobileParameter value) => AppendNotice(s, value.IsEmpty ? null : "?");
            // Clears s and fills a fresh contact stack with pickers that map address and contact
            // fields of configuration c. Returns null without adding pickers when the contact
            // object cannot be resolved.
            StackLayout DesignerSettingsEntity(StackLayout s, MobileObject objItems, EntityConfiguration c, object configuration, EntityType et, bool isPerson)
            {
                var spContact = new StackLayout();
                s.Children.Clear();
                s.Children.Add(spContact);
                // Uses the first object referenced by the contact binding, or obj itself when
                // there is none.
                string contactObjectName = c.Contact.GetReferencedObjectNames(obj).FirstOrDefault() ?? obj.Name;
                if (contactObjectName == null) return null;
                MobileObject contact = DesignedApplication.GetObject(contactObjectName, false);
                if (contact == null) return null;
                // Contact field pickers list only the string properties of the contact object.
                var pText = contact.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
                EntityContactConfiguration cc = c.ContactConfiguration;
                // Example: with gateway ePUAP and Country null, both gateway checks fail and
                // AppendNotice returns false, so no Country picker appears. If Country holds a
                // value, the notice is added and the picker still appears. CEZ shows Country only
                // for the Recipient role.
                if (Notify(new DocumentGateway[] { DocumentGateway.eDuzel }) || (Notify(new DocumentGateway[] { DocumentGateway.CEZ }) && et == EntityType.Recipient) || AppendNotice(s, cc.Country))
                {
                    // CEZ and eDuzel use the ISO 3166-1 alpha-2 caption; other gateways use the
                    // generic country caption.
                    AppendPickerEditor(spContact, cc, nameof(cc.Country), pText, Notify(new DocumentGateway[] { DocumentGateway.CEZ, DocumentGateway.eDuzel }) ? "ISO3166-1.Alpha-2" : "Map.Country", false, null, null, true);
                }
                // For eDuzel, the Contractor and Payer sections stop after Country and show no
                // address or contact pickers.
                if (Notify(new DocumentGateway[] { DocumentGateway.eDuzel }))
                    if (et == EntityType.Contractor || et == EntityType.Payer)
                        return spContact;

                // Postal code, city, street, house and flat number are shown for every gateway,
                // with no notice check.
                AppendPickerEditor(spContact, cc, nameof(cc.PostalCode), pText, nameof(cc.PostalCode), false, null, null, true);
                if (Notify(new DocumentGateway[] { DocumentGateway.eDuzel }) || AppendNotice(s, cc.PostCity))
                {
                    AppendPickerEditor(spContact, cc, nameof(cc.PostCity), pText, nameof(cc.PostCity), false, null, null, true);
                }
                AppendPickerEditor(spContact, cc, nameof(cc.City), pText, nameof(cc.City), false, null, null, true);
                AppendPickerEditor(spContact, cc, nameof(cc.Street), pText, nameof(cc.Street), false, null, null, true);
                AppendPickerEditor(spContact, cc, nameof(cc.HouseNo), pText, nameof(cc.HouseNo), false, null, null, true);
                AppendPickerEditor(spContact, cc, nameof(cc.FlatNo), pText, nameof(cc.FlatNo), false, null, null, true);
                // Email is needed by IRZ and ePodatelna. For other gateways it is shown only, with
                // the notice, while it still has a value.
                if (Notify(new DocumentGateway[] { DocumentGateway.IRZ, DocumentGateway.ePodatelna }) || AppendNotice(s, cc.Email))
                {
                    AppendPickerEditor(spContact, cc, nameof(cc.Email), pText, nameof(cc.Email), false, null, null, true);
                }
                if (Notify(new DocumentGateway[] { DocumentGateway.eDuzel }) || AppendNotice(s, cc.Phone))
                {
                    AppendPickerEditor(spContact, cc, nameof(cc.Phone), pText, nameof(cc.Phone), false, null, null, true);
                }
                // MobilePhone is shown for IRZ, ePUAP and ePodatelna, or with the notice when it
                // is already mapped.
                if (Notify(new DocumentGateway[] { DocumentGateway.IRZ, DocumentGateway.ePUAP, DocumentGateway.ePodatelna }) || AppendNotice(s, cc.MobilePhone))
                {
                    AppendPickerEditor(spContact, cc, nameof(cc.MobilePhone), pText, nameof(cc.MobilePhone), false, null, null, true);
                }
                return spContact;
            }
            // Clears s and maps item fields to properties of the object referenced by the item's
            // Object property. When that property or its referenced object cannot be resolved, the
            // section stays empty.
            void DesignerSettingsItems(Layout<View> s, MobileObject objItems, DocumentItemConfiguration itemConfiguration)
            {
                var spObject = new StackLayout();
                s.Children.Clear();
                s.Children.Add(spObject);
                // The chain yields null if no Object is set, objItems is null, the property is
                // missing or it references nothing. Only the first referenced object is used.
                string referenceObjectName = itemConfiguration.Object == null ? null : objItems?.GetProperty(itemConfiguration.Object, false)?.ReferenceInfo?.ReferencedObjects.FirstOrDefault()?.ObjectName;
                if (referenceObjectName == null) return;
                MobileObject referenceObject = DesignedApplication.GetObject(referenceObjectName, false);
                if (referenceObject == null) return;
                var pText = referenceObject.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
                // Id and ExternalId may map to text or integer properties; Name is limited to text
                // properties.
                var pInt = referenceObject.Properties.Where(prop => prop.Type == MobileObjectType.Text || prop.IsIntegerNumber).Select(prop => prop.Name).ToList();
                var c = itemConfiguration.ObjectConfiguration;
                // Id is shown for eDuzel and IRZ. Under eDuzel it is captioned as the package EAN.
                if (Notify(new DocumentGateway[] { DocumentGateway.eDuzel, DocumentGateway.IRZ })) AppendPickerEditor(spObject, c, nameof(c.Id), pInt, Notify(new DocumentGateway[] { DocumentGateway.eDuzel }) ? "CezRecepta.Opakowanie.EAN" : nameof(c.Id), false, null, null, true);
                if (Notify(new DocumentGateway[] { DocumentGateway.IRZ, DocumentGateway.ePUAP, DocumentGateway.ePodatelna })) AppendPickerEditor(spObject, c, nameof(c.ExternalId), pInt, nameof(c.ExternalId), false, null, null, true);
                if (Notify(new DocumentGateway[] { DocumentGateway.IRZ })) AppendPickerEditor(spObject, c, nameof(c.Name), pText, nameof(c.Name), false, null, null, true);
            }

            // Builds one stack holding, in a fixed order, the sections for issuer, authorized
            // person, payer, recipient, subject person, contractor and document items. Each
            // section's container is added before it is filled, so a rebuild keeps the section in
            // its place. The stack is returned to the caller and is not added to s here.
            async Task<StackLayout> DesignerSettingsDocument(Layout<View> s, MobileObject objDocument)
            {
                var spDocument = new StackLayout();
                var polaDate = objDocument.Properties.Where(prop => prop.Type == MobileObjectType.Date || prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.TimeStamp).Select(prop => prop.Name).ToList();
                var polaBool = objDocument.Properties.Where(prop => prop.Type == MobileObjectType.Boolean).Select(prop => prop.Name).ToList();
                var polaAmount = objDocument.Properties.Where(prop => prop.Type == MobileObjectType.Amount || prop.Type == MobileObjectType.Double || prop.Type == MobileObjectType.Currency || prop.Type == MobileObjectType.Decimal).Select(prop => prop.Name).ToList();
                var polaDict = objDocument.Properties.Where(prop => prop.Type == MobileObjectType.Dict).Select(prop => prop.Name).ToList();
                var spIssuer = new StackLayout();
                spDocument.Children.Add(spIssuer);
                void Issuer()
                {
                    DesignerSettingsEntity(spIssuer, objDocument, documentConfiguration.Issuer, documentConfiguration.IssuerConfiguration, EntityType.Issuer, false);
                };
                Issuer();
                // The section is built once right away. It is rebuilt through this registration
                // when the Issuer binding's Object changes, because DesignerSettingsEntity clears
                // the container before refilling it. The same pattern repeats for each role below.
                documentConfiguration.Issuer.Observed(nameof(documentConfiguration.Issuer.Object), (o) => Issuer(), true);
                var spPersonAuthorizedToIssue = new StackLayout();
                spDocument.Children.Add(spPersonAuthorizedToIssue);
                void PersonAuthorizedToIssue()
                {
                    DesignerSettingsEntity(spPersonAuthorizedToIssue, objDocument, documentConfiguration.PersonAuthorizedToIssue, documentConfiguration.PersonAuthorizedToIssueConfiguration, EntityType.PersonAuthorizedToIssue, false);
                };
                PersonAuthorizedToIssue();
                documentConfiguration.PersonAuthorizedToIssue.Observed(nameof(documentConfiguration.PersonAuthorizedToIssue.Object), (o) => PersonAuthorizedToIssue(), true);
                var spPayer = new StackLayout();
                spDocument.Children.Add(spPayer);
                void Payer()
                {
                    DesignerSettingsEntity(spPayer, objDocument, documentConfiguration.Payer, documentConfiguration.PayerConfiguration, EntityType.Payer, false);
                };
                Payer();
                documentConfiguration.Payer.Observed(nameof(documentConfiguration.Payer.Object), (o) => Payer(), true);
                var spRecipient = new StackLayout();
                spDocument.Children.Add(spRecipient);
                void Recipient()
                {
                    DesignerSettingsEntity(spRecipient, objDocument, documentConfiguration.Recipient, documentConfiguration.RecipientConfiguration, EntityType.Recipient, false);
                };
                Recipient();
                documentConfiguration.Recipient.Observed(nameof(documentConfiguration.Recipient.Object), (o) => Recipient(), true);
                var spSubjectPerson = new StackLayout();
                spDocument.Children.Add(spSubjectPerson);
                void SubjectPerson()
                {
                    // SubjectPerson and Contractor pass true for isPerson; the other roles pass
                    // false.
                    DesignerSettingsEntity(spSubjectPerson, objDocument, documentConfiguration.SubjectPerson, documentConfiguration.SubjectPersonConfiguration, EntityType.SubjectPerson, true);
                };
                SubjectPerson();
                documentConfiguration.SubjectPerson.Observed(nameof(documentConfiguration.SubjectPerson.Object), (o) => SubjectPerson(), true);
                var spContractor = new StackLayout();
                spDocument.Children.Add(spContractor);
                void Contractor()
                {
                    DesignerSettingsEntity(spContractor, objDocument, documentConfiguration.Contractor, documentConfiguration.ContractorConfiguration, EntityType.Contractor, true);
                };
                Contractor();
                documentConfiguration.Contractor.Observed(nameof(documentConfiguration.Contractor.Object), (o) => Contractor(), true);
                var spDocumentItem = new StackLayout();
                spDocument.Children.Add(spDocumentItem);
                void DocumentItem()
                {
                    DesignerSettingsItems(spDocumentItem, objDocument, documentConfiguration.DocumentItemConfiguration);
                };
                DocumentItem();
                // The items section is rebuilt when the item configuration's Object changes, since
                // that property selects the referenced object whose fields are offered.
                documentConfiguration.DocumentItemConfiguration.Observed(nameof(documentConfiguration.DocumentItemConfiguration.Object), (o) => DocumentItem(), true);
                return spDocument;
            }

            // The heading text takes the translated enterprise kind as a format argument.
            sp.Children.Add(new Border { Content = new Label { Text = MobileHost.Translator["Service.Document", ServiceUtils.TranslateEnterpriseKind(ServiceEnterpriseKind.Document)], TextStyle = "TabHeader" } });
            if (!IsReadOnly)
            {
                var buttonDelete = MobileButton.CreateDeleteSquare(MobileHost, () =>
                {
                    // The Document key stays in ConfigurationsEnterprise with a null value. The
                    // first check in this method treats null as having no Document configuration,
                    // because null fails the type test.
                    obj.ConfigurationsEnterprise[ServiceEnterpriseKind.Document] = null;
                    setContent();
                });
                // A top margin of 20 separates the delete button from the heading.
                buttonDelete.Margin = new Xamarin.Forms.Thickness { Left = 0, Top = 20, Right = 0, Bottom = 0 };
                sp.Children.Add(buttonDelete);
            }

            // Gateway picker. The role and item sections below are built from the gateway that is
            // selected when this method runs, through Notify.
            SettingsEnum<DocumentGateway>(sp, cfg, MobileHost.Translator[$"Service.EnumDocument.DocumentGateway"], nameof(DocumentServiceConfiguration.Gateway), MobileHost.Translator[$"Service.EnumDocument.DocumentGateway.ToolTip"], null, isReadOnly: false);


            // Name, folder and number series prefix are edited as strings on cfg, using property
            // names from DocumentConfiguration.
            SettingsString(sp, cfg, MobileHost.Translator[$"DocumentName"], nameof(DocumentConfiguration.Name), MobileHost.Translator[$"DocumentName"], null, false);

            SettingsString(sp, cfg, MobileHost.Translator[$"PdfRewriteConfiguration.Folder"], nameof(DocumentConfiguration.UrlFolder), MobileHost.Translator[$"PdfRewriteConfiguration.Folder"], null, false);
            SettingsString(sp, cfg, MobileHost.Translator[$"DocumentNumberSeriesPrefix"], nameof(DocumentConfiguration.NumberSeriesPrefix), MobileHost.Translator[$"DocumentNumberSeriesPrefix"], null, false);

            // Edits whether the document is closed after an item is inserted.
            SettingsBool(sp, cfg, MobileHost.Translator[$"CloseDocumentAfterAddingItem"], nameof(DocumentConfiguration.CloseAfterItemInsertion), MobileHost.Translator[$"CloseDocumentAfterAddingItem"], false);


            AppendHeader(sp, MobileHost.Translator["DocumentSettigs"]);

            AppendHeader(sp, MobileHost.Translator["DocumentState"]);

            AppendHeader(sp, MobileHost.Translator["Dates"]);

            AppendHeader(sp, MobileHost.Translator["IndividualSettings"]);
            // Awaits the role and item sections built from obj and returns their stack as the
            // method's result.
            return await DesignerSettingsDocument(sp, obj);
        }
    }
}
