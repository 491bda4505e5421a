/*
 * Builds the designer's editor panels for a payment service configuration, decides which view item
 * types a designed view may hold, and handles navigation between designed views and change
 * notification. AppendPaymentServiceConfigurationGateway picks its fields by cfg.Gateway. It first
 * appends gateway-wide parameters to the caller's StackLayout. If the payment has its own query,
 * it then appends a query tab control whose first tab holds the payment, item and notification
 * editors. The item and notification sections are rebuilt from scratch whenever their relation
 * picker changes. OnDesignViewChanged passes a change up through the chain of Parent designers.
 */
using Evdanex.AppStudio.Client.Designer.ViewModels;
using Evdanex.AppStudio.Client.Helpers;
using Evdanex.AppStudio.Client.Layouts;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using StackLayout = Evdanex.AppStudio.Client.Layouts.StackLayout;

namespace Evdanex.AppStudio.Client.Designer
{
    public partial class ViewDesigner: CommonDesigner
    {
        /// <summary>
        /// Appends the editors for cfg to sp and returns nothing; the editors write into cfg and
        /// its nested configurations. A field meant for other gateways still appears when
        /// IsParameterSet or IsPropertySet reports it set. This keeps an existing value visible
        /// after the gateway changes.
        /// </summary>
        private void AppendPaymentServiceConfigurationGateway(StackLayout sp, PaymentServiceConfiguration cfg)
        {
            // Returns true when cfg.Gateway equals any listed gateway; with one argument it is a
            // plain equality test. It captures cfg, so the refill functions below read the gateway
            // at the time they run.
            bool IsPaymentGateway(params PaymentGateway[] gateways) => gateways.Contains(cfg.Gateway);
            if(IsPaymentGateway(PaymentGateway.Dotpay))
            {
                AppendHeader(sp, MobileHost.Translator["Payment.NotificationAddress"], "Header");
                // Uri resolution replaces the last segment of the base unless its path ends in a
                // slash. For example, a base path /api/ gives /api/payment/dotpay, while /api
                // gives /payment/dotpay.
                AppendHeader(sp, new Uri(MobileHost.ApplicationService.ControllerAddress, "payment/dotpay").ToString(), "Data");
            }

            // Without a query there is no object name. If no object is found, the ?. below leaves
            // polaText null, and the Error picker is skipped.
            string gatewayObjectName = (cfg.Query != null) ? cfg.Query.ObjectName : null;
            List<string> polaText = DesignedApplication.GetObject(gatewayObjectName)?.Properties
                .Where(prop => prop.Type == MobileObjectType.Text)
                .Select(prop => prop.Name)
                .ToList();

            if (IsPaymentGateway(PaymentGateway.Dotpay, PaymentGateway.PayU))
            {
                // For these two gateways the account id may come from text or numeric sources. The
                // Mucke branch binds the same cfg.AccountId under a cash register label and allows
                // only text.
                this.AppendParameterEditor(sp, cfg.AccountId, gatewayObjectName, "AccountId", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text, MobileObjectType.Integer, MobileObjectType.Double
                }, null);
            }
            else if(IsPaymentGateway(PaymentGateway.Mucke))
            {
                this.AppendParameterEditor(sp, cfg.AccountId, gatewayObjectName, "Payment.CashRegisterId", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);
            }

            // Mucke always shows the connection string; other gateways show it only when it is
            // already set.
            if (IsPaymentGateway(PaymentGateway.Mucke) || IsParameterSet(sp, cfg.ConnectionString))
            {
                this.AppendParameterEditor(sp, cfg.ConnectionString, gatewayObjectName, "ConnectionString", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);
            }

            if(IsPaymentGateway(PaymentGateway.Dotpay) || IsParameterSet(sp, cfg.IsProduction))
            {
                // The empty parameter is seeded with the constant "0" before its boolean editor is
                // built. This changes cfg itself, not only the display, and happens only when the
                // editor is shown.
                if (cfg.IsProduction.IsEmpty)
                {
                    cfg.IsProduction.Type = MobileParameterType.Constant;
                    cfg.IsProduction.Value = "0";
                }

                this.AppendParameterEditor(sp, cfg.IsProduction, gatewayObjectName, "IsProduction", null, null, new MobileObjectType[] { MobileObjectType.Boolean }, null);
            }

