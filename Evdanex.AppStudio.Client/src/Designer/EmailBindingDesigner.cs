/*
 * Builds the designer editors for a mobile object's email binding: pickers that map message fields
 * to the object's properties, To/Cc/Bcc reference settings, a grid of per-object address bindings,
 * attachments and advanced delivery options. The address-binding grid is redrawn from scratch by a
 * local closure whenever a binding is moved up or down or the sync step changes the list. The sync
 * step runs when the Sender picker changes and is handed to the To, Cc and Bcc editors; it prunes
 * and extends the list to match the referenced object names. The same header and row builders also
 * render the single blocked-senders binding of an email service configuration, which switches
 * between a create view and a content view with a delete button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Client.Extensions;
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
    internal class EmailBindingDesigner : GenericConfigurationDesigner<MobileObject>
    {
        public EmailBindingDesigner(MobileHost mh) : base(mh, mh.Translator["Email.Binding.Create"], mh.Translator["Email.Binding.Delete"]) { }

        #region Base

        /// <summary>
        /// Setting true always replaces the current binding with a new empty EmailBinding, even
        /// when one already exists; setting false discards it.
        /// </summary>
        protected override bool IsConfigured
        {
            get
            {
                return ConfigurationObject.EmailBinding != null;
            }
            set
            {
                ConfigurationObject.EmailBinding = value ? new EmailBinding() : null;
            }
        }

        /// <summary>
        /// Clears spMain and rebuilds the whole editor, so repeated calls do not stack controls.
        /// </summary>
        protected override void BuildBinding_Content(MobileObject obj, StackLayout spMain)
        {
            var eb = obj.EmailBinding;

            var spCols = new StackLayout() { Orientation = StackOrientation.Vertical };

            spMain.Children.Clear();
            spMain.Children.Add(spCols);

            // Only Text properties; these feed Subject, Body, MessageId, Headers and
            // ServiceMessage.
            var properties_TextNotDateTime = obj.Properties.Where(prop => prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
            // Non-virtual Text or Number properties, offered only for MessageHash.
            var propertyNames = obj.Properties.Where(prop => !prop.IsVirtual && (prop.Type == MobileObjectType.Text || prop.Type == MobileObjectType.Number)).Select(prop => prop.Name).ToList();
            var properties_DateTime = obj.Properties.Where(prop => prop.Type == MobileObjectType.DateTime || prop.Type == MobileObjectType.Date).Select(prop => prop.Name).ToList();
            // Includes virtual properties and is used for Sender, while Box uses the non-virtual
            // variant on the next line.
            var properties_Reference = obj.Properties.Where(prop => prop.IsReference || prop.Type == MobileObjectType.Text).Select(prop => prop.Name).ToList();
            var properties_Ref_NotVirtual = obj.Properties.Where(prop => !prop.IsVirtual && (prop.IsReference || prop.Type == MobileObjectType.Text)).Select(prop => prop.Name).ToList();

            AppendPickerEditor(spCols, eb, "Box", properties_Ref_NotVirtual, "Email.Box");
            AppendPickerEditor(spCols, eb, "DeliveryDate", properties_DateTime, "Email.DeliveryDate");
            AppendPickerEditor(spCols, eb, "Subject", properties_TextNotDateTime, "Email.Subject");
            AppendTidEditor(spCols, eb, "tidNoSubject", "Email.tidNoSubject");
            AppendPickerEditor(spCols, eb, "Body", properties_TextNotDateTime, "Email.Body");
            AppendTidEditor(spCols, eb, "tidNoBody", "Email.tidNoBody");

            // The first Picker inside the Sender editor, or null if none is found; every later use
            // is guarded for null.
            var cbSender = AppendPickerEditor(spCols, eb, "Sender", properties_Reference, "Email.Sender").FindChildren<Picker>().FirstOrDefault();

            #region AddressBindings

            var gAddressBindings = new SmartGrid();

            // Declared as null first so the lambda can refer to itself: the reorder buttons call
            // it again to redraw.
            Action fillGridAddressBindings = null;

            fillGridAddressBindings = () =>
            {
                // The header builder clears children, rows and columns, so each redraw starts from
                // an empty grid; one more auto column is then added for the reorder buttons.
                BuildEmailBinding_Content_AddressBindingHeaders(gAddressBindings, true);
                gAddressBindings.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                // Moves the element at i + 1 to position i, e.g. [A, B, C] with swap(0) becomes
                // [B, A, C]; i + 1 must be a valid index.
                Action<int> swap = i =>
                {
                    var eb2 = eb.AddressBindings[i + 1];
                    eb.AddressBindings.RemoveAt(i + 1);
                    eb.AddressBindings.Insert(i, eb2);
                };

                var count = eb.AddressBindings.Count;
                var row = 1;
                foreach (var item in eb.AddressBindings)
                {
                    BuildEmailBinding_Content_AddressBinding(obj, item, gAddressBindings, row, true);

                    // Reorder buttons appear only when there are at least two bindings and the
                    // designer is editable.
                    if (count > 1 && !IsReadOnly)
                    {
                        var panel = new StackLayout() { Orientation = StackOrientation.Horizontal };
                        // Zero-based index of this row's binding, copied per iteration so each
                        // button keeps its own value. For row 2, constIndex is 1: up calls swap(0)
                        // and moves it to the front, down calls swap(1) and exchanges it with
                        // index 2.
                        var constIndex = row - 1;
                        // The first row gets no up button and the last row (row == count) no down
                        // button, keeping swap inside the list.
                        if (row > 1)
                        {
                            // The list is changed at click time, not during this foreach, and the
                            // grid is redrawn right away so rows match the new order.
                            var newButton = ViewDesigner.AppendPropertySection_Position_CreateButton(48, DelegateCommand.CreateWeak(_ => { swap(constIndex - 1); fillGridAddressBindings(); }), SystemImage.SortUp);
                            panel.Children.Add(newButton);
                        }
                        if (row < count)
                        {
                            var newButton = ViewDesigner.AppendPropertySection_Position_CreateButton(48, DelegateCommand.CreateWeak(_ => { swap(constIndex); fillGridAddressBindings(); }), SystemImage.SortDown);
                            panel.Children.Add(newButton);
                        }

                        Grid.SetRow(panel, row);
                        // The last column is the extra one added after the headers.
                        Grid.SetColumn(panel, gAddressBindings.ColumnDefinitions.Count - 1);
                        gAddressBindings.Children.Add(panel);
                    }

                    row++;
                }
            };
            fillGridAddressBindings();

            // Makes AddressBindings follow the objects referenced by To, Cc, Bcc and the selected
            // Sender; does nothing in read-only mode.
            Action syncAddressBindings = () =>
            {
                if (IsReadOnly)
                {
                    return;
                }

                var senderProperty = obj.GetProperty(cbSender?.SelectedValue as string, false);
                // Null when there is no Sender picker, no selected property or no reference info,
                // in which case the sender adds no names.
                var senderObjectNames = senderProperty?.ReferenceInfo?.ReferencedObjects.Select(ro => ro.ObjectName).ToList();

                // Union removes duplicates among To, Cc and Bcc; the sender names are then
                // appended with AddRange, which does not check for duplicates.
                var refObjNames = eb.To.GetReferencedObjectNames(obj).Union(eb.Cc.GetReferencedObjectNames(obj)).Union(eb.Bcc.GetReferencedObjectNames(obj)).ToList();
                if (senderObjectNames != null)
                {
                    refObjNames.AddRange(senderObjectNames);
                }

                // With no referenced names at all, the existing bindings are kept as they are and
                // the grid is not redrawn.
                if (refObjNames.Count > 0)
                {
                    // Drops bindings for objects no longer referenced, then appends a binding
                    // holding only ObjectName for each new name. Example: bindings [A, B] with
                    // references [B, C] become [B, C].
                    eb.AddressBindings.RemoveAll(ab => !refObjNames.Contains(ab.ObjectName));
                    eb.AddressBindings.AddRange(refObjNames.Where(n => eb.AddressBindings.FirstOrDefault(ab => ab.ObjectName == n) == null).Select(n => new EmailBinding.AddressBinding { ObjectName = n }));
                    fillGridAddressBindings();
                }
            };
            #endregion

            #region To
            AppendHeader(spCols, MobileHost.Translator["Email.To"]);
            // syncAddressBindings is handed to each recipient editor, and IsReferenceOrText
            // filters the properties it offers.
            AppendDesignerSettings_BindingReference(spCols, obj, eb.To, true, false, syncAddressBindings, IsReferenceOrText);
            #endregion

            #region Cc
            AppendHeader(spCols, MobileHost.Translator["Email.Cc"]);
            AppendDesignerSettings_BindingReference(spCols, obj, eb.Cc, true, false, syncAddressBindings, IsReferenceOrText);
            #endregion

            #region Bcc
            AppendHeader(spCols, MobileHost.Translator["Email.Bcc"]);
            AppendDesignerSettings_BindingReference(spCols, obj, eb.Bcc, true, false, syncAddressBindings, IsReferenceOrText);
            #endregion

            if (cbSender != null)
            {
                // Changing the sender can add or remove referenced objects, so the bindings are
                // resynced.
                cbSender.SelectedIndexChanged += (s, e) => { syncAddressBindings(); };
            }

            // Initial sync, run once all recipient editors exist, so the grid reflects the current
            // To, Cc, Bcc and Sender before it is shown.
            syncAddressBindings();

            // Added after the To, Cc and Bcc sections, so the grid appears below them.
            spCols.Children.Add(gAddressBindings);

            AppendDesignerSettings_Attachments(spCols, obj, eb);

            var spCols2 = new StackLayout() { Orientation = StackOrientation.Vertical };
            // The editors below go into spCols2, which is passed to AppendAdvancedSettings
            // together with spCols.
            ViewDesigner.AppendAdvancedSettings(MobileHost, spCols, spCols2);

            AppendBooleanEditor(spCols2, eb, "IsIncoming", "Email.IsIncoming");
            AppendBooleanEditor(spCols2, eb, "IsOutgoing", "Email.IsOutgoing");

            // An empty priority is set to the constant "1" on the model when the editor opens; the
            // editor offers 0, 1 and 2.
            if (eb.Priority.IsEmpty)
            {
                eb.Priority.Type = MobileParameterType.Constant;
                eb.Priority.Value = "1";
            }
            AppendParameterEditor(spCols2, eb.Priority, obj.Name, "Email.Priority", new List<string> { "0", "1", "2" });

            AppendParameterEditor(spCols2, eb.IsDeliveryNotificationOnFailure, obj.Name, "Email.IsDeliveryNotificationOnFailure", types: new[] { MobileObjectType.Boolean });
            AppendParameterEditor(spCols2, eb.IsDeliveryNotificationOnDelay, obj.Name, "Email.IsDeliveryNotificationOnDelay", types: new[] { MobileObjectType.Boolean });
            AppendParameterEditor(spCols2, eb.IsDeliveryNotificationOnSuccess, obj.Name, "Email.IsDeliveryNotificationOnSuccess", types: new[] { MobileObjectType.Boolean });

            AppendPickerEditor(spCols2, eb, "MessageId", properties_TextNotDateTime, "Email.MessageId");
            AppendPickerEditor(spCols2, eb, "Headers", properties_TextNotDateTime, "Email.Headers");
            AppendBooleanEditor(spCols2, eb, "IsCollectRawEmail", "Email.IsCollectRawEmail");
            AppendPickerEditor(spCols2, eb, "MessageHash", propertyNames, "Email.MessageHash");

            // All non-virtual properties of any type are offered as message link properties.
            var pnList = obj.Properties.Where(p => !p.IsVirtual).Select(p => p.Name).ToList();

            AppendHeader(spCols2, MobileHost.Translator["Mail.MessageLinkProperties"]);
            // The editor gets a copy as an array; the callback replaces the whole list with the
            // new selection.
            AppendDesignerSettings_PropertyNames(spCols2, pnList, eb.MessageLinkProperties.ToArray(), newEx => { eb.MessageLinkProperties = newEx.ToList(); });


            AppendPickerEditor(spCols2, eb, "ServiceMessage", properties_TextNotDateTime, "ServiceMessage");

        }

        /// <summary>
        /// Writes the header row (row 0) and resets the columns to one auto column per header: 7
        /// columns, or 8 when isDirectDelivery adds its column.
        /// </summary>
        void BuildEmailBinding_Content_AddressBindingHeaders(SmartGrid gAddressBindings, bool isDirectDelivery = false)
        {
            gAddressBindings.Children.Clear();
            gAddressBindings.RowDefinitions.Clear();
            gAddressBindings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var i = 0;
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Property.ObjectName"]), i++);
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Email.Box"]), i++);
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Name"]), i++);

            if (isDirectDelivery)
            {
                Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["IsDirectDelivery"]), i++);
            }

            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Email"]), i++);
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["PhoneNumber"]), i++);
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Permission.Create"]), i++);
            Grid.SetColumn(AppendHeader(gAddressBindings, MobileHost.Translator["Script.System.Saving"]), i++);

            // Columns are rebuilt after counting, so their number always matches the headers just
            // added.
            gAddressBindings.ColumnDefinitions.Clear();
            for (var index = 0; index < i; index++)
            {
                gAddressBindings.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
        }

        /// <summary>
        /// Adds one row of editors for a binding at the given row; the column order must match the
        /// header builder, including the isDirectDelivery flag.
        /// </summary>
        void BuildEmailBinding_Content_AddressBinding(MobileObject obj, EmailBinding.AddressBinding item, SmartGrid gAddressBindings, int row = 1, bool isDirectDelivery = false)
        {
            gAddressBindings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var i = 0;

            var lblObjectName = new Label { Text = item.ObjectName != null ? item.ObjectName : "", TextStyle = "Data" };
            Grid.SetColumn(lblObjectName, i++);
            Grid.SetRow(lblObjectName, row);
            gAddressBindings.Children.Add(lblObjectName);

            // Null when no object has that name; the property lists then stay null and go to the
            // pickers as null.
            var referenceObject = DesignedApplication.GetObject(item.ObjectName, false);
            var properties_Reference = referenceObject?.Properties.Where(p => p.IsReference).Select(p => p.Name).ToList();
            var properties_Text = referenceObject?.Properties.Where(p => p.Type == MobileObjectType.Text).Select(p => p.Name).ToList();
            var properties_Boolean = referenceObject?.Properties.Where(p => p.Type == MobileObjectType.Boolean).Select(p => p.Name).ToList();

            var cbBox = AppendPickerEditor(gAddressBindings, item, "Box", properties_Reference);
            Grid.SetColumn(cbBox, i++);
            Grid.SetRow(cbBox, row);

            var cbDisplayName = AppendPickerEditor(gAddressBindings, item, "DisplayName", properties_Text);
            Grid.SetColumn(cbDisplayName, i++);
            Grid.SetRow(cbDisplayName, row);

            if (isDirectDelivery)
            {
                var cbIsDirectDelivery = AppendPickerEditor(gAddressBindings, item, "IsDirectDelivery", properties_Boolean);
                Grid.SetColumn(cbIsDirectDelivery, i++);
                Grid.SetRow(cbIsDirectDelivery, row);
            }

            var cbEmails = AppendDesignerSettings_PropertyNames(gAddressBindings, properties_Text, item.Emails.ToArray(), newEx => { item.Emails = newEx.ToList(); });
            Grid.SetColumn(cbEmails, i++);
            Grid.SetRow(cbEmails, row);

            var cbPhoneNumbers = AppendDesignerSettings_PropertyNames(gAddressBindings, properties_Text, item.PhoneNumbers.ToArray(), newEx => { item.PhoneNumbers = newEx.ToList(); });
            Grid.SetColumn(cbPhoneNumbers, i++);
            Grid.SetRow(cbPhoneNumbers, row);

            var cbIsCreateAllowedVisibility = AppendBooleanEditor(gAddressBindings, item, "IsCreateAllowed", "");
            Grid.SetColumn(cbIsCreateAllowedVisibility, i++);
            Grid.SetRow(cbIsCreateAllowedVisibility, row);
            
            // The saving-action editor is added only when the referenced object exists and the
            // item is found in obj's AddressBindings.
            if (obj != null && referenceObject != null)
            {
                var index = obj.EmailBinding.AddressBindings.IndexOf(item);
                if (index >= 0)
                {
                    var path = DesignedApplication.GetTemplatePath(obj);
                    // The path carries the binding's current list index, e.g.
                    // ".../EmailBinding/AddressBindings/2" for the third binding, so the redraw
                    // after a reorder recomputes it.
                    path = $"{path}/{nameof(MobileObject.EmailBinding)}/{nameof(EmailBinding.AddressBindings)}/{index}";
                    var btSavingAction = AppendActionEditor(gAddressBindings, path, referenceObject.Name, "SavingAction", showInternalScript: false, showOwn: false, showImport: false);
                    Grid.SetColumn(btSavingAction, i++);
                    Grid.SetRow(btSavingAction, row);
                }
            }
        }

        #endregion

        #region BlockedSenders

        /// <summary>
        /// Returns a container showing the create view when no blocked-senders binding exists,
        /// otherwise its editor.
        /// </summary>
        internal View BuildEmailBinding_BlockedSenders(MobileObject obj, EmailServiceConfiguration esc)
        {
            var cp = new StackLayout { Orientation = StackOrientation.Vertical };

            if (esc.BlockedSenders == null)
            {
                BuildEmailBinding_BlockedSenders_Create(obj, cp, esc);
            }
            else
            {
                BuildEmailBinding_BlockedSenders_Content(obj, cp, esc);
            }

            return cp;
        }

        /// <summary>
        /// Shows the blocked-senders binding as a one-row grid without the direct-delivery column
        /// and, when editable, a delete button in an added last column.
        /// </summary>
        void BuildEmailBinding_BlockedSenders_Content(MobileObject obj, StackLayout cp, EmailServiceConfiguration esc)
        {
            cp.Children.Clear();
            var gID = new SmartGrid();

            cp.Children.Add(gID);

            BuildEmailBinding_Content_AddressBindingHeaders(gID, false);
            BuildEmailBinding_Content_AddressBinding(obj, esc.BlockedSenders, gID, 1, false);

            if (!IsReadOnly)
            {
                gID.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var btDeleteBlockedSenders = new MobileButton
                {
                    SystemImage = SystemImage.Delete,
                    Text = MobileHost.Translator["Email.Binding.Delete"],
                    Command = DelegateCommand.CreateWeak(async _ =>
                    {
                        // After the user confirms, the binding is cleared and the same container
                        // switches back to the create view.
                        if (await MobileHost.Task.ConfirmAsync(MobileHost.Translator["!Confirm.Delete"], MobileHost.Translator["Email.Binding.Delete"]))
                        {
                            esc.BlockedSenders = null;
                            BuildEmailBinding_BlockedSenders_Create(obj, cp, esc);
                        }
                    })
                };

                Grid.SetRow(btDeleteBlockedSenders, 1);
                Grid.SetColumn(btDeleteBlockedSenders, gID.ColumnDefinitions.Count - 1);

                gID.Children.Add(btDeleteBlockedSenders);
            }
        }

        void BuildEmailBinding_BlockedSenders_Create(MobileObject obj, StackLayout cp, EmailServiceConfiguration esc)
        {
            cp.Children.Clear();

            // Choosing an object name creates a binding with only ObjectName set and switches the
            // container to the content view.
            void saveFunction(string name)
            {
                esc.BlockedSenders = new EmailBinding.AddressBinding { ObjectName = name };
                BuildEmailBinding_BlockedSenders_Content(obj, cp, esc);
            }

            AppendDesignerSettings_ObjectName(cp, DesignedApplication, saveFunction);
        }

        #endregion

        /// <summary>
        /// Same test as the Sender property filter: reference properties or Text properties.
        /// </summary>
        internal static bool IsReferenceOrText(MobileObjectProperty prop)
        {
            return prop.IsReference || prop.Type == MobileObjectType.Text;
        }
    }
}
