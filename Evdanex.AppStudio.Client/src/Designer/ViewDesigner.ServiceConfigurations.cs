/*
 * Builds the designer editors for email server and email service configurations, for an object's
 * history logging, and for document and payment service configurations, picking one by view name
 * in BuildContentAsync. Each builder lays out editors in vertical stack layouts bound to the model
 * object, and the two email builders move extra fields into an advanced section. When a
 * configuration has a query, the query designer's tab control becomes the outer view, and the
 * configuration editors are inserted as its first tab and selected. The history, document and
 * payment builders keep a rebuild callback that clears a stack layout and fills it again, so that
 * changing a switch or a gateway shows or hides the editors that depend on it. Some builders write
 * default values into the model while they build.
 */
using Evdanex.AppStudio.Runtime;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Xml.Serialization;

using Layouts = Evdanex.AppStudio.Client.Layouts;
using Resx = Evdanex.AppStudio.Client.Resources;
using Views = Evdanex.AppStudio.Client.Views;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner : CommonDesigner
    {
        /// <summary>
        /// Chooses the editor by view name and casts the data item's DataContext to the model type
        /// that view edits, so a DataContext of another type makes the cast throw. Any name not
        /// matched returns null. Nothing in the method awaits, so the returned task is already
        /// complete when the method returns.
        /// </summary>
        public async Task<View> BuildContentAsync(String viewName, Model.MobileObjectViewType viewType, Runtime.DataItem di)
        {
            switch (viewName)
            {
                case FrameworkConstants.ViewNameEmailServerConfiguration:
                    return BuildEmailServerConfiguration((Model.EmailServerConfiguration)di.DataContext);
                case FrameworkConstants.ViewNameEmailServiceConfiguration:
                    return BuildEmailServiceConfiguration((Model.EmailServiceConfiguration)di.DataContext);
                case FrameworkConstants.ViewNameHistory:
                    // The history editor works on the data object itself. The host and designed
                    // application are passed to it, while the other builders read them from the
                    // designer.
                    return BuildHistory(MobileHost, (Model.MobileObject)di.DataContext, DesignedApplication);
                case FrameworkConstants.ViewNameDocumentServiceConfiguration:
                    return BuildDocumentServiceConfiguration((Model.DocumentServiceConfiguration)di.DataContext);
                case FrameworkConstants.ViewNamePaymentServiceConfiguration:
                    return BuildPaymentServiceConfiguration((Model.PaymentServiceConfiguration)di.DataContext);
            }

            return null;
        }

        #region Email
        /// <summary>
        /// Builds the email service editor. Which editors appear depends on the type of the server
        /// the service points to, found by EmailServerId. If no server matches, the type is null:
        /// no query tab is built, and only the common fields, the saving action and the
        /// administrator address are shown.
        /// </summary>
        private Xamarin.Forms.View BuildEmailServiceConfiguration(Model.EmailServiceConfiguration cfg)
        {
            Client.Views.TabControl tAttachments = null;

            var sType = DesignedApplication.EmailServerConfigurations.FirstOrDefault(i => i.Id == cfg.EmailServerId)?.Type;
            // Smtp and SmsApi servers get a fetch-data query, a success action and a failure
            // action. Every other server type, and a server that is not found, gets a saving
            // action instead.
            var hasFetchQuery = sType == Model.EmailServerType.Smtp || sType == Model.EmailServerType.SmsApi;
            if (hasFetchQuery)
            {
                // Opening the editor for an Smtp or SmsApi service that has no query creates one
                // in the model, aimed at the message object, so the query designer always has a
                // query to edit.
                if (cfg.FetchDataQuery == null)
                    cfg.FetchDataQuery = new Model.MobileQuery { ObjectName = cfg.MessageObjectName };
                tAttachments = new MobileQueryDesigner(MobileHost).BuildDesignMobileQueryView(cfg.FetchDataQuery, null, false);
            }

            var sp = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            AppendBooleanEditor(sp, cfg, "IsEnabled", "EmailService.IsEnabled", false);
            AppendTextEditor(sp, cfg, "FetchDataViewName", "EmailService.FetchDataViewName", false, null);
            // Action editors address the configuration by its position in the application's list.
            // For example, the third entry gives a path ending in /2. A configuration that is not
            // in the list gets no action editors.
            var idx = DesignedApplication.EmailServiceConfigurations.IndexOf(cfg);
            if (idx >= 0)
            {
                if (hasFetchQuery)
                {
                    AppendHeader(sp, MobileHost.Translator["EmailService.SuccessAction"], "Header");
                    AppendActionEditor(sp, $"/{FrameworkConstants.EmailServiceConfigurations}/{idx}", cfg.MessageObjectName, nameof(Model.EmailServiceConfiguration.SuccessAction));
                    AppendHeader(sp, MobileHost.Translator["EmailService.FailureAction"], "Header");
                    AppendActionEditor(sp, $"/{FrameworkConstants.EmailServiceConfigurations}/{idx}", cfg.MessageObjectName, nameof(Model.EmailServiceConfiguration.FailureAction));
                }
                else
                {
                    AppendHeader(sp, MobileHost.Translator["SavingAction"], "Header");
                    AppendActionEditor(sp, $"/{FrameworkConstants.EmailServiceConfigurations}/{idx}", cfg.MessageObjectName, nameof(Model.EmailServiceConfiguration.SavingAction));
                }
            }

            var spAdvanced = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            // Editors added after this call go into spAdvanced, not sp, and form the advanced part
            // of the form.
            AppendAdvancedSettings(MobileHost, sp, spAdvanced);
            AppendTextEditor(spAdvanced, cfg, "AdministratorMailAddress", "EmailService.AdministratorMailAddress", false, null);

            // The mailbox list is offered only for IMAP. Blocked senders are offered for both IMAP
            // and POP3.
            if (sType == Model.EmailServerType.Imap)
                AppendTextEditor(spAdvanced, cfg, "MailBoxes", "EmailService.MailBoxes", true, null);

            if (sType == Model.EmailServerType.Imap || sType == Model.EmailServerType.Pop3)
            {
                CommonDesigner.AppendHeader(spAdvanced, MobileHost.Translator["EmailService.BlockedSenders"], "Header");
                spAdvanced.Children.Add(new EmailBindingDesigner(MobileHost).BuildEmailBinding_BlockedSenders(null, cfg));
            }

            // With a fetch query, the service editors become the first tab of the query designer
            // and are selected, so they show before the query tabs. The tab's content factory
            // returns the same layout every time.
            if (tAttachments != null)
            {
                tAttachments.Items.Insert(0, new Client.Views.TabItem { Header = MobileHost.Translator["Object.EmailServiceConfiguration"], Content = () => { return sp; } });
                tAttachments.SelectedIndex = 0;
                return tAttachments;
            }
            else
                return sp;
        }

        /// <summary>
        /// Builds the email server editor. Connection values are parameters that may be constants
        /// or may be bound to properties of the query's object, and each is limited to the listed
        /// value types. objName is null when the configuration has no query.
        /// </summary>
        private Xamarin.Forms.View BuildEmailServerConfiguration(Model.EmailServerConfiguration cfg)
        {
            Client.Views.TabControl tAttachments = null;
            if (cfg.Query != null)
                tAttachments = new MobileQueryDesigner(MobileHost).BuildDesignMobileQueryView(cfg.Query, null, false);

            var sp = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };

            string objName = cfg.Query?.ObjectName;

            AppendParameterEditor(sp, cfg.Host, objName, nameof(Model.EmailServerConfiguration.Host),
              allowedTypes: new[] { Model.MobileObjectType.Text });
            AppendParameterEditor(sp, cfg.UserName, objName, nameof(Model.EmailServerConfiguration.UserName),
              allowedTypes: new[] { Model.MobileObjectType.Text });
            AppendParameterEditor(sp, cfg.Password, objName, nameof(Model.EmailServerConfiguration.Password),
             allowedTypes: new[] { Model.MobileObjectType.Text });

            var spAdvanced = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            AppendAdvancedSettings(MobileHost, sp, spAdvanced);

            // Sender and sender name are shown only when IsSend is set.
            if (cfg.IsSend)
            {
                AppendParameterEditor(spAdvanced, cfg.Sender, objName, "Email.Sender",
                  allowedTypes: new[] { Model.MobileObjectType.Text });
                AppendParameterEditor(spAdvanced, cfg.SenderName, objName, "Email.SenderName",
                  allowedTypes: new[] { Model.MobileObjectType.Text });
            }

            AppendParameterEditor(spAdvanced, cfg.Port, objName, "Email.Port",
              allowedTypes: new[] { Model.MobileObjectType.Integer, Model.MobileObjectType.Int32 });

            // Empty switches are filled with constant defaults before their editors are built: SSL
            // off ("0"), STARTTLS off ("0") and read-only on ("1"). This writes into the model, so
            // just opening the editor gives a new server these values.
            if (cfg.IsSsl.IsEmpty)
            {
                cfg.IsSsl.Type = Model.MobileParameterType.Constant;
                cfg.IsSsl.Value = "0";
            }

            AppendParameterEditor(spAdvanced, cfg.IsSsl, objName, "Email.IsSsl",
                allowedTypes: new[] { Model.MobileObjectType.Boolean });

            if (cfg.IsStartTls.IsEmpty)
            {
                cfg.IsStartTls.Type = Model.MobileParameterType.Constant;
                cfg.IsStartTls.Value = "0";
            }

            AppendParameterEditor(spAdvanced, cfg.IsStartTls, objName, "Email.IsStartTls",
                allowedTypes: new[] { Model.MobileObjectType.Boolean });

            if (cfg.IsReadOnly.IsEmpty)
            {
                cfg.IsReadOnly.Type = Model.MobileParameterType.Constant;
                cfg.IsReadOnly.Value = "1";
            }

            AppendParameterEditor(spAdvanced, cfg.IsReadOnly, objName, "Email.IsReadOnly",
                allowedTypes: new[] { Model.MobileObjectType.Boolean });


            // The names of the query object's Text properties feed the state and error pickers.
            // The list is null when GetObject finds no object, and then both pickers are left out.
            var availableProperties = DesignedApplication.GetObject(objName, false)?.Properties.Where(prop => prop.Type == Model.MobileObjectType.Text).Select(prop => prop.Name).ToList();
            // IMAP servers also get default search criteria and a State picker.
            if (cfg.Type == Model.EmailServerType.Imap)
            {
                AppendParameterEditor(spAdvanced, cfg.DefaultSearchCriteria, objName, "Email.DefaultSearchCriteria",
                  allowedTypes: new[] { Model.MobileObjectType.Text });

                if (availableProperties != null)
                    AppendPickerEditor(spAdvanced, cfg, nameof(Model.EmailServerConfiguration.State), availableProperties, "ServiceState", false, null, null);
            }

            if (availableProperties != null)
                AppendPickerEditor(spAdvanced, cfg, nameof(Model.EmailServerConfiguration.Error), availableProperties, nameof(Model.EmailServerConfiguration.Error), false, null, null);

            AppendParameterEditor(spAdvanced, cfg.Timeout, objName, "Email.Timeout",
              allowedTypes: new[] { Model.MobileObjectType.Integer, Model.MobileObjectType.Int32 });

            // The IsDefault switch appears only for an SMTP server whose configuration has no
            // query.
            if (objName == null && cfg.Type == Model.EmailServerType.Smtp)
            {
                AppendBooleanEditor(spAdvanced, cfg, "IsDefault", "!Default", false);
            }

            // Same tab arrangement as the service editor: the server fields become the first tab
            // and are selected.
            if (tAttachments != null)
            {
                tAttachments.Items.Insert(0, new Client.Views.TabItem { Header = MobileHost.Translator["Object.EmailServerConfiguration"], Content = () => { return sp; } });
                tAttachments.SelectedIndex = 0;
                return tAttachments;
            }
            else
                return sp;
        }
        #endregion Email

        #region History
        /// <summary>
        /// Builds three columns side by side, separated by 20-unit spacers. The first holds the
        /// logging switches, which are rebuilt on every change; the other two hold the create and
        /// update event editors, which are built once. If the object has no History settings, the
        /// logging column stays empty but the event columns are still shown.
        /// </summary>
        private Xamarin.Forms.View BuildHistory(Runtime.MobileHost mh, Model.MobileObject obj, Model.MobileApplication designedApplication)
        {
            var spRoot = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Horizontal };

            var sp = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            spRoot.Children.Add(sp);

            spRoot.Children.Add(new Client.Views.Border { WidthRequest = 20, HeightRequest = 0 });

            var spCreate = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            spRoot.Children.Add(spCreate);
            spCreate.Children.Add(new Client.Views.Border { Content = new Client.Views.Label { Text = mh.Translator["Permission.Create"], TextStyle = "TabHeader" } });
            AppendHistoryEventEditor(spCreate, obj.HistoryCreateEventBinding, obj);

            spRoot.Children.Add(new Client.Views.Border { WidthRequest = 20, HeightRequest = 0 });

            var spUpdate = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            spRoot.Children.Add(spUpdate);
            spUpdate.Children.Add(new Client.Views.Border { Content = new Client.Views.Label { Text = mh.Translator["Permission.Update"], TextStyle = "TabHeader" } });
            AppendHistoryEventEditor(spUpdate, obj.HistoryUpdateEventBinding, obj);

            // setContent is declared before it is assigned so that the lambda can pass itself as
            // the change callback of its own editors. Each call clears the logging column and
            // builds it again from the current History values.
            Action setContent = null;
            setContent = () =>
            {
                sp.Children.Clear();
                if (obj.History != null)
                {
                    AppendHeader(sp, mh.Translator["Logging"], "Header");
                    var spHistory = new Layouts.StackLayout() { Orientation = Xamarin.Forms.StackOrientation.Vertical };
                    sp.Children.Add(spHistory);
                    // The callback rebuilds the column when the switch changes. For example,
                    // turning LogCreate on adds the additional-objects switch and the trigger list
                    // below it.
                    AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogCreate), "Permission.Create", null, new Action(() => { setContent(); }), true);
                    if (obj.History.LogCreate)
                    {
                        AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogCreateAdditionalObjects), "Permission.LogAdditionalObjects", null, new Action(() => { setContent(); }), true);
                    }

                    // The trigger list depends on either create switch. It therefore stays visible
                    // if LogCreateAdditionalObjects was left on after LogCreate was turned off,
                    // even though that switch is then hidden.
                    if (obj.History.LogCreate || obj.History.LogCreateAdditionalObjects)
                    {
                        var spHistoryLogCreateTriggerProperty = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
                        spHistory.Children.Add(spHistoryLogCreateTriggerProperty);
                        spHistoryLogCreateTriggerProperty.Children.Add(new Client.Views.Label { Text = mh.Translator["Permission.Create.Properties"], TextStyle = "TabHeader" });

                        // Trigger pickers offer every property name of the object, of any type,
                        // looked up again by name on each rebuild. If no such object exists, the
                        // pickers and the add button are left out.
                        var availableProperties = designedApplication.GetObject(obj.Name)?.Properties.Select(prop => prop.Name).ToList();

                        if (availableProperties != null)
                        {

                            foreach (var historyProperty in obj.History.LogCreateTriggerProperties)
                                AppendPickerEditor(spHistoryLogCreateTriggerProperty, historyProperty, nameof(Model.Api.MobileState.Value), availableProperties, "Permission.CreateTriggers");

                            var btn = new Xamarin.Forms.Button { Text = mh.Translator["ButtonText.AddTrigger"] };
                            spHistoryLogCreateTriggerProperty.Children.Add(btn);
                            btn.Clicked += delegate
                            {
                                // A new trigger starts at the first property name, or null when
                                // the object has no properties. The rebuild then shows a picker
                                // for it.
                                obj.History.LogCreateTriggerProperties.Add(new Model.Api.MobileState { Value = availableProperties.FirstOrDefault() });
                                setContent();
                            };
                        }
                    }

                    AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogUpdate), "Permission.Update", null, new Action(() => { setContent(); }), true);
                    // Unlike the create section, the additional-objects switch, the old-data
                    // switch and the trigger list all sit inside the LogUpdate check, so turning
                    // LogUpdate off hides all of them.
                    if (obj.History.LogUpdate)
                    {
                        AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogUpdateAdditionalObjects), "Permission.LogAdditionalObjects.Update", null, new Action(() => { setContent(); }), true);
                        AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogOldData), "Permission.LogOldData", null, new Action(() => { setContent(); }), true);
                        // The size limit is asked for only while old data is being logged.
                        if (obj.History.LogOldData)
                            AppendNumericIntegerEditor(spHistory, obj.History, nameof(Model.History.MaxOldDataSize), "Permission.MaxOldDataSize");

                        var spHistoryLogUpdateTriggerProperty = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
                        spHistory.Children.Add(spHistoryLogUpdateTriggerProperty);
                        spHistoryLogUpdateTriggerProperty.Children.Add(new Client.Views.Label { Text = mh.Translator["Permission.Update.Properties"], TextStyle = "TabHeader" });

                        var availableProperties = designedApplication.GetObject(obj.Name)?.Properties.Select(prop => prop.Name).ToList();
                        if (availableProperties != null)
                        {
                            foreach (var historyProperty in obj.History.LogUpdateTriggerProperties)
                                AppendPickerEditor(spHistoryLogUpdateTriggerProperty, historyProperty, nameof(Model.Api.MobileState.Value), availableProperties, "Permission.UpdateTriggers");

                            var btn = new Xamarin.Forms.Button { Text = mh.Translator["ButtonText.AddTrigger"] };
                            spHistoryLogUpdateTriggerProperty.Children.Add(btn);
                            btn.Clicked += delegate
                            {
                                obj.History.LogUpdateTriggerProperties.Add(new Model.Api.MobileState { Value = availableProperties.FirstOrDefault() });
                                setContent();
                            };
                        }
                    }

                    // Delete logging has only the additional-objects switch and no trigger list.
                    AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogDelete), "Permission.Delete", null, new Action(() => { setContent(); }), true);
                    if (obj.History.LogDelete)
                    {
                        AppendBooleanEditor(spHistory, obj.History, nameof(Model.History.LogDeleteAdditionalObjects), "Permission.LogAdditionalObjects.Delete", null, new Action(() => { setContent(); }), true);
                    }
                }
            };
            // The first call fills the logging column. Later calls come only from the switches and
            // the add-trigger buttons.
            setContent();
            return spRoot;
        }
        #endregion History

        #region DocumentAndPayment
        /// <summary>
        /// Builds the document service editor: a gateway picker at the top, and below it a panel
        /// that is rebuilt each time the gateway changes, because the certificate fields depend on
        /// the gateway. The picker and the panel share one layout, which becomes the first tab of
        /// the query designer when a query exists.
        /// </summary>
        private Xamarin.Forms.View BuildDocumentServiceConfiguration(Model.DocumentServiceConfiguration cfg)
        {
            var spRoot = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            var sp = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };

            // The change callback clears the panel before filling it again. Without the clear, the
            // editors for the new gateway would be added after the old ones.
            AppendEnumEditor<Model.DocumentGateway>(spRoot, cfg, nameof(Model.DocumentServiceConfiguration.Gateway), "Document.Gateway", "Document.Gateway.", null, () =>
            {
                sp.Children.Clear();
                BuildDocumentServiceConfigurationForGateway(cfg, sp);
            });

            spRoot.Children.Add(sp);
            // Fills the panel the first time. The callback only handles later changes.
            BuildDocumentServiceConfigurationForGateway(cfg, sp);

            if (cfg.Query != null)
            {
                // The whole root layout, picker included, becomes the first tab and is selected.
                var tAttachments = new MobileQueryDesigner(MobileHost).BuildDesignMobileQueryView(cfg.Query, null, false);
                tAttachments.Items.Insert(0, new Client.Views.TabItem { Header = MobileHost.Translator["Object.DocumentServiceConfiguration"], Content = () => { return spRoot; } });
                tAttachments.SelectedIndex = 0;
                return tAttachments;
            }

            return spRoot;
        }

        /// <summary>
        /// The settings of the chosen document gateway: the credentials and switches, bound to
        /// properties of the configuration's object or given as constants, the import interval,
        /// the state and error properties, the certificates of the gateways that sign, and the
        /// actions run after an import or export.
        /// </summary>
        private void BuildDocumentServiceConfigurationForGateway(Model.DocumentServiceConfiguration cfg, Layouts.StackLayout sp)
        {
            string objName = cfg.Query?.ObjectName;
            // Credentials and tokens take Text values only. The import and export switches take
            // Boolean values and appear only when the configuration enables import or export.
            var text = new[] { Model.MobileObjectType.Text };
            AppendParameterEditor(sp, cfg.UserName, objName, "UserName", text);
            AppendParameterEditor(sp, cfg.Password, objName, "Password", text);
            AppendParameterEditor(sp, cfg.Token, objName, "Token", text);
            AppendParameterEditor(sp, cfg.TokenSecret, objName, "TokenSecret", text);
            if (cfg.IsImportEnabled)
                AppendParameterEditor(sp, cfg.AllowImport, objName, "Document.AllowImport", new[] { Model.MobileObjectType.Boolean });
            if (cfg.IsExportEnabled)
                AppendParameterEditor(sp, cfg.AllowExport, objName, "Document.AllowExport", new[] { Model.MobileObjectType.Boolean });
            // The interval is edited as a plain integer on the configuration, not as a bound
            // parameter.
            AppendNumericIntegerEditor(sp, cfg, nameof(Model.DocumentServiceConfiguration.Interval), "Document.Interval");
            // Only the gateways of the health and social services sign their requests with certificates.
            if (cfg.Gateway == Model.DocumentGateway.CezRecepta || cfg.Gateway == Model.DocumentGateway.CezReceptaAnulowanie || cfg.Gateway == Model.DocumentGateway.CezSkierowanie || cfg.Gateway == Model.DocumentGateway.ZusZla)
            {
                AppendTextEditor(sp, cfg, nameof(Model.DocumentServiceConfiguration.CertificateTls), "Cez.Certificate.TLS", false, null, false, false, true);
                AppendTextEditor(sp, cfg, nameof(Model.DocumentServiceConfiguration.CertificateWss), "Cez.Certificate.WSS", false, null, false, false, true);
            }
            // The state and error pickers list the query object's Text properties. They are left
            // out when GetObject finds no object.
            var texts = DesignedApplication.GetObject(objName, false)?.Properties.Where(prop => prop.Type == Model.MobileObjectType.Text).Select(prop => prop.Name).ToList();
            if (texts != null)
            {
                AppendPickerEditor(sp, cfg, nameof(Model.DocumentServiceConfiguration.State), texts, "ServiceState");
                AppendPickerEditor(sp, cfg, nameof(Model.DocumentServiceConfiguration.Error), texts, nameof(Model.DocumentServiceConfiguration.Error));
            }
            // The action editors address the configuration by its position in the application's list.
            var idx = DesignedApplication.DocumentServiceConfigurations.IndexOf(cfg);
            // A configuration that is not in the application's list cannot be addressed by a path,
            // so it gets no action editors.
            if (idx < 0)
                return;
            // At index 1 the path is /DocumentServiceConfigurations/1, the segment being the name
            // of the application model's property.
            var path = $"/{nameof(Model.MobileApplication.DocumentServiceConfigurations)}/{idx}";
            AppendHeader(sp, MobileHost.Translator["Document.ImportedAction"], "Header");
            AppendActionEditor(sp, path, objName, nameof(Model.DocumentServiceConfiguration.ImportedAction));
            // The imported action is always offered. The exported and export-failure actions are
            // offered only when export is enabled.
            if (!cfg.IsExportEnabled)
                return;
            AppendHeader(sp, MobileHost.Translator["Document.ExportedAction"], "Header");
            AppendActionEditor(sp, path, objName, nameof(Model.DocumentServiceConfiguration.ExportedAction));
            AppendHeader(sp, MobileHost.Translator["Document.ExportFailureAction"], "Header");
            AppendActionEditor(sp, path, objName, nameof(Model.DocumentServiceConfiguration.ExportFailureAction));
        }

        /// <summary>
        /// Builds the payment service editor: a gateway picker above a panel that
        /// AppendPaymentServiceConfigurationGateway fills with fields for the chosen gateway. The
        /// panel is cleared and filled again on each gateway change.
        /// </summary>
        private Xamarin.Forms.View BuildPaymentServiceConfiguration(Model.PaymentServiceConfiguration cfg)
        {
            Client.Views.TabControl tAttachments = null;
            if (cfg.Query != null)
                tAttachments = new MobileQueryDesigner(MobileHost).BuildDesignMobileQueryView(cfg.Query, null, false);

            var spGateway = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };
            Action setContentGateway = null;
            setContentGateway = () =>
            {
                spGateway.Children.Clear();
                AppendPaymentServiceConfigurationGateway(spGateway, cfg);
            };
            // The panel is filled once before the picker is built, and is added after the picker
            // so that it sits below it.
            setContentGateway();

            var sp = new Layouts.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Vertical };

            // Besides the change callback, the picker gets a predicate that is true for exactly
            // three gateways: MBank, PayPal and Monri.
            AppendEnumEditor<Model.PaymentGateway>(sp, cfg, nameof(Model.PaymentServiceConfiguration.Gateway), "Payment.Gateway", null, pg => pg == Model.PaymentGateway.MBank || pg == Model.PaymentGateway.PayPal || pg == Model.PaymentGateway.Monri, setContentGateway);
            sp.Children.Add(spGateway);

            // With a query, the payment editors become the first tab of the query designer and are
            // selected.
            if (tAttachments != null)
            {
                tAttachments.Items.Insert(0, new Client.Views.TabItem { Header = MobileHost.Translator["Object.PaymentServiceConfiguration"], Content = () => { return sp; } });
                tAttachments.SelectedIndex = 0;
                return tAttachments;
            }

            return sp;
        }
        #endregion
    }
}