            if (IsPaymentGateway(PaymentGateway.Dotpay) || IsParameterSet(sp, cfg.Key))
            {
                this.AppendParameterEditor(sp, cfg.Key, gatewayObjectName, "Key", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);
            }

            if (IsPaymentGateway(PaymentGateway.Dotpay) || IsParameterSet(sp, cfg.UserName))
            {
                this.AppendParameterEditor(sp, cfg.UserName, gatewayObjectName, "UserName", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);
            }

            // The password is shown for both Dotpay and Mucke; unlike the key and user name, it is
            // not tied to one gateway.
            if (IsPaymentGateway(PaymentGateway.Dotpay, PaymentGateway.Mucke) || IsParameterSet(sp, cfg.Password))
            {
                this.AppendParameterEditor(sp, cfg.Password, gatewayObjectName, "Password", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);
            }

            if (polaText != null)
            {
                // The list holds the text properties of the gateway query's object. The payment
                // object's list is computed later, so its text properties are never offered here.
                this.AppendPickerEditor(sp, cfg, "Error", polaText, "Error", false, null, null, true);
            }

            // The payment section is built only when the payment has its own query. Otherwise only
            // the gateway parameters above are appended. cfg.Payment is read without a null check.
            var payment = cfg.Payment;
            if (payment.Query != null)
            {
                string objName = payment.Query.ObjectName;
                // The query designer's tab control goes into sp right away. The payment
                // configuration tab is inserted at its front only after spPayment has been filled.
                TabControl tcPayment = new MobileQueryDesigner(MobileHost).BuildDesignMobileQueryView(payment.Query, null, false);
                sp.Children.Add(tcPayment);

                StackLayout spPayment = new StackLayout() { Orientation = StackOrientation.Vertical };
                MobileObject objPayment = DesignedApplication.GetObject(objName);
                // The tab's Content is this function rather than the layout. Every call returns
                // the same spPayment instance that the editors below fill.
                View GetPaymentView() => spPayment;
                // The items and the notification are read from the object at the end of their
                // relation from the payment object, or from the payment object itself.
                MobileObject GetRelatedObject(string relation)
                {
                    // If any step of the relation cannot be followed, the ?. chain yields null.
                    // The caller then leaves its section empty.
                    var name = relation == null ? objName : objPayment?.GetNavigationPath(relation)?.GetFinalObjectInfo()?.Name;
                    return name == null ? null : DesignedApplication.GetObject(name, false);
                }
                // o must not be null; both refill functions return early before calling this with
                // a missing object.
                List<string> GetNames(MobileObject o, Func<MobileObjectProperty, bool> isOfType) => o.Properties.Where(isOfType).Select(prop => prop.Name).ToList();

                // polaText is reassigned here. From now on it holds the payment object's text
                // properties, which the Link picker uses, not those of the gateway query object.
                polaText = objPayment?.Properties
                    .Where(prop => prop.Type == MobileObjectType.Text)
                    .Select(prop => prop.Name)
                    .ToList();
                List<string> polaDate = objPayment?.Properties
                    .Where(prop => prop.Type == MobileObjectType.Date || prop.Type == MobileObjectType.DateTime)
                    .Select(prop => prop.Name)
                    .ToList();
                List<string> polaBool = objPayment?.Properties
                    .Where(prop => prop.Type == MobileObjectType.Boolean)
                    .Select(prop => prop.Name)
                    .ToList();
                // Amount candidates are properties whose IsRealNumber is true; the item and
                // notification sections use the same test.
                List<string> polaAmount = objPayment?.Properties
                    .Where(prop => prop.IsRealNumber)
                    .Select(prop => prop.Name)
                    .ToList();
                List<string> polaGatewayConfiguration = objPayment?.Properties
                    .Where(IsGatewayConfigurationProperty)
                    .Select(prop => prop.Name)
                    .ToList();

                // Pickers that need the payment object's property lists are skipped when that
                // object is not found. The parameter editors below still appear because they take
                // only objName.
                if (objPayment != null)
                {
                    this.AppendPickerEditor(spPayment, payment, "GatewayConfiguration", polaGatewayConfiguration, "Payment.GatewayConfiguration", false, null, null, true);
                    if (IsPaymentGateway(PaymentGateway.Dotpay, PaymentGateway.PayU) || IsPropertySet(spPayment, payment.Link))
                    {
                        this.AppendPickerEditor(spPayment, payment, "Link", polaText, "Payment.Link", false, null, null, true);
                    }
                }

                // The payment amount accepts any of the four numeric source types and is shown for
                // every gateway.
                this.AppendParameterEditor(spPayment, payment.Amount, objName, "Payment.Amount", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Decimal, MobileObjectType.LongInteger, MobileObjectType.Integer, MobileObjectType.Double
                }, null);

                if (IsPaymentGateway(PaymentGateway.Dotpay) || IsParameterSet(spPayment, payment.Currency))
                {
                    // The ISO currency codes are passed in this order as the value list argument
                    // of the parameter editor.
                    string[] currencies = new string[] { "PLN", "EUR", "USD", "GBP", "JPY", "CZK", "SEK", "UAH", "RON", "NOK", "BGN", "CHF", "HRK", "HUF", "RUB" };
                    this.AppendParameterEditor(spPayment, payment.Currency, objName, "Property.UnitType.Currency", currencies, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                }

                if (IsPaymentGateway(PaymentGateway.Dotpay, PaymentGateway.PayU) || IsParameterSet(spPayment, payment.Description))
                {
                    this.AppendParameterEditor(spPayment, payment.Description, objName, "Payment.Description", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                }

                if (IsPaymentGateway(PaymentGateway.Dotpay))
                {
                    // The expiry date and the buyer's first name, last name and email are shown
                    // only for Dotpay. Unlike other fields, they are not kept visible by an
                    // already-set check.
                    this.AppendParameterEditor(spPayment, payment.ExpirationDate, objName, "!ExpirationDate", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.DateTime, MobileObjectType.Date
                    }, null);
                    this.AppendParameterEditor(spPayment, payment.FirstName, objName, "FirstName", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                    this.AppendParameterEditor(spPayment, payment.LastName, objName, "LastName", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                    this.AppendParameterEditor(spPayment, payment.Email, objName, "Email", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                }

                if (IsPaymentGateway(PaymentGateway.Mucke))
                {
                    // The buyer's tax number accepts text or any numeric type. Its caption and
                    // highlight flag are separate parameters.
                    this.AppendParameterEditor(spPayment, payment.BuyersTaxNumber, objName, "Payment.BuyersTaxNumber", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text, MobileObjectType.Integer, MobileObjectType.Double, MobileObjectType.Decimal
                    }, null);
                    this.AppendParameterEditor(spPayment, payment.BuyersTaxNumberCaption, objName, "Payment.BuyersTaxNumberCaption", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Text
                    }, null);
                    this.AppendParameterEditor(spPayment, payment.IsBuyersTaxNumberHighlighted, objName, "Payment.IsBuyersTaxNumberHighlighted", null, null, new MobileObjectType[]
                    {
                        MobileObjectType.Boolean
                    }, null);
                    // This adds the discount/surcharge editors for the payment as a whole, against
                    // the payment object.
                    FillPaymentDiscountSurcharge(spPayment, payment.DiscountSurcharge, objName);
                }

                // polaAmount is null when the payment object is missing; the picker receives it as
                // it is.
                this.AppendPickerEditor(spPayment, payment, "TotalAmountPaid", polaAmount, "Payment.TotalAmountPaid", false, null, null, true);

                // The tab is inserted at index 0 and then selected, so it sits ahead of the query
                // designer's own tabs and is shown first. SelectedIndex 0 points at this tab only
                // after the insert.
                tcPayment.Items.Insert(0, new TabItem() { Header = MobileHost.Translator["PaymentConfiguration"], Content = GetPaymentView });
                tcPayment.SelectedIndex = 0;

                // The per-item mapping applies only to Mucke and PayU.
                if (IsPaymentGateway(PaymentGateway.Mucke, PaymentGateway.PayU))
                {
                    StackLayout spPaymentItems = new StackLayout() { Orientation = StackOrientation.Vertical };
                    // The handler ignores its argument and rebuilds from the value stored in
                    // payment.ItemsRelation.
                    void OnItemsRelationChanged(object relation) => FillPaymentItems();
                    void FillPaymentItems()
                    {
                        // The section is cleared first, so a refill replaces the previous editors
                        // instead of adding to them. A relation that resolves to no object leaves
                        // the section empty.
                        spPaymentItems.Children.Clear();
                        var po = GetRelatedObject(payment.ItemsRelation);
                        if (po == null)
                            return;
                        // Each editor below binds a member of cfg.Items to a property of po. Names
                        // and descriptions come from text properties; amounts and unit prices come
                        // from real-number properties.
                        var c = cfg.Items;
                        var texts = GetNames(po, prop => prop.Type == MobileObjectType.Text);
                        var amounts = GetNames(po, prop => prop.IsRealNumber);
                        this.AppendPickerEditor(spPaymentItems, c, nameof(c.Name), texts, nameof(c.Name));
                        this.AppendPickerEditor(spPaymentItems, c, nameof(c.Description), texts, nameof(c.Description));
                        this.AppendPickerEditor(spPaymentItems, c, nameof(c.Amount), amounts, "Payment.Item.Amount");
                        // The unit is a parameter editor against po.Name, not a picker, and
                        // accepts only text sources.
                        this.AppendParameterEditor(spPaymentItems, c.Unit, po.Name, "Property.UnitName", new[] { MobileObjectType.Text });
                        this.AppendPickerEditor(spPaymentItems, c, nameof(c.UnitPrice), amounts, "Payment.Item.UnitPrice");
                        // The letters are offered as sample VAT ids.
                        this.AppendParameterEditor(spPaymentItems, c.VatId, po.Name, "Payment.Item.VatId", new[] { "A", "B", "C", "D", "E", "F", "G" }, null, new[] { MobileObjectType.Text, MobileObjectType.Double, MobileObjectType.Integer });
                        this.AppendParameterEditor(spPaymentItems, c.Vat, po.Name, "Payment.Item.Vat", new[] { MobileObjectType.Text, MobileObjectType.Double, MobileObjectType.Integer, MobileObjectType.Decimal });
                        // These are the same four discount/surcharge editors used for the payment,
                        // here bound to the item object's properties.
                        FillPaymentDiscountSurcharge(spPaymentItems, c.DiscountSurcharge, po.Name);
                    }
                    // The first fill runs right away, so the section reflects the relation already
                    // saved. The picker below only triggers later refills.
                    FillPaymentItems();
                    if (objPayment != null)
                    {
                        // Every navigation path of the payment object is offered, whatever object
                        // it leads to. A path that ends at an unknown object just leaves the items
                        // section empty.
                        List<string> itemsPaths = objPayment.NavigationPaths.Select(np => np.Name).ToList();
                        this.AppendPickerEditor(spPayment, payment, "ItemsRelation", itemsPaths, "Payment.ItemsRelation", false, OnItemsRelationChanged, null, true);
                    }
                    // The visual order is the relation picker, then this header, then the items
                    // stack.
                    AppendHeader(spPayment, MobileHost.Translator["PaymentItemsConfiguration"], "TabHeader");
                    spPayment.Children.Add(spPaymentItems);
                }

                // The notification section is built for every gateway, unlike the items section.
                StackLayout spPaymentNotification = new StackLayout() { Orientation = StackOrientation.Vertical };
                void OnNotificationRelationChanged(object relation) => FillPaymentNotification();
                void FillPaymentNotification()
                {
                    spPaymentNotification.Children.Clear();
                    var po = GetRelatedObject(payment.NotificationRelation);
                    if (po == null)
                        return;
                    // Each notification editor binds a member of cfg.PaymentNotification to a
                    // property of the object reached by NotificationRelation.
                    var n = cfg.PaymentNotification;
                    var texts = GetNames(po, prop => prop.Type == MobileObjectType.Text);
                    var numbers = GetNames(po, prop => prop.IsIntegerNumber);
                    var amounts = GetNames(po, prop => prop.IsRealNumber);
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.ConfigurationId), texts, "Payment.ConfigurationId");
                    // The same member is labelled as a cash register id for Mucke and as an
                    // account id for the other gateways.
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.AccountId), texts, IsPaymentGateway(PaymentGateway.Mucke) ? "Payment.CashRegisterId" : "AccountId");
                    // Transaction ids are kept as text or as integers.
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.TransactionId), texts.Union(numbers), IsPaymentGateway(PaymentGateway.Mucke) ? "Payment.ReceiptNumber" : "Payment.TransactionId");
                    // The date may come from either a Date or a DateTime property.
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Date), GetNames(po, prop => prop.Type == MobileObjectType.Date || prop.Type == MobileObjectType.DateTime), "Payment.Date");
                    // Type and status are picked only from integer properties, using
                    // IsIntegerNumber.
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Type), numbers, "Payment.Type");
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Status), numbers, "Payment.Status");
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Amount), amounts, "Payment.Amount");
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Currency), texts, "Property.UnitType.Currency");
                    this.AppendPickerEditor(spPaymentNotification, n, nameof(n.Description), texts, "Payment.Description");
                    if (IsPaymentGateway(PaymentGateway.Mucke))
                    {
                        // The form type and form name are shown for Mucke only.
                        this.AppendPickerEditor(spPaymentNotification, n, nameof(n.FormType), numbers, "Payment.FormType");
                        this.AppendPickerEditor(spPaymentNotification, n, nameof(n.FormName), texts, "Payment.FormName");
                    }
                    this.AppendBooleanEditor(spPaymentNotification, n, nameof(n.AllowImportNotRelated), "Payment.Notification.AllowImportNotRelated");
                }
                // The initial fill works the same way as for items: the saved relation is shown
                // first, and later changes come from the picker.
                FillPaymentNotification();
                if (objPayment != null)
                {
                    List<string> notificationPaths = objPayment.NavigationPaths.Select(np => np.Name).ToList();
                    this.AppendPickerEditor(spPayment, payment, "NotificationRelation", notificationPaths, "Payment.NotificationRelation", false, OnNotificationRelationChanged, null, true);
                }
                AppendHeader(spPayment, MobileHost.Translator["PaymentNotificationConfiguration"], "TabHeader");
                spPayment.Children.Add(spPaymentNotification);
            }
        }

        /// <summary>
        /// Whether a property of the payment object can hold the id of a payment service
        /// configuration (ids are texts), so the payment can name its gateway configuration.
        /// </summary>
        private static bool IsGatewayConfigurationProperty(MobileObjectProperty prop) => prop.Type == MobileObjectType.Text;

        /// <summary>
        /// Appends four parameter editors for ds, each bound to objName: a boolean flag, a text
        /// name, and a percent and an amount that accept any of four numeric types. It is called
        /// for the payment against the payment object and for items against the related item
        /// object. ds must not be null.
        /// </summary>
        private void FillPaymentDiscountSurcharge(StackLayout spPayment, PaymentDiscountSurchargeConfiguration ds, string objName)
        {
            this.AppendParameterEditor(spPayment, ds.IsDiscount, objName, "Payment.DiscountSurcharge.IsDiscount", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Boolean
                }, null);

            this.AppendParameterEditor(spPayment, ds.Name, objName, "Payment.DiscountSurcharge.Name", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Text
                }, null);

            this.AppendParameterEditor(spPayment, ds.Percent, objName, "Payment.DiscountSurcharge.Percent", null, null, new MobileObjectType[]
                {
                    MobileObjectType.Decimal, MobileObjectType.LongInteger, MobileObjectType.Integer, MobileObjectType.Double
                }, null);

            this.AppendParameterEditor(spPayment, ds.Amount, objName, "Payment.DiscountSurcharge.Amount", null, null, new MobileObjectType[]
            {
                MobileObjectType.Decimal, MobileObjectType.LongInteger, MobileObjectType.Integer, MobileObjectType.Double
            }, null);
        }

        /// <summary>
        /// Each designer starts with its own empty list, including every preview designer created
        /// below.
        /// </summary>
        internal List<GridManipulation> GridManipulationCache { get; } = new List<GridManipulation>();

        public ViewDesigner(MobileHost mh)
            : base(mh)
        {
        }

        /// <summary>
        /// Returns null when no view is given. Otherwise it initialises a new ViewDesigner marked
        /// IsPreview, with the given object and view and this designer's DataItem, and returns its
        /// visual. The initializer sets no Parent.
        /// </summary>
        internal async Task<View> BuildDesignPreviewAsync(MobileObjectView movDesigned, MobileObject objDesigned)
        {
            View result = null;
            if (movDesigned != null)
            {
                result = await new ViewDesigner(MobileHost) { IsPreview = true, MobileObject = objDesigned, MobileObjectView = movDesigned, DataItem = DataItem }.InitializeVisualAsync();
            }
            return result;
        }

        /// <summary>
        /// Checks the designed object's SystemName first, then the view type. For example, a Filter
        /// view allows only Data and Text, so Button returns false. A Card view of
        /// AppointmentPreview returns false for File. View types not listed here allow every item
        /// type. MobileObject and MobileObjectView must both be set.
        /// </summary>
        public bool GetIsItemTypeAllowed(ViewItemDesignViewModel.ItemType it)
        {
            switch(MobileObject.SystemName)
            {
                // For the Settings system object, a Settings item is refused whatever the view
                // type. Other item types fall through to the view type checks.
                case MobileSystemObjectName.Settings:
                    if (it == ViewItemDesignViewModel.ItemType.Settings)
                        return false;
                    break;
            }
            
            switch (MobileObjectView.ViewType)
            {
                case MobileObjectViewType.Filter:
                    {
                        if (it == ViewItemDesignViewModel.ItemType.Data || it == ViewItemDesignViewModel.ItemType.Text)
                        {
                            return true;
                        }
                        return false;
                    }
                case MobileObjectViewType.Post:
                    {
                        return it == ViewItemDesignViewModel.ItemType.Button;
                    }
                case MobileObjectViewType.New:
                case MobileObjectViewType.Form:
                    {
                        switch (it)
                        {
                            case ViewItemDesignViewModel.ItemType.Data:
                            case ViewItemDesignViewModel.ItemType.PartialView:
                            case ViewItemDesignViewModel.ItemType.Image:
                            case ViewItemDesignViewModel.ItemType.Text:
                            case ViewItemDesignViewModel.ItemType.Settings:
                                return true;
                            default:
                                return false;
                        }
                    }
                case MobileObjectViewType.Start:
                    {
                        switch (it)
                        {
                            case ViewItemDesignViewModel.ItemType.Data:
                            case ViewItemDesignViewModel.ItemType.Navigation:
                            case ViewItemDesignViewModel.ItemType.NavigationPath:
                            case ViewItemDesignViewModel.ItemType.PartialView:
                            case ViewItemDesignViewModel.ItemType.Image:
                            case ViewItemDesignViewModel.ItemType.Button:
                            case ViewItemDesignViewModel.ItemType.File:
                            case ViewItemDesignViewModel.ItemType.Text:
                            case ViewItemDesignViewModel.ItemType.Settings:
                                return true;
                            default:
                                return false;
                        }
                    }

                // For Card views only AppointmentPreview narrows the list; any other system name
                // breaks out to the final return true.
                case MobileObjectViewType.Card:
                    switch(MobileObject.SystemName)
                    {
                        case MobileSystemObjectName.AppointmentPreview:
                            switch (it)
                            {
                                case ViewItemDesignViewModel.ItemType.Tab:
                                case ViewItemDesignViewModel.ItemType.Section:
                                case ViewItemDesignViewModel.ItemType.Data:
                                case ViewItemDesignViewModel.ItemType.Navigation:
                                case ViewItemDesignViewModel.ItemType.NavigationPath:
                                case ViewItemDesignViewModel.ItemType.PartialView:
                                case ViewItemDesignViewModel.ItemType.Image:
                                case ViewItemDesignViewModel.ItemType.Button:
                                case ViewItemDesignViewModel.ItemType.Text:
                                case ViewItemDesignViewModel.ItemType.Settings:
                                    return true;
                                default:
                                    return false;
                            }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// OnDesignViewChanged follows this link to notify enclosing designers; a null Parent ends
        /// the chain.
        /// </summary>
        public ViewDesigner Parent { get; set; }

        internal ViewItemDesignViewModel GetViewItemDesignViewModel() { return new ViewItemDesignViewModel(this); }

        /// <summary>
        /// Raises this designer's own event first, then recurses into Parent. A change in a nested
        /// designer therefore reaches every ancestor in order, from innermost to outermost.
        /// </summary>
        internal void OnDesignViewChanged(bool saveChanges = true)
        {
            DesignViewChanged?.Invoke(saveChanges);
            Parent?.OnDesignViewChanged(saveChanges);
        }

        /// <summary>
        /// Looks up the view of type vt and name viewName. If it is missing and the user confirms,
        /// the view is created. For Edit, the method first tries to derive the view from a Card
        /// view of the same name and adds it to moDesigner.Views. Otherwise, or when there is no
        /// Card, it falls back to CreateDefaultView. If the user declines, nothing happens.
        /// </summary>
        public async void NavigateToDesignedObjectView(MobileObject moDesigner, MobileObjectViewType vt, string viewName = null)
        {
            try
            {
                MobileObjectView movView = moDesigner.GetView(vt, viewName);
                // Edit uses its own message. Other types fill the "Confirm.Create{1}" text with
                // the translation of "MobileObjectViewType." plus the enum name, for example
                // "MobileObjectViewType.Card". The text is built even when the view exists.
                string confirmText = vt == MobileObjectViewType.Edit ? MobileHost.Translator["Confirm.Create.View.Edit"] : MobileHost.Translator["Confirm.Create{1}", MobileHost.Translator["MobileObjectViewType." + vt.ToString()]];
                // Because || short-circuits, the confirmation dialog appears only when the view is
                // missing.
                if (movView != null || await MobileHost.Task.ConfirmAsync(confirmText, null, null))
                {
                    if (movView == null)
                    {
                        if (vt == MobileObjectViewType.Edit)
                        {
                            movView = moDesigner.GetView(MobileObjectViewType.Card, viewName);
                            if (movView != null)
                            {
                                movView = movView.CreateEditView(moDesigner);
                                moDesigner.Views.Add(movView);
                            }
                        }
                        if (movView == null)
                        {
                            movView = moDesigner.CreateDefaultView(vt, viewName);
                        }
                    }
                    await NavigateToMADSAsync(movView, moDesigner.Name, null);
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so the caller cannot observe its exceptions. Every
                // failure, including one in navigation, is shown through the host here.
                MobileHost.Task.ShowException(ex);
            }
        }

        /// <summary>
        /// Assigned only inside ViewDesigner, as the preview builder does. GetIsItemTypeAllowed
        /// reads it without a null check.
        /// </summary>
        public MobileObjectView MobileObjectView { get; private set; }

        public MobileObject MobileObject { get; private set; }

        /// <summary>
        /// Handed unchanged to every preview designer built by BuildDesignPreviewAsync.
        /// </summary>
        public DataItem DataItem { get; private set; }
    }
}
